/*
 * Connects the trading program to the FTX exchange through signed REST calls and an authenticated
 * websocket. Every REST call goes through Sign, which throttles and adds HMAC-SHA256 headers, and
 * then through ProcessResponse, which reduces the reply to JSON text, one of two error markers,
 * "429" or an empty string. PlaceOrder builds a client id that encodes the quoted pair, and
 * Ws_OnMessage decodes that id from order updates to raise OnTE or OnOrderExpired. IsAlive must be
 * called regularly: it resets signing state and the fee multiplier when keys change, reopens the
 * websocket, and turns the heartbeat age into the shared Connected flag.
 */
using SolnoDex.models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;

namespace SolnoDex.api {
    internal class FtxUtils : StockAPI {
        #region Private Fields

        /// <summary>
        /// Request paths are appended to this base, and Sign signs "/api/" plus the same path, so
        /// callers pass relative paths such as "wallet/balances".
        /// </summary>
        private const string API_URL = "https://ftx.com/api/";
        /// <summary>
        /// ProcessResponse returns this exact text instead of the body when the normalized reply
        /// contains it, so callers compare with ==.
        /// </summary>
        private const string ERROR_ORDER_NOT_FOUND = "error:ordernotfound";
        /// <summary>
        /// Returned by ProcessResponse in the same way as the not-found marker; CancelOrder treats
        /// both markers alike.
        /// </summary>
        private const string ERROR_ORDER_CLOSED = "error:orderalreadyclosed";

        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Multiplier applied to bought volume to account for the trading fee.
        /// It is updated from the account's taker fee when the keys change.
        /// </summary>
        private decimal volumeFeeMultiplier = 0.9993M;

        /// <summary>
        /// Set when a websocket reply contains "subscribed", and cleared on close and before each
        /// connect; the keep-alive loop closes the socket if it is still false after a 15 s wait.
        /// </summary>
        private bool isAuthorized;
        /// <summary>
        /// Time of the last message received while authorized; MinValue means none yet, so IsAlive
        /// then leaves Connected false.
        /// </summary>
        private DateTime lastHB = DateTime.MinValue;
        /// <summary>
        /// Read and updated by Sign to space REST requests at least about half a second apart.
        /// </summary>
        private DateTime lastRequestTime;
        /// <summary>
        /// Created lazily from the decrypted secret by GetSignedString; IsAlive disposes it and
        /// sets it to null on a key change so the next signature uses the new secret.
        /// </summary>
        private HMACSHA256 hashMaker;

        /// <summary>
        /// A single socket instance is reused across reconnects, so its event handlers are attached
        /// only when it is first created.
        /// </summary>
        private WebSocket ws;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets the name of the exchange.
        /// </summary>
        /// <value>The exchange name.</value>
        public override string ExchangeName { get { return "FTXM"; } }

        /// <summary>
        /// True because GetE decrypts Secret before it is used as the HMAC key.
        /// </summary>
        internal override bool SupportsSecretEncryption { get { return true; } }

        #endregion Public Properties

        #region Public constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FtxUtils"/> class.
        /// </summary>
        public FtxUtils() {
            // The request methods still build absolute URLs from API_URL, so this base address
            // does not affect them.
            client = new HttpClient { BaseAddress = new Uri(API_URL) };
        }

        #endregion Public constructors

        #region Public Events

        /// <summary>
        /// Receives every Say and SayError text and every non-empty REST reply, prefixed with its
        /// request URI.
        /// </summary>
        internal override event EventHandler<StringEventArgs> OnMessage;

        /// <summary>
        /// Raised from Ws_OnMessage for order updates whose status is "canceled".
        /// </summary>
        internal override event EventHandler<TEEventArgs> OnOrderExpired;

        /// <summary>
        /// Raised from Ws_OnMessage for closed orders; Volume is negative for sells and reduced by
        /// the fee multiplier for buys.
        /// </summary>
        internal override event EventHandler<TEEventArgs> OnTE;

        #endregion Public Events

        #region Public Methods

        /// <summary>
        /// Buys the specified quoted pair symbol.
        /// </summary>
        /// <param name="pQP">The quoted pair symbol.</param>
        /// <param name="pVolume">The volume.</param>
        /// <param name="pPrice">The price.</param>
        /// <returns>System.String.</returns>
        internal override string Buy(string pQP, decimal pVolume, decimal pPrice) {
            // A positive volume tells PlaceOrder that this is a buy.
            return PlaceOrder(pQP, pVolume, pPrice);
        }

        /// <summary>
        /// Cancels by client id. An empty reply throws NotFiniteNumberException to signal failure.
        /// A closed or not-found order marks UnknownOrderSent and still returns true.
        /// </summary>
        internal override bool CancelOrder(QPItem pOrder) {
            string r = DeleteRequest("orders/by_client_id/" + pOrder.OrderID);
            if (string.IsNullOrWhiteSpace(r)) {
                throw new NotFiniteNumberException();
            }
            if (r == ERROR_ORDER_CLOSED || r == ERROR_ORDER_NOT_FOUND) {
                pOrder.UnknownOrderSent = true;
            }
            return true;
        }

        /// <summary>
        /// Keeps the text after the first underscore and turns "USD" into "USDT". For example,
        /// "ABCD_EFGHUSD" gives "EFGHUSDT". Without an underscore, IndexOf returns -1 and the whole
        /// string is used.
        /// </summary>
        internal override string GetSymbolToBuy(string pSymbol) {
            return pSymbol.Substring(pSymbol.IndexOf('_') + 1).Replace("USD", "USDT");
        }

        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable) {
            // Same check, with the frozen amount discarded.
            return BalanceIsEnough(pSymbol, pNeededVolume, out pAvailable, out decimal _);
        }

        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable, out decimal pFrozen) {
            pAvailable = 0;
            pFrozen = 0;
            // Cleared so that the caller sees only the outcome of the balance refresh that
            // follows.
            Connected = false;
            if (GetBalances()) {
                // Balance.Assets is keyed by exchange name and is filled by GetBalances just
                // above.
                var currBalance = Balance.Assets[ExchangeName].balances;
                if (currBalance.ContainsKey(pSymbol)) {
                    pFrozen = currBalance[pSymbol].locked;
                    pAvailable = currBalance[pSymbol].free;
                    if (pAvailable >= pNeededVolume) {
                        return true;
                    }
                }
            }

            // Also reached when the refresh fails or the symbol is absent; pAvailable is then
            // still 0.
            Say("Insufficient balance, amount is too big: " + pNeededVolume + " " + pSymbol + ", available: " + pAvailable);
            return false;
        }

        /// <summary>
        /// Checks whether enough is available to sell. Symbols that start with the exchange name
        /// are checked against the wallet. Other symbols are checked against the amount reported by
        /// the margin market info.
        /// </summary>
        internal override bool BalanceIsEnoughToSell(string pSymbol, decimal pNeededVolume, decimal pPrice, out decimal pAvailable) {
            pAvailable = 0;
            Connected = false;
            if (pSymbol.StartsWith(ExchangeName)) {
                // we selected USDT or other currency except BTC in QP so we just need to check if we have specified quoted pair to sell
                return BalanceIsEnough(pSymbol, pNeededVolume, out pAvailable, out decimal _);
            }
            // we have bitcoin in quoted pair so we should sell QP directly, but we don't have it at balance
            // so we will at first buy some symbol for USD and when sell bitcoin
            // so we check what symbol we should buy to sell than for BTC
            string r = GetRequest("spot_margin/market_info?market=" + GetSymbol(pSymbol));
            // Parse errors here are not caught and propagate to the caller.
            if (!string.IsNullOrWhiteSpace(r)) {
                JToken data = JObject.Parse(r).SelectToken("$.result");
                // example: {"loanCoin":"BTC","market":"BTC/USD","coin":"USD","available":10578302.575921847;{"loanCoin":"BTC","market":"BTC/USD","coin":"BTC","available":10
                if (data != null) {
                    // Takes the first entry whose coin does not start with "USD", which is the
                    // loaned coin side; if none matches, FirstOrDefault yields a default struct
                    // with Available 0.
                    pAvailable = JsonConvert.DeserializeObject<BalanceResponse[]>(data.ToString()).Where(x => !x.Currency.StartsWith("USD")).FirstOrDefault().Available;
                }
            }
            // If the request failed, pAvailable stays 0, so only a needed volume of 0 or less
            // passes.
            return pNeededVolume <= pAvailable;
        }

        /// <summary>
        /// Refreshes Balance.Assets for this exchange from the wallet balances and returns whether
        /// that worked.
        /// </summary>
        internal override bool GetBalances() {
            Connected = false;
            string r = GetRequest("wallet/balances");
            if (!string.IsNullOrWhiteSpace(r)) {
                try {
                    JToken data = JObject.Parse(r).SelectToken("$.result");
                    if (data != null) {
                        var resp = new Dictionary<string, BalanceElements>();
                        // Only currencies listed in Balance.Currencies are kept; a repeated coin
                        // would make Dictionary.Add throw, which the catch below logs, leaving
                        // Assets unchanged.
                        foreach (var b in JsonConvert.DeserializeObject<BalanceResponse[]>(data.ToString()).Where(x => Balance.Currencies.Contains(x.Currency)).ToArray()) {
                            // Locked is total minus free, clamped at zero. Total 5 and free 3.5
                            // give locked 1.5; free above total gives 0.
                            resp.Add(b.Currency, new BalanceElements() { free = b.Available, locked = Math.Max(0M, b.Total - b.Available) });
                        }
                        // Replaces the exchange's whole entry, so coins missing from this reply
                        // disappear from it.
                        Balance.Assets[ExchangeName] = new ExchangeBalances() { balances = resp, updatedAt = Balance.DateTimeISO() };
                        Connected = true;
                    }
                }
                catch (Exception ex) {
                    SayError(ex, "GetBalances");
                }
            }
            return Connected;
        }

        /// <summary>
        /// Returns the signed executed volume of an order: positive and fee-reduced for buys,
        /// negative for sells. It throws NotFiniteNumberException when the reply is empty or lacks
        /// filledSize or side, and also after marking a not-found order.
        /// </summary>
        internal override decimal OrderExecution(QPItem pOrder) {
            string r = GetRequest("orders/by_client_id/" + pOrder.OrderID);
            if (r == ERROR_ORDER_NOT_FOUND) {
                pOrder.UnknownOrderSent = true;
            }
            else if (!string.IsNullOrWhiteSpace(r)) {
                decimal executedVol = 0;
                JObject jr = JObject.Parse(r);
                JToken fillSz = jr.SelectToken("$.result.filledSize");
                JToken side = jr.SelectToken("$.result.side");
                if (fillSz != null && side != null) {
                    bool buy = side.ToString() == "buy";
                    // Example: filledSize 2 on a buy gives 2 × 0.9993 = 1.9986 after the next
                    // step; on a sell it gives -2.
                    executedVol = GetDecimal(fillSz) * (buy ? 1 : -1);
                    if (executedVol != 0) {
                        if (buy) executedVol *= volumeFeeMultiplier;
                        // Checked on the raw text so that the price is only overwritten when the
                        // reply carries an average fill price.
                        if (r.Contains("avgFillPrice")) {
                            pOrder.Price = GetDecimal(jr.SelectToken("$.result.avgFillPrice"));
                            try {
                                // OriginalVolume is set only once, while still zero; any error
                                // here is swallowed so the executed volume is still returned.
                                if (pOrder.OriginalVolume == 0) {
                                    // A sell takes the order's size, negated; a buy the
                                    // fee-reduced fill.
                                    if (executedVol < 0) {
                                        // For sells the full ordered size is recorded, not the
                                        // filled part. For example, size 3 gives -3.
                                        pOrder.OriginalVolume = -GetDecimal(jr.SelectToken("$.result.size"));
                                    }
                                    else {
                                        pOrder.OriginalVolume = executedVol;
                                    }
                                }
                            }
                            catch {
                            }
                        }
                    }
                    return executedVol;
                }
            }
            // Reached for empty, marker or incomplete replies.
            throw new NotFiniteNumberException();
        }

        /// <summary>
        /// Sells the specified quoted pair symbol.
        /// </summary>
        /// <param name="pQP">The quoted pair symbol.</param>
        /// <param name="pVolume">The volume.</param>
        /// <param name="pPrice">The price.</param>
        /// <returns>System.String.</returns>
        internal override string Sell(string pQP, decimal pVolume, decimal pPrice) {
            // Negated so that PlaceOrder sees a negative volume and sends a sell.
            return PlaceOrder(pQP, -pVolume, pPrice);
        }

        /// <summary>
        /// On a key change, closes the socket and drops the HMAC key, then reads the account taker
        /// fee. Afterwards it always calls Subscribe and derives Connected from the heartbeat age.
        /// </summary>
        public override bool IsAlive(string pKey, string pSecret, string pPassphrase) {
            Connected = false;
            if (KeysChanged(pKey)) {
                if (ws != null && ws.IsAlive) {
                    ws.Close();
                }
                if (hashMaker != null) {
                    hashMaker.Dispose();
                }
                hashMaker = null;
                // Reset so that balances are sent again for the new keys.
                BalancesSent = false;
                string r = GetRequest("account");
                if (!string.IsNullOrWhiteSpace(r)) {
                    decimal fee = GetDecimal(JObject.Parse(r).SelectToken("$.result.takerFee"));
                    // Accepts only fees between 0 and 0.1 exclusive. For example, takerFee 0.0007
                    // gives a multiplier of 0.9993; other values keep the previous multiplier.
                    if (fee > 0 && fee < 0.1M) {
                        volumeFeeMultiplier = 1 - fee;
                    }
                }
            }
            // Reconnects and logs in only if the socket is missing or dead.
            Subscribe();
            if (lastHB > DateTime.MinValue) {
                double totalSeconds = (DateTime.Now - lastHB).TotalSeconds;
                // Under 41 s since the last message counts as connected. Between 41 and 99 s the
                // socket is left open but reported down. Past 99 s it is closed and lastHB is
                // reset, so a later call reconnects through Subscribe.
                Connected = totalSeconds < 41;
                if (totalSeconds > 99.0) {
                    ws.CloseAsync();
                    lastHB = DateTime.MinValue;
                }
            }
            return Connected;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Commas become dots and invariant culture is used. For example, "0,0007" parses as
        /// 0.0007. A null token gives 0.
        /// </summary>
        private decimal GetDecimal(JToken pToken) {
            if (pToken != null) {
                return decimal.Parse(pToken.ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
            }
            return decimal.Zero;
        }

        /// <summary>
        /// Builds a fixed text one character at a time, joins it with ExchangeName, "En", "()" and
        /// Apikey, and uses the result as the key for StockAPI.Decrypt over Secret. The decrypted
        /// value is trimmed.
        /// </summary>
        private string GetE() {
            var sb = new StringBuilder();
            sb.Append('c'); sb.Append('r'); sb.Append('y'); sb.Append('p'); sb.Append('t'); sb.Append('C'); sb.Append('o');
            sb.Append('d'); sb.Append('e'); sb.Append('.'); sb.Append('T'); sb.Append('e'); sb.Append('x'); sb.Append('t');
            sb.Append('.'); sb.Append('T'); sb.Append('o'); sb.Append('S'); sb.Append('t'); sb.Append('r'); sb.Append('i');
            sb.Append('n'); sb.Append('g');
            return StockAPI.Decrypt(Secret, ExchangeName + "En" + sb.ToString() + "()" + Apikey).Trim();
        }

        /// <summary>
        /// Signs the nonce followed by the source text as lowercase hex without dashes. For
        /// example, nonce 1000 and source "GET/api/account" sign "1000GET/api/account".
        /// </summary>
        private string GetSignedString(string pSource, long pNonce) {
            if (hashMaker == null) {
                hashMaker = new HMACSHA256(Encoding.UTF8.GetBytes(GetE()));
            }
            var s = $"{pNonce}{pSource}";
            return BitConverter.ToString(hashMaker.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", string.Empty).ToLower();
        }

        /// <summary>
        /// Calls closer than one second apart sleep for the rest of that second, capped at 500 ms.
        /// For example, 0.8 s elapsed sleeps 200 ms and 0.3 s elapsed sleeps 500 ms.
        /// </summary>
        private void Sign(string pType, string pURL, string pBody) {
            double seconds = (DateTime.Now - lastRequestTime).TotalSeconds;
            if (seconds < 1.0) {
                // throttle requests
                Thread.Sleep(Math.Min((int)(1000.0 - 1000.0 * seconds), 500));
            }
            lastRequestTime = DateTime.Now;
            var milliseconds = Balance.GetSeconds() * 1000;
            // Headers live on the shared client, so they are cleared and rebuilt with a fresh
            // timestamp and signature for every request.
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Add("FTX-KEY", Apikey);
            // The payload is the uppercase method, "/api/", the path and the body, matching the
            // URL built from API_URL.
            client.DefaultRequestHeaders.Add("FTX-SIGN", GetSignedString($"{pType.ToUpper()}/api/{pURL}{pBody}", milliseconds).ToLower());
            client.DefaultRequestHeaders.Add("FTX-TS", milliseconds.ToString());
        }

        /// <summary>
        /// Sends a signed GET. On "429", ProcessResponse has already waited 2 s, and the call
        /// repeats itself until it gets a different answer. Exceptions are logged and an empty
        /// string is returned.
        /// </summary>
        private string GetRequest(string pMethod) {
            string content = string.Empty;
            try {
                Sign("GET", pMethod, "");
                // Strips API_URL if a caller passed a full URL, so the base is not doubled.
                string url = API_URL + pMethod.Replace(API_URL, "");
                content = ProcessResponse(client.GetAsync(url));
                if (content == "429") {
                    // too many requests, repeat
                    return GetRequest(pMethod);
                }
            }
            catch (Exception ex) {
                SayError(ex, pMethod);
            }
            return content;
        }

        /// <summary>
        /// Sends a signed DELETE, with the same retry on "429" and the same empty result on
        /// exceptions as GetRequest.
        /// </summary>
        private string DeleteRequest(string pMethod) {
            string content = string.Empty;
            try {
                Sign("DELETE", pMethod, "");
                string url = API_URL + pMethod.Replace(API_URL, "");
                content = ProcessResponse(client.DeleteAsync(url));
                if (content == "429") {
                    // too many requests
                    return DeleteRequest(pMethod);
                }
            }
            catch (Exception ex) {
                SayError(ex, pMethod);
            }
            return content;
        }

        /// <summary>
        /// Blocks on the task. It returns "429" after a 2 s sleep, one of the two error markers, or
        /// empty text for blank or unsuccessful replies. Otherwise it returns the raw body.
        /// </summary>
        private string ProcessResponse(Task<HttpResponseMessage> pResponse) {
            try {
                var r = pResponse.GetAwaiter().GetResult();
                if (r.StatusCode == (HttpStatusCode)429) {
                    Thread.Sleep(2000);
                    return "429";
                }
                string s = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (string.IsNullOrWhiteSpace(s)) {
                    s = string.Empty;
                }
                else {
                    OnMessage?.Invoke(this, new StringEventArgs() { Data = r.RequestMessage.RequestUri + " => " + s });
                    // Lowercases and removes spaces and double quotes, so {"success": true}
                    // becomes text containing success:true.
                    var ls = s.ToLower().Replace(" ", "").Replace("\"", "");
                    if (ls.Contains(ERROR_ORDER_NOT_FOUND)) {
                        s = ERROR_ORDER_NOT_FOUND;
                    }
                    else if (ls.Contains(ERROR_ORDER_CLOSED)) {
                        s = ERROR_ORDER_CLOSED;
                    }
                    else if (!ls.Contains("result") || !ls.Contains("success:true")) {
                        s = string.Empty;
                    }
                    else {
                        // This is the only place where a REST call sets Connected.
                        Connected = true;
                    }
                }
                return s;
            }
            catch (Exception ex) {
                SayError(ex, "ProcessResponse");
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends a signed POST with the same retry and error handling as GetRequest; the body is
        /// signed exactly as sent.
        /// </summary>
        private string PostRequest(string pMethod, string pBody) {
            string content = string.Empty;
            try {
                Sign("POST", pMethod, pBody);
                string url = API_URL + pMethod.Replace(API_URL, "");
                // A null body sends no content.
                content = ProcessResponse(client.PostAsync(url, pBody == null ? null : new StringContent(pBody, Encoding.UTF8, "application/json")));
                if (content == "429") {
                    // too many requests, repeat
                    return PostRequest(pMethod, pBody);
                }
            }
            catch (Exception ex) {
                SayError(ex, pMethod);
            }
            return content;
        }

        /// <summary>
        /// Opens and logs in the websocket only when both key and secret are set and the socket is
        /// missing or dead. Exceptions are logged, not thrown.
        /// </summary>
        private void Subscribe() {
            try {
                if (!string.IsNullOrEmpty(Apikey) && !string.IsNullOrEmpty(Secret)) {
                    if (ws == null || !ws.IsAlive) {
                        if (ws == null) {
                            ws = new WebSocket("wss://ftx.com/ws/");
                            ws.Log.Level = LogLevel.Debug;
                            ws.OnMessage += Ws_OnMessage;
                            ws.OnClose += Ws_OnClose;
                            ws.OnError += Ws_OnError;
                            // Handlers and TLS settings are set only on first creation, since the
                            // same instance is reconnected later.
                            ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                        }
                        // Reset before connecting so that only a new "subscribed" reply marks this
                        // session authorized.
                        isAuthorized = false;
                        BalancesSent = false;
                        ws.Log.File = Utils.GetLogFile(DateTime.Today);
                        ws.Connect();
                        if (ws.IsAlive) {
                            // The login is signed over "websocket_login" with a millisecond
                            // timestamp, then the orders channel is subscribed.
                            var ts = Balance.GetSeconds() * 1000;
                            ws.Send("{\"op\": \"login\", \"args\": {\"key\": \"" + Apikey + "\", \"sign\": \"" + GetSignedString("websocket_login", ts) + "\", \"time\": " + ts + "}}");
                            ws.Send("{\"op\": \"subscribe\", \"channel\": \"orders\"}");
                            // keep alive
                            Task.Factory.StartNew(() => {
                                while (ws.IsAlive) {
                                    if (isAuthorized) {
                                        try {
                                            ws.Send("{\"op\": \"ping\"}");
                                        }
                                        catch {
                                        }
                                    }
                                    Thread.Sleep(15000);
                                    if (!isAuthorized) {
                                        ws.Close();
                                    }
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception ex) {
                SayError(ex, "Subscribe");
            }
        }

        private void Ws_OnError(object sender, ErrorEventArgs e) {
            SayError(e.Exception, "Ws_OnError");
        }

        /// <summary>
        /// Clearing isAuthorized stops pings and stops heartbeat updates until the next login.
        /// </summary>
        private void Ws_OnClose(object sender, CloseEventArgs e) {
            Say("Closing websocket: " + e.Code + " " + e.Reason);
            isAuthorized = false;
        }

        private void Ws_OnMessage(object sender, MessageEventArgs e) {
            Console.WriteLine(ExchangeName + ": " + e.Data);

            // Any message while authorized refreshes the heartbeat that IsAlive checks.
            if (isAuthorized) {
                // this exchange doesn't send heartbeats in some moments, so we assume that we are connected if we are authorized
                lastHB = DateTime.Now;
                Connected = true;
            }
            if (!string.IsNullOrWhiteSpace(e.Data) && !e.Data.Contains("pong")) {
                Say(e.Data);
                try {
                    // The subscription confirmation marks the session authorized and starts the
                    // heartbeat clock.
                    if (e.Data.Contains("subscribed")) {
                        isAuthorized = true;
                        lastHB = DateTime.Now;
                    }
                    else if (e.Data.Contains("orders")) {
                        JToken data = JObject.Parse(e.Data).SelectToken("$.data");
                        if (data != null) {
                            var uo = JsonConvert.DeserializeObject<UserOrder>(data.ToString());
                            // Keeps only ids ending in the nickname character that PlaceOrder
                            // appends. If that character is null, EndsWith throws, and the catch
                            // below logs it.
                            if (!string.IsNullOrWhiteSpace(uo.State) && uo.ClOrdId.EndsWith(GetFirstUserNameChar())) {
                                // The first '0' ends the pair prefix that PlaceOrder built from
                                // "_USD". Example: prefix "ABCDEFGHIJ" rebuilds as
                                // "ABCD_EFGH-IJ_USD". At least ten characters must come before
                                // that '0'.
                                int i = uo.ClOrdId.IndexOf("0");
                                if (i > 9) {
                                    string sqp = uo.ClOrdId.Substring(0, i);
                                    string qp = sqp.Substring(0, 4) + "_" + sqp.Substring(4, 4) + "-" + sqp.Substring(8) + "_USD";
                                    string symbol = GetSymbol(qp);
                                    string st = uo.State.ToLower();
                                    if (st == "canceled") {
                                        OnOrderExpired(this, new TEEventArgs() { OrderID = uo.ClOrdId, Data = e.Data, Symbol = symbol });
                                    }
                                    else if (st.Contains("closed") && !string.IsNullOrWhiteSpace(uo.Side)) {
                                        decimal f = uo.FillSz;
                                        if (uo.Side.ToLower() == "sell") {
                                            f *= -1;
                                        }
                                        else {
                                            f *= volumeFeeMultiplier;
                                        }
                                        // TrdSeq joins the createdAt text with the remaining size,
                                        // so updates of one order with different remaining sizes
                                        // give different values.
                                        OnTE?.Invoke(this, new TEEventArgs() { OrderID = uo.ClOrdId, Volume = f, Price = uo.AvgPx, Data = e.Data, TrdSeq = uo.TradeId + uo.RemainingSize, Symbol = symbol, QP = qp });
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    SayError(ex, "Ws_OnMessage");
                }
            }
        }

        /// <summary>
        /// Null when there is no user or nickname; an empty nickname makes Substring throw.
        /// </summary>
        private string GetFirstUserNameChar() {
            return UserInfo.User?.NickName?.Substring(0, 1);
        }

        private string PlaceOrder(string pQP, decimal pVolume, decimal pPrice) {
            // Uses the tick count's last 15 digits in reverse order, fastest-changing first,
            // followed by the nickname character.
            var clOrdId = new string(DateTime.Now.Ticks.ToString().Reverse().Take(15).ToArray()) + GetFirstUserNameChar();
            // Encodes the pair for Ws_OnMessage: "ABCD_EFGH-IJ_USD" loses "-", then its fifth
            // character, then "_USD" becomes "0", giving "ABCDEFGHIJ0".
            var reqID = pQP.Replace("-", "").Remove(4, 1).Replace("_USD", "0") + clOrdId;
            var side = pVolume < 0 ? "sell" : "buy";
            // Buy size is divided by the fee multiplier so that the amount left after the fee
            // matches the request. For example, 1 / 0.9993 ≈ 1.0007; OrderExecution multiplies the
            // fee back out.
            var size = pVolume < 0 ? -pVolume : pVolume / volumeFeeMultiplier;
            if (!string.IsNullOrWhiteSpace(PostRequest("orders", "{\"market\": \"" + GetSymbol(pQP) + "\",\"side\": \"" + side +
                "\",\"price\": " + pPrice.ToString(CultureInfo.InvariantCulture) + ",\"type\": \"limit\",\"size\": " + size.ToString(CultureInfo.InvariantCulture) +
                ",\"reduceOnly\": false,\"ioc\": false,\"postOnly\": false,\"clientId\": \"" + reqID + "\"}"))) {
                // order placed: attribute the order id to it so it can be used later
                QPItem.AssignOrder(ExchangeName, reqID, pPrice, pQP, pVolume, 0, null);
                // The client id is returned only when the POST reply is non-empty; otherwise the
                // method returns null.
                return reqID;
            }
            return null;
        }

        /// <summary>
        /// Sends a message to the console, to OnMessage subscribers and to the trace log.
        /// </summary>
        private void Say(string pMessage) {
            Console.WriteLine(pMessage);
            OnMessage?.Invoke(this, new StringEventArgs() { Data = pMessage });
            log.Trace(pMessage);
        }

        /// <summary>
        /// A null exception logs only the method name through Say; otherwise the message and inner
        /// exception go to the error log, the console and OnMessage.
        /// </summary>
        private void SayError(Exception pException, string pMethodName) {
            if (pException == null) {
                Say(pMethodName);
                return;
            }
            string error = pMethodName + ": " + pException.Message + " / " + pException.InnerException;
            log.Error(pException, error);
            Console.WriteLine(error);
            OnMessage?.Invoke(this, new StringEventArgs() { Data = error });
        }

        /// <summary>
        /// Keys entries by the MD5 of id plus timestamp, so a repeated pair makes Add throw inside
        /// GetDepositsWithdrawals and drops that list.
        /// </summary>
        private void AddDWItem(Dictionary<string, HistoryItem> pDictionary, DWItem pEntry, string pType) {
            pDictionary.Add(ComputeMd5(pEntry.Id + pEntry.Timestamp), new HistoryItem() { amount = pEntry.Amount, symbol = pEntry.Currency, createdAt = pEntry.Timestamp, type = pType });
        }

        /// <summary>
        /// Fetches deposits, then withdrawals. Index 0 holds deposits and index 1 withdrawals, each
        /// null when empty or failed. Returns null when both are null. historySent is updated even
        /// when nothing was found.
        /// </summary>
        public override string[] GetDepositsWithdrawals() {
            if (CanGetHistory()) {
                Connected = false;
                string[] history = new string[2];
                string type = "deposit";
                string endpoint = "deposits";
                // do two iterations
                for (int i = 0; i < 2; i++) {
                    // get deposits
                    // GET /wallet/deposits Retrieve deposits history
                    // result [fee, txid, status, address, coin, size, sentTo, notes, time]
                    string r = GetRequest("wallet/" + endpoint);
                    if (!string.IsNullOrWhiteSpace(r)) {
                        try {
                            JToken data = JObject.Parse(r).SelectToken("$.result");
                            if (data != null) {
                                Connected = true;
                                var d = new Dictionary<string, HistoryItem>();
                                // Keeps only entries whose status starts with "co", ignoring case;
                                // entries with missing statuses are skipped.
                                foreach (var entry in JsonConvert.DeserializeObject<DWItem[]>(data.ToString()).Where(x => !string.IsNullOrEmpty(x.Status) && x.Status.ToLower().StartsWith("co"))) {
                                    AddDWItem(d, entry, type);
                                }
                                if (d.Count() > 0) {
                                    history[i] = JsonSerialize.Serialize(d);
                                }
                            }
                        }
                        catch (Exception ex) {
                            SayError(ex, "GetDepositsWithdrawals");
                        }
                    }
                    // get withdrawals
                    type = "withdrawal";
                    endpoint = "withdrawals";
                }
                historySent = DateTime.Now;
                return (history[0] == null && history[1] == null) ? null : history;
            }
            return null;
        }

        #endregion Private Methods

        #region Private Structs

        // Balances - Account Information (GET /wallet/balances Get wallet balances)
        private struct BalanceResponse {

            /// <summary>
            /// Maps the reply's "free" field; Total and AvailableWithoutBorrow bind by their own
            /// names.
            /// </summary>
            [JsonProperty("free")]
            public decimal Available { get; set; }

            public decimal Total { get; set; }

            public decimal AvailableWithoutBorrow { get; set; }

            [JsonProperty("coin")]
            public string Currency { get; set; }
        }

        private struct DWItem {
            /// <summary>
            /// Deposit and withdrawal fields; Timestamp and Id are also combined to make the
            /// history key.
            /// </summary>
            [JsonProperty("size")]
            public decimal Amount { get; set; }

            [JsonProperty("time")]
            public string Timestamp { get; set; }

            public string Status { get; set; }

            [JsonProperty("coin")]
            public string Currency { get; set; }

            [JsonProperty("txid")]
            public string Id { get; set; }
        }

        private struct UserOrder {
            /// <summary>
            /// Fields of an order update; RemainingSize and Side bind by their own names.
            /// </summary>
            [JsonProperty("filledSize")]
            public decimal FillSz { get; set; }

            [JsonProperty("avgFillPrice")]
            public decimal AvgPx { get; set; }

            public decimal RemainingSize { get; set; }
            public string Side { get; set; }

            [JsonProperty("clientId")]
            public string ClOrdId { get; set; }

            /// <summary>
            /// The creation time is read as text and used only as part of TrdSeq.
            /// </summary>
            [JsonProperty("createdAt")]
            public string TradeId { get; set; }

            /// <summary>
            /// Compared in lowercase against "canceled" and for "closed".
            /// </summary>
            [JsonProperty("status")]
            public string State { get; set; }
        }

        #endregion Private Structs
    }
}
