/*
 * Trades on Binance spot for StockAPI callers: the overrides place and cancel limit orders, poll
 * their fills, read balances, test keys and gather deposit and withdrawal history. Every HTTP call
 * passes through Send, which signs private requests, logs their replies, raises OnSyncTimeError on
 * a timestamp refusal and returns the raw body or null; Request blocks on it for the synchronous
 * overrides. Symbol rules from exchangeInfo are cached in rules and rulesTime. PlaceOrder uses
 * them to round quantity and price, and VolumeIsGood uses them to check limits. Placed orders are
 * recorded through QPItem.AssignOrder, and later polls update the QPItem they are given.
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
using System.Threading.Tasks;

namespace SolnoDex.api
{
    /// <summary>
    /// Binance spot through its REST API. A signed request carries recvWindow and timestamp in its
    /// query string, then the hex HMAC-SHA256 of that query string (keyed by the secret) as
    /// signature; the key goes in the X-MBX-APIKEY header.
    /// </summary>
    internal class BinanceUtils : StockAPI
    {
        private const string API_URL = "https://api.binance.com";
        /// <summary>
        /// Milliseconds the exchange still accepts a signed request after its timestamp, here 10
        /// seconds.
        /// </summary>
        private const int RECV_WINDOW = 10000;
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Rules keyed by exchange symbol such as BTCUSDT; null before the first load that kept any
        /// symbol, and a failed load leaves it as it was.
        /// </summary>
        private Dictionary<string, Rules> rules;
        /// <summary>
        /// Time of the last load attempt, good or not; its default value makes the first lookup
        /// load.
        /// </summary>
        private DateTime rulesTime;
        /// <summary>
        /// The key this exchange's balances and orders are recorded under.
        /// </summary>
        public override string ExchangeName => "BNNC";

        /// <summary>
        /// Raised when the exchange refuses a signed request for its timestamp (code -1021), that
        /// is when the computer's clock is off.
        /// </summary>
        internal event EventHandler OnSyncTimeError;
        /// <summary>
        /// Gets every text passed to Say or SayError.
        /// </summary>
        internal override event EventHandler<StringEventArgs> OnMessage;

        public BinanceUtils()
        {
            // Paths given to Send are relative to this base address.
            client = new HttpClient { BaseAddress = new Uri(API_URL) };
        }

        private struct Order
        {
            [JsonProperty("orderId")] public string OrderId { get; set; }
            [JsonProperty("side")] public string Side { get; set; }
            [JsonProperty("executedQty")] public decimal ExecutedQty { get; set; }
            /// <summary>
            /// Total quote amount of the fills so far; with ExecutedQty 0.5 and QuoteQty 15000,
            /// Price is 30000.
            /// </summary>
            [JsonProperty("cummulativeQuoteQty")] public decimal QuoteQty { get; set; }

            /// <summary>
            /// The average fill price, 0 when nothing filled.
            /// </summary>
            internal decimal Price => ExecutedQty > 0 ? QuoteQty / ExecutedQty : 0;
        }

        private struct AssetBalance
        {
            [JsonProperty("asset")] public string Asset { get; set; }
            [JsonProperty("free")] public decimal Free { get; set; }
            [JsonProperty("locked")] public decimal Locked { get; set; }
        }

        /// <summary>
        /// One deposit or withdrawal record; deposits fill InsertTime and withdrawals ApplyTime.
        /// </summary>
        private struct Transfer
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("coin")] public string Coin { get; set; }
            [JsonProperty("amount")] public decimal Amount { get; set; }
            /// <summary>
            /// Deposits: Unix milliseconds.
            /// </summary>
            [JsonProperty("insertTime")] public long InsertTime { get; set; }
            /// <summary>
            /// Withdrawals: "yyyy-MM-dd HH:mm:ss" in UTC.
            /// </summary>
            [JsonProperty("applyTime")] public string ApplyTime { get; set; }
        }

        private struct SymbolInfo
        {
            [JsonProperty("symbol")] public string Symbol { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
            [JsonProperty("baseAsset")] public string BaseAsset { get; set; }
            [JsonProperty("filters")] public Filter[] Filters { get; set; }
        }

        /// <summary>
        /// One filter of a symbol; only the fields of its FilterType are filled, and the rest stay
        /// 0.
        /// </summary>
        private struct Filter
        {
            [JsonProperty("filterType")] public string FilterType { get; set; }
            [JsonProperty("tickSize")] public decimal TickSize { get; set; }
            [JsonProperty("minQty")] public decimal MinQty { get; set; }
            [JsonProperty("maxQty")] public decimal MaxQty { get; set; }
            [JsonProperty("stepSize")] public decimal StepSize { get; set; }
            [JsonProperty("minNotional")] public decimal MinNotional { get; set; }
            [JsonProperty("maxNotional")] public decimal MaxNotional { get; set; }
        }

        /// <summary>
        /// One symbol's order rules. A zero maximum or step means no such rule.
        /// </summary>
        private struct Rules
        {
            internal decimal TickSize, MinQty, MaxQty, StepSize, MinNotional, MaxNotional;
        }

        /// <summary>
        /// Sends each text to the NLog trace, the console and OnMessage.
        /// </summary>
        private void Say(string pMessage)
        {
            log.Trace(pMessage);
            Console.WriteLine(pMessage);
            OnMessage?.Invoke(this, new StringEventArgs { Data = pMessage });
        }

        private void SayError(Exception pException, string pMethodName)
        {
            // The inner exception is included whole in the text.
            var message = pMethodName + ": " + pException.Message + " / " + pException.InnerException;
            log.Error(pException, message);
            Console.WriteLine(message);
            OnMessage?.Invoke(this, new StringEventArgs { Data = message });
        }

        private string Sign(string pQuery)
        {
            // Keyed by the UTF-8 bytes of the secret; the digest becomes 64 lower-case hex digits.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(pQuery))).Replace("-", "").ToLower();
        }

        /// <summary>
        /// The exchange's error code of a reply like {"code":-2013,"msg":"..."}, or 0.
        /// </summary>
        private static int ErrorCode(string pResult)
        {
            try
            {
                // Only a body that starts exactly with {"code" is read; success replies, null and
                // unparsable bodies all give 0.
                return pResult != null && pResult.StartsWith("{\"code\"") ? (int)JObject.Parse(pResult)["code"] : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Sends the request with every parameter in the query string and returns the reply's body
        /// whatever its HTTP status (errors come as JSON with a code), or null when no reply came
        /// or the keys are missing.
        /// </summary>
        private async Task<string> Send(HttpMethod pMethod, string pPath, string pParameters, bool pSigned)
        {
            string query = pParameters ?? "";
            if (pSigned)
            {
                // Unsigned requests go out without keys; only signed ones stop here.
                if (string.IsNullOrWhiteSpace(Apikey) || string.IsNullOrWhiteSpace(Secret))
                    return null;
                // recvWindow and timestamp are added after the caller's parameters and the
                // signature covers all of it, so "symbol=BTCUSDT" becomes
                // "symbol=BTCUSDT&recvWindow=10000&timestamp=…&signature=<hex>".
                query += (query.Length > 0 ? "&" : "") + "recvWindow=" + RECV_WINDOW + "&timestamp=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                query += "&signature=" + Sign(query);
            }
            try
            {
                // Parameters go into the URL as given, without escaping, so the signed text is
                // exactly the text sent.
                var request = new HttpRequestMessage(pMethod, pPath + (query.Length > 0 ? "?" + query : ""));
                if (pSigned)
                    request.Headers.Add("X-MBX-APIKEY", Apikey);
                // ConfigureAwait(false) lets the awaits finish on a pool thread, as Request and
                // GetRules block on this task with GetResult.
                using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    string result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (pSigned)
                        Say(pMethod + " " + pPath + " > " + result.Substring(0, Math.Min(result.Length, 300)));
                    // Checked on every reply, signed or not.
                    if (ErrorCode(result) == -1021)
                        OnSyncTimeError?.Invoke(this, EventArgs.Empty);
                    return result;
                }
            }
            catch (Exception e)
            {
                // A network failure or timeout is reported and ends as null, like a missing key.
                SayError(e, pMethod + " " + pPath);
                return null;
            }
        }

        private string Request(HttpMethod pMethod, string pPath, string pParameters)
        {
            // Every request through here is signed and blocks until the reply or its failure.
            return Send(pMethod, pPath, pParameters, true).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The exchange's server time in Unix milliseconds, or null when it did not answer.
        /// </summary>
        internal async Task<string> GetServerTime()
        {
            try
            {
                // Unsigned, so it works without keys.
                string result = await Send(HttpMethod.Get, "/api/v3/time", null, false).ConfigureAwait(false);
                // A body that is not a JSON object, or one without serverTime, gives null.
                if (result != null && result.StartsWith("{"))
                    return ((long?)JObject.Parse(result)["serverTime"])?.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                SayError(e, nameof(GetServerTime));
            }
            return null;
        }

        /// <summary>
        /// "BNNC_BTSP-BTC_USDT" or "BTC_USDT" gives "BTCUSDT".
        /// </summary>
        private string Pair(string pQP)
        {
            return GetSymbol(pQP).Replace("_", "").Replace("-", "").Replace("/", "").ToUpper();
        }

        /// <summary>
        /// The symbol's rules from exchangeInfo, kept for the trading symbols whose base is in
        /// Balance.Currencies and fetched again after a day (after a minute when none were kept).
        /// </summary>
        private Rules? GetRules(string pPair)
        {
            double age = (DateTime.Now - rulesTime).TotalMinutes;
            // age counts minutes since the last attempt: with rules kept, a call 1441 minutes
            // later reloads; with none kept, any call after one minute does.
            if (age > 24 * 60 || (rules == null && age > 1))
            {
                // Set before the request, so a failing exchange is asked again only after the
                // wait, not on every call.
                rulesTime = DateTime.Now;
                try
                {
                    string result = Send(HttpMethod.Get, "/api/v3/exchangeInfo", null, false).GetAwaiter().GetResult();
                    JToken symbols = result != null && result.StartsWith("{") ? JObject.Parse(result)["symbols"] : null;
                    if (symbols != null)
                    {
                        var dict = new Dictionary<string, Rules>();
                        // Symbols without a filter list are also skipped.
                        foreach (SymbolInfo s in symbols.ToObject<SymbolInfo[]>())
                            if (s.Status == "TRADING" && Balance.Currencies.Contains(s.BaseAsset) && s.Filters != null)
                            {
                                // A missing filter comes back as an all-zero Filter, so its rules
                                // are 0: no tick or step rounding, no minimum and no maximum.
                                Filter price = s.Filters.FirstOrDefault(f => f.FilterType == "PRICE_FILTER");
                                Filter lot = s.Filters.FirstOrDefault(f => f.FilterType == "LOT_SIZE");
                                // Whichever of NOTIONAL and MIN_NOTIONAL comes first is used; when
                                // it has no maxNotional, MaxNotional stays 0, meaning no maximum.
                                Filter notional = s.Filters.FirstOrDefault(f => f.FilterType == "NOTIONAL" || f.FilterType == "MIN_NOTIONAL");
                                dict[s.Symbol] = new Rules
                                {
                                    TickSize = price.TickSize,
                                    MinQty = lot.MinQty,
                                    MaxQty = lot.MaxQty,
                                    StepSize = lot.StepSize,
                                    MinNotional = notional.MinNotional,
                                    MaxNotional = notional.MaxNotional
                                };
                            }
                        // An empty set is stored as null so the one-minute retry applies.
                        rules = dict.Count > 0 ? dict : null;
                    }
                }
                catch (Exception e)
                {
                    SayError(e, nameof(GetRules));
                }
            }
            // The field is read once so the check and the lookup use the same dictionary even if a
            // reload swaps it.
            Dictionary<string, Rules> known = rules;
            // An unknown symbol gives null, and callers then skip rounding or fall back to the
            // base rule.
            return known != null && known.TryGetValue(pPair, out Rules r) ? r : (Rules?)null;
        }

        private static decimal Floor(decimal pValue, decimal pStep)
        {
            // Rounds down to a multiple of the step: 0.123456 with step 0.001 gives 0.123; a step
            // of 0 keeps the value.
            return pStep > 0 ? Math.Floor(pValue / pStep) * pStep : pValue;
        }

        private static decimal Ceiling(decimal pValue, decimal pStep)
        {
            // Rounds up to a multiple of the step: 30000.123 with step 0.01 gives 30000.13.
            return pStep > 0 ? Math.Ceiling(pValue / pStep) * pStep : pValue;
        }

        private static string Format(decimal pValue)
        {
            // Plain invariant digits with no exponent and no trailing zeros, up to 20 decimals:
            // 0.12300000 gives "0.123".
            return pValue.ToString("0.####################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Places a good-till-cancelled limit order: quantity cut down to the lot step, price to
        /// the tick (down for a buy, up for a sell, never past the caller's limit). The order is
        /// recorded with the signed quantity sent, and with what filled at once.
        /// </summary>
        private string PlaceOrder(string pQP, decimal pVolume, decimal pPrice)
        {
            string symbol = Pair(pQP);
            // The sign of pVolume only picks the side; quantity is sent as a positive number.
            decimal quantity = Math.Abs(pVolume), price = pPrice;
            Rules? r = GetRules(symbol);
            if (r.HasValue)
            {
                quantity = Floor(quantity, r.Value.StepSize);
                // With tick 0.01, a buy limit of 30000.127 goes out at 30000.12 and a sell limit
                // at 30000.13.
                price = pVolume > 0 ? Floor(price, r.Value.TickSize) : Ceiling(price, r.Value.TickSize);
            }
            // newOrderRespType=RESULT makes the reply carry executedQty and cummulativeQuoteQty,
            // which are read just below.
            string result = Request(HttpMethod.Post, "/api/v3/order", "symbol=" + symbol + "&side=" + (pVolume > 0 ? "BUY" : "SELL") +
                "&type=LIMIT&timeInForce=GTC&quantity=" + Format(quantity) + "&price=" + Format(price) + "&newOrderRespType=RESULT");
            try
            {
                // An error reply has no orderId, so it ends as null without recording anything.
                if (result != null && result.Contains("\"orderId\""))
                {
                    Order order = JsonConvert.DeserializeObject<Order>(result);
                    decimal sign = pVolume > 0 ? 1 : -1;
                    // The recorded price is the average fill price when anything filled at once,
                    // else the caller's pPrice rather than the rounded one; a sell of 0.5 with
                    // nothing filled records -0.5 placed and 0 filled.
                    QPItem.AssignOrder(ExchangeName, order.OrderId, order.ExecutedQty > 0 ? order.Price : pPrice, pQP,
                        sign * quantity, sign * order.ExecutedQty, null);
                    return order.OrderId;
                }
            }
            catch (Exception e)
            {
                SayError(e, nameof(PlaceOrder));
            }
            return null;
        }

        internal override string Buy(string pQP, decimal pVolume, decimal pPrice)
        {
            return PlaceOrder(pQP, pVolume, pPrice);
        }

        internal override string Sell(string pQP, decimal pVolume, decimal pPrice)
        {
            // Negating the volume makes PlaceOrder send a SELL.
            return PlaceOrder(pQP, -pVolume, pPrice);
        }

        /// <summary>
        /// The signed filled volume; sets the order's price to the average fill price. An order
        /// the exchange does not know is flagged; no reply throws, so the order is kept.
        /// </summary>
        internal override decimal OrderExecution(QPItem pOrder)
        {
            string result = Request(HttpMethod.Get, "/api/v3/order", "symbol=" + Pair(pOrder.QP) + "&orderId=" + pOrder.OrderID);
            // 0 is returned with the flag, so nothing counts as filled.
            if (ErrorCode(result) == -2013)
            {
                pOrder.UnknownOrderSent = true;
                return 0;
            }
            // Any other error reply throws too, with the reply in the message.
            if (result == null || !result.Contains("\"orderId\""))
                throw new Exception(nameof(OrderExecution) + " " + pOrder.OrderID + ": " + result);
            Order order = JsonConvert.DeserializeObject<Order>(result);
            // Without fills, the price set when placing stays.
            if (order.ExecutedQty > 0)
                pOrder.Price = order.Price;
            // The side gives the sign: 0.2 filled on a SELL returns -0.2.
            return order.Side == "SELL" ? -order.ExecutedQty : order.ExecutedQty;
        }

        internal override bool CancelOrder(QPItem pOrder)
        {
            string result = Request(HttpMethod.Delete, "/api/v3/order", "symbol=" + Pair(pOrder.QP) + "&orderId=" + pOrder.OrderID);
            // 0 when the reply is a success or carries no code.
            int code = ErrorCode(result);
            // -2011 "Unknown order sent." also answers an order that has already filled.
            if (code == -2011 || code == -2013)
            {
                // Both codes flag the order and return false, as nothing was cancelled.
                pOrder.UnknownOrderSent = true;
                return false;
            }
            // A successful cancel echoes the orderId.
            if (result != null && result.Contains("\"orderId\""))
                return true;
            // Any other reply, null included, throws, and the order is left as it was.
            throw new InvalidOperationException(nameof(CancelOrder) + " " + pOrder.OrderID + ": " + result);
        }

        /// <summary>
        /// Every asset's balance by upper-case code, or null; a good reply sets Connected.
        /// </summary>
        private Dictionary<string, BalanceElements> GetAccount()
        {
            string result = Request(HttpMethod.Get, "/api/v3/account", null);
            try
            {
                JToken balances = result != null && result.StartsWith("{") ? JObject.Parse(result)["balances"] : null;
                if (balances != null)
                {
                    var dict = new Dictionary<string, BalanceElements>();
                    foreach (AssetBalance b in balances.ToObject<AssetBalance[]>())
                        dict[b.Asset.ToUpper()] = new BalanceElements { free = b.Free, locked = b.Locked };
                    // Set only on a parsed reply; the callers clear Connected before calling.
                    Connected = true;
                    return dict;
                }
            }
            catch (Exception e)
            {
                SayError(e, nameof(GetAccount));
            }
            return null;
        }

        internal override bool GetBalances()
        {
            // Cleared first so a failed read leaves it false.
            Connected = false;
            Dictionary<string, BalanceElements> all = GetAccount();
            // A failed read keeps the previous entry in Balance.Assets; a good one keeps only the
            // coins of Balance.Currencies.
            if (all != null)
                Balance.Assets[ExchangeName] = new ExchangeBalances
                {
                    balances = all.Where(x => Balance.Currencies.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value),
                    updatedAt = Balance.DateTimeISO()
                };
            return Connected;
        }

        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable)
        {
            // The frozen amount is dropped.
            return BalanceIsEnough(pSymbol, pNeededVolume, out pAvailable, out _);
        }

        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable, out decimal pFrozen)
        {
            // Zeroed first so the out values are 0 when the account can't be read.
            pAvailable = pFrozen = 0;
            Connected = false;
            Dictionary<string, BalanceElements> all = GetAccount();
            if (all == null)
                return false;
            // An asset absent from the reply counts as 0 available.
            if (all.TryGetValue(pSymbol.ToUpper(), out BalanceElements b))
            {
                pAvailable = b.free;
                pFrozen = b.locked;
            }
            // Only the free amount counts; free 0.4 with locked 0.3 does not cover a need of 0.5.
            if (pAvailable >= pNeededVolume)
                return true;
            Say("Insufficient balance, amount is too big: " + pNeededVolume + " " + pSymbol + ", available: " + pAvailable);
            return false;
        }

        /// <summary>
        /// The quantity actually sent (cut to the lot step) must lie within the lot limits, and
        /// its value within the notional limits.
        /// </summary>
        internal override bool VolumeIsGood(string pSymbol, decimal pVolume, decimal pPrice)
        {
            Rules? rule = GetRules(Pair(pSymbol));
            if (!rule.HasValue)
                return base.VolumeIsGood(pSymbol, pVolume, pPrice);
            Rules r = rule.Value;
            // Floored first as PlaceOrder does: volume 0.0019 with step 0.001 becomes 0.001, worth
            // 30 at price 30000, which passes a minimum notional of 5 and fails one of 50.
            decimal quantity = Floor(pVolume, r.StepSize), notional = quantity * pPrice;
            // A MaxQty or MaxNotional of 0 sets no upper limit.
            return quantity > 0 && quantity >= r.MinQty && (r.MaxQty <= 0 || quantity <= r.MaxQty)
                   && notional >= r.MinNotional && (r.MaxNotional <= 0 || notional <= r.MaxNotional);
        }

        public override bool IsAlive(string pKey, string pSecret, string pPassphrase)
        {
            Connected = false;
            // New keys clear BalancesSent; the pass phrase plays no part here.
            if (KeysChanged(pKey, pSecret))
                BalancesSent = false;
            // The account is read only to set Connected; its balances are not kept.
            GetAccount();
            return Connected;
        }

        /// <summary>
        /// Successful deposits (status 1) and completed withdrawals (status 6) of the last 90
        /// days, the exchange's default window.
        /// </summary>
        public override string[] GetDepositsWithdrawals()
        {
            if (!CanGetHistory())
                return null;
            // Slot 0 holds the deposits and slot 1 the withdrawals, each as serialized items.
            var result = new string[2];
            for (int i = 0; i < 2; i++)
            {
                string reply = i == 0
                    ? Request(HttpMethod.Get, "/sapi/v1/capital/deposit/hisrec", "status=1")
                    : Request(HttpMethod.Get, "/sapi/v1/capital/withdraw/history", "status=6");
                try
                {
                    // A missing or non-array reply skips that kind only; the other is still
                    // fetched.
                    if (reply == null || !reply.StartsWith("["))
                        continue;
                    var items = new Dictionary<string, HistoryItem>();
                    foreach (Transfer t in JsonConvert.DeserializeObject<Transfer[]>(reply))
                    {
                        // Both kinds become UTC times before formatting, so their createdAt
                        // strings have the same form.
                        DateTime time = i == 0
                            ? DateTimeOffset.FromUnixTimeMilliseconds(t.InsertTime).UtcDateTime
                            : DateTime.ParseExact(t.ApplyTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                        string createdAt = Balance.DateTimeISO(time);
                        // The key is the MD5 of id and ISO time, the same for the same record on
                        // each run; a repeated key overwrites.
                        items[ComputeMd5(t.Id + createdAt)] = new HistoryItem
                        {
                            amount = t.Amount,
                            symbol = t.Coin.ToUpper(),
                            createdAt = createdAt,
                            type = i == 0 ? "deposit" : "withdrawal"
                        };
                    }
                    // A kind with no items stays null.
                    if (items.Count > 0)
                        result[i] = JsonSerialize.Serialize(items);
                }
                catch (Exception e)
                {
                    SayError(e, nameof(GetDepositsWithdrawals));
                }
            }
            // Set after every attempt, even when both requests failed.
            historySent = DateTime.Now;
            // Null when neither kind had items.
            return result[0] != null || result[1] != null ? result : null;
        }
    }
}
