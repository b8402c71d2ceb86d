using SolnoDex.models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace SolnoDex.api
{
    /// <summary>
    /// Adapter for the exchange's spot REST API v3. Private requests carry the HS256 Authorization
    /// header. Orders are known by the client order id the exchange assigns when placing them, which
    /// is the id the order, cancel and history requests take.
    /// </summary>
    internal class HitBTCUtils : StockAPI
    {
        private const string API_URL = "https://api.hitbtc.com/api/3/";
        private const int ORDER_NOT_FOUND = 20002;
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();
        private Dictionary<string, SymbolRules> rules;
        private DateTime lastTimeGetRules;

        public override string ExchangeName => "HTBT";

        public HitBTCUtils()
        {
            client = new HttpClient { BaseAddress = new Uri(API_URL) };
        }

        private struct SymbolRules
        {
            [JsonProperty("base_currency")] public string BaseCcy { get; set; }
            public string Status { get; set; }
            /// <summary>
            /// The quantity step, which is also the smallest quantity.
            /// </summary>
            [JsonProperty("quantity_increment")] public decimal QuantityIncrement { get; set; }
            [JsonProperty("tick_size")] public decimal TickSize { get; set; }
        }

        private struct Order
        {
            [JsonProperty("client_order_id")] public string ClientOrderId { get; set; }
            public string Side { get; set; }
            public decimal Price { get; set; }
            [JsonProperty("price_average")] public decimal PriceAverage { get; set; }
            [JsonProperty("quantity_cumulative")] public decimal ExecutedQty { get; set; }
            /// <summary>
            /// The filled quantity, negative for a sell.
            /// </summary>
            internal decimal SignedExecutedQty => Side == "sell" ? -ExecutedQty : ExecutedQty;
        }

        private struct BalanceItem
        {
            public string Currency { get; set; }
            public decimal Available { get; set; }
            public decimal Reserved { get; set; }
        }

        private struct Transaction
        {
            public string Id { get; set; }
            [JsonProperty("created_at")] public DateTimeOffset CreatedAt { get; set; }
            public string Type { get; set; }
            public TransactionNative Native { get; set; }
        }

        private struct TransactionNative
        {
            public string Currency { get; set; }
            public decimal Amount { get; set; }
        }

        private void Say(string pMessage)
        {
            log.Trace(pMessage);
            Console.WriteLine(pMessage);
            OnMessage?.Invoke(this, new StringEventArgs { Data = pMessage });
        }

        private void SayError(Exception pException, string pMethodName)
        {
            var message = pMethodName + ": " + pException.Message + " / " + pException.InnerException;
            log.Error(pException, message);
            Console.WriteLine(message);
            OnMessage?.Invoke(this, new StringEventArgs { Data = message });
        }

        private string CreateSignature(string pMessage)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(pMessage))).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Sends one request and returns the body as the exchange answered it, error replies included.
        /// A signed request carries "HS256 " + base64(key:signature:timestamp), where the signature is
        /// the hex HMAC-SHA256 of method + path with query + body + timestamp in milliseconds.
        /// </summary>
        private string Send(HttpMethod pMethod, string pPath, string pQuery = null, string pBody = null, bool pSigned = true)
        {
            string path = string.IsNullOrEmpty(pQuery) ? pPath : pPath + "?" + pQuery;
            using (var request = new HttpRequestMessage(pMethod, path))
            {
                if (pBody != null)
                    request.Content = new StringContent(pBody, Encoding.UTF8, "application/x-www-form-urlencoded");
                if (pSigned)
                {
                    string timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                    string signature = CreateSignature(pMethod.Method + new Uri(client.BaseAddress, path).PathAndQuery + pBody + timestamp);
                    request.Headers.Authorization = new AuthenticationHeaderValue("HS256",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(Apikey + ":" + signature + ":" + timestamp)));
                }
                using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
                {
                    string result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    Say(pMethod.Method + " " + path + "> " + result.Substring(0, Math.Min(result.Length, 300)));
                    return result;
                }
            }
        }

        /// <summary>
        /// Sends the request and parses the reply. It returns null when there is no reply, or when the
        /// reply is the exchange's error, whose code then goes to pErrorCode (0 otherwise).
        /// </summary>
        private JToken Request(out int pErrorCode, HttpMethod pMethod, string pPath, string pQuery = null, string pBody = null, bool pSigned = true)
        {
            pErrorCode = 0;
            if (pSigned && (string.IsNullOrWhiteSpace(Apikey) || string.IsNullOrWhiteSpace(Secret)))
                return null;
            try
            {
                JToken token = JToken.Parse(Send(pMethod, pPath, pQuery, pBody, pSigned));
                if (token is JObject && token["error"] != null)
                {
                    pErrorCode = int.TryParse(token.SelectToken("error.code")?.ToString(), out int code) ? code : -1;
                    return null;
                }
                return token;
            }
            catch (Exception e)
            {
                SayError(e, pMethod.Method + " " + pPath);
                return null;
            }
        }

        private string Symbol(string pQP)
        {
            return GetSymbol(pQP).Replace("_", "").Replace("-", "").ToUpper();
        }

        /// <summary>
        /// The trading rules of the working symbols whose base coin is in Balance.Currencies, from the
        /// public symbol list. They are kept for a day; a failed or empty load is tried again after a
        /// minute.
        /// </summary>
        private SymbolRules? GetRules(string pSymbol)
        {
            double minutes = (DateTime.Now - lastTimeGetRules).TotalMinutes;
            if ((rules == null && minutes > 1) || minutes > 1440)
            {
                lastTimeGetRules = DateTime.Now;
                if (Request(out _, HttpMethod.Get, "public/symbol", null, null, false) is JObject token)
                {
                    rules = token.ToObject<Dictionary<string, SymbolRules>>()
                        .Where(x => x.Value.Status == "working" && Balance.Currencies.Contains(x.Value.BaseCcy))
                        .ToDictionary(x => x.Key, x => x.Value);
                    if (rules.Count == 0)
                        rules = null;
                }
            }
            if (rules != null && rules.TryGetValue(pSymbol, out SymbolRules result))
                return result;
            return null;
        }

        /// <summary>
        /// The spot balances, or null when the exchange did not give them.
        /// </summary>
        private BalanceItem[] ReadBalances()
        {
            JToken token = Request(out _, HttpMethod.Get, "spot/balance");
            return token is JArray ? token.ToObject<BalanceItem[]>() : null;
        }

        /// <summary>
        /// A positive pVolume buys and a negative one sells. With known rules the quantity is floored
        /// to the step, so no more is sent than was asked for, and the price is rounded to the tick.
        /// </summary>
        private string PlaceOrder(string pQP, decimal pVolume, decimal pPrice)
        {
            try
            {
                string symbol = Symbol(pQP);
                decimal volume = Math.Abs(pVolume), price = pPrice;
                SymbolRules? r = GetRules(symbol);
                if (r.HasValue && r.Value.QuantityIncrement > 0)
                    volume = Math.Floor(volume / r.Value.QuantityIncrement) * r.Value.QuantityIncrement;
                if (r.HasValue && r.Value.TickSize > 0)
                    price = Math.Round(price / r.Value.TickSize) * r.Value.TickSize;
                if (volume <= 0)
                    return null;
                // The order is recorded with the quantity sent, so a full fill matches it.
                decimal signedVolume = pVolume > 0 ? volume : -volume;

                JToken token = Request(out _, HttpMethod.Post, "spot/order", null,
                    "symbol=" + symbol + "&side=" + (pVolume > 0 ? "buy" : "sell") + "&type=limit&time_in_force=GTC&quantity=" +
                    volume.ToString(CultureInfo.InvariantCulture) + "&price=" + price.ToString(CultureInfo.InvariantCulture));
                if (token is JObject)
                {
                    Order order = token.ToObject<Order>();
                    if (!string.IsNullOrWhiteSpace(order.ClientOrderId))
                    {
                        QPItem.AssignOrder(ExchangeName, order.ClientOrderId, pPrice, pQP, signedVolume, order.SignedExecutedQty, null);
                        return order.ClientOrderId;
                    }
                }
            }
            catch (Exception e)
            {
                SayError(e, "PlaceOrder " + pQP);
            }
            return null;
        }

        internal override string Buy(string pQP, decimal pVolume, decimal pPrice)
        {
            return PlaceOrder(pQP, pVolume, pPrice);
        }

        internal override string Sell(string pQP, decimal pVolume, decimal pPrice)
        {
            return PlaceOrder(pQP, -pVolume, pPrice);
        }

        /// <summary>
        /// Reads the active order, or the order history once it is no longer active. An order found
        /// in neither is marked unknown. Without an answer it throws.
        /// </summary>
        internal override decimal OrderExecution(QPItem pOrder)
        {
            JToken token = Request(out int error, HttpMethod.Get, "spot/order/" + pOrder.OrderID);
            if (error == ORDER_NOT_FOUND)
            {
                token = Request(out error, HttpMethod.Get, "spot/history/order", "client_order_id=" + pOrder.OrderID);
                if (token is JArray list)
                {
                    if (list.Count == 0)
                    {
                        pOrder.UnknownOrderSent = true;
                        return 0;
                    }
                    token = list[0];
                }
            }
            if (!(token is JObject))
                throw new Exception("OrderExecution " + pOrder.OrderID + ": no answer");

            Order order = token.ToObject<Order>();
            if (order.ExecutedQty != 0)
                pOrder.Price = order.PriceAverage > 0 ? order.PriceAverage : order.Price;
            return order.SignedExecutedQty;
        }

        internal override bool CancelOrder(QPItem pOrder)
        {
            JToken token = Request(out int error, HttpMethod.Delete, "spot/order/" + pOrder.OrderID);
            if (error == ORDER_NOT_FOUND)
            {
                pOrder.UnknownOrderSent = true;
                return false;
            }
            return token is JObject;
        }

        /// <summary>
        /// Every coin of Balance.Currencies gets an entry, zero when the exchange lists none of it.
        /// </summary>
        internal override bool GetBalances()
        {
            Connected = false;
            try
            {
                BalanceItem[] coins = ReadBalances();
                if (coins != null)
                {
                    Connected = true;
                    var balances = new Dictionary<string, BalanceElements>();
                    foreach (string currency in Balance.Currencies)
                    {
                        BalanceItem coin = coins.FirstOrDefault(x => x.Currency?.ToUpper() == currency);
                        balances[currency] = new BalanceElements { free = coin.Available, locked = coin.Reserved };
                    }
                    Balance.Assets[ExchangeName] = new ExchangeBalances { balances = balances, updatedAt = Balance.DateTimeISO() };
                }
            }
            catch (Exception e)
            {
                SayError(e, "GetBalances");
            }
            return Connected;
        }

        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable)
        {
            pAvailable = 0;
            BalanceItem[] coins = ReadBalances();
            Connected = coins != null;
            if (coins != null)
                pAvailable = coins.FirstOrDefault(x => x.Currency?.ToUpper() == pSymbol.ToUpper()).Available;
            return pAvailable >= pNeededVolume;
        }

        /// <summary>
        /// With known rules the volume must reach the symbol's quantity step, which is its smallest
        /// quantity. Otherwise the base rule applies.
        /// </summary>
        internal override bool VolumeIsGood(string pSymbol, decimal pVolume, decimal pPrice)
        {
            SymbolRules? r = GetRules(Symbol(pSymbol));
            if (r.HasValue && r.Value.QuantityIncrement > 0)
                return pVolume >= r.Value.QuantityIncrement && pPrice > 0;
            return base.VolumeIsGood(pSymbol, pVolume, pPrice);
        }

        public override bool IsAlive(string pKey, string pSecret, string pPassphrase)
        {
            Connected = false;
            if (KeysChanged(pKey, pSecret))
                BalancesSent = false;
            Connected = ReadBalances() != null;
            return Connected;
        }

        /// <summary>
        /// Successful deposits and withdrawals of the wallet, keyed by the MD5 of id plus time.
        /// </summary>
        public override string[] GetDepositsWithdrawals()
        {
            if (CanGetHistory())
            {
                if (Request(out _, HttpMethod.Get, "wallet/transactions", "types=DEPOSIT,WITHDRAW&statuses=SUCCESS&limit=1000") is JArray token)
                {
                    historySent = DateTime.Now;
                    Transaction[] transactions = token.ToObject<Transaction[]>();
                    string[] types = { "DEPOSIT", "WITHDRAW" }, names = { "deposit", "withdrawal" };
                    var result = new string[2];
                    for (int i = 0; i < 2; i++)
                    {
                        var items = new Dictionary<string, HistoryItem>();
                        foreach (Transaction t in transactions.Where(x => x.Type == types[i]))
                        {
                            string createdAt = Balance.DateTimeISO(t.CreatedAt.UtcDateTime);
                            items[ComputeMd5(t.Id + createdAt)] = new HistoryItem { amount = t.Native.Amount, symbol = t.Native.Currency, createdAt = createdAt, type = names[i] };
                        }
                        if (items.Count > 0)
                            result[i] = JsonSerialize.Serialize(items);
                    }
                    if (result[0] != null || result[1] != null)
                        return result;
                }
            }
            return null;
        }

        /// <summary>
        /// The account's recent spot orders and trades as the exchange answers them, or the error.
        /// </summary>
        internal string OrdersHistory()
        {
            try
            {
                return Send(HttpMethod.Get, "spot/history/order", "limit=100") + "\n" + Send(HttpMethod.Get, "spot/history/trade", "limit=100");
            }
            catch (Exception e)
            {
                return e.Message + " / " + e.InnerException?.ToString();
            }
        }

        internal override event EventHandler<StringEventArgs> OnMessage;
    }
}
