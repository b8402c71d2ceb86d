/*
 * Implements StockAPI for one exchange, using signed JSON POST requests over HttpClient for
 * orders, balances and transfer history, and a WebSocket subscription whose order pushes raise
 * trade and expiry events. Every REST call goes through PostRequest. PostRequest first runs
 * CreateConnection, which builds the client and refreshes the per-symbol precision filters and
 * coin configs at most once a day. It then signs the sorted parameters with HMAC-SHA256 keyed by
 * the secret. volumeFeeMultiplier is shared state: it is set from the BTC taker fee and from fees
 * seen in fills, grosses up buy quantities, and scales down executed buy volumes. IsAlive drives
 * the socket, reconnecting through Subscribe and judging health by the time since the last message
 * received after authentication.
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
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;



namespace SolnoDex.api
{
    class BithumbUtils : StockAPI
    {
        /// <summary>
        /// Guards only the one-time creation of the shared WebSocket instance in Subscribe.
        /// </summary>
        private static readonly object lockWS = new object();
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();

        const string API_URL = "https://global-openapi.bithumb.pro/openapi/v1";

        /// <summary>
        /// Time of the last socket message received while authenticated; MinValue means no
        /// heartbeat has been seen yet, so IsAlive leaves Connected alone.
        /// </summary>
        DateTime lastHB = DateTime.MinValue;
        bool isAuthenticated;
        DateTime lastTimeGetExchangeInfo;
        DateTime lastTimeError9002;
        /// <summary>
        /// Fraction of a buy that arrives after the fee is taken: 1 minus the fee rate, so a 0.001
        /// fee gives 0.999. PlaceOrder divides buy quantities by it and OrderExecution and
        /// GetVolumeToBuyWithoutFee multiply by it.
        /// </summary>
        decimal volumeFeeMultiplier = 0.999m;
        WebSocket ws;
        CoinConfig[] CoinConfigs;
        /// <summary>
        /// Per-symbol precision rules used by PlaceOrder to round price and quantity; null until
        /// the first successful config fetch.
        /// </summary>
        ExchangeInfo[] Filters;

        public override string ExchangeName => "BTHB";

        /// <summary>
        /// Returns the spot config entries for symbols formed as an upper-cased Balance.Currencies
        /// entry plus "-USDT", or null on failure or when the response lacks the expected keys.
        /// </summary>
        async Task<ExchangeInfo[]> GetExchangeInfo()
        {
            try
            {
                var response = await client.GetAsync(API_URL + "/spot/config").ConfigureAwait(false);
                var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (res.Contains("data") && res.Contains("spotConfig"))
                {
                    string data = JObject.Parse(res).SelectToken("$.data").ToString();
                    if(res.Contains("coinConfig") && res.Contains("takerFeeRate"))
                    {
                        // Errors in the coin section are swallowed here so that the spot filters
                        // are still returned when only coinConfig fails to parse.
                        try
                        {
                            string coins = JObject.Parse(data).SelectToken("$.coinConfig").ToString();
                            CoinConfigs = JsonConvert.DeserializeObject<CoinConfig[]>(coins).Where(x => Balance.Currencies.Contains(x.Name)).ToArray();
                            // FirstOrDefault on a struct yields a default value with a null Name
                            // when BTC is absent, so the Name check below leaves the multiplier
                            // unchanged in that case.
                            CoinConfig BTC = CoinConfigs.FirstOrDefault(x => x.Name == "BTC");
                            // A taker fee of 0.001 gives a multiplier of 0.999; rates of 0.01 or
                            // more are ignored and the previous multiplier is kept.
                            if(BTC.Name == "BTC" && BTC.TakerFeeRate < 0.01m)
                            {
                                volumeFeeMultiplier = 1m - BTC.TakerFeeRate;
                            }
                        }
                        catch { }
                    }
                    // Set only on a successful parse, so CreateConnection keeps retrying on every
                    // request while fetches fail.
                    lastTimeGetExchangeInfo = DateTime.Now;
                    string spot = JObject.Parse(data).SelectToken("$.spotConfig").ToString();
                    return JsonConvert.DeserializeObject<ExchangeInfo[]>(spot).Where(x => Balance.Currencies.Any(i => x.Symbol == i.ToUpper() + "-USDT")).ToArray();
                }
            }
            catch (Exception e)
            {
                SayError(e, "GetExchangeInfo");
            }
            return null;
        }

        /// <summary>
        /// HMAC-SHA256 keyed with the UTF-8 bytes of Secret; the result is always 32 bytes.
        /// </summary>
        byte[] GetHashSHA256(string pContent)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(pContent);
                return hmac.ComputeHash(byteArray);
            }
        }

        string CreateSignature(string pContent)
        {
            try
            {
                // BitConverter gives pairs like "AB-CD"; stripping dashes and lower-casing yields
                // the 64-character lowercase hex signature.
                return BitConverter.ToString(GetHashSHA256(pContent)).Replace("-", "").ToLower();
            }
            catch { }
            // An empty signature is sent when hashing throws, for example when Secret is null and
            // the key bytes cannot be produced.
            return "";
        }

        private async Task CreateConnection()
        {
            try
            {
                if (client == null)
                {
                    client = new HttpClient()
                    {
                        BaseAddress = new Uri(API_URL)
                    };
                }

                // Refreshes the filters when none are loaded or the last successful fetch is more
                // than one day old; a failed fetch stores null, so the next request tries again.
                if (Filters == null || Filters.Length==0 || (DateTime.Now - lastTimeGetExchangeInfo).TotalDays > 1) Filters = await GetExchangeInfo().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                SayError(e, "CreateConnection");
            }
        }

        /// <summary>
        /// Echoes to the console and OnMessage every time, but writes to the trace log selectively.
        /// </summary>
        void Say(string pMessage)
        {
            var preLog = pMessage;
            Console.WriteLine(pMessage);
            OnMessage?.Invoke(this, new StringEventArgs() { Data = pMessage });
            // A message carrying "9002" is logged at most once per hour, with the API key
            // appended; repeats within that hour return before log.Trace.
            if (pMessage.Contains("\"9002\""))
            {
                if((DateTime.Now - lastTimeError9002).TotalHours > 1)
                {
                    lastTimeError9002 = DateTime.Now;
                    preLog += " " + Apikey;
                }
                else return;
            }
            log.Trace(preLog);
        }
        void SayError(Exception pException, string pMethodName)
        {
            if (pException == null)
            {
                Say(pMethodName); return;
            }
            // The inner exception's full text is appended when present; when it is null the
            // message ends with " / ".
            var message = pMethodName + ": " + pException.Message + " / " + pException.InnerException?.ToString();
            log.Error(pException, message);
            Console.WriteLine(message);
            OnMessage?.Invoke(this, new StringEventArgs() { Data = message });
        }





        /// <summary>
        /// Sends a signed POST to the given path and returns the raw body, or "" when anything
        /// throws. Callers detect failure by the absence of "data" in the result.
        /// </summary>
        string PostRequest(string pMethod, string pParameters)
        {
            // Runs synchronously so that client and Filters exist before the request is built.
            CreateConnection().GetAwaiter().GetResult();
            try
            {
                // Appending "000" multiplies the seconds count by 1000, giving a millisecond
                // timestamp whose millisecond part is always zero.
                var timestamp = Balance.GetSeconds().ToString() + "000";
                // The four fixed fields are kept in a SortedSet so that, once the caller's fields
                // are added, the signed string lists every key=value pair in sorted order.
                SortedSet<string> lsParams = new SortedSet<string>() { "apiKey=" + Apikey, "msgNo=" + 1234567890.ToString(), "timestamp=" + timestamp, "version=V1.0.0" };

                // Turns the JSON fragment into key=value pairs: "orderId":"5","symbol":"TRX-USDT"
                // becomes orderId=5 and symbol=TRX-USDT. The quote and colon rewriting applies to
                // values too.
                var arrParams = pParameters?.Replace("\"", "").Replace(":", "=").Split(',');
                if (arrParams != null)
                    foreach (var oneparam in arrParams)
                    {
                        lsParams.Add(oneparam);
                    }
                // For the cancel example the signed text reads
                // apiKey=…&msgNo=1234567890&orderId=5&symbol=TRX-USDT&timestamp=…&version=V1.0.0.
                string stringToSign = string.Join("&", lsParams);

                // The body splices pParameters in raw between apiKey and msgNo, so callers must
                // pass a valid comma-separated JSON member list with no surrounding braces.
                var queryBody = new StringContent("{\"apiKey\" : \"" + Apikey + "\"," + pParameters +
                    ",\"msgNo\":\"1234567890\",\"timestamp\":" + timestamp + ",\"version\":\"V1.0.0\",\"signature\": \"" + CreateSignature(stringToSign) + "\"}");
                queryBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                var res = client.PostAsync(API_URL + pMethod, queryBody).GetAwaiter().GetResult();
                var result = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (!string.IsNullOrWhiteSpace(result))
                {
                    // Only the first 250 characters of a non-empty response are echoed; blank
                    // responses are returned without any output.
                    Say($"Post {pMethod}> {result.Substring(0, Math.Min(result.Length, 250))}");
                    return result;
                }
                else return result;
            }
            catch (Exception e)
            {
                SayError(e, $"PostRequest {pMethod}{pParameters}");
            }
            return "";
        }
        /// <summary>
        /// Shared by Buy and Sell: the sign of pVolume selects the side, and a positive volume is
        /// grossed up by the fee so the net amount received matches the request.
        /// </summary>
        string PlaceOrder(string pSymbol, decimal pVolume, decimal pPrice)
        {
            try
            {
                string side = pVolume > 0 ? "buy" : "sell";

                decimal volume = Math.Abs(pVolume);
                // Buying 10 with a multiplier of 0.999 orders 10 / 0.999 ≈ 10.01001 before
                // rounding.
                if (volumeFeeMultiplier > 0 && pVolume > 0) volume = volume / volumeFeeMultiplier;

                var symbol = GetSymbol(pSymbol);
                var price = pPrice.ToString(CultureInfo.InvariantCulture);

                if (Filters != null)
                {
                    var filter = Filters.FirstOrDefault(x => x.Symbol == symbol);
                    // A symbol without a filter gives a default struct with a null Symbol, so the
                    // price then stays in its invariant default format and the volume is left
                    // unrounded.
                    if (filter.Symbol == symbol)
                    {
                        price = pPrice.ToString("F" + filter.PricePrecision, CultureInfo.InvariantCulture);
                        var divisor = (int)Math.Pow(10, filter.AmountPrecision);
                        // With AmountPrecision 2 the divisor is 100, so 10.01001 becomes
                        // Floor(1001.001) / 100 = 10.01. Flooring never rounds the quantity up.
                        volume = Math.Floor(volume * divisor) / divisor;
                    }
                }

                // Rounding can bring a tiny quantity down to 0; no request is sent then and null
                // is returned.
                if (volume > 0)
                {
                    var result = PostRequest("/spot/placeOrder", "\"price\":\"" + price + "\",\"quantity\":\"" + volume.ToString(CultureInfo.InvariantCulture) + "\",\"side\":\"" + side + "\",\"symbol\":\"" + symbol + "\",\"type\":\"limit\"");

                    if (!string.IsNullOrWhiteSpace(result) && result.Contains("\"data\"") && result.Contains("\"orderId\""))
                    {
                        result = JObject.Parse(result).SelectToken("$.data").ToString();
                        var orderId = JObject.Parse(result).SelectToken("$.orderId").ToString();

                        if (!string.IsNullOrWhiteSpace(orderId))
                        {
                            // Registers the order with the original signed pVolume and pPrice, not
                            // with the rounded values that were sent.
                            QPItem.AssignOrder(ExchangeName, orderId, pPrice, pSymbol, pVolume);
                            return orderId;
                        }
                    }
                }
            }
            catch (Exception e) { SayError(e, "PlaceOrder"); }
            return null;
        }

        public struct AccountDetails
        {
            /// <summary>
            /// The exchange's "count" field is read as the free balance; Frozen is bound by
            /// property name.
            /// </summary>
            [JsonProperty("count")]
            public decimal Free { get; set; }
            public decimal Frozen { get; set; }
            [JsonProperty("coinType")]
            public string Asset { get; set; }
        }

        internal struct TransferHistory
        {
            public int Status { get; set; }
            [JsonProperty("createTime")]
            public long Timestamp { get; set; }
            [JsonProperty("quantity")]
            public decimal Amount { get; set; }
            [JsonProperty("coinType")]
            public string Asset { get; set; }
            public string TxId { get; set; }
            /// <summary>
            /// Converts the millisecond Timestamp to UTC before formatting it through
            /// Balance.DateTimeISO.
            /// </summary>
            internal string CreatedAt => Balance.DateTimeISO(DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).UtcDateTime);
        }

        internal struct Order
        {
            [JsonProperty("createTime")]
            public long Transaction_date { get; set; }
            /// <summary>
            /// Milliseconds since the Unix epoch, converted to the machine's local time.
            /// </summary>
            internal DateTime Timestamp => DateTimeOffset.FromUnixTimeMilliseconds(Transaction_date).LocalDateTime;
            public decimal Total { get; set; }
            public decimal AvgPrice { get; set; }
            [JsonProperty("tradedNum")]
            public decimal ExecutedQty { get; set; }
            public decimal Fee { get; set; }
            public string FeeType { get; set; }
            public string OId { get; set; }
            public string TxId { get; set; }
            public string Symbol { get; set; }
            public string Side { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// Order push from the socket; unlike Order, the filled quantity comes from "dealQuantity",
        /// and DealPrice and DealVolume describe the fill itself.
        /// </summary>
        internal struct OrderWS
        {
            [JsonProperty("createTime")]
            public long Transaction_date { get; set; }
            internal DateTime Timestamp => DateTimeOffset.FromUnixTimeMilliseconds(Transaction_date).LocalDateTime;
            public decimal Total { get; set; }
            public decimal AvgPrice { get; set; }
            [JsonProperty("dealQuantity")]
            public decimal ExecutedQty { get; set; }
            public decimal DealPrice { get; set; }
            public decimal DealVolume { get; set; }
            public decimal Fee { get; set; }
            public string FeeType { get; set; }
            public string OId { get; set; }
            public string TxId { get; set; }
            public string Symbol { get; set; }
            public string Side { get; set; }
            public string Status { get; set; }
        }

        struct ExchangeInfo
        {
            public int[] Accuracy { get; set; }
            /// <summary>
            /// Accuracy holds price precision first and amount precision second: [4, 2] means
            /// prices with 4 decimals and quantities floored to 2. Missing entries count as 0.
            /// </summary>
            public int PricePrecision => Accuracy == null || Accuracy.Length == 0 ? 0 : Accuracy[0];
            public int AmountPrecision => Accuracy == null || Accuracy.Length < 2 ? 0 : Accuracy[1];
            public string Symbol { get; set; }
        }

        struct CoinConfig
        {
            [JsonProperty("minTxAmt")]
            public decimal MinQuantity { get; set; }
            public decimal TakerFeeRate { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Creates the socket once, then on each call reconnects it if it is not alive, signing the
        /// handshake headers with the same HMAC as REST requests.
        /// </summary>
        void Subscribe()
        {
            try
            {
                lock (lockWS)
                {
                    if (ws == null)
                    {
                        ws = new WebSocket("wss://global-api.bithumb.pro/message/realtime?subscribe=ORDER");
                        ws.Log.Level = WebSocketSharp.LogLevel.Info;
                        ws.OnMessage += Ws_OnMessage;
                        ws.EmitOnPing = true;
                        ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                    }
                }
                if (!ws.IsAlive)
                {
                    // Authentication is cleared until the server's "00002" reply arrives, and
                    // BalancesSent is reset for the new session.
                    isAuthenticated = false;
                    BalancesSent = false;
                    var timestamp = Balance.GetSeconds().ToString() + "000";
                    ws.CustomHeaders = new Dictionary<string, string>()
                    {
                        { "apiKey", Apikey },
                        { "apiTimestamp", timestamp},
                        { "apiSignature", CreateSignature("/message/realtime" + timestamp + Apikey) }
                    };

                    ws.Connect();

                    if (ws.IsAlive)
                    {
                        // The background loop pings every 27 seconds, but only after
                        // authentication, and ends once the socket stops being alive.
                        Task.Factory.StartNew(() =>
                        {
                            while (ws.IsAlive)
                            {
                                if (isAuthenticated)
                                {
                                    try
                                    {
                                        ws.SendAsync("{\"cmd\":\"ping\"}", null);
                                    }
                                    catch { }
                                }
                                Thread.Sleep(27000);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                SayError(e, "Subscribe");
            }
        }

        /// <summary>
        /// Handles every socket message: the login reply, order pushes, and heartbeat tracking used
        /// by IsAlive.
        /// </summary>
        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    // Messages starting with {"code":"0" are neither echoed nor parsed, but they
                    // still refresh lastHB below once authenticated.
                    if (!e.Data.StartsWith("{\"code\":\"0\""))
                    {
                        Say(e.Data);
                        if(e.Data.Contains("\"00002\""))
                        {
                            isAuthenticated = true;
                        }
                        else if(e.Data.Contains("\"topic\"") && e.Data.Contains("\"ORDER\"") && e.Data.Contains("\"data\""))
                        {
                            var dataToken = JObject.Parse(e.Data).SelectToken("$.data");
                            if (dataToken != null)
                            {
                                var order = JsonConvert.DeserializeObject<OrderWS>(dataToken.ToString());
                                // A canceled status raises OnOrderExpired; a status ending in
                                // "Dealt" is treated as a fill. Other statuses raise nothing.
                                if(order.Status == "canceled")
                                {
                                    OnOrderExpired?.Invoke(this, new TEEventArgs() { OrderID = order.OId, Data = e.Data, Symbol = order.Symbol });
                                }
                                else if (order.Status.EndsWith("Dealt"))
                                {
                                    var newVolumeFeeMultiplier = 0m;
                                    if (order.FeeType == "USDT" && order.DealVolume > 0)
                                    {
                                        // With a USDT fee the rate is computed against the traded
                                        // value: a fee of 0.02 on a DealVolume of 20 gives 1 -
                                        // 0.001 = 0.999.
                                        newVolumeFeeMultiplier = 1m - order.Fee / (order.DealVolume);
                                    }
                                    else if (order.ExecutedQty > 0)
                                    {
                                        // Otherwise the fee is taken as coin-denominated: a fee of
                                        // 0.5 on a quantity of 2 gives 0.75, which the range check
                                        // below rejects because the implied fee is 0.25.
                                        newVolumeFeeMultiplier = 1m - order.Fee / order.ExecutedQty;
                                    }
                                    // The multiplier is replaced only when the fee it stands for
                                    // falls strictly between 0 and 0.1, so 0.999 is taken.
                                    if(1m - newVolumeFeeMultiplier < 0.1m && 1m - newVolumeFeeMultiplier > 0)
                                    {
                                        volumeFeeMultiplier = newVolumeFeeMultiplier;
                                    }
                                    if(order.Side == "buy")
                                    {
                                        // A buy reports the net coins received, so 10 filled with
                                        // a fee of 0.01 gives 9.99; a sell reports the filled
                                        // quantity negated, so 5 gives -5.
                                        order.ExecutedQty -= order.Fee;
                                    }
                                    else
                                    {
                                        order.ExecutedQty = -order.ExecutedQty;
                                    }
                                    OnTE?.Invoke(this, new TEEventArgs() { OrderID = order.OId, Data = e.Data, Price = order.DealPrice, Symbol = order.Symbol, TrdSeq = order.TxId, Volume = order.ExecutedQty });
                                }
                            }
                        }
                    }
                    // Any non-empty message counts as a heartbeat once authenticated, including
                    // the login reply itself.
                    if (isAuthenticated)
                    {
                        lastHB = DateTime.Now;
                    }
                }
            }
            catch (Exception ex)
            {
                SayError(ex, "Ws_OnMessage");
            }
        }










        /// <summary>
        /// Returns three raw responses joined by newlines: trades, then this week's traded buy
        /// orders, then traded sell orders, all for TRX-USDT. An exception yields its message
        /// instead.
        /// </summary>
        internal string OrdersHistory()
        {
            try
            {
                return
                PostRequest("/spot/myTrades", "\"symbol\":\"TRX-USDT\"") + "\n" +
                PostRequest("/spot/orderList", "\"side\":\"buy\",\"symbol\":\"TRX-USDT\",\"status\":\"traded\",\"queryRange\":\"thisweek\"") + "\n" +
                PostRequest("/spot/orderList", "\"side\":\"sell\",\"symbol\":\"TRX-USDT\",\"status\":\"traded\",\"queryRange\":\"thisweek\"");
            }
            catch (Exception e) { return e.Message + " / " + e.InnerException?.ToString(); }
        }

        internal override bool VolumeIsGood(string pSymbol, decimal pVolume, decimal pPrice)
        {
            if (CoinConfigs != null)
            {
                // Matches the coin whose name plus "-" prefixes the exchange symbol, so "TRX-USDT"
                // uses the TRX config.
                var coinConfig = CoinConfigs.FirstOrDefault(x => GetSymbol(pSymbol).StartsWith(x.Name+"-"));
                // With a MinQuantity of 10, a volume of exactly 10 fails the check and 10.5
                // passes; a missing or zero minimum falls back to the base rule.
                if (!String.IsNullOrWhiteSpace(coinConfig.Name) && coinConfig.MinQuantity > 0) return coinConfig.MinQuantity < pVolume;
            }
            return base.VolumeIsGood(pSymbol, pVolume, pPrice);
        }

        string GetSymbolDeprecated(string pQP)
        {
            // Keeps the text from index 10 onward, turns underscores into hyphens and appends "T".
            return pQP.Substring(10).Replace('_', '-') + "T";
        }

        internal override bool CancelOrder(QPItem pOrder)
        {
            // Always returns true; the response is checked only for the "20004" and "20012" codes,
            // which mark the order as UnknownOrderSent.
            var response = PostRequest("/spot/cancelOrder", "\"orderId\":\"" + pOrder.OrderID + "\",\"symbol\":\"" + GetSymbol(pOrder.QP) + "\"");
            if (!string.IsNullOrWhiteSpace(response))
            {
                if (response.Contains("\"20004\"") || response.Contains("\"20012\"")) pOrder.UnknownOrderSent = true;
            }
            return true;
        }

        internal override decimal GetVolumeToBuyWithoutFee(string pSymbol, decimal pVolume)
        {
            // Reverses the fee gross-up on buys: 100 with a multiplier of 0.999 gives 99.9.
            return pVolume * volumeFeeMultiplier;
        }

        /// <summary>
        /// Returns the signed filled volume of an order and, when some has filled, copies its
        /// average price and time into pOrder. A response lacking "data", including the "" returned
        /// on request failure, throws.
        /// </summary>
        internal override decimal OrderExecution(QPItem pOrder)
        {
            decimal result = 0;
            var response = PostRequest("/spot/singleOrder", "\"orderId\":\"" + pOrder.OrderID + "\",\"symbol\":\"" + GetSymbol(pOrder.QP) + "\"");
            if (response.Contains("data"))
            {
                var data = JObject.Parse(response).SelectToken("$.data").ToString();
                // An empty data section means the exchange returned no order for this id.
                if (string.IsNullOrWhiteSpace(data)) pOrder.UnknownOrderSent = true;
                else
                {
                    var order = JsonConvert.DeserializeObject<Order>(data);
                    result = order.ExecutedQty;
                    if(result > 0)
                    {
                        pOrder.Price = order.AvgPrice;
                        pOrder.Timestamp = order.Timestamp;

                        if (pOrder.OriginalVolume < 0)
                        {
                            result = -result;
                        }
                        else
                        {
                            // Buys are reduced by the fee, for example 10 filled becomes 9.99 at
                            // 0.999; sells are negated so the sign matches OriginalVolume.
                            result *= volumeFeeMultiplier;
                        }
                    }                }
            }
            else throw new Exception("OrderExecution " + pOrder.OrderID);
            return result;
        }

        /// <summary>
        /// Queries one coin's spot balance, mapping "USD" to "USDT". Connected becomes true only
        /// when the response has a data section. The check is strict, so an available amount equal
        /// to the need is not enough.
        /// </summary>
        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable)
        {
            Connected = false;
            pAvailable = 0;
            var symbol = pSymbol == "USD" ? "USDT" : pSymbol;
            var result = PostRequest("/spot/assetList", "\"assetType\":\"spot\",\"coinType\":\"" + symbol + "\"");
            if (result.Contains("data"))
            {
                var data = JObject.Parse(result).SelectToken("$.data");
                if (data != null)
                {
                    Connected = true;
                    var account = JsonConvert.DeserializeObject<AccountDetails[]>(data.ToString());
                    if (account != null && account.Length > 0)
                    {
                        pAvailable = account[0].Free;
                    }
                }
            }
            else throw new Exception("BalanceIsEnoughError");
            return pAvailable > pNeededVolume;
        }

        internal override bool GetBalances()
        {
            Connected = false;
            try
            {
                var result = PostRequest("/spot/assetList", "\"assetType\":\"spot\"");
                if (result.Contains("data"))
                {
                    var data = JObject.Parse(result).SelectToken("$.data");
                    if (data != null)
                    {
                        // Only coins listed in Balance.Currencies are kept.
                        var coins = JsonConvert.DeserializeObject<AccountDetails[]>(data.ToString()).Where(x => Balance.Currencies.Contains(x.Asset));
                        var balances = new Dictionary<string, BalanceElements>(coins.Count());
                        // A duplicate asset name makes Dictionary.Add throw; the catch logs it and
                        // Connected stays false.
                        foreach (var coin in coins) balances.Add(coin.Asset, new BalanceElements() { free = coin.Free, locked = coin.Frozen });
                        // An empty list leaves the previously stored balances for this exchange
                        // unchanged and reports not connected.
                        if (balances.Count > 0)
                        {
                            Balance.Assets[ExchangeName] = new ExchangeBalances() { balances = balances, updatedAt = Balance.DateTimeISO() };
                            Connected = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SayError(e, "GetBalances");
            }
            return Connected;
        } 

        /// <summary>
        /// Forces a reconnect when the keys change or the socket is up while the REST side reports
        /// not connected, then judges health by the age of lastHB.
        /// </summary>
        public override bool IsAlive(string pKey, string pSecret, string pPassphrase)
        {
            if(KeysChanged(pKey, pSecret) || (ws!=null && ws.IsAlive && !Connected))
            {
                ws?.CloseAsync();
            }

            Subscribe();

            if (lastHB > DateTime.MinValue)
            {
                var diff = (DateTime.Now - lastHB).TotalSeconds;
                // Connected only if a message arrived within the last 50 seconds. After 99 seconds
                // of silence the socket is closed and lastHB reset, so the next call's Subscribe
                // reconnects it.
                Connected = (diff < 50);
                if (diff > 99)
                {
                    ws.CloseAsync();
                    lastHB = DateTime.MinValue;
                }
            }
            return Connected;
        }

        /// <summary>
        /// Returns two serialized maps, deposits then withdrawals, over the last 90 days. An entry
        /// stays null when no transfer matches. The whole result is null when CanGetHistory refuses
        /// or an error escapes.
        /// </summary>
        public override string[] GetDepositsWithdrawals()
        {
            try
            {
                if (CanGetHistory())
                {
                    var result = new string[2];
                    var from = DateTimeOffset.UtcNow.AddDays(-90).ToUnixTimeMilliseconds();
                    var endpoint = "depositHistory";
                    int status = 1;
                    var transferType = "deposit";
                    // The first pass queries deposits kept at status 1; the variables are then
                    // switched so the second pass queries withdrawals kept at status 7.
                    for (int loop = 0; loop < 2; loop++)
                    {
                        var response = PostRequest("/wallet/"+endpoint, "\"start\":" + from.ToString());
                        if (response.Contains("data"))
                        {
                            var data = JObject.Parse(response).SelectToken("$.data");
                            if (data != null)
                            {
                                // historySent is stamped when a data section arrives, even if
                                // nothing in it matches the status.
                                historySent = DateTime.Now;
                                try
                                {
                                    var matching = JsonConvert.DeserializeObject<TransferHistory[]>(data.ToString()).Where(i => i.Status == status);
                                    var howmany = matching.Count();
                                    if (howmany > 0)
                                    {
                                        var transfers = new Dictionary<string, HistoryItem>(howmany);
                                        // Keys are the MD5 of TxId followed by the millisecond
                                        // timestamp. A repeated key throws, which the inner catch
                                        // swallows, leaving this pass's entry null.
                                        foreach (var one in matching) transfers.Add(ComputeMd5(one.TxId+one.Timestamp), new HistoryItem() { amount = one.Amount, symbol = one.Asset, createdAt = one.CreatedAt, type = transferType });
                                        result[loop] = JsonSerialize.Serialize(transfers);
                                    }
                                }
                                catch { }
                            }
                        }
                        endpoint = "withdrawHistory";
                        status = 7;
                        transferType = "withdrawal";
                    }
                    return result;
                }
            }
            catch (Exception e)
            {
                SayError(e, "GetDepositsWithdrawals");
            }
            return null;
        }

        internal override string Buy(string pSymbol, decimal pVolume, decimal pPrice)
        {
            // A positive volume makes PlaceOrder place a buy, grossed up for the fee.
            return PlaceOrder(pSymbol, pVolume, pPrice);
        }

        internal override string Sell(string pSymbol, decimal pVolume, decimal pPrice)
        {
            // The volume is negated so PlaceOrder places a sell of Math.Abs of it, with no fee
            // adjustment.
            return PlaceOrder(pSymbol, -pVolume, pPrice);
        }

        /// <summary>
        /// Raised for every echoed message and error text produced by Say and SayError.
        /// </summary>
        internal override event EventHandler<StringEventArgs> OnMessage;
        /// <summary>
        /// Raised from socket fills with a net signed volume, price and trade id.
        /// </summary>
        internal override event EventHandler<TEEventArgs> OnTE;
        /// <summary>
        /// Raised when a socket push reports an order as canceled.
        /// </summary>
        internal override event EventHandler<TEEventArgs> OnOrderExpired;
    }
}
