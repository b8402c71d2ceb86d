/*
 * Implements a trading adapter on top of StockAPI that places, queries and cancels orders on the
 * exchange's REST API and reads account balances. Every signed call goes through PostRequest. On
 * first use, PostRequest lazily creates the HttpClient and loads per-symbol filters, then spaces
 * requests out, sorts the parameters, appends a nonce and signs the query with HMAC-SHA256. Buy
 * and Sell both funnel into PlaceOrder, which rounds to the symbol's precision and records the
 * order through QPItem.AssignOrder. OrderExecution and CancelOrder later look that order up
 * through OrderExecutionToOrder, and fees from filled buys update volumeFeeMultiplier, which
 * scales later buy quantities.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SolnoDex.api
{
    class BitForexUtils : StockAPI, IDisposable
    {
        private const string APIENDPOINT = "/api/v1/";

        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts at DateTime.MinValue, so the first request is never delayed; PostRequest updates
        /// it before each call.
        /// </summary>
        private DateTime lastRequestTime;

        /// <summary>
        /// Chosen by GetBalances and cleared when the keys change; while set, IsAlive queries only
        /// this one currency instead of all accounts.
        /// </summary>
        private string currencyToCheckIsAlive;

        /// <summary>
        /// Filled from the "data" array of market/symbols; Json.NET matches these property names to
        /// the JSON fields without regard to case.
        /// </summary>
        internal struct ExchangeInfo
        {
            public int PricePrecision { get; set; }
            public int AmountPrecision { get; set; }
            public decimal MinOrderAmount { get; set; }
            public string Symbol { get; set; }
        }
        /// <summary>
        /// Stays null until CreateConnection loads it, or if loading fails; it then holds only the
        /// symbols of tracked currencies.
        /// </summary>
        private ExchangeInfo[] Filters;

        public override string ExchangeName
        {
            get { return "BTFX"; }
        }

        // https://github.com/bitforexapi/BitForex-API-Docs/wiki/trade
        private string PlaceOrder(string pSymbol, decimal pVolume, decimal pPrice)
        {
            // Positive volume sends tradeType "1"; zero or negative volume sends "2", which is the
            // path Sell takes.
            string symbol = GetSymbol(pSymbol), tradeType = (pVolume > 0) ? "1" : "2";

            decimal price = pPrice;
            decimal quantity = Math.Abs(pVolume);
            // Only buys are scaled, so that the amount left after the fee is close to the amount
            // requested: 10 / 0.999 gives 10.01001…, which becomes 10.01 at precision 2.
            if (this.volumeFeeMultiplier > 0 && pVolume > 0)
            {
                quantity /= volumeFeeMultiplier;
            }

            if (Filters != null && Filters.Length > 0)
            {
                try
                {
                    // An unknown symbol yields a default struct whose precisions are 0, so no
                    // rounding happens; Math.Round on decimals rounds half to even.
                    ExchangeInfo filter = Filters.FirstOrDefault(x => x.Symbol == symbol);
                    int amountPrecision = filter.AmountPrecision;
                    if (amountPrecision > 0)
                    {
                        quantity = Math.Round(quantity, amountPrecision);
                    }
                    int pricePrecision = filter.PricePrecision;
                    if (pricePrecision > 0)
                    {
                        price = Math.Round(price, pricePrecision);
                    }
                }
                catch { }
            }

            // The parameter string must start with "&" because PostRequest appends it directly
            // after accessKey; the call blocks until the async request finishes.
            string result = PostRequest("trade/placeOrder",
                "&amount=" + quantity.ToString(CultureInfo.InvariantCulture) + "&price=" + price.ToString(CultureInfo.InvariantCulture) + "&symbol=" + symbol + "&tradeType=" + tradeType
            ).GetAwaiter().GetResult();

            // A response is parsed only if it mentions orderId; the "data" object is re-parsed
            // from text before orderId is read.
            if (!String.IsNullOrEmpty(result) && result.Contains("orderId"))
            {
                try
                {
                    dynamic jObj = JObject.Parse(result);
                    dynamic data = JObject.Parse(jObj.SelectToken("$.data").ToString());
                    string id = data.SelectToken("$.orderId").ToString();
                    if (!String.IsNullOrEmpty(id))
                    {
                        // Records the caller's original price and signed volume, not the rounded
                        // or fee-scaled values that were sent.
                        models.QPItem.AssignOrder(this.ExchangeName, id, pPrice, pSymbol, pVolume, 0m, null);
                        return id;
                    }
                }
                catch (Exception oex)
                {
                    SayError(oex, "PlaceOrder");
                }
            }
            // Null means the request failed, the response had no orderId, or parsing threw.
            return null;
        }

        // https://github.com/bitforexapi/BitForex-API-Docs/wiki/market#get-the-basic-information-of-all-symbols
        private async Task<ExchangeInfo[]> GetExchangeInfo()
        {
            try
            {
                // Unsigned GET, resolved relative to the client's BaseAddress.
                dynamic jObj = JObject.Parse(await (await client.GetAsync(APIENDPOINT + "market/symbols")).Content.ReadAsStringAsync());
                var symbols = JsonConvert.DeserializeObject<ExchangeInfo[]>((jObj.SelectToken("$.data")).ToString());
                // Keeps only "coin-usdt-" plus a tracked currency in lower case; for example,
                // currency "BTC" keeps "coin-usdt-btc".
                return ((ExchangeInfo[])symbols).Where(x => models.Balance.Currencies.Any(i => x.Symbol == "coin-usdt-" + i.ToLower())).ToArray();
            }
            catch (Exception ex)
            {
                log.Error(ex, "GetExchangeInfo: " + ex.Message + " / " + ex.InnerException);
            }
            return null;
        }

        private async Task CreateConnection()
        {
            try
            {
                // A client and the filters are created only once; if GetExchangeInfo returns null,
                // Filters stays null and is not loaded again, because the client now exists.
                if (client == null)
                {
                    client = new HttpClient { BaseAddress = new Uri("https://api.bitforex.com") };
                    Filters = await GetExchangeInfo();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "CreateConnection: " + ex.Message + " / " + ex.InnerException);
            }
        }

        /// <summary>
        /// The hash bytes become lowercase hex: BitConverter produces "AB-CD", which turns into
        /// "abcd"; any exception yields an empty signature.
        /// </summary>
        private string CreateSignature(string queryString, string secret)
        {
            try
            {
                byte[] key = Encoding.UTF8.GetBytes(secret);
                byte[] data = Encoding.UTF8.GetBytes(queryString);

                using (HMACSHA256 mac = new HMACSHA256(key))
                return BitConverter.ToString(mac.ComputeHash(data)).Replace("-", "").ToLower();
            }
            catch { }
            return "";
        }

        private async Task<string> PostRequest(string pMethod, string pParameters)
        {
            await CreateConnection();
            // If the last request was 0.3 s ago, the wait is min(700, 500) = 500 ms, so the pause
            // never exceeds half a second; Thread.Sleep blocks the calling thread.
            double elapsed = (DateTime.Now - this.lastRequestTime).TotalSeconds;
            if (elapsed < 1)
            {
                System.Threading.Thread.Sleep((int)Math.Min(1000 - 1000 * elapsed, 500));
            }
            this.lastRequestTime = DateTime.Now;
            try
            {
                // For example, "accessKey=K&amount=1&symbol=s&nonce=N" is split on '&', sorted
                // alphabetically and joined again behind the path and "?"; a null parameter string
                // leaves only accessKey and nonce; the nonce is milliseconds since the Unix epoch
                // in UTC.
                string query = APIENDPOINT + pMethod + "?" + String.Join("&", ("accessKey=" + this.Apikey + pParameters + "&nonce=" + ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString()).Split('&').OrderBy(x => x));
                // The signature covers the path plus the sorted query and is appended last, so it
                // is not part of the sort; the POST has no body.
                HttpResponseMessage response = await client.PostAsync(query + "&signData=" + CreateSignature(query, this.Secret), null);
                // A non-success status code falls through to the empty-string return.
                if (response.IsSuccessStatusCode)
                {
                    byte[] data = await response.Content.ReadAsByteArrayAsync();
                    string result = Encoding.UTF8.GetString(data, 0, data.Length);
                    Say(pMethod + pParameters + "> " + result);
                    string compact = result.Replace(" ", "").Replace("\"", "");
                    // With spaces and quotes stripped, this response makes the method wait 2 s and
                    // repeat the same call, which builds a fresh nonce and signature.
                    if (compact.Contains("success:false") && compact.Contains("code:10204"))
                    {
                        System.Threading.Thread.Sleep(2000);
                        return await PostRequest(pMethod, pParameters);
                    }
                    return result;
                }
            }
            catch (Exception x)
            {
                SayError(x, "PostRequest " + pMethod);
            }
            // Callers treat an empty string as a failed request.
            return "";
        }

        /// <summary>
        /// Writes the full text to the console but passes at most 220 characters to the trace log
        /// and to OnMessage.
        /// </summary>
        private void Say(string pMessage)
        {
            if (!String.IsNullOrEmpty(pMessage))
            {
                Console.WriteLine(pMessage);
                string message = pMessage.Substring(0, Math.Min(220, pMessage.Length));
                log.Trace(message);
                if (this.OnMessage != null)
                {
                    this.OnMessage(this, new StringEventArgs { Data = message });
                }
            }
        }

        private void SayError(Exception pException, string pMethodName)
        {
            string message = pMethodName + ": " + pException.Message + " / " + pException.InnerException;
            log.Error(pException, message);
            Console.WriteLine(message);
            if (this.OnMessage != null)
            {
                this.OnMessage(this, new StringEventArgs { Data = message });
            }
        }

        // https://github.com/bitforexapi/BitForex-API-Docs/wiki/trade#query-order-details
        internal struct Order {
            public int OrderState { get; set; }
            public int TradeType { get; set; }
            [JsonProperty("lastTime")]
            public long UpdateTime { get; set; }
            [JsonProperty("dealAmount")]
            public decimal ExecutedQty { get; set; }
            public decimal OrderAmount { get; set; }

            public decimal AvgPrice { get; set; }

            public decimal TradeFee { get; set; }

            internal DateTime Timestamp
            {
                // Converts UpdateTime from Unix milliseconds to local time.
                get { return (DateTimeOffset.FromUnixTimeMilliseconds(this.UpdateTime)).LocalDateTime; }
            }

            internal string Side
            {
                // Any TradeType other than 2, including 0, reads as BUY.
                get { return (this.TradeType != 2) ? "BUY" : "SELL"; }
            }
        }

        private Order OrderExecutionToOrder(models.QPItem pOrder)
        {
            // Blocks on the order-info request, using the same symbol mapping that PlaceOrder
            // used.
            string result = PostRequest("trade/orderInfo",
                "&orderId=" + pOrder.OrderID + "&symbol=" + GetSymbol(pOrder.QP)
            ).GetAwaiter().GetResult();
            try
            {
                // This code, matched as a quoted string, marks the order with UnknownOrderSent,
                // which makes CancelOrder skip it later; the method then returns a default Order.
                if (result.Contains("code\":\"4004\""))
                {
                    pOrder.UnknownOrderSent = true;
                }
                else if (result.Contains("data"))
                {
                    dynamic jObj = JObject.Parse(result);
                    return JsonConvert.DeserializeObject<Order>((jObj.SelectToken("$.data")).ToString());
                }
            }
            catch (Exception oex)
            {
                SayError(oex, "OrderExecutionToOrder " + pOrder.OrderID);
            }
            // Reached when the response has neither the code nor "data", or parsing threw.
            return new Order { };
        }

        public override string[] GetDepositsWithdrawals()
        {
            return null;
        }

        // https://github.com/bitforexapi/BitForex-API-Docs/blob/master/docs/Api.md#query-all-my-assets
        internal struct AccountDetails
        {
            /// <summary>
            /// Maps the account fields active, frozen and currency onto Free, Locked and Asset.
            /// </summary>
            [JsonProperty("active")]
            public decimal Free { get; set; }
            [JsonProperty("frozen")]
            public decimal Locked { get; set; }
            [JsonProperty("currency")]
            public string Asset { get; set; }
        }

        public override bool IsAlive(string pKey, string pSecret, string pPassphrase)
        {
            // Connected is reset first and is set again only by a balance call whose "data"
            // parses.
            Connected = false;
            if (KeysChanged(pKey, pSecret))
            {
                BalancesSent = false;
                currencyToCheckIsAlive = null;
            }
            if (currencyToCheckIsAlive == null)
            {
                // Without a probe currency, a full balance read runs and also picks the next probe
                // currency.
                GetBalances();
            }
            else
            {
                decimal balance;
                // The threshold of 99 and the boolean result are ignored here; only the side
                // effect on Connected matters, though a lower balance also logs an "Insufficient
                // balance" message.
                BalanceIsEnough(currencyToCheckIsAlive, 99, out balance);
            }
            return Connected;
        }

        internal override bool VolumeIsGood(string pSymbol, decimal pVolume, decimal pPrice)
        {
            string symbol = GetSymbol(pSymbol);
            if (Filters != null && Filters.Length > 0)
            {
                try
                {
                    ExchangeInfo filter = Filters.FirstOrDefault(x => x.Symbol == symbol);
                    // For example, with a minimum of 0.01, a volume of 0.005 fails; a missing
                    // symbol gives a minimum of 0 and falls back to the base check.
                    decimal minAmount = filter.MinOrderAmount;
                    if (minAmount > 0)
                    {
                        return (pVolume >= minAmount);
                    }
                }
                catch { }
            }
            return base.VolumeIsGood(pSymbol, pVolume, pPrice);
        }

        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable)
        {
            // Same check with the frozen amount discarded.
            return BalanceIsEnough(pSymbol, pNeededVolume, out pAvailable, out decimal frozen);
        }

        // https://blog.bitforex.com/en/bitforex-api-v1-update/#get_account_information
        // "post": "/api/v1/fund/mainAccount
        // payload: currency string that is to be queried
        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable, out decimal pFrozen)
        {
            // Outputs and Connected are cleared first, so any failure reports zero balance and a
            // disconnected state.
            pFrozen = 0;
            pAvailable = 0;
            Connected = false;
            // "USD" is asked as "usdt"; any other code, "USDT" included, is sent in lower case.
            string result = PostRequest("fund/mainAccount", "&currency=" + (pSymbol.ToUpper() == "USD" ? "usdt" : pSymbol.ToLower())).GetAwaiter().GetResult();
            if (!String.IsNullOrEmpty(result) && result.Contains("data"))
            {
                try
                {
                    dynamic jObj = JObject.Parse(result);
                    AccountDetails asset = JsonConvert.DeserializeObject<AccountDetails>((jObj.SelectToken("$.data")).ToString());
                    // Connected becomes true as soon as the data parses, even if the balance then
                    // proves too small.
                    Connected = true;
                    pFrozen = asset.Locked;
                    pAvailable = asset.Free;
                    if (pAvailable >= pNeededVolume)
                    {
                        return true;
                    }
                    Say("Insufficient balance, amount is too big: " + pNeededVolume + " " + pSymbol + ", available: " + pAvailable);
                }
                catch (Exception oex)
                {
                    SayError(oex, "BalanceIsEnough");
                }
            }
            return false;
        }

        internal override bool GetBalances()
        {
            Connected = false;
            currencyToCheckIsAlive = null;
            // A null parameter string sends only accessKey and nonce.
            string result = PostRequest("fund/allAccount", null).GetAwaiter().GetResult();
            try
            {
                dynamic jObj = JObject.Parse(result);
                dynamic data = jObj.SelectToken("$.data");
                if (data != null)
                {
                    AccountDetails[] all = JsonConvert.DeserializeObject<AccountDetails[]>(data.ToString());
                    // Compares the upper-cased asset code with the tracked currency list.
                    IEnumerable<AccountDetails> tracked = all.Where(x => models.Balance.Currencies.Contains(x.Asset.ToUpper()));
                    Connected = true;
                    Dictionary<string, models.BalanceElements> assets = new Dictionary<string, models.BalanceElements>(tracked.Count());
                    foreach (AccountDetails c in tracked)
                    {
                        // Add throws if two entries share an upper-cased code; the catch below
                        // logs it and Balance.Assets keeps its old value.
                        assets.Add(c.Asset.ToUpper(), new models.BalanceElements { free = c.Free, locked = c.Locked });
                        // The probe ends up as the last tracked asset with a positive free
                        // balance, or the first tracked asset if none has one; it is stored in the
                        // case the exchange returned.
                        if (c.Free > 0 || currencyToCheckIsAlive == null)
                        {
                            currencyToCheckIsAlive = c.Asset;
                        }
                    }
                    // The stored balances are replaced only when at least one tracked currency was
                    // found.
                    if (assets.Count > 0)
                    {
                        models.Balance.Assets[this.ExchangeName] = new models.ExchangeBalances
                        {
                            balances = assets,
                            updatedAt = models.Balance.DateTimeISO()
                        };
                    }
                }
            }
            catch (Exception oex)
            {
                SayError(oex, "GetBalances");
            }
            return Connected;
        }

        // https://github.com/bitforexapi/BitForex-API-Docs/wiki/trade
        internal override bool CancelOrder(models.QPItem pOrder)
        {
            // Orders already marked unknown are skipped and still reported as cancelled.
            if (!pOrder.UnknownOrderSent)
            {
                string parameters = "&orderId=" + pOrder.OrderID + "&symbol=" + GetSymbol(pOrder.QP);
                string result = PostRequest("trade/cancelOrder", parameters).GetAwaiter().GetResult();
                // Any "true" in the response counts as accepted; the order is then queried again,
                // and a failed query gives OrderState 0, which also throws.
                if (result.Contains("true"))
                {
                    Order order = OrderExecutionToOrder(pOrder);
                    // 3=cancelled, 4=failed
                    if (order.OrderState != 3 && order.OrderState != 4)
                    {
                        throw new Exception(result);
                    }
                }
                else
                {
                    if (result.Replace(" ", "").Replace("\"", "").Contains("code:1000"))
                    {
                        // We can assume it is canceled
                        pOrder.UnknownOrderSent = true;
                    }
                    else
                    {
                        throw new Exception(result);
                    }
                }
            }
            // Success is always reported as true; failures surface only as exceptions.
            return true;
        }

        /// <summary>
        /// Starts at 0.999 and is recomputed from the fee of each filled buy; PlaceOrder divides
        /// buy quantities by it.
        /// </summary>
        private decimal volumeFeeMultiplier = .999m;

        internal override decimal OrderExecution(models.QPItem pOrder)
        {
            Order order = OrderExecutionToOrder(pOrder);
            // TradeType 0 means OrderExecutionToOrder returned its default Order.
            if (order.TradeType == 0)
            {
                throw new Exception("OrderExecutionToOrder error");
            }
            decimal volume = 0;
            // An order counts as filled only with a positive average price; otherwise the method
            // returns 0 and changes nothing.
            if (order.AvgPrice > 0)
            {
                volume = order.ExecutedQty;
                if (order.Side == "SELL")
                {
                    volume = -volume;
                }
                else
                {
                    // The fee is taken from buys only: 10 executed with a fee of 0.01 returns
                    // 9.99, while a sell of 5 returns -5.
                    volume = volume - order.TradeFee;
                }
                pOrder.Price = order.AvgPrice;
                pOrder.Timestamp = order.Timestamp;
                if (volume > 0 && order.TradeFee > 0)
                {
                    // With the same numbers, the multiplier becomes 1 - 0.01 / 10 = 0.999.
                    this.volumeFeeMultiplier = 1 - order.TradeFee / order.ExecutedQty;
                }
                BalancesSent = false; // to register the balance after trade has been executed
            }
            return volume;
        }

        internal override string Buy(string pQP, decimal pVolume, decimal pPrice)
        {
            return PlaceOrder(pQP, pVolume, pPrice);
        }

        internal override string Sell(string pQP, decimal pVolume, decimal pPrice)
        {
            // Negating the volume makes PlaceOrder send tradeType 2 and skip the fee scaling.
            return PlaceOrder(pQP, -pVolume, pPrice);
        }

        internal override string GetSymbol(string pQP)
        {
            // Used only when no instrument list is loaded and the pair has no '-': "ETH_USD"
            // becomes "coin-usdt-eth", and "1INC_USD" becomes "coin-usdt-1inch"; a pair without
            // '_' makes Substring throw.
            if (StockAPI.Instruments == null && !pQP.Contains('-'))
            {
                string symbol = pQP.Substring(0, pQP.IndexOf('_')).ToLower();
                if (symbol == "1inc")
                {
                    symbol = "1inch";
                }
                return "coin-usdt-" + symbol;
            }
            return base.GetSymbol(pQP);
        }

        /// <summary>
        /// Raised by Say and SayError with the message text.
        /// </summary>
        internal override event EventHandler<StringEventArgs> OnMessage;
    }
}
