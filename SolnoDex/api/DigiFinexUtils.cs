/*
 * Trades on one spot exchange through its signed REST API and keeps a compressed WebSocket feed
 * open for login, balance pushes and order updates. REST calls go through GetRequest or
 * PostRequest, which lazily build the shared HttpClient, load the symbol filters once and sign
 * each request with the API secret. Subscribe opens the socket and sends the login, and
 * Ws_OnMessage handles the reply: on success it subscribes to balances, after which pushed free
 * amounts fill the same cache that GetBalances rebuilds over REST. Fills and expiries from the
 * feed are raised as events, and PlaceOrder also subscribes to order updates for its symbol before
 * posting.
 */
using SolnoDex.models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using WS = WebSocketSharp;

namespace SolnoDex.api
{
    internal class DigiFinexUtils : StockAPI
    {
        /// <summary>
        /// Request id sent with the socket login; Ws_OnMessage compares each reply's id with it to
        /// find the login reply.
        /// </summary>
        private const string WS_ID_AUTH = "1231";
        private const string API_URL = "https://openapi.digifinex.com/v3/";
        /// <summary>
        /// Guards only the creation of the socket in Subscribe; connecting and sending happen
        /// outside the lock.
        /// </summary>
        private static readonly object lockWS = new object();
        /// <summary>
        /// Guards every read and write of balances, which the socket thread and the REST callers
        /// both touch.
        /// </summary>
        private static readonly object lockBalances = new object();
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Buy quantities are divided by this before posting and filled buys are multiplied by it
        /// in OrderExecution; at 1 both leave the amount unchanged.
        /// </summary>
        private readonly decimal volumeFeeMultiplier = decimal.One;
        /// <summary>
        /// Free amount per asset code, filled by GetBalances and by balance.update pushes;
        /// BalanceIsEnough reads it first.
        /// </summary>
        private readonly Dictionary<string, decimal> balances = new Dictionary<string, decimal>();
        /// <summary>
        /// Set only after a successful login reply and cleared on every reconnect, so IsAlive and
        /// PlaceOrder use the socket only once the login was accepted.
        /// </summary>
        private bool isAuthenticated;
        /// <summary>
        /// Lets Say write messages containing "10002" to the log at most once an hour.
        /// </summary>
        private DateTime lastTimeError10002;
        private WS.WebSocket ws;
        /// <summary>
        /// Symbol rules kept to the tracked currencies paired with USDT; null or empty until
        /// GetExchangeInfo succeeds.
        /// </summary>
        private ExchangeInfo[] Filters;

        public override string ExchangeName => "DGFX";

        /// <summary>
        /// HMAC-SHA256 of the UTF-8 content keyed with the UTF-8 secret; both signature formats
        /// below share this digest.
        /// </summary>
        private byte[] GetHashSHA256(string pContent)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret));
            byte[] messageBytes = Encoding.UTF8.GetBytes(pContent);
            return hmac.ComputeHash(messageBytes);
        }

        /// <summary>
        /// Socket login signature as Base64 of the digest; on error it logs and returns an empty
        /// string rather than throwing.
        /// </summary>
        private string CreateSignatureWS(string pContent)
        {
            try
            {
                return Convert.ToBase64String(GetHashSHA256(pContent));
            }
            catch (Exception ex) { SayError(ex, "CreateSignatureWS"); }
            return "";
        }

        /// <summary>
        /// REST signature as lowercase hex: BitConverter gives "AB-01-..." and removing dashes and
        /// lowering gives "ab01...".
        /// </summary>
        private string CreateSignatureRest(string pContent)
        {
            try
            {
                return BitConverter.ToString(GetHashSHA256(pContent)).Replace("-", "").ToLower();
            }
            catch (Exception ex) { SayError(ex, "CreateSignatureRest"); }
            return "";
        }

        /// <summary>
        /// Called at the start of every REST request, so the client and the filters are built on
        /// first use and the filters are fetched again whenever an earlier load left them null or
        /// empty.
        /// </summary>
        private async Task CreateConnection()
        {
            try
            {
                if (client is null)
                {
                    client = new HttpClient
                    {
                        BaseAddress = new Uri(API_URL),
                    };
                }

                if (Filters is null || Filters.Length == 0)
                    Filters = await GetExchangeInfo();
            }
            catch (Exception ex)
            {
                log.Error(ex, "CreateConnection: " + ex.Message + " / " + ex.InnerException?.ToString());
            }
        }

        /// <summary>
        /// Fetches all symbols and keeps those equal to a tracked currency upper-cased plus
        /// "_USDT", so "btc" keeps "BTC_USDT". Returns null on error or when the reply has no
        /// symbol_list.
        /// </summary>
        private async Task<ExchangeInfo[]> GetExchangeInfo()
        {
            try
            {
                string json = await (await client.GetAsync("/v3/trades/symbols")).Content.ReadAsStringAsync();
                if (json.Contains("symbol_list"))
                    return JsonConvert.DeserializeObject<ExchangeInfo[]>(JObject.Parse(json).SelectToken("$.symbol_list").ToString())
                        .Where(x => Balance.Currencies.Any(i => x.Symbol == i.ToUpper() + "_USDT")).ToArray();
            }
            catch (Exception ex)
            {
                SayError(ex, "GetExchangeInfo: " + ex.Message + " / " + ex.InnerException?.ToString());
            }
            return null;
        }
        /// <summary>
        /// Prints every message and raises OnMessage, but writes to the log only selectively: a
        /// message containing "10002" is logged with the first four key characters appended when
        /// over an hour has passed since the last one, and otherwise returns before logging.
        /// </summary>
        private void Say(string pMessage)
        {
            string m = pMessage;
            Console.WriteLine(pMessage);
            OnMessage?.Invoke(this, new StringEventArgs { Data = pMessage });
            if (pMessage.Contains("10002"))
            {
                if ((DateTime.Now - lastTimeError10002).TotalHours > 1)
                {
                    lastTimeError10002 = DateTime.Now;
                    m += " " + (Apikey?.Length > 4 ? Apikey.Substring(0, 4) + "..." : "");
                }
                else
                    return;
            }
            log.Trace(m);
        }

        /// <summary>
        /// With no exception it falls back to Say; otherwise it logs at error level with the inner
        /// exception text, prints and raises OnMessage.
        /// </summary>
        private void SayError(Exception pException, string pMethodName)
        {
            if (pException is null)
                Say(pMethodName);
            else
            {
                string m = pMethodName + ": " + pException.Message + " / " + pException.InnerException?.ToString();
                log.Error(pException, m);
                Console.WriteLine(m);
                OnMessage?.Invoke(this, new StringEventArgs { Data = m });
            }
        }

        /// <summary>
        /// Rebuilds the default headers for each request because the signature covers that
        /// request's parameter string; the timestamp is whole seconds since the Unix epoch in UTC.
        /// </summary>
        private void AddHeaders(string pParameters)
        {
            if (client is object)
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("ACCESS-KEY", Apikey);
                client.DefaultRequestHeaders.Add("ACCESS-TIMESTAMP", ((int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString());
                client.DefaultRequestHeaders.Add("ACCESS-SIGN", CreateSignatureRest(pParameters));
            }
        }

        /// <summary>
        /// The content is both signed and sent as the query string; "?" is added only when it is
        /// not blank. A blank reply or any exception yields an empty string, so callers test for
        /// expected keys rather than null.
        /// </summary>
        private async Task<string> GetRequest(string pMethod, string pContent = "")
        {
            await CreateConnection();
            try
            {
                AddHeaders(pContent);
                string json = await (await client.GetAsync(pMethod + (string.IsNullOrWhiteSpace(pContent) ? "" : "?" + pContent))).Content.ReadAsStringAsync();
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // Only the first 220 characters go to Say, so long replies do not flood the
                    // log.
                    Say("Get " + pMethod + "> " + json.Substring(0, Math.Min(json.Length, 220)));
                    return json;
                }
            }
            catch (Exception ex)
            {
                SayError(ex, pMethod);
            }
            return "";
        }

        /// <summary>
        /// Sends the parameters as a form-encoded body signed the same way as GET queries. Errors
        /// are logged with the method and parameters, and an empty string is returned.
        /// </summary>
        private async Task<string> PostRequest(string pMethod, string pParameters)
        {
            await CreateConnection();
            try
            {
                StringContent c = new StringContent(pParameters);
                c.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                AddHeaders(pParameters);
                string json = await (await client.PostAsync(pMethod, c)).Content.ReadAsStringAsync();
                if (!string.IsNullOrWhiteSpace(json))
                {
                    Say("Post " + pMethod + "> " + json.Substring(0, Math.Min(json.Length, 220)));
                    return json;
                }
                return json;
            }
            catch (Exception ex)
            {
                SayError(ex, "PostRequest " + pMethod + pParameters);
            }
            return "";
        }

        /// <summary>
        /// A positive volume buys and a negative one sells. For -0.5 at 1.23456 with price
        /// precision 2 and amount precision 4, side is "sell", q is 0.5 and the posted price is
        /// 1.23. Returns the order id and registers it with QPItem, or null on any failure.
        /// </summary>
        private string PlaceOrder(string pSymbol, decimal pVolume, decimal pPrice)
        {
            try
            {
                string side = pVolume > 0 ? "buy" : "sell";
                decimal pr = pPrice;
                decimal q = Math.Abs(pVolume);
                if (volumeFeeMultiplier > 0 && pVolume > 0)
                    q /= volumeFeeMultiplier;
                // The upper-case form is used to match the filter and subscribe, and the
                // lower-case form is what the order request sends.
                string symbolToUpper = GetSymbol(pSymbol).ToUpper();
                try
                {
                    // Subscribing to order updates for this symbol makes fills and expiries arrive
                    // through Ws_OnMessage; a failure here is ignored so the order is still
                    // placed.
                    if (isAuthenticated && ws is object && ws.IsAlive)
                        ws.SendAsync("{\"id\":" + Balance.GetSeconds().ToString() + ", \"method\":\"order.subscribe\", \"params\":[\"" + symbolToUpper + "\"]}", null);
                }
                catch { }

                string symbol = symbolToUpper.ToLower();
                // ExchangeInfo is a struct, so with no match FirstOrDefault gives a default with a
                // null Symbol; the equality check then skips rounding and the values go out as
                // given.
                var filter = Filters.FirstOrDefault(x => x.Symbol == symbolToUpper);
                if (filter.Symbol == symbolToUpper)
                {
                    pr = Math.Round(pr, filter.PricePrecision);
                    q = Math.Round(q, filter.AmountPrecision);
                }

                string price = pr.ToString(CultureInfo.InvariantCulture);
                // Runs the async post synchronously; InvariantCulture keeps "." as the decimal
                // separator whatever the machine's culture.
                string json = PostRequest("spot/order/new", "amount=" + q.ToString(CultureInfo.InvariantCulture) + "&price=" + price + "&symbol=" + symbol + "&type=" + side).GetAwaiter().GetResult();
                if (!string.IsNullOrEmpty(json) && json.Contains("order_id"))
                {
                    Say(json);
                    string orderID = JObject.Parse(json).SelectToken("$.order_id").ToString();
                    if (!string.IsNullOrEmpty(orderID))
                    {
                        // Registers the requested price and signed volume, not the rounded ones
                        // sent to the exchange.
                        QPItem.AssignOrder(ExchangeName, orderID, pPrice, pSymbol, pVolume, 0, null);
                        return orderID;
                    }
                }
            }
            catch (Exception ex)
            {
                SayError(ex, "PlaceOrder");
            }
            return null;
        }

        /// <summary>
        /// Creates the socket once and reconnects it when it is not alive. Each reconnect clears
        /// isAuthenticated and BalancesSent, then sends the login with a timestamp of GetSeconds
        /// times 1000 signed by CreateSignatureWS. The reply is handled later in Ws_OnMessage.
        /// </summary>
        private void Subscribe()
        {
            try
            {
                lock (lockWS)
                {
                    if (ws is null)
                    {
                        ws = new WS.WebSocket("wss://openapi.digifinex.com/ws/v1/");
                        ws.Log.Level = WS.LogLevel.Info;
                        ws.OnMessage += Ws_OnMessage;
                        ws.EmitOnPing = true;
                        ws.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                    }
                }
                if (!ws.IsAlive)
                {
                    isAuthenticated = false;
                    BalancesSent = false;
                    ws.Connect();
                    if (ws.IsAlive)
                    {
                        string ts = (Balance.GetSeconds() * 1000).ToString();
                        ws.SendAsync("{\"id\":" + WS_ID_AUTH + ", \"method\":\"server.auth\", \"params\":[\"" + Apikey + "\",\"" + ts + "\",\"" + CreateSignatureWS(ts) + "\"]}", null);
                    }
                }
            }
            catch (Exception ex)
            {
                SayError(ex, "Subscribe");
            }
        }

        /// <summary>
        /// DeflateStream decodes raw deflate data only, so the first two bytes of each frame are
        /// skipped before decoding. An array shorter than two bytes throws, which the caller
        /// catches.
        /// </summary>
        private string Decompress(byte[] pBytes)
        {
            using var msS = new MemoryStream(pBytes, 2, pBytes.Length - 2);
            using var zipS = new DeflateStream(msS, CompressionMode.Decompress);
            using var rdr = new StreamReader(zipS);
            return rdr.ReadToEnd();
        }

        /// <summary>
        /// Every frame is decompressed and passed to Say before dispatch. A frame is handled as the
        /// login reply, a balance push or an order update, tested in that order, and exceptions end
        /// in SayError.
        /// </summary>
        private void Ws_OnMessage(object sender, WS.MessageEventArgs e)
        {
            try
            {
                string data = Decompress(e.RawData);
                Say(data);
                if (!string.IsNullOrEmpty(data))
                {
                    // Only the reply whose "id" field is the auth request id is the auth reply.
                    // The same digits inside a price or time elsewhere in a message do not match.
                    if ((string)JObject.Parse(data)["id"] == WS_ID_AUTH)
                    {
                        // A new login drops all cached balances so they are filled again from the
                        // balance subscription or from GetBalances.
                        BalancesSent = false;
                        lock (lockBalances)
                            balances.Clear();
                        // The login counts as accepted when the reply contains "success";
                        // otherwise the socket is closed and the next IsAlive reconnects.
                        Connected = data.Contains("success");
                        if (!Connected)
                            ws.CloseAsync();
                        else
                        {
                            isAuthenticated = true;
                            // Joining with "\",\"" and wrapping in quotes builds a JSON string
                            // array: currencies btc and usdt give ["btc","usdt"].
                            string currencies = string.Join("\",\"", Balance.Currencies);
                            ws.SendAsync("{\"id\":" + Balance.GetSeconds().ToString() + ", \"method\":\"balance.subscribe\", \"params\":[\"" + currencies + "\"]}", null);
                        }
                    }
                    else if (data.Contains("balance.update"))
                    {
                        var token = JObject.Parse(data).SelectToken("$.params");
                        if (token is object)
                        {
                            // Only free amounts of tracked currencies are stored; an existing
                            // entry is overwritten and a new asset is added.
                            var acds = JsonConvert.DeserializeObject<AccountDetails[]>(token.ToString()).Where(x => Balance.Currencies.Contains(x.Asset));
                            lock (lockBalances)
                            {
                                foreach (var acd in acds)
                                {
                                    if (balances.ContainsKey(acd.Asset))
                                        balances[acd.Asset] = acd.Free;
                                    else
                                        balances.Add(acd.Asset, acd.Free);
                                }
                            }
                        }
                    }
                    else if (data.Contains("order.update") && data.Contains("params"))
                    {
                        // Only entries with mode 1, type limit and a non-blank id and side are
                        // used.
                        var msg = JsonConvert.DeserializeObject<OrderUpdateMessage[]>(JObject.Parse(data).SelectToken("$.params").ToString())
                            .Where(x => x.Mode == 1 && x.Type == "limit" && !string.IsNullOrWhiteSpace(x.Id) && !string.IsNullOrWhiteSpace(x.Side));

                        // Entries are grouped by order id and their filled amounts summed, while
                        // price, symbol and time come from the first entry. Two buy entries
                        // filling 0.3 and 0.2 raise one OnTE with volume 0.5; for a sell it is
                        // -0.5.
                        foreach (var g in msg.Where(x => x.Filled > 0 && (x.Status == 1 || x.Status == 2)).GroupBy(i => i.Id))
                        {
                            var f = g.FirstOrDefault();
                            OnTE?.Invoke(this, new TEEventArgs { OrderID = g.Key, Data = data, Price = f.Price_avg, Symbol = f.Symbol, TrdSeq = f.Timestamp.ToString(), Volume = g.Sum(x => x.Filled) * (f.Side.ToLower() == "buy" ? 1 : -1) });
                        }
                        // An order with status 3 and nothing filled is reported once per id
                        // through OnOrderExpired.
                        foreach (var g in msg.Where(x => x.Filled == 0 && x.Status == 3).GroupBy(i => i.Id))
                        {
                            OnOrderExpired?.Invoke(this, new TEEventArgs { OrderID = g.Key, Data = data, Symbol = g.FirstOrDefault().Symbol });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SayError(ex, "Ws_OnMessage");
            }
        }

        /// <summary>
        /// Drops the first ten characters and appends "T"; input of ten characters or fewer throws.
        /// </summary>
        private string GetSymbolDeprecated(string pQP)
        {
            return pQP.Substring(10) + "T";
        }

        /// <summary>
        /// Requires the volume above the symbol's minimum amount and volume times price above its
        /// minimum value, or above 2 when that is zero. Volume 10 at price 0.15 gives 1.5, which
        /// fails. Without filters it defers to the base rule.
        /// </summary>
        internal override bool VolumeIsGood(string pSymbol, decimal pVolume, decimal pPrice)
        {
            string symbol = GetSymbol(pSymbol);
            if (Filters != null && Filters.Length > 0)
            {
                try
                {
                    var filter = Filters.FirstOrDefault(x => x.Symbol == symbol);
                    return pVolume > filter.Minimum_order && pVolume * pPrice > (filter.MinNotional > 0 ? filter.MinNotional : 2);
                }
                catch { }
            }
            return base.VolumeIsGood(symbol, pVolume, pPrice);
        }

        /// <summary>
        /// Returns true when the order id is in the reply's success list. When it is in the error
        /// list the order is marked UnknownOrderSent and false is returned. Any other reply,
        /// including an empty one, throws with the raw text.
        /// </summary>
        internal override bool CancelOrder(QPItem pOrder)
        {
            string json = PostRequest("spot/order/cancel", "order_id=" + pOrder.OrderID).GetAwaiter().GetResult();
            if (!string.IsNullOrWhiteSpace(json))
            {
                JObject j = JObject.Parse(json);
                if (json.Contains("success"))
                {
                    var succOrders = JsonConvert.DeserializeObject<string[]>(j.SelectToken("$.success").ToString());
                    if (succOrders.Contains(pOrder.OrderID))
                        return true;
                }
                if (JsonConvert.DeserializeObject<string[]>(j.SelectToken("$.error").ToString()).Contains(pOrder.OrderID))
                {
                    pOrder.UnknownOrderSent = true;
                    return false;
                }
            }
            throw new Exception(json);
        }

        /// <summary>
        /// Returns the executed quantity with sign: a sell of 2 gives -2, a buy of 2 gives 2 times
        /// volumeFeeMultiplier. When something executed, the average price and time are copied onto
        /// the order. A reply without "data" throws.
        /// </summary>
        internal override decimal OrderExecution(QPItem pOrder)
        {
            decimal ret = 0;
            var exRes = GetRequest("spot/order", "order_id=" + pOrder.OrderID).GetAwaiter().GetResult();
            if (exRes.Contains("data"))
            {
                var orders = JsonConvert.DeserializeObject<Order[]>(JObject.Parse(exRes).SelectToken("$.data").ToString());
                if (orders.Length > 0)
                {
                    var order = orders[0];
                    if (order.ExecutedQty > 0)
                    {
                        ret = order.ExecutedQty * (order.Side.ToLower().Contains("sell") ? -1 : volumeFeeMultiplier);
                        pOrder.Price = order.Avg_price;
                        pOrder.Timestamp = order.Timestamp;
                    }
                }
            }
            else
                throw new Exception("OrderExecution" + pOrder.OrderID);
            return ret;
        }
        /// <summary>
        /// "USD" is looked up as "USDT". A cache miss triggers a full GetBalances refresh, and a
        /// failed refresh throws. The test is strict, so 100 available against 100 needed gives
        /// false.
        /// </summary>
        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable)
        {
            pAvailable = 0;
            string currency = pSymbol == "USD" ? "USDT" : pSymbol;
            bool cached;
            lock (lockBalances)
                cached = balances.TryGetValue(currency, out pAvailable);
            if (!cached)
            {
                if (GetBalances())
                {
                    lock (lockBalances)
                        balances.TryGetValue(currency, out pAvailable);
                }
                else
                    throw new Exception("BalanceIsEnoughError");
            }
            return pAvailable > pNeededVolume;
        }

        /// <summary>
        /// Connected is cleared first and set again only when at least one tracked asset came back.
        /// The cache is rebuilt with free amounts above zero only, so a zero asset stays a miss in
        /// BalanceIsEnough.
        /// </summary>
        internal override bool GetBalances()
        {
            Connected = false;
            try
            {
                string json = GetRequest("spot/assets", "").GetAwaiter().GetResult();
                if (json.Contains("list"))
                {
                    var token = JObject.Parse(json).SelectToken("$.list");
                    if (token is object)
                    {
                        var acds = JsonConvert.DeserializeObject<AccountDetails[]>(token.ToString()).Where(x => Balance.Currencies.Contains(x.Asset));
                        var newAssets = new Dictionary<string, BalanceElements>(acds.Count());
                        lock (lockBalances)
                        {
                            balances.Clear();
                            foreach (var item in acds)
                            {
                                // Locked is total minus free: total 10 with free 7 gives 3 locked.
                                newAssets.Add(item.Asset, new BalanceElements { free = item.Free, locked = item.Total - item.Free });
                                if (item.Free > 0)
                                    balances.Add(item.Asset, item.Free);
                            }
                        }
                        if (newAssets.Count > 0)
                        {
                            // Replaces this exchange's entry in the shared asset table with a
                            // fresh timestamp.
                            Balance.Assets[ExchangeName] = new ExchangeBalances { balances = newAssets, updatedAt = Balance.DateTimeISO() };
                            Connected = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SayError(ex, "GetBalances");
            }
            return Connected;
        }

        /// <summary>
        /// Closes the socket when the keys changed so Subscribe logs in again with the new ones,
        /// then sends a ping. The result is true only once Ws_OnMessage has accepted a login, so
        /// right after a reconnect it is false until that reply arrives.
        /// </summary>
        public override bool IsAlive(string pKey, string pSecret, string pPassphrase)
        {
            Connected = false;
            if (KeysChanged(pKey, pSecret) && ws is object && ws.IsAlive)
                ws.Close();
            Subscribe();
            if (ws is object && ws.IsAlive)
            {
                try
                {
                    ws.SendAsync("{\"id\":" + Balance.GetSeconds().ToString() + ", \"method\":\"server.ping\", \"params\":[]}", null);
                    Connected = ws is object && ws.IsAlive && isAuthenticated;
                }
                catch { Connected = false; }
            }
            return Connected;
        }

        /// <summary>
        /// Returns two JSON strings, deposits first and withdrawals second; an entry stays null
        /// when its list is empty or fails to parse. Returns null when CanGetHistory refuses or an
        /// outer error occurs.
        /// </summary>
        public override string[] GetDepositsWithdrawals()
        {
            try
            {
                if (CanGetHistory())
                {
                    string[] ret = new string[2];
                    string json = GetRequest("deposit/history", "").GetAwaiter().GetResult();
                    if (json.Contains("data"))
                    {
                        var token = JObject.Parse(json).SelectToken("$.data");
                        if (token is object)
                        {
                            // The history time is recorded whenever a data token arrives, even if
                            // no entry is then reported.
                            historySent = DateTime.Now;
                            try
                            {
                                // Only deposits with state 3 are reported. A repeated hash keeps
                                // one entry.
                                var transfers = JsonConvert.DeserializeObject<TransferHistory[]>(token.ToString()).Where(x => x.Status == 3);
                                int count = transfers.Count();
                                if (count > 0)
                                {
                                    var depos = new Dictionary<string, HistoryItem>(count);
                                    foreach (var item in transfers)
                                        depos[item.TxId] = new HistoryItem { amount = item.Amount, symbol = item.Asset, createdAt = item.CreatedAt, type = "deposit" };
                                    ret[0] = JsonSerialize.Serialize(depos);
                                }
                            }
                            catch (Exception ex) { SayError(ex, "GetDepositsWithdrawals"); }
                        }
                    }
                    json = GetRequest("withdraw/history", "").GetAwaiter().GetResult();
                    if (json.Contains("data"))
                    {
                        var token = JObject.Parse(json).SelectToken("$.data");
                        if (token is object)
                        {
                            historySent = DateTime.Now;
                            try
                            {
                                // Unlike deposits, withdrawals are reported in every state; a
                                // repeated hash again keeps the last entry.
                                var transfers = JsonConvert.DeserializeObject<TransferHistory[]>(token.ToString());
                                int count = transfers.Count();
                                if (count > 0)
                                {
                                    var withdrawals = new Dictionary<string, HistoryItem>(count);
                                    foreach (var item in transfers)
                                        withdrawals[item.TxId] = new HistoryItem { amount = item.Amount, symbol = item.Asset, createdAt = item.CreatedAt, type = "withdrawal" };
                                    ret[1] = JsonSerialize.Serialize(withdrawals);
                                }
                            }
                            catch (Exception ex) { SayError(ex, "GetDepositsWithdrawals"); }
                        }
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                log.Error("GetDepositsWithdrawals: " + ex.Message + " / " + ex.InnerException?.ToString());
            }
            return null;
        }

        /// <summary>
        /// Passes the volume unchanged so PlaceOrder sees it as positive and buys.
        /// </summary>
        internal override string Buy(string pSymbol, decimal pVolume, decimal pPrice)
        {
            return PlaceOrder(pSymbol, pVolume, pPrice);
        }
        /// <summary>
        /// Negates the volume so PlaceOrder reads the sign as a sell.
        /// </summary>
        internal override string Sell(string pSymbol, decimal pVolume, decimal pPrice)
        {
            return PlaceOrder(pSymbol, -pVolume, pPrice);
        }

        /// <summary>
        /// One deposit or withdrawal record; Status comes from "state" and TxId from "hash", and
        /// TxId keys the reported dictionaries.
        /// </summary>
        internal struct TransferHistory
        {
            [JsonProperty("state")]
            public int Status { get; set; }

            public long Timestamp { get; set; }

            public decimal Amount { get; set; }

            [JsonProperty("currency")]
            public string Asset { get; set; }

            [JsonProperty("hash")]
            public string TxId { get; set; }

            [JsonProperty("created_date")]
            internal string CreatedAt { get; set; }
        }

        /// <summary>
        /// Per-asset balance from REST and from socket pushes; Total minus Free is treated as
        /// locked.
        /// </summary>
        public struct AccountDetails
        {
            public decimal Free { get; set; }

            public decimal Total { get; set; }

            [JsonProperty("currency")]
            public string Asset { get; set; }
        }

        /// <summary>
        /// Symbol rules: the precisions drive rounding in PlaceOrder and the minimums drive
        /// VolumeIsGood.
        /// </summary>
        internal struct ExchangeInfo
        {
            [JsonProperty("price_precision")]
            public int PricePrecision { get; set; }

            [JsonProperty("amount_precision")]
            public int AmountPrecision { get; set; }

            [JsonProperty("minimum_value")]
            public decimal MinNotional { get; set; }

            [JsonProperty("minimum_amount")]
            public decimal Minimum_order { get; set; }

            public string Symbol { get; set; }
        }

        /// <summary>
        /// One order from the order query; Side comes from the "type" field and decides the sign in
        /// OrderExecution.
        /// </summary>
        internal struct Order
        {
            public long Created_date { get; set; }

            public long Finished_date { get; set; }

            /// <summary>
            /// Uses the later of the two second stamps, so an order with no finish time of 0 takes
            /// its creation time: created 100 and finished 160 give 160, shown in local time.
            /// </summary>
            internal DateTime Timestamp => DateTimeOffset.FromUnixTimeSeconds(Math.Max(Created_date, Finished_date)).LocalDateTime;

            public decimal Avg_price { get; set; }

            [JsonProperty("executed_amount")]
            public decimal ExecutedQty { get; set; }

            [JsonProperty("type")]
            public string Side { get; set; }

            public string Symbol { get; set; }
        }

        /// <summary>
        /// One entry of an order.update push; properties bind by name through Newtonsoft's
        /// case-insensitive matching.
        /// </summary>
        internal struct OrderUpdateMessage
        {
            public int Mode { get; set; }

            public int Status { get; set; }

            public long Timestamp { get; set; }

            public decimal Filled { get; set; }

            public decimal Price_avg { get; set; }

            public string Id { get; set; }

            public string Side { get; set; }

            public string Symbol { get; set; }

            public string Type { get; set; }
        }

        /// <summary>
        /// Raised by Say and SayError with each message text.
        /// </summary>
        internal override event EventHandler<StringEventArgs> OnMessage;

        /// <summary>
        /// Raised once per order id per update message with the summed signed fill.
        /// </summary>
        internal override event EventHandler<TEEventArgs> OnTE;

        /// <summary>
        /// Raised for orders that ended with status 3 and no fill.
        /// </summary>
        internal override event EventHandler<TEEventArgs> OnOrderExpired;
    }
}
