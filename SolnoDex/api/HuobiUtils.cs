/*
 * Talks to the exchange's spot REST endpoints to place and cancel limit orders, read fills, read
 * balances, and fetch deposit and withdrawal history and raw order history. Most private calls go
 * through Request, then Send, then SignedPath. Request unwraps the "status"/"data" envelope and
 * gives back the exchange's error code, Send makes the blocking HTTP call and logs a shortened
 * reply, and SignedPath builds the signed query. The spot account id and the symbol rules are
 * cached in fields: GetAccountId fills accountId when first needed, IsAlive clears it, and
 * GetFilter reloads the symbol list at most about once a day. PlaceOrder and VolumeIsGood use
 * those rules to round or check amounts, and every message goes to the log, the console and
 * OnMessage.
 */
using SolnoDex.models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace SolnoDex.api
{
    /// <summary>
    /// Huobi spot REST API. Private requests carry the signature version 2 parameters in the
    /// query; orders are placed on the account's spot account.
    /// </summary>
    internal class HuobiUtils : StockAPI
    {
        private const string API_URL = "https://api.huobi.pro";
        /// <summary>
        /// Error codes compared with Request's out value. CancelOrder flags the order on either
        /// code, while OrderExecution flags it only on the first.
        /// </summary>
        private const string ERROR_NOT_FOUND = "base-record-invalid", ERROR_ORDER_STATE = "order-orderstate-error";
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cached spot account id. Null means it has not been read yet, no usable spot account was
        /// found, or IsAlive has cleared it.
        /// </summary>
        private string accountId;
        /// <summary>
        /// Symbol rules filtered to online symbols whose base coin is in Balance.Currencies. Null
        /// means not loaded, so GetFilter asks again on the next call.
        /// </summary>
        private SymbolInfo[] symbols;
        /// <summary>
        /// Set before the symbol request, so if a refresh fails the old list is kept for about
        /// another day.
        /// </summary>
        private DateTime lastTimeGetSymbols;

        public override string ExchangeName => "HUOB";

        public HuobiUtils()
        {
            // The base address also supplies the host that SignedPath puts into the signed
            // payload.
            client = new HttpClient { BaseAddress = new Uri(API_URL) };
        }

        internal override event EventHandler<StringEventArgs> OnMessage;

        private void Say(string pMessage)
        {
            log.Trace(pMessage);
            Console.WriteLine(pMessage);
            OnMessage?.Invoke(this, new StringEventArgs { Data = pMessage });
        }

        private void SayError(Exception pException, string pMethodName)
        {
            // A null InnerException adds nothing after the slash.
            string message = pMethodName + ": " + pException.Message + " / " + pException.InnerException;
            log.Error(pException, message);
            Console.WriteLine(message);
            OnMessage?.Invoke(this, new StringEventArgs { Data = message });
        }

        /// <summary>
        /// The path with the signed query: the key, method, version and UTC time joined with the
        /// call's own parameters, sorted, and signed as "METHOD\nhost\npath\nquery" (HmacSHA256,
        /// base64). The caller's parameter values must already be URL-encoded.
        /// </summary>
        private string SignedPath(string pMethod, string pPath, string pQuery)
        {
            // These four fixed parameters are signed together with the call's own parameters and
            // are sent in the query, not in headers.
            var parameters = new List<string>
            {
                "AccessKeyId=" + Uri.EscapeDataString(Apikey ?? ""),
                "SignatureMethod=HmacSHA256",
                "SignatureVersion=2",
                "Timestamp=" + Uri.EscapeDataString(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture))
            };
            // The caller's query is split on '&' so each parameter is sorted on its own. A value
            // containing a raw '&' would be split in two.
            if (!string.IsNullOrEmpty(pQuery))
                parameters.AddRange(pQuery.Split('&'));
            // Ordinal order puts uppercase before lowercase, so "size=100&type=deposit" sorts
            // after "Timestamp=..." and the signed text matches the order the query is sent in.
            parameters.Sort(string.CompareOrdinal);
            string query = string.Join("&", parameters);
            // The host is lowercased and the four lines are joined with bare "\n". Any change to
            // this text changes the signature.
            string payload = pMethod + "\n" + client.BaseAddress.Host.ToLower() + "\n" + pPath + "\n" + query;
            // The base64 signature is escaped because it can contain '+', '/' and '='.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret ?? "")))
                return pPath + "?" + query + "&Signature=" + Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))));
        }

        /// <summary>
        /// Sends the request and returns the reply's text; throws when there is no answer.
        /// </summary>
        private string Send(string pMethod, string pPath, string pQuery = null, string pBody = null, bool pSigned = true)
        {
            // An unsigned call just appends the query, and an empty query adds no '?'.
            string url = pSigned ? SignedPath(pMethod, pPath, pQuery) : pPath + (string.IsNullOrEmpty(pQuery) ? "" : "?" + pQuery);
            // Any method other than "POST" is sent as GET. A POST with no body sends "{}".
            HttpResponseMessage response = pMethod == "POST"
                ? client.PostAsync(url, new StringContent(pBody ?? "{}", Encoding.UTF8, "application/json")).GetAwaiter().GetResult()
                : client.GetAsync(url).GetAwaiter().GetResult();
            // The body is read whatever the HTTP status, so an error reply still reaches Request's
            // JSON handling.
            string result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Only the first 300 characters are logged. Math.Min keeps Substring in range for
            // short replies.
            Say(pPath + "> " + (result ?? "").Substring(0, Math.Min((result ?? "").Length, 300)));
            return result;
        }

        /// <summary>
        /// The reply's "data" when its status is "ok", otherwise null. The error code is given out.
        /// </summary>
        private JToken Request(string pMethod, string pPath, out string pErrorCode, string pQuery = null, string pBody = null)
        {
            pErrorCode = null;
            // Without both keys, it returns null and leaves the error code null, the same as a
            // call that got no answer.
            if (string.IsNullOrWhiteSpace(Apikey) || string.IsNullOrWhiteSpace(Secret))
                return null;
            try
            {
                string result = Send(pMethod, pPath, pQuery, pBody);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    JObject reply = JObject.Parse(result);
                    // A successful call never gives null. A missing "data" becomes an empty
                    // object.
                    if ((string)reply["status"] == "ok")
                        return reply["data"] ?? new JObject();
                    // A refusal without "err-code" still gets a non-null code, so callers can tell
                    // a refusal apart from no answer.
                    pErrorCode = (string)reply["err-code"] ?? "error";
                }
            }
            catch (Exception ex)
            {
                // Network and parse failures are logged and swallowed. The error code stays null,
                // which CancelOrder and OrderExecution read as "no answer".
                SayError(ex, pMethod + " " + pPath);
            }
            return null;
        }

        /// <summary>
        /// Overload for callers that do not need the error code.
        /// </summary>
        private JToken Request(string pMethod, string pPath, string pQuery = null, string pBody = null)
        {
            return Request(pMethod, pPath, out string _, pQuery, pBody);
        }

        /// <summary>
        /// The id of the spot account, asked once per key.
        /// </summary>
        private string GetAccountId()
        {
            if (accountId == null)
            {
                JToken data = Request("GET", "/v1/account/accounts");
                // Takes the first account of type "spot" that is not locked. If none is found,
                // accountId stays null and the list is requested again on the next call.
                accountId = data?.FirstOrDefault(a => (string)a["type"] == "spot" && (string)a["state"] != "lock")?["id"]?.ToString();
            }
            return accountId;
        }

        private static string ToHuobiSymbol(string pSymbol)
        {
            // Removes the separators and lowercases, so "BTC_USDT" or "btc/usdt" becomes
            // "btcusdt".
            return pSymbol.Replace("_", "").Replace("-", "").Replace("/", "").ToLower();
        }

        /// <summary>
        /// The symbol rules of the coins traded, from the public symbol list, refreshed daily.
        /// </summary>
        private SymbolInfo GetFilter(string pQP)
        {
            try
            {
                // Uses local time. The list is reloaded when it is missing or more than one day
                // old.
                if (symbols == null || (DateTime.Now - lastTimeGetSymbols).TotalDays > 1)
                {
                    lastTimeGetSymbols = DateTime.Now;
                    JObject reply = JObject.Parse(Send("GET", "/v1/common/symbols", pSigned: false));
                    if ((string)reply["status"] == "ok")
                    {
                        symbols = reply["data"].ToObject<SymbolInfo[]>()
                            .Where(x => x.State == "online" && Balance.Currencies.Contains(x.BaseCcy?.ToUpper())).ToArray();
                        // An empty filtered list is treated as not loaded, so the next call
                        // retries.
                        if (symbols.Length == 0)
                            symbols = null;
                    }
                }
            }
            catch (Exception ex)
            {
                SayError(ex, nameof(GetFilter));
            }
            string symbol = ToHuobiSymbol(GetSymbol(pQP));
            // An unknown symbol gives the default struct, whose null Symbol is what PlaceOrder and
            // VolumeIsGood test for.
            return symbols?.FirstOrDefault(x => x.Symbol == symbol) ?? default;
        }

        /// <summary>
        /// Truncates the volume to the symbol's amount precision.
        /// </summary>
        private static decimal Truncate(decimal pValue, int pPrecision)
        {
            // With 1.23456 and precision 4, m is 10000, 12345.6 truncates to 12345, and the result
            // is 1.2345. Truncating never rounds an amount up past what was asked.
            decimal m = (decimal)Math.Pow(10, pPrecision);
            return Math.Truncate(pValue * m) / m;
        }

        private string PlaceOrder(string pQP, decimal pVolume, decimal pPrice)
        {
            try
            {
                string account = GetAccountId();
                if (account == null)
                    return null;
                // The side comes from the sign of pVolume, and the exchange gets the absolute
                // amount.
                decimal volume = Math.Abs(pVolume), price = pPrice;
                SymbolInfo filter = GetFilter(pQP);
                // Without known rules, volume and price are sent as given.
                if (filter.Symbol != null)
                {
                    volume = Truncate(volume, filter.AmountPrecision);
                    // Math.Round defaults to rounding half to even, so 0.12345 at precision 4
                    // gives 0.1234.
                    price = Math.Round(price, filter.PricePrecision);
                }
                string body = JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    ["account-id"] = account,
                    ["symbol"] = ToHuobiSymbol(GetSymbol(pQP)),
                    ["type"] = (pVolume > 0 ? "buy" : "sell") + "-limit",
                    ["amount"] = volume.ToString(CultureInfo.InvariantCulture),
                    ["price"] = price.ToString(CultureInfo.InvariantCulture),
                    ["source"] = "spot-api"
                });
                // On success the reply's data is the new order id, turned into text.
                string orderId = Request("POST", "/v1/order/orders/place", null, body)?.ToString();
                if (!string.IsNullOrEmpty(orderId))
                {
                    // Records the caller's price and signed volume, not the rounded values sent.
                    QPItem.AssignOrder(ExchangeName, orderId, pPrice, pQP, pVolume, 0, null);
                    return orderId;
                }
            }
            catch (Exception ex)
            {
                SayError(ex, nameof(PlaceOrder) + " " + pQP);
            }
            return null;
        }

        internal override string Buy(string pQP, decimal pVolume, decimal pPrice)
        {
            return PlaceOrder(pQP, pVolume, pPrice);
        }

        internal override string Sell(string pQP, decimal pVolume, decimal pPrice)
        {
            // Negates the volume so that PlaceOrder chooses "sell-limit".
            return PlaceOrder(pQP, -pVolume, pPrice);
        }

        /// <summary>
        /// The filled amount, negative for a sell; the price becomes the filled cash over the
        /// filled amount. An order the exchange does not know is flagged and gives 0. Throws when
        /// there is no answer.
        /// </summary>
        internal override decimal OrderExecution(QPItem pOrder)
        {
            JToken data = Request("GET", "/v1/order/orders/" + pOrder.OrderID, out string error);
            // The error code is checked before the data, because an unknown order also gives null
            // data.
            if (error == ERROR_NOT_FOUND)
            {
                pOrder.UnknownOrderSent = true;
                return 0;
            }
            if (data == null)
                throw new Exception("OrderExecution " + pOrder.OrderID + ": " + error);
            OrderInfo order = data.ToObject<OrderInfo>();
            // Either field name is accepted. For example, 2 filled for 50 cash sets the price to
            // 25.
            decimal filled = order.FilledAmount ?? order.FieldAmount ?? 0;
            decimal cash = order.FilledCash ?? order.FieldCash ?? 0;
            // With nothing filled, the order's price is left as it was.
            if (filled > 0)
                pOrder.Price = cash / filled;
            // Any type starting with "sell", such as "sell-limit", gives a negative amount.
            return order.Type != null && order.Type.StartsWith("sell") ? -filled : filled;
        }

        /// <summary>
        /// True when the exchange took the cancel. An order it does not know, or one already
        /// filled or cancelled, is flagged and gives false. Throws when there is no answer.
        /// </summary>
        internal override bool CancelOrder(QPItem pOrder)
        {
            JToken data = Request("POST", "/v1/order/orders/" + pOrder.OrderID + "/submitcancel", out string error);
            if (data != null)
                return true;
            // Both codes mean this order cannot be cancelled any more, so the flag marks it for
            // the caller.
            if (error == ERROR_NOT_FOUND || error == ERROR_ORDER_STATE)
            {
                pOrder.UnknownOrderSent = true;
                return false;
            }
            // A null code means no reply, a failed call or missing keys. Only this case throws.
            if (error == null)
                throw new Exception("CancelOrder " + pOrder.OrderID + ": no answer");
            // Any other refusal code gives false without flagging the order.
            return false;
        }

        /// <summary>
        /// Every coin of the spot account: "trade" is free, "frozen" is locked. Null on failure.
        /// </summary>
        private Dictionary<string, BalanceElements> ReadBalances()
        {
            string account = GetAccountId();
            // Balance rows sit under "list" in the reply. A missing account or a failed call gives
            // null.
            JToken list = account == null ? null : Request("GET", "/v1/account/accounts/" + account + "/balance")?["list"];
            if (list == null)
                return null;
            var result = new Dictionary<string, BalanceElements>();
            foreach (JToken item in list)
            {
                string coin = ((string)item["currency"])?.ToUpper(), type = (string)item["type"];
                // Row types other than "trade" and "frozen" are skipped.
                if (coin == null || (type != "trade" && type != "frozen"))
                    continue;
                // The coin's entry is read, added to and written back below, so the "trade" and
                // "frozen" rows of one coin end up in a single entry.
                result.TryGetValue(coin, out BalanceElements be);
                // Parsed with Float style in the invariant culture, so exponent forms and a '.'
                // decimal point are accepted.
                decimal amount = decimal.Parse((string)item["balance"], NumberStyles.Float, CultureInfo.InvariantCulture);
                if (type == "trade")
                    be.free += amount;
                else
                    be.locked += amount;
                result[coin] = be;
            }
            return result;
        }

        internal override bool GetBalances()
        {
            // Reset first, so it is true only after a successful read.
            Connected = false;
            try
            {
                Dictionary<string, BalanceElements> all = ReadBalances();
                if (all != null)
                {
                    Connected = true;
                    // Replaces this exchange's entry and keeps only the coins listed in
                    // Balance.Currencies.
                    Balance.Assets[ExchangeName] = new ExchangeBalances
                    {
                        balances = all.Where(x => Balance.Currencies.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value),
                        updatedAt = Balance.DateTimeISO()
                    };
                }
            }
            catch (Exception ex)
            {
                SayError(ex, nameof(GetBalances));
            }
            return Connected;
        }

        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable)
        {
            pAvailable = 0;
            try
            {
                Dictionary<string, BalanceElements> all = ReadBalances();
                // Only the free ("trade") amount counts, and the coin is looked up in uppercase.
                if (all != null && all.TryGetValue(pSymbol.ToUpper(), out BalanceElements be))
                    pAvailable = be.free;
            }
            catch (Exception ex)
            {
                SayError(ex, nameof(BalanceIsEnough));
            }
            // After a failed read the available amount stays 0, so any positive need fails while a
            // need of 0 passes.
            if (pAvailable >= pNeededVolume)
                return true;
            Say("Insufficient balance, amount is too big: " + pNeededVolume + " " + pSymbol + ", available: " + pAvailable);
            return false;
        }

        /// <summary>
        /// The symbol's limit order amount range and minimum order value; the base rule when the
        /// symbol's rules are unknown.
        /// </summary>
        internal override bool VolumeIsGood(string pSymbol, decimal pVolume, decimal pPrice)
        {
            SymbolInfo filter = GetFilter(pSymbol);
            if (filter.Symbol == null)
                return base.VolumeIsGood(pSymbol, pVolume, pPrice);
            decimal volume = Truncate(pVolume, filter.AmountPrecision);
            // Limit-order bounds are preferred over the general ones. A missing maximum becomes 0,
            // which means no upper bound.
            decimal min = filter.LimitMinAmount ?? filter.MinAmount ?? 0, max = filter.LimitMaxAmount ?? filter.MaxAmount ?? 0;
            // For example, with a minimum value of 5, a volume of 0.002 at price 2000 is worth 4
            // and is rejected.
            return volume > 0 && volume >= min && (max <= 0 || volume <= max) && volume * pPrice >= (filter.MinValue ?? 0);
        }

        public override bool IsAlive(string pKey, string pSecret, string pPassphrase)
        {
            Connected = false;
            // A new key pair means balances are sent again.
            if (KeysChanged(pKey, pSecret))
                BalancesSent = false;
            // The account list is the light signed request; it also refreshes the spot account id.
            accountId = null;
            // Connected is true only if a spot account id could be read with the current keys.
            Connected = GetAccountId() != null;
            return Connected;
        }

        public override string[] GetDepositsWithdrawals()
        {
            if (CanGetHistory())
            {
                // Slot 0 holds deposits and slot 1 withdrawals. A slot with nothing to report
                // stays null.
                string[] result = new string[2];
                string[] types = { "deposit", "withdraw" };
                for (int i = 0; i < 2; i++)
                {
                    // Each type is requested separately with a page size of 100, and a failed
                    // request leaves that slot null.
                    JToken data = Request("GET", "/v1/query/deposit-withdraw", "size=100&type=" + types[i]);
                    if (data == null)
                        continue;
                    var items = new Dictionary<string, HistoryItem>();
                    foreach (Transfer t in data.ToObject<Transfer[]>())
                    {
                        // A deposit counts once "safe" (or "confirmed"), a withdrawal once "confirmed".
                        if (t.State == "confirmed" || (i == 0 && t.State == "safe"))
                        {
                            // CreatedAt is in milliseconds since the Unix epoch and is turned into
                            // UTC.
                            string time = Balance.DateTimeISO(DateTimeOffset.FromUnixTimeMilliseconds(t.CreatedAt).UtcDateTime);
                            // Items are keyed by a hash of id and time, so a repeated transfer
                            // overwrites its earlier entry.
                            items[ComputeMd5(t.Id + time)] = new HistoryItem
                            {
                                amount = t.Amount,
                                symbol = t.Currency?.ToUpper(),
                                createdAt = time,
                                type = i == 0 ? "deposit" : "withdrawal"
                            };
                        }
                    }
                    if (items.Count > 0)
                        result[i] = JsonSerialize.Serialize(items);
                }
                // The time is recorded even when both slots stay empty.
                historySent = DateTime.Now;
                // Returns null, not an empty pair, when neither type had anything to report.
                if (result[0] != null || result[1] != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// The account's orders of the last 48 hours and the trades of each coin traded against
        /// USDT, as the exchange answers them, for the Console page.
        /// </summary>
        internal string OrdersHistory()
        {
            try
            {
                // Replies are signed but not parsed and are joined raw, one per line.
                var parts = new List<string> { Send("GET", "/v1/order/history", "size=100") };
                // Each coin other than USDT is paired with "usdt", so "BTC" queries "btcusdt".
                foreach (string coin in Balance.Currencies.Where(c => c != "USDT"))
                    parts.Add(Send("GET", "/v1/order/matchresults", "symbol=" + coin.ToLower() + "usdt"));
                return string.Join("\n", parts);
            }
            catch (Exception e) { return e.Message + " / " + e.InnerException?.ToString(); }
        }

        /// <summary>
        /// Symbol rules as the public list returns them. Missing limits stay null and are handled
        /// in VolumeIsGood.
        /// </summary>
        private struct SymbolInfo
        {
            [JsonProperty("symbol")] public string Symbol { get; set; }
            [JsonProperty("base-currency")] public string BaseCcy { get; set; }
            [JsonProperty("state")] public string State { get; set; }
            /// <summary>
            /// Decimal places allowed. PlaceOrder truncates amounts and rounds prices to these.
            /// </summary>
            [JsonProperty("amount-precision")] public int AmountPrecision { get; set; }
            [JsonProperty("price-precision")] public int PricePrecision { get; set; }
            [JsonProperty("min-order-amt")] public decimal? MinAmount { get; set; }
            [JsonProperty("max-order-amt")] public decimal? MaxAmount { get; set; }
            [JsonProperty("limit-order-min-order-amt")] public decimal? LimitMinAmount { get; set; }
            [JsonProperty("limit-order-max-order-amt")] public decimal? LimitMaxAmount { get; set; }
            [JsonProperty("min-order-value")] public decimal? MinValue { get; set; }
        }

        /// <summary>
        /// The exchange has answered both "filled-*" and the older "field-*" names.
        /// </summary>
        private struct OrderInfo
        {
            [JsonProperty("type")] public string Type { get; set; }
            [JsonProperty("filled-amount")] public decimal? FilledAmount { get; set; }
            [JsonProperty("field-amount")] public decimal? FieldAmount { get; set; }
            [JsonProperty("filled-cash-amount")] public decimal? FilledCash { get; set; }
            [JsonProperty("field-cash-amount")] public decimal? FieldCash { get; set; }
        }

        /// <summary>
        /// One deposit or withdrawal row. CreatedAt is milliseconds since the Unix epoch.
        /// </summary>
        private struct Transfer
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("currency")] public string Currency { get; set; }
            [JsonProperty("amount")] public decimal Amount { get; set; }
            [JsonProperty("state")] public string State { get; set; }
            [JsonProperty("created-at")] public long CreatedAt { get; set; }
        }
    }
}
