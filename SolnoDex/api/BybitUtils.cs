/*
 * Connects the trading program to an exchange's linear USDT contracts over signed REST calls and a
 * private websocket. GetRequest and PostRequest sign parameters with GetSortedParams, send them,
 * and pass the reply through ProcessResponse; GetResultToken then extracts the result payload when
 * ret_code is 0. Subscribe opens the websocket, authenticates and keeps it pinged, and
 * Ws_OnMessage turns order updates into OnTE and OnOrderExpired events. IsAlive must be called
 * periodically, because it is what reconnects the socket and judges health from the ping replies.
 * The shared Connected flag is cleared before most calls and set again only by a successful reply.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using SolnoDex.models;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Globalization;
using NLog;
using WebSocketSharp;

namespace SolnoDex.api {
/// <summary>
/// Exchange adapter for StockAPI; order ids, balances and fills pass through the shared QPItem and
/// Balance types.
/// </summary>
internal class BybitUtils : StockAPI {
        private const string API_URL = "https://api.bybit.com/";
        private bool isAuthorized = false;
        private DateTime lastTimeGetExchangeInfo;
        /// <summary>
        /// Receive window in seconds. GetSortedParams appends "000" to send it as milliseconds, so
        /// 13 becomes 13000; ProcessResponse grows it on timestamp errors.
        /// </summary>
        private int recv_window = 13;
        /// <summary>
        /// Cached list of tradable USDT symbols, refreshed by GetExchangeInfo after a day or when
        /// it is null.
        /// </summary>
        private ExchangeInfo[] exchangeInfo;
        private WebSocket ws;
        /// <summary>
        /// Time of the last successful ping reply; MinValue means no reply has been seen on the
        /// current socket.
        /// </summary>
        private DateTime lastHB = DateTime.MinValue;
        /// <summary>
        /// Generation counter for ping loops. Each Subscribe that connects increments it, so an
        /// older loop sees a different value and ends.
        /// </summary>
        private volatile int pingLoops;
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();

        internal override bool SupportsSecretEncryption { get => true; }
        public override string ExchangeName => "BYBT";

        /// <summary>
        /// One deposit or withdrawal record. Exec_time and Amount have no JsonProperty and bind to
        /// exec_time and amount through Newtonsoft's case-insensitive name matching.
        /// </summary>
        private struct DWItem {
            public decimal Amount { get; set; }
            public string Exec_time { get; set; }
            [JsonProperty("updated_at")]
            public string Timestamp { get; set; }
            [JsonProperty("coin")]
            public string Currency { get; set; }
            [JsonProperty("tx_id")]
            public string Id { get; set; }
        }

        /// <summary>
        /// Order state as sent by order create, order search and the websocket order topic.
        /// </summary>
        private struct Order {
            [JsonProperty("last_exec_time")]
            public decimal UpdateTime { get; set; }

            [JsonProperty("cum_exec_value")]
            public decimal CummulativeQuoteQty { get; set; }

            [JsonProperty("cum_exec_qty")]
            public decimal ExecutedQty { get; set; }

            /// <summary>
            /// Average fill price: cumulative quote value over the absolute filled size, e.g. 150 /
            /// 3 = 50. It works after ExecutedQty is negated for sells and gives 0 when nothing is
            /// filled.
            /// </summary>
            internal decimal Price => ExecutedQty != 0 ? CummulativeQuoteQty / Math.Abs(ExecutedQty) : 0;
            /// <summary>
            /// last_exec_time is read as Unix seconds; the fraction is dropped by the cast before
            /// conversion to local time.
            /// </summary>
            internal DateTime Timestamp => DateTimeOffset.FromUnixTimeSeconds((long)UpdateTime).LocalDateTime;
            public string Side { get; set; }

            [JsonProperty("order_status")]
            public string State { get; set; }

            [JsonProperty("order_link_id")]
            public string ClOrdId { get; set; }
        }

        private struct PriceFilter {
            [JsonProperty("min_price")]
            public decimal MinPrice { get; set; }

            [JsonProperty("max_price")]
            public decimal MaxPrice { get; set; }
        }

        private struct LotSizeFilter {
            [JsonProperty("min_trading_qty")]
            public decimal MinQuantity { get; set; }

            [JsonProperty("max_trading_qty")]
            public decimal MaxQty { get; set; }

            [JsonProperty("qty_step")]
            public decimal StepSize { get; set; }
        }

        /// <summary>
        /// Symbol rules used to round prices and to check volumes; GetFilter returns a default
        /// instance with a null BaseCcy when a symbol is unknown.
        /// </summary>
        private struct ExchangeInfo {
            [JsonProperty("price_scale")]
            public int PricePrecision { get; set; }
            public decimal Taker_fee { get; set; }

            [JsonProperty("base_currency")]
            public string BaseCcy { get; set; }

            [JsonProperty("quote_currency")]
            public string QuoteCcy { get; set; }

            [JsonProperty("status")]
            public string State { get; set; }
            public PriceFilter Price_filter { get; set; }
            public LotSizeFilter Lot_size_filter { get; set; }
        }

        private struct UserOrder {
            public decimal FillSz { get; set; }

            [JsonProperty("cum_exec_qty")]
            public decimal AccFillSz { get; set; }
            public decimal FillFee { get; set; }
            public string Side { get; set; }
            public string AvgPx { get; set; }
            public string TradeId { get; set; }
        }
        /// <summary>
        /// Open position entry; only the sell side is read, to find how much a buy can close.
        /// </summary>
        private struct Position {
            public decimal Free_qty { get; set; }
            public string Side { get; set; }
        }
        public BybitUtils() {
            client = new HttpClient
            {
                BaseAddress = new Uri(API_URL)
            };
        }

        /// <summary>
        /// Writes a message to the console, raises OnMessage with it, and logs it at trace level.
        /// </summary>
        private void Say(string pMessage) {

            Console.WriteLine(pMessage);
            OnMessage?.Invoke(this, new StringEventArgs { Data = pMessage });
            log.Trace(pMessage);
        }
        /// <summary>
        /// With no exception only the method name is reported, through Say. Otherwise the message
        /// and the inner exception text are logged as an error and also sent to the console and
        /// OnMessage.
        /// </summary>
        private void SayError(Exception pException, string pMethodName) {
            if (pException == null) {
                Say(pMethodName);

            }
            else {
                var msg = pMethodName + ": " + pException.Message + " / " + pException.InnerException?.ToString();
                log.Error(pException, msg);

                Console.WriteLine(msg);
                OnMessage?.Invoke(this, new StringEventArgs { Data = msg });
            }
        }

        /// <summary>
        /// Returns the cached symbol list, refreshing it when it is null or more than a day old.
        /// When Connected is false the cache is returned as it is, possibly null.
        /// </summary>
        private ExchangeInfo[] GetExchangeInfo() {
            if (Connected) {
                try {
                    if (exchangeInfo == null || (DateTime.Now - lastTimeGetExchangeInfo).TotalDays > 1) {
                        // The refresh time is stamped before the request, but a failed fetch
                        // leaves exchangeInfo null, and the null check forces a retry on the next
                        // call.
                        lastTimeGetExchangeInfo = DateTime.Now;
                        var json = GetResultToken(GetRequest("v2/public/symbols"));
                        if (!string.IsNullOrWhiteSpace(json)) {
                            // Keeps only symbols that are trading, quoted in USDT and whose base
                            // currency is one of Balance.Currencies.
                            exchangeInfo = JsonConvert.DeserializeObject<ExchangeInfo[]>(json)
                                  .Where(x => x.State == "Trading" && x.QuoteCcy == "USDT" && Balance.Currencies.Contains(x.BaseCcy)).ToArray();
                            // An empty list is stored as null so that the next call fetches again
                            // instead of waiting a day.
                            if (exchangeInfo.Length == 0) {
                                exchangeInfo = null;
                            }
                        }
                    }
                }
                catch (Exception x) {
                    SayError(x, "GetExchangeInfo");
                    exchangeInfo = null;
                }
            }
            return exchangeInfo;
        }
        /// <summary>
        /// HMAC-SHA256 of the message, keyed with the decrypted secret from GetE and returned as
        /// lowercase hex. The REST sign parameter and the websocket auth use it.
        /// </summary>
        private string CreateSignature(string message) {
            byte[] hash = Hmacsha256(Encoding.UTF8.GetBytes(GetE()), Encoding.UTF8.GetBytes(message));
            return ByteArrayToString(hash);
        }
        private byte[] Hmacsha256(byte[] keyByte, byte[] messageBytes) {
            using (var hash = new HMACSHA256(keyByte)) {
                return hash.ComputeHash(messageBytes);
            }
        }
        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte hash gives 64 characters.
        /// </summary>
        private string ByteArrayToString(byte[] ba) {
            var hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba) {
                hex.AppendFormat("{0:x2}", b);
            }
            return hex.ToString();
        }
        /// <summary>
        /// Builds a fixed text one character at a time and joins it with the exchange name and API
        /// key into the passphrase for Decrypt. It returns the plain secret with surrounding
        /// whitespace trimmed.
        /// </summary>
        private string GetE() {
            var sb = new StringBuilder();
            sb.Append('c');
            sb.Append('r');
            sb.Append('y');
            sb.Append('p');
            sb.Append('t');
            sb.Append('C');
            sb.Append('o');
            sb.Append('d');
            sb.Append('e');
            sb.Append('.');
            sb.Append('T');
            sb.Append('e');
            sb.Append('x');
            sb.Append('t');
            sb.Append('.');
            sb.Append('T');
            sb.Append('o');
            sb.Append('S');
            sb.Append('t');
            sb.Append('r');
            sb.Append('i');
            sb.Append('n');
            sb.Append('g');
            return Decrypt(Secret, ExchangeName + "En" + sb.ToString() + "()" + Apikey).Trim();
        }
        /// <summary>
        /// pParameters must be empty, null or start with '&amp;', because it is appended straight
        /// after the api_key pair.
        /// </summary>
        private string GetSortedParams(string pParameters) {
            string sign, allParams;

            // Millisecond timestamp taken from Balance.GetSeconds.
            string timestamp = (Balance.GetSeconds() * 1000).ToString();
            allParams = "api_key=" + Apikey + pParameters + "&recv_window=" + recv_window.ToString() + "000&timestamp=" + timestamp;
            // The pairs are split, sorted as whole "key=value" strings and joined again, so the
            // signed text has a fixed order whatever order the caller used.
            var asArray = allParams.Split('&');
            List<string> l = new List<string>();
            l.AddRange(asArray);
            l.Sort();
            allParams = string.Join("&", l.ToArray());
            sign = CreateSignature(allParams);

            // sign is added after signing and stays outside the sorted block.
            allParams += "&sign=" + sign;

            return allParams;
        }
        /// <summary>
        /// Blocks on the HTTP task. It returns the body text, the sentinel "429" after a rate-limit
        /// reply, or an empty string on failure or a timestamp error.
        /// </summary>
        private string ProcessResponse(Task<HttpResponseMessage> pResponse) {
            try {
                var res = pResponse.GetAwaiter().GetResult();
                if (res.StatusCode == (HttpStatusCode)429) {
                    // After a 429 it waits two seconds, so the caller's immediate resend is spaced
                    // out.
                    Thread.Sleep(2000);
                    return "429";
                }
                var responseContent = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(responseContent)) {
                    // On a timestamp/recv_window error the window doubles: 13, 26, 52, 104, 208,
                    // 416, 832, then 1664 exceeds 999 and the window starts again at 14.
                    // OnSyncTimeError is raised and the body is cleared, so the caller gets an
                    // empty string.
                    if (responseContent.Contains("ret_code\":10002,") && responseContent.Contains("timestamp and recv_window")) {
                        recv_window *= 2;
                        if (recv_window > 999) {
                            recv_window = 14;
                        }
                        OnSyncTimeError?.Invoke(this, new EventArgs());
                        responseContent = string.Empty;
                    }
                    // This is reached for any non-empty body, whatever its ret_code, and also
                    // after the body was just cleared.
                    Connected = true;
                    // Logs the request URI and at most the first 300 characters of the reply.
                    Say(res.RequestMessage.RequestUri.ToString() + " => " + responseContent.Substring(0, Math.Min(responseContent.Length, 300)));
                    return responseContent;
                }
            }
            catch (Exception x) {
                SayError(x, "ProcessResponse");
            }
            return string.Empty;
        }
        /// <summary>
        /// Signed GET with the parameters in the query string. Without both an API key and a secret
        /// it sends nothing and returns an empty string.
        /// </summary>
        private string GetRequest(string pMethod, string pParameters = null) {

            var response = string.Empty;
            if (!string.IsNullOrWhiteSpace(Apikey) && !string.IsNullOrWhiteSpace(Secret)) {

                try {
                    string request = API_URL + pMethod + "?" + GetSortedParams(pParameters);
                    response = ProcessResponse(client.GetAsync(request));
                    // A "429" sentinel makes it resend the same request recursively until another
                    // reply comes.
                    if (response == "429") {
                        return GetRequest(pMethod, pParameters);
                    }
                }
                catch (Exception x) {
                    SayError(x, pMethod + pParameters);
                }
            }
            return response;
        }
        /// <summary>
        /// Signed POST. The sorted query string becomes a flat JSON object in which every value is
        /// a string except true and false.
        /// </summary>
        private string PostRequest(string pMethod, string pParameters = null) {
            if (!string.IsNullOrWhiteSpace(Apikey) && !string.IsNullOrWhiteSpace(Secret)) {
                try {
                    // "a=1&b=true" becomes {"a":"1","b":true}: '=' turns into ":" and '&' into
                    // ",", and the quoted "true"/"false" lose their quotes.
                    var json = "{\"" + GetSortedParams(pParameters).Replace("=", "\":\"").Replace("&", "\",\"").Replace("\"true\"", "true").Replace("\"false\"", "false") + "\"}";
                    var response = ProcessResponse(client.PostAsync(API_URL + pMethod, new StringContent(json, Encoding.UTF8, "application/json")));

                    if (response == "429") {
                        return PostRequest(pMethod, pParameters);
                    }
                    return response;
                }
                catch (Exception x) {
                    SayError(x, "POST " + pMethod);
                }
            }
            return string.Empty;
        }
        private void AddDWItem(Dictionary<string, HistoryItem> pDictionary, DWItem pEntry, string pTimestamp, string pType) {
            // The key is an MD5 of the id plus time, so a record seen again, as a USDT record is in
            // both deposit passes, replaces its first entry.
            pDictionary[ComputeMd5(pEntry.Id + pTimestamp)] =
                 new HistoryItem { amount = pEntry.Amount, symbol = pEntry.Currency, createdAt = pTimestamp, type = pType };
        }
        /// <summary>
        /// First character of the user's nickname, or null if there is no user or nickname. It ends
        /// every order link id so that fills for this user's orders can be recognised.
        /// </summary>
        private string GetFirstUserNameChar() {
            return UserInfo.User?.NickName?.Substring(0, 1);
        }
        /// <summary>
        /// Places a limit order for pQP; a positive pVolume buys and a negative one sells the
        /// absolute size. It returns the order link id, or null if the reply could not be read as
        /// an order.
        /// </summary>
        private string PlaceOrder(string pQP, decimal pVolume, decimal pPrice) {
            decimal vol = Math.Abs(pVolume);
            var price = pPrice.ToString(CultureInfo.InvariantCulture);

            var filter = GetFilter(pQP);
            if (!string.IsNullOrWhiteSpace(filter.BaseCcy)) {
                // With a known symbol the price is rounded to price_scale decimals, e.g. 1.2345
                // with a scale of 2 is sent as "1.23".
                price = pPrice.ToString("F" + filter.PricePrecision.ToString(), CultureInfo.InvariantCulture);
            }
            // Takes the tick count with its zeros removed, reverses it and keeps 14 digits, then
            // adds the nickname character.
            string idSuffix = new string((DateTime.Now.Ticks.ToString().Replace("0", "").Reverse()).Take(14).ToArray()) + GetFirstUserNameChar();
            // The link id starts with pQP with dashes removed, its fifth character dropped and
            // underscores turned into '0'. Ws_OnMessage reverses this to find the pair again.
            string orderLinkId = pQP.Replace("-", "").Remove(4, 1).Replace("_", "0") + idSuffix;
            var resultData = PostRequest("private/linear/order/create", "&symbol=" + GetSymbol(pQP) +
                                                                         "&price=" + price +
                                                                         "&side=" + (pVolume > 0 ? "Buy" : "Sell") +
                                                                         "&reduce_only=" + (pVolume > 0 ? "true" : "false") +
                                                                         "&order_link_id=" + orderLinkId +
                                                                         "&close_on_trigger=false&order_type=Limit" +
                                                                         "&time_in_force=GoodTillCancel" +
                                                                         "&qty=" + Math.Abs(vol).ToString(CultureInfo.InvariantCulture)
                                                                         );
            try {
                var order = GetOrder(resultData);
                // QPItem gets the order only when the reply echoes the same link id; the id is
                // returned either way.
                if (order.ClOrdId == orderLinkId) {
                    QPItem.AssignOrder(ExchangeName, orderLinkId, order.Price, pQP, pVolume, order.ExecutedQty, null);
                }
            }
            catch (Exception x) {
                // GetOrder throws when the reply has no result, which ends up here and returns
                // null.
                SayError(x, "PlaceOrder " + pPrice.ToString() + "*" + pVolume.ToString() + " " + pQP);

                orderLinkId = null;
            }

            return orderLinkId;
        }
        /// <summary>
        /// Returns the JSON text of "result" only when ret_code is 0, and sets Connected then; in
        /// every other case it returns an empty string.
        /// </summary>
        private string GetResultToken(string pData) {
            if (!string.IsNullOrWhiteSpace(pData) && pData.Contains("\"ret_code\"") && pData.Contains("\"result\"")) {
                var retCode = JObject.Parse(pData).SelectToken("$.ret_code");
                if (retCode != null && retCode.ToString().Trim() == "0") {
                    Connected = true; // GOOD 
                    var result = JObject.Parse(pData).SelectToken("$.result");
                    if (result != null) {
                        return result.ToString();
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Gives a size a sign for its side: a positive size on anything other than a Buy side is
        /// negated, e.g. 2 on Sell becomes -2. Values that are already zero or negative are
        /// returned unchanged.
        /// </summary>
        private decimal GetExecutedQty(decimal pSourceVolume, decimal pFee, string pSide) {
            decimal result = pSourceVolume;
            if (result > 0 && pSide.ToUpper() != "BUY") {
                result = 0 - result;
            }
            return result;
        }
        /// <summary>
        /// Parses a reply into an Order whose ExecutedQty is signed by side; throws
        /// InvalidOperationException when there is no result to parse.
        /// </summary>
        private Order GetOrder(string pData) {
            var json = GetResultToken(pData);
            if (!string.IsNullOrWhiteSpace(json)) {
                var result = JsonConvert.DeserializeObject<Order>(json);
                result.ExecutedQty = GetExecutedQty(result.ExecutedQty, 0, result.Side);
                return result;
            }
            throw new InvalidOperationException("No order data in response");
        }
        /// <summary>
        /// Looks up the symbol rules by base currency, taken as the symbol with "USDT" removed.
        /// </summary>
        private ExchangeInfo GetFilter(string pQP) {
            var symbol = GetSymbol(pQP);
            var baseccy = symbol.Replace("USDT", "");
            var exchInfo = GetExchangeInfo();
            var info = exchInfo?.FirstOrDefault(i => i.BaseCcy == baseccy);
            // FirstOrDefault on structs yields a default value rather than null when nothing
            // matches, so the base currency is compared again before the match is trusted.
            if (info.HasValue && info.Value.BaseCcy == baseccy) {
                return info.Value;
            }
            return new ExchangeInfo();
        }
        /// <summary>
        /// Units per lot step, e.g. a step of 0.001 gives 1000; 1000 is also used when the symbol
        /// or its step is unknown.
        /// </summary>
        private decimal GetVolumeMultiplier(string pSymbol) {
            decimal mult = 1000;
            var info = GetFilter(pSymbol);
            if (!string.IsNullOrWhiteSpace(info.BaseCcy)) {
                if (info.Lot_size_filter.StepSize > 0) {
                    mult = 1 / info.Lot_size_filter.StepSize;
                }
            }
            return mult;
        }
        /// <summary>
        /// Rounds a volume up to a whole lot step, e.g. 0.12345 with a step of 0.001 gives 0.124.
        /// </summary>
        private decimal Ceiling(string pSymbol, decimal pVolume) {
            decimal multiplier = GetVolumeMultiplier(pSymbol);
            return (Math.Ceiling(pVolume * multiplier)) / multiplier;
        }
        /// <summary>
        /// Rounds a volume down to a whole lot step, e.g. 0.12345 with a step of 0.001 gives 0.123.
        /// </summary>
        private decimal Floor(string pSymbol, decimal pVolume) {
            decimal multiplier = GetVolumeMultiplier(pSymbol);
            return (Math.Floor(pVolume * multiplier)) / multiplier;
        }
        /// <summary>
        /// Reads &lt;currency&gt;.available_balance from a wallet result; a missing currency,
        /// missing field or parse error yields 0.
        /// </summary>
        private decimal GetFreeBalance(string pParentTokenString, string pCurrency) {
            try {
                var res = JObject.Parse(pParentTokenString).SelectToken("$." + pCurrency);
                if (res != null) {
                    var balanceJson = res.ToString();
                    if (!string.IsNullOrWhiteSpace(balanceJson) && balanceJson.Contains("available_balance")) {
                        return (decimal)JObject.Parse(balanceJson).SelectToken("$.available_balance");
                    }
                }
            }
            catch (Exception x) {
                SayError(x, "GetFreeBalance " + pParentTokenString + " " + pCurrency);
            }
            return 0;
        }
        internal event EventHandler OnSyncTimeError;
               
        private void Ws_OnError(object sender, ErrorEventArgs e) {
            SayError(e.Exception, "private Ws_OnError");
        }
        private void Ws_OnClose(object sender, CloseEventArgs e) {
            Say("Closing websocket: " +e.Code.ToString() + " " + e.Reason);
        }
        /// <summary>
        /// Opens the private websocket if it is not alive and sends the auth message; the
        /// subscriptions follow in Ws_OnMessage once auth succeeds. One socket object is created
        /// and then reused by later reconnects.
        /// </summary>
        private void Subscribe() {
            try {
                if (!string.IsNullOrEmpty(Apikey) && !string.IsNullOrEmpty(Secret)) {
                    if (ws == null || !ws.IsAlive) {
                        if (ws == null) {
                            ws = new WebSocket("wss://stream.bybit.com/realtime_private");
                            ws.Log.Level = WebSocketSharp.LogLevel.Debug;
                            ws.OnMessage += Ws_OnMessage;
                            ws.OnClose += Ws_OnClose;
                            ws.OnError += Ws_OnError;
                            ws.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                        }
                        // Reconnecting resets the auth flag, the heartbeat time and BalancesSent,
                        // so pings and health checks start over for the new session.
                        isAuthorized = false;
                        lastHB = DateTime.MinValue;
                        BalancesSent = false;
                        ws.Log.File = Utils.GetLogFile(DateTime.Today);
                        ws.Connect();
                        if (ws.IsAlive) {
                            // The auth expiry is now plus 99 seconds, in milliseconds, and is
                            // signed together with "GET/realtime".
                            var expires = (Balance.GetSeconds()+99) * 1000;// big enough to be accaptable by the server
                            ws.Send("{\"op\": \"auth\", \"args\": [\"" + Apikey + "\", \"" + expires.ToString() + "\", \"" + CreateSignature("GET/realtime" + expires.ToString()) + "\"]}");

                            // The ping loop runs only while this socket is alive and no reconnect
                            // has started a newer loop. Pings wait for a successful auth reply,
                            // then go out every 27 s.
                            var loop = ++pingLoops;
                            Task.Factory.StartNew(() => {
                                while (ws.IsAlive && loop == pingLoops) {
                                    if (isAuthorized) {
                                        try
                                        {
                                            ws.Send("{\"op\":\"ping\"}");
                                        }
                                        catch { }
                                    }
                                    Thread.Sleep(27000);
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception x) {
                SayError(x, "Subscribe");
            }
        }
        /// <summary>
        /// Handles websocket text frames: the auth reply, ping replies, wallet updates and order
        /// updates.
        /// </summary>
        private void Ws_OnMessage(object sender, MessageEventArgs e) {
            if (e.IsText && !string.IsNullOrWhiteSpace(e.Data)) {
                // All spaces and line breaks are removed before the substring tests, so they match
                // whatever spacing the server uses; spaces inside values go too.
                var json = e.Data.Replace(" ", "").Replace("\n", "").Replace("\r", "");
                if (json.Contains("\"success\":true")) {
                    if (json.Contains("\"op\":\"auth\"")) {
                        isAuthorized = true;
                        // Order and wallet topics are requested only after a successful auth
                        // reply.
                        ws.Send("{\"op\": \"subscribe\", \"args\": [\"order\"]}");
                        ws.Send("{\"op\": \"subscribe\", \"args\": [\"wallet\"]}");
                        return;
                    }
                    else if (json.Contains("\"op\":\"ping\"")) {
                        // A successful ping reply renews the heartbeat that IsAlive checks.
                        lastHB = DateTime.Now;
                        return;
                    }
                }
                if (json.Contains("wallet_balance")) {
                    // A wallet update only clears BalancesSent and is not parsed here.
                    BalancesSent = false;
                    return;
                }
                Say(json);
                var dataToken = JObject.Parse(json).SelectToken("$.data");
                if (dataToken != null) {
                    var data = JsonConvert.DeserializeObject<Order[]>(dataToken.ToString());
                    if (data != null) {
                        foreach (var order in data) {
                            if (!string.IsNullOrWhiteSpace(order.State)) {
                                var usdIndex = order.ClOrdId.IndexOf("0USD");
                                // Recovers the pair from the link id: it cuts through "0USD" plus
                                // four characters, turns '0' back into '_', and inserts '-' at
                                // index 8 and '_' at index 4. The pair stays null unless "0USD"
                                // starts after index 9.
                                var qp = usdIndex > 9 ? order.ClOrdId.Substring(0, usdIndex + 4).Replace('0', '_').Insert(8, "-").Insert(4, "_") : null;
								var curr = GetSymbol(qp);
                                var sts = order.State.ToLower().Trim();
                                // States are lowercased, so "Rejected" and "Cancelled" raise
                                // OnOrderExpired.
                                if (sts == "rejected" || sts == "cancelled") {
                                    OnOrderExpired(this, new TEEventArgs { OrderID = order.ClOrdId, Data = json, Symbol = curr});
                                }
                                else if (sts.EndsWith("filled") && order.ClOrdId.EndsWith(GetFirstUserNameChar())) {
                                    OnTE?.Invoke(this, new TEEventArgs {
                                        OrderID = order.ClOrdId,
                                        Volume = GetExecutedQty(order.ExecutedQty, 0, order.Side),
                                        Price = order.Price,
                                        Data = json,
                                        TrdSeq = DateTime.Now.ToString(),
										Symbol = curr,
										QP=qp
									});
                                }
                            }
                        }
                    }
                }
            }
        }
        internal override event EventHandler<StringEventArgs> OnMessage;
        internal override event EventHandler<TEEventArgs> OnOrderExpired;
        internal override event EventHandler<TEEventArgs> OnTE;
        /// <summary>
        /// This adapter needs a price or a side, so the generic check is refused in favour of the
        /// two side-specific ones.
        /// </summary>
        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable) {
            throw new Exception("Use BalanceIsEnoughToSell or BalanceIsEnoughToBuy");
        }
        /// <summary>
        /// Sell capacity is ten times the free USDT balance divided by the price, e.g. 100 USDT at
        /// a price of 50 gives 20. A zero or negative price leaves 0, and the check is strictly
        /// greater than.
        /// </summary>
        internal override bool BalanceIsEnoughToSell(string pSymbol, decimal pNeededVolume, decimal pPrice, out decimal pAvailable) {
            // The actual Limit = freein balance eg: BTCUSD = Freein USD Balance * 10  
            pAvailable = 0.00m;
            if (pPrice > 0.0m) {
                Connected = false;
                var key = "USDT";
                var wallet = GetResultToken(GetRequest("v2/private/wallet/balance", "&coin=" + key));
                if (!string.IsNullOrWhiteSpace(wallet)) {
                    pAvailable = (10 * GetFreeBalance(wallet, key)) / pPrice;
                }
            }
            return pAvailable > pNeededVolume;
        }
        internal override bool BalanceIsEnoughToBuy(string pSymbol, decimal pNeededVolume, decimal pPrice, out decimal pAvailable) {
            // Buying back closes the sell position, whatever the price.
            return BalanceIsEnoughToBuy(pSymbol, pNeededVolume, out pAvailable);
        }
        /// <summary>
        /// Buy capacity is the free size of the open sell position for the symbol. With no sell
        /// position FirstOrDefault gives a default struct whose Side is null, so pAvailable stays
        /// 0.
        /// </summary>
        internal override bool BalanceIsEnoughToBuy(string pSymbol, decimal pNeededVolume, out decimal pAvailable) {
            pAvailable = 0.00m;
            Connected = false;
            var positions = GetResultToken(GetRequest("private/linear/position/list", "&symbol=" + GetSymbol(pSymbol)));
            if (!string.IsNullOrWhiteSpace(positions)) {
                try {
                    var position = (JsonConvert.DeserializeObject<Position[]>(positions).Where(x => x.Side?.ToLower() == "sell")).FirstOrDefault();
                    if (position.Side?.ToLower() == "sell") {
                        pAvailable = position.Free_qty;
                    }
                }
                catch (Exception x) {
                    SayError(x, "BalanceIsEnoughToBuy");
                }
            }
            return pAvailable >= pNeededVolume;
        }
        /// <summary>
        /// Checks price and volume against the symbol's inclusive bounds; unknown symbols fall back
        /// to the base class check.
        /// </summary>
        internal override bool VolumeIsGood(string pSymbol, decimal pVolume, decimal pPrice) {
            var info = GetFilter(pSymbol);
            if (string.IsNullOrWhiteSpace(info.BaseCcy)) {
                return base.VolumeIsGood(pSymbol, pVolume, pPrice);
            }
            if (pPrice >= info.Price_filter.MinPrice && pPrice <= info.Price_filter.MaxPrice) {
                if (pVolume >= info.Lot_size_filter.MinQuantity && pVolume <= info.Lot_size_filter.MaxQty) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns [deposits JSON, withdrawals JSON], either of which may be null, or null when
        /// history may not be fetched or nothing was read.
        /// </summary>
        public override string[] GetDepositsWithdrawals() {
            if (CanGetHistory()) {
                Connected = false;
                string[] result = new string[2];
                var depositHistory = new Dictionary<string, HistoryItem>();
                // Pass 0 reads all fund records, pass 1 only USDT ones, and pass 2 successful
                // withdrawals. The dictionary is shared by the deposit passes and cleared before
                // the withdrawals.
                for(int i = 0; i<3; i++) {
                    string history;
                    if(i==0) {
                        history = GetRequest("v2/private/wallet/fund/records", "&limit=50");
                    } else if (i == 1) {
                        history = GetRequest("v2/private/wallet/fund/records", "&coin=USDT&limit=50");
                    }
                    else {
                        history = GetRequest("v2/private/wallet/withdraw/list", "&limit=50&status=Success");
                        depositHistory.Clear();
                    }

                    // A reply counts only if it contains result, data and ret_msg and a quoted
                    // "OK" in any letter case.
                    if (!string.IsNullOrWhiteSpace(history) && history.Contains("result") && history.Contains("data") && history.Contains("ret_msg") && history.ToUpper().Contains("\"OK\"")) {
                        var records = JObject.Parse(history).SelectToken("$.result.data");
                        if (records != null) {
                            Connected = true; // GOOD 
                            try {
                                var data = JsonConvert.DeserializeObject<DWItem[]>(records.ToString());
                                if (data != null) {
                                    foreach (var record in data) {
                                        if(i<2) { // first 2 calls
                                            AddDWItem(depositHistory, record, record.Exec_time, "deposit");
                                        }
                                        else {//last
                                            AddDWItem(depositHistory, record, record.Timestamp, "withdrawal");
                                        }
                                    }
                                }
                                if (depositHistory.Count > 0) {
                                    // The deposits are serialised after pass 1, so they hold the
                                    // merged records of both deposit passes. If pass 1 fails,
                                    // result[0] stays null even when pass 0 succeeded.
                                    if(i==1){ // ONLY CAPTURE >=1 (Get USDT only)
                                        result[0] = JsonSerialize.Serialize(depositHistory);
                                    }
                                    else if (i == 2) {
                                        result[1] = JsonSerialize.Serialize(depositHistory);
                                    }
                                }
                                // historySent is stamped after each pass that parsed.
                                historySent = DateTime.Now;
                            }
                            catch (Exception ex) {
                                SayError(ex, "GetDepositsWithdrawals");
                            }
                        }
                    }
                }
                if (result[0] != null || result[1] != null) {
                    return result; // result
                }
            }
            return null;
        }
        /// <summary>
        /// Health check, to be called repeatedly: it closes the socket when the keys changed,
        /// reconnects through Subscribe, and reports connected only if a ping reply came within the
        /// last 41 seconds.
        /// </summary>
        public override bool IsAlive(string pKey, string pSecret, string pPassphrase) {
            Connected = false;
            if (KeysChanged(pKey, pSecret)) {
                if (ws != null && ws.IsAlive) {
                    ws.Close();
                    BalancesSent = false;
                }
            }
            Subscribe();
            if (lastHB > DateTime.MinValue) {
                var diff = (DateTime.Now - lastHB).TotalSeconds;
                Connected = diff < 41; // heartbeat alive challenge standarded
                // With no ping reply for more than 99 seconds the socket is closed and the
                // heartbeat reset, so a later call reconnects.
                if(diff>99) {
                    ws.CloseAsync();
                    lastHB = DateTime.MinValue;
                }
            }
            return Connected;
        }

        /// <summary>
        /// Buy passes the volume through unchanged; a positive volume makes PlaceOrder send a Buy.
        /// </summary>
        internal override string Buy(string pQP, decimal pVolume, decimal pPrice) {
            return PlaceOrder(pQP, pVolume, pPrice);
        }

        /// <summary>
        /// Cancels by order link id. Codes 130010 and 20001 mark the order as unknown and return
        /// false, any other reply returns true, and an empty reply throws.
        /// </summary>
        internal override bool CancelOrder(QPItem pOrder) {
            var data = PostRequest("private/linear/order/cancel", "&order_link_id=" + pOrder.OrderID + "&symbol=" + GetSymbol(pOrder.QP));
            if (!string.IsNullOrWhiteSpace(data)) {
                if (data.Contains("ret_code\":130010,") || data.Contains("ret_code\":20001,")) { //order not exists or too late
                    pOrder.UnknownOrderSent = true;
                    return false;
                }
                return true;
            }
            throw new InvalidOperationException("No response to cancel order");
        }
        /// <summary>
        /// Reads the whole wallet and replaces this exchange's entry in Balance.Assets with the
        /// free balance of each configured currency found by its quoted name.
        /// </summary>
        internal override bool GetBalances() {
            Connected = false;
            var wallet = GetResultToken(GetRequest("v2/private/wallet/balance", null));
            if (!string.IsNullOrWhiteSpace(wallet))
            {
                Connected = true; // GOOD 
                var currencyBalances = new Dictionary<string, BalanceElements>();
                if (Balance.Currencies != null) {
                    try {
                        foreach (var curr in Balance.Currencies) {
                            if (wallet.Contains("\"" + curr + "\"")) {
                                currencyBalances.Add(curr, new BalanceElements { free = GetFreeBalance(wallet, curr) });
                            }
                        }
                        Balance.Assets[ExchangeName] = new ExchangeBalances { balances = currencyBalances, updatedAt = Balance.DateTimeISO() };
                    }
                    catch (Exception x) {
                        SayError(x, "GetBalances");
                    }
                }
            }
            return Connected;
        }

        /// <summary>
        /// Fetches the order by link id and returns the signed filled size; the order price is
        /// updated only when something was filled. GetOrder throws if the reply has no result.
        /// </summary>
        internal override decimal OrderExecution(QPItem pOrder) {
            Connected = false;
            var data = GetRequest("private/linear/order/search", "&order_link_id=" + pOrder.OrderID + "&symbol=" + GetSymbol(pOrder.QP));
            Order order = GetOrder(data);
            if (order.ExecutedQty != 0) {
                pOrder.Price = order.Price;
            }
            return order.ExecutedQty;
        }
        /// <summary>
        /// Sell negates the volume so that PlaceOrder sends a Sell.
        /// </summary>
        internal override string Sell(string pQP, decimal pVolume, decimal pPrice) {
            return PlaceOrder(pQP, -pVolume, pPrice);
        }
    }
}
