/*
 * Connects the trading core to Poloniex through signed REST calls and a private websocket.
 * PrepareRequest signs each REST call with an HMAC-SHA256 key built from the decrypted secret.
 * GetRequest, PostRequest and DeleteRequest then send it on the shared client whose default
 * headers were just overwritten, so preparing and sending must stay paired. IsAlive drives the
 * connection: it resets the signer and socket when keys change or authorization is lost, calls
 * Subscribe, judges liveness from the last message time and refreshes market filters. Websocket
 * messages update the balances map, the fee multiplier and the trade and cancel events;
 * GetBalances refills the same map by REST, and Buy, Sell and BalanceIsEnough read it.
 */
using SolnoDex.models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;

namespace SolnoDex.api
{
	class PoloniexUtils : StockAPI
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private const string API_URL = "https://api.poloniex.com/";
        
        /// <summary>
        /// Set only when the websocket answers the auth channel with success, and cleared on close
        /// or reconnect. While it is false, no pings are sent, lastHB is not refreshed, and IsAlive
        /// tears the signer down again.
        /// </summary>
        private bool isAuthorized;
        /// <summary>
        /// Share of a bought quantity that remains after the taker fee, for example 1 - 0.00155 =
        /// 0.99845. It stays 0 until feeinfo or a trade event sets it, and GetPureVolumeMultiplier
        /// falls back to a fixed value meanwhile.
        /// </summary>
        private decimal volumeFeeMultiplier;
        private DateTime lastTimeGetExchangeInfo;
        /// <summary>
        /// These four fields record the last order attempt so PlaceOrder can drop an identical
        /// repeat sent within 3 seconds.
        /// </summary>
        private DateTime lastTryPlaceOrderTime;
        private decimal lastTryPlaceOrderPrice;
        private decimal lastTryPlaceOrderQuantity;
        private string lastTryPlaceOrderQP;

        /// <summary>
        /// Created lazily from GetC and disposed and nulled by IsAlive when keys change or auth is
        /// lost, so the next signature uses the current secret.
        /// </summary>
        private HMACSHA256 hashMaker;

        internal override bool SupportsSecretEncryption => true;
        public override string ExchangeName => "PLNX";

        /// <summary>
        /// One asset row as returned by the REST balances call and by the websocket balances
        /// channel; only the free amount feeds the balances map.
        /// </summary>
        internal struct AccountDetails
        {
            [JsonProperty("available")]
            public decimal Free{ get; set; }

            [JsonProperty("hold")]
            public decimal Locked{ get; set; }

            [JsonProperty("currency")]
            public string Asset{ get; set; }
        }
        /// <summary>
        /// Decrypts the stored Secret with a key built from the exchange name, a fixed text
        /// assembled character by character, and the API key. The trimmed result becomes the HMAC
        /// key in GetSignedString.
        /// </summary>
        private string GetC()
        {
            StringBuilder foo2 = new StringBuilder();
            foo2.Append('c');
            foo2.Append('r');
            foo2.Append('y');
            foo2.Append('p');
            foo2.Append('t');
            foo2.Append('C');
            foo2.Append('o');
            foo2.Append('d');
            foo2.Append('e');
            foo2.Append('.');
            foo2.Append('T');
            foo2.Append('e');
            foo2.Append('x');
            foo2.Append('t');
            foo2.Append('.');
            foo2.Append('T');
            foo2.Append('o');
            foo2.Append('S');
            foo2.Append('t');
            foo2.Append('r');
            foo2.Append('i');
            foo2.Append('n');
            return Decrypt(Secret, ExchangeName + "En" + foo2.ToString() + "g()" + Apikey).Trim();

        }
        /// <summary>
        /// Turns an internal currency code into the exchange's code before a lookup in the balances
        /// map, which is keyed by exchange codes. Only USD and XLM change; every other code passes
        /// through unchanged.
        /// </summary>
        private static string XLM2STR(string pCurrency)
        {
            string res = pCurrency;
            switch (res)
            {
                case "USD":
                    res = "USDT";
                    break;
                case "XLM":
                    res = "STR";
                    break;
            }
            return res;
        }
        /// <summary>
        /// Reverse direction for codes coming from the exchange: STR becomes XLM and USDTTRON
        /// becomes USDT. It is not the exact inverse of XLM2STR, since USD is never produced.
        /// </summary>
        private static string STR2XLM(string pCurrency)
        {
            string res = pCurrency;
            switch (res)
            {
                case "STR":
                    res = "XLM";
                    break;
                case "USDTTRON":
                    res = "USDT";
                    break;
            }
            return res;
        }
        /// <summary>
        /// Blank messages are dropped. Others go to the console, to OnMessage subscribers, and to
        /// the trace log cut to at most 300 characters.
        /// </summary>
        private void Say(string pMessage)
        {
            if (!string.IsNullOrWhiteSpace(pMessage))
            {
                Console.WriteLine(pMessage);
                OnMessage?.Invoke(this, new StringEventArgs() { Data = pMessage });
                log.Trace(pMessage.Substring(0, Math.Min(300, pMessage.Length)));
            }
        }
        /// <summary>
        /// A null exception is handled as a plain message carrying only the method name. Otherwise
        /// the logged text joins the method name, the message and the inner exception.
        /// </summary>
        private void SayError(Exception pException, string pMethodName)
        {
            if (pException == null)
            {
                Say(pMethodName);
                return;
            }
            string message = pMethodName + ": " + pException.Message + " / " + pException.InnerException;
            log.Error(pException, message);
            Console.WriteLine(message);
            OnMessage?.Invoke(this, new StringEventArgs() { Data = message });
        }
        /// <summary>
        /// Does nothing until Instruments is loaded. The fee and market lists are refetched when
        /// the filter list is empty or over a day old.
        /// </summary>
        private void GetExchangeInfo()
        {
            if (Instruments == null) return;
            if (exchangeInfo == null || exchangeInfo.Length == 0 || (DateTime.Now - lastTimeGetExchangeInfo).TotalDays > 1)
            {
                string result = GetRequest("feeinfo");
                if (!string.IsNullOrWhiteSpace(result) && result.Contains("takerRate"))
                {
                    volumeFeeMultiplier = 1 - decimal.Parse(JObject.Parse(result).SelectToken("$.takerRate").ToString(), CultureInfo.InvariantCulture);
                    // The timestamp moves only after a fee answer parses, so while feeinfo fails
                    // the refresh repeats on every call.
                    lastTimeGetExchangeInfo = DateTime.Now;
                }
                result = GetRequest("markets");
                // Only active USDT-quoted markets whose pair appears in this exchange's configured
                // instruments are kept. A failed or empty answer leaves the previous list in place.
                try
                {
                    exchangeInfo = JsonConvert.DeserializeObject<ExchangeInfo[]>(result).Where(x =>
                    (x.State == "NORMAL") && x.QuoteCcy == "USDT"
                    && Instruments[ExchangeName].Values.Any(y => y.Values.Contains(x.BaseCcy + "_USDT"))
                    ).ToArray();
                }
                catch (Exception ex)
                {
                    SayError(ex, "GetExchangeInfo");
                }
            }
        }
        /// <summary>
        /// Yields null when there is no user or nickname, and string concatenation then adds
        /// nothing to the order id.
        /// </summary>
        private string GetFirstUserNameChar()
        {
	        return UserInfo.User?.NickName?.Substring(0, 1);
        }
        /// <summary>
        /// Builds a client id whose prefix GenerateClientOrderId's counterpart in Ws_OnMessage can
        /// turn back into the pair. For "ABCD_EFGH-IJ_USD", removing "-" gives "ABCD_EFGHIJ_USD",
        /// Remove(4,1) drops the first underscore to give "ABCDEFGHIJ_USD", and "_USD" becomes "0",
        /// giving "ABCDEFGHIJ0". The tick suffix has every zero removed before it is reversed and
        /// cut to 14 digits, so that marker is the first "0" in the id.
        /// </summary>
        private string GenerateClientOrderId(string pQP)
        {
            string suffix = new string(DateTime.Now.Ticks.ToString().Replace("0", "").Reverse().Take(14).ToArray())
	            + GetFirstUserNameChar();

	        return pQP.Replace("-", "").Remove(4, 1).Replace("_USD", "0") + suffix;
        }
        
        /// <summary>
        /// Returns false without touching the client when either key is blank, and callers then
        /// send nothing. The client is created once with the API base address and reused
        /// afterwards.
        /// </summary>
        private bool PrepareRequest(string pMethod, string pPath, string pQuery = null)
        {
            if (!string.IsNullOrWhiteSpace(Apikey) && !string.IsNullOrWhiteSpace(Secret))
                try
                {
	                if (client == null)
	                {
		                client = new HttpClient
		                {
			                BaseAddress = new Uri(API_URL)
		                };
	                }
	                
                    // Uses whole seconds with "000" appended, so the value is in milliseconds with
                    // a zero milliseconds part.
                    string timestamp = Balance.GetSeconds().ToString() + "000";
                    // The signed parameter string is the query plus signTimestamp, split on "&"
                    // and sorted. For example, "end=X&start=1" becomes
                    // "end=X&signTimestamp=T&start=1". For POST the single parameter is
                    // requestBody=<json>, which sorts before signTimestamp.
                    string parameters = string.Join("&", ((string.IsNullOrWhiteSpace(pQuery) ? "" : pQuery + "&")
                            + "signTimestamp=" + timestamp).Split('&').OrderBy(x => x));
                    // Method, path with a leading slash, and sorted parameters, joined by
                    // newlines; this is the text the signature covers.
                    string payload = pMethod + "\n/" + pPath + "\n" + parameters;

                    // Headers live on the shared client, so each request must be prepared again
                    // right before it is sent.
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Add("key", Apikey);
                    client.DefaultRequestHeaders.Add("signature", GetSignedString(payload));
                    client.DefaultRequestHeaders.Add("signTimestamp", timestamp);
                    return true;
                }
            catch (Exception ex)
            {
                SayError(ex, pPath);
            }
            return false;
        }
        /// <summary>
        /// Returns an empty string when signing fails or an exception is caught, so callers check
        /// for blank results.
        /// </summary>
        private string GetRequest(string pPath, string pQuery = null)
        {
            string responseBody = string.Empty;
            if (PrepareRequest("GET", pPath, pQuery))
                try
                {
                    HttpResponseMessage response = client.GetAsync(pPath + (string.IsNullOrWhiteSpace(pQuery) ? "" : ("?" + pQuery))).Result;
                    // On 429 it waits 2 seconds and repeats the whole call, including a fresh
                    // signature and timestamp, until another status comes back.
                    if ((int)response.StatusCode == 429)//too many requests
                    {
                        Thread.Sleep(2000);
                        return GetRequest(pPath, pQuery);
                    }
                    responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim();
                    Say(pPath + "=>" + responseBody);
                }
                catch (Exception ex)
                {
                    SayError(ex, pPath);
                }
            return responseBody;
        }
        /// <summary>
        /// Works like GetRequest, including the 2-second retry on 429, but sends no query and has
        /// no local exception handler.
        /// </summary>
        private string DeleteRequest(string pPath)
        {
            string responseBody = string.Empty;
            if(PrepareRequest("DELETE", pPath)){
		        HttpResponseMessage response = client.DeleteAsync(pPath).Result;
		        if ((int)response.StatusCode == 429)//too many requests
		        {
			        Thread.Sleep(2000);
			        return DeleteRequest(pPath);
		        }
		        responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim();
		        Say(pPath + "=>" + responseBody);
	        }
            return responseBody;
        }
        /// <summary>
        /// Signs with the JSON body as the requestBody parameter, which must match the exact text
        /// sent. It returns null, not empty, when signing fails.
        /// </summary>
        private string PostRequest(string pPath, string pBody)
        {
            string responseBody = null;
            if(PrepareRequest("POST", pPath, "requestBody=" + pBody)){
		        var content = new StringContent(pBody, Encoding.UTF8, "application/json");
		        using (var response = client.PostAsync(pPath, content))
		        using (HttpContent responseContent = response.GetAwaiter().GetResult().Content)
		        {
			        responseBody = responseContent.ReadAsStringAsync().GetAwaiter().GetResult().Trim();
		        }
            }
            return responseBody;
        }
        /// <summary>
        /// The HMAC key is created on first use and cached until IsAlive disposes it; the result is
        /// the Base64 of the HMAC-SHA256 digest.
        /// </summary>
        private string GetSignedString(string pSource)
        {
            if (hashMaker == null)
                hashMaker = new HMACSHA256(Encoding.UTF8.GetBytes(GetC()));
            return Convert.ToBase64String(hashMaker.ComputeHash(Encoding.UTF8.GetBytes(pSource)));
        }

        /// <summary>
        /// Created once by Subscribe, with its handlers attached only at creation, and reused
        /// across reconnects.
        /// </summary>
        private WebSocket ws;
        // Written by the websocket thread and by GetBalances, so it must be safe for both at once.
        private readonly ConcurrentDictionary<string, decimal> balances = new ConcurrentDictionary<string, decimal>();
        /// <summary>
        /// Time of the last websocket message received while authorized; MinValue means no live
        /// session. IsAlive compares it against 41 and 99 seconds.
        /// </summary>
        private DateTime lastHB = DateTime.MinValue;
        /// <summary>
        /// Reconnects only when the socket is not alive. After a successful connect it sends the
        /// auth request and starts a ping loop, and the orders and balances subscription follows
        /// once auth succeeds in Ws_OnMessage.
        /// </summary>
        private void Subscribe()
        {
            try
            {
                if (ws == null)
                {
	                ws = new WebSocket("wss://ws.poloniex.com/ws/private");
	                ws.Log.File = Utils.GetLogFile(DateTime.Today);
	                ws.Log.Level = LogLevel.Info;

	                ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
	                ws.OnMessage += Ws_OnMessage;
	                ws.OnClose += (sender, e) =>
	                {
		                // Clearing these makes IsAlive report disconnected and rebuild the signer
		                // on its next call.
		                Connected = false;
		                isAuthorized = false;
		                lastHB = DateTime.MinValue;
	                };
                }

                if (!ws.IsAlive)
                {
	                isAuthorized = false;
	                ws.Connect();
	                if (ws.IsAlive)
	                {
		                // The auth signature covers "GET\n/ws\nsignTimestamp=T" with the same
		                // millisecond-style timestamp as REST.
		                string sigTimestamp = Balance.GetSeconds().ToString() + "000";
                        ws.Send("{\"event\": \"subscribe\","
                                + "\"channel\": [\"auth\"],"
                                + "\"params\": {\"key\": \"" + Apikey + "\","
                                    + "\"signTimestamp\": " + sigTimestamp + ","
                                    + "\"signature\": \"" + GetSignedString("GET\n" + "/ws" + "\n" + "signTimestamp=" + sigTimestamp) + "\"}}");
                        // One ping loop starts per successful connect. It pings every 27 seconds,
                        // only while authorized, and ends when the socket stops being alive. A
                        // single reply to a ping keeps lastHB under IsAlive's 41-second limit.
                        Task.Factory.StartNew(() =>
                        {
                            Thread.Sleep(27000);
                            while (ws.IsAlive)
                            {
                                if (isAuthorized)
                                    try
                                    {
                                        ws.Send("{\"event\":\"ping\"}");
                                    }
                                    catch
                                    {
                                    }
                                Thread.Sleep(27000);
                            }

                        });
	                }
                }
            }
            catch (Exception ex)
            {
                SayError(ex, "Subscribe");
            }
        }
        /// <summary>
        /// A single order event from the orders channel. filledAmount has no attribute, so it binds
        /// by its own name and is read as the quote-currency value of the fill.
        /// </summary>
        private struct OrderWS
        {
            [JsonProperty("filledQuantity")]
            public decimal ExecutedQty{ get; set; }
            public decimal filledAmount{ get; set; }

            [JsonProperty("tradePrice")]
            public decimal Price{ get; set; }

            [JsonProperty("tradeFee")]
            public decimal Fee{ get; set; }

            [JsonProperty("feeCurrency")]
            public string FeeSymbol{ get; set; }

            [JsonProperty("eventType")]
            public string State{ get; set; }

            [JsonProperty("clientOrderId")]
            public string ClOrdId{ get; set; }

            public string Symbol{ get; set; }

            public string Side{ get; set; }

            public string TradeId{ get; set; }
        }
        internal override event EventHandler<TEEventArgs> OnTE;
        internal override event EventHandler<TEEventArgs> OnOrderExpired;
        internal override event EventHandler<StringEventArgs> OnMessage;
        /// <summary>
        /// Spaces and newlines are stripped first, so every substring test below matches compact
        /// JSON such as "channel":"auth". Pong replies are not forwarded to OnMessage but still
        /// refresh lastHB at the end.
        /// </summary>
        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            string data = e.Data?.Replace(" ","").Replace("\n","");
            if (!data.Contains("\"pong\""))
                OnMessage?.Invoke(sender, new StringEventArgs() { Data = data });
            
            if (data.Contains("\"channel\":\"auth\""))
            {
	            if (data.Contains("\"success\":true"))
	            {
		            isAuthorized = true;
		            // Order and balance subscriptions are requested only after auth succeeds,
		            // because private channels need an authorized session.
		            ws.Send("{\"event\": \"subscribe\", \"channel\": [\"orders\",\"balances\"], \"symbols\": [\"all\"]}");
	            }
            }
            else if (data.Contains("\"data\""))//balances
            {
	            if(data.Contains("\"channel\":\"balances\""))
	            {
		            // Each row sets the free amount for its exchange code, replacing the old value
		            // instead of adding to it.
		            AccountDetails[] items = JsonConvert.DeserializeObject<AccountDetails[]>(JObject.Parse(data).SelectToken("$.data").ToString());
		            if (items != null)
			            foreach (AccountDetails item in items)
			            {
				            if (balances.ContainsKey(item.Asset))
				            {
					            balances[item.Asset] = item.Free;
				            }
				            else
				            {
					            balances[item.Asset] = item.Free;
				            }
			            }
		            // Clearing the flag makes BalanceIsEnough go through GetBalances on its next
		            // call instead of reading the cache.
		            BalancesSent = false;
	            }
	            else if (data.Contains("\"channel\":\"orders\""))
	            {
		            OrderWS[] items = JsonConvert.DeserializeObject<OrderWS[]>(JObject.Parse(data).SelectToken("$.data").ToString());
		            if (items != null)
			            foreach (OrderWS item in items)
			            {
				            if (item.State == "canceled")
				            {
					            OnOrderExpired?.Invoke(this, new TEEventArgs() { OrderID = item.ClOrdId, Data = data, Symbol = item.Symbol });
				            }
				            else if (item.State == "trade" && item.ExecutedQty > 0)
				            {
					            int pos = item.ClOrdId.IndexOf("0");
					            // Reverses GenerateClientOrderId. For "ABCDEFGHIJ0…", pos is 10,
					            // and the text up to and including the "0" becomes
					            // "ABCDEFGHIJ_USD"; Insert(8,"-") then Insert(4,"_") gives
					            // "ABCD_EFGH-IJ_USD". A first "0" at index 9 or earlier yields
					            // null, and the fill is not reported.
					            string currencyPair = pos <= 9 ? null : item.ClOrdId.Substring(0, pos + 1).Replace("0", "_USD").Insert(8, "-").Insert(4, "_");
					            if (currencyPair != null && OnTE != null)
					            {
						            // Each fill refreshes the fee rate. If the fee is in the base
						            // currency, the rate is fee over quantity: 0.0031 / 2 =
						            // 0.00155, giving 0.99845. If the fee is in USDT, it is fee
						            // over filled amount.
						            if (item.Symbol.StartsWith(item.FeeSymbol) && item.Fee > 0)
						            {
							            volumeFeeMultiplier = 1 - item.Fee / item.ExecutedQty;
						            }
						            else if (item.filledAmount > 0 && item.FeeSymbol == "USDT")
						            {
							            volumeFeeMultiplier = 1 - item.Fee / item.filledAmount;
						            }
                                    // Sells report the full quantity as a negative volume. Buys
                                    // report what was received: the quantity minus a fee taken in
                                    // the base currency, or otherwise the quantity times the
                                    // current multiplier.
                                    decimal volume = item.ExecutedQty;
                                    if(item.Side.ToLower() == "sell")
                                    {
                                        volume *= -1;
                                    }
						            else if (item.Symbol.StartsWith(item.FeeSymbol))
						            {
							            volume -= item.Fee;
						            }
						            else if (volumeFeeMultiplier > 0)
						            {
							            volume *= volumeFeeMultiplier;
						            }
						            else
						            {
							            // With no known rate this fill is skipped; later items in
							            // the same message and the lastHB update still run.
							            continue;
						            }

						            OnTE?.Invoke(this, new TEEventArgs()
						            {
							            TrdSeq = item.TradeId,
							            OrderID = item.ClOrdId,
							            Volume = volume,
							            Price = item.Price,
							            Data = data,
							            QP = currencyPair,
							            Symbol = item.Symbol
						            });
					            }
				            }
			            }
	            }
            }
            // Any message while authorized, including pongs and unrelated channels, counts as a
            // heartbeat for IsAlive.
            if (isAuthorized)
            {
	            lastHB = DateTime.Now;
            }
        }
        /// <summary>
        /// Order status from the REST lookup in OrderExecution. UpdateTime is in Unix milliseconds
        /// and is converted to local time by Timestamp.
        /// </summary>
        private struct Order
        {
            [JsonProperty("filledQuantity")]
            public decimal ExecutedQty{ get; set; }

            [JsonProperty("avgPrice")]
            public decimal Price{ get; set; }

            public decimal UpdateTime{ get; set; }
            internal DateTime Timestamp => DateTimeOffset.FromUnixTimeMilliseconds((long)UpdateTime).LocalDateTime;

            public string Side{ get; set; }
        }
        /// <summary>
        /// Per-market trading limits. The two scales are decimal places for price and quantity,
        /// used as "F" format precision in PlaceOrder.
        /// </summary>
        private struct LotSizeFilter
        {
            [JsonProperty("priceScale")]
            public int PricePrecision{ get; set; }

            [JsonProperty("quantityScale")]
            public int AmountPrecision{ get; set; }

            public decimal MinQuantity{ get; set; }

            [JsonProperty("minAmount")]
            public decimal MinNotional{ get; set; }
        }
        private struct ExchangeInfo
        {
            [JsonProperty("baseCurrencyName")]
            public string BaseCcy{ get; set; }

            [JsonProperty("quoteCurrencyName")]
            public string QuoteCcy{ get; set; }

            public string State{ get; set; }

            public string Symbol{ get; set; }

            [JsonProperty("symbolTradeLimit")]
            public LotSizeFilter Lot_size_filter{ get; set; }
        }
        private ExchangeInfo[] exchangeInfo;
        /// <summary>
        /// Takes the symbol for the pair and strips "USDT" and "_" to get the base currency, so
        /// "BTC_USDT" looks up "BTC". It returns a default struct when the list is missing or has
        /// no match, and callers treat an empty BaseCcy as no filter.
        /// </summary>
        private ExchangeInfo GetFilter(string pQP)
        {
            string symbol = GetSymbol(pQP);
            string baseccy = symbol.Replace("USDT", "").Replace("_", "");
            return exchangeInfo?.FirstOrDefault(i => i.BaseCcy == baseccy) ?? default(ExchangeInfo);
        }
        private string PlaceOrder(string pQP, decimal pVolume, decimal pPrice)
        {
                // An identical pair, price and volume within 3 seconds of the last try returns
                // null without sending. The record is updated before sending, so a failed attempt
                // also blocks its exact repeat for that time.
                if (lastTryPlaceOrderQP != pQP || lastTryPlaceOrderPrice != pPrice || lastTryPlaceOrderQuantity != pVolume || (DateTime.Now - lastTryPlaceOrderTime).TotalSeconds > 3)
                {
                    lastTryPlaceOrderTime = DateTime.Now;
                    lastTryPlaceOrderPrice = pPrice;
                    lastTryPlaceOrderQuantity = pVolume;
                    lastTryPlaceOrderQP = pQP;

                    string clOrdID = GenerateClientOrderId(pQP);
                    // Forces "." as the decimal separator whatever the machine culture. Without a
                    // filter, the raw decimal text is sent unformatted.
                    NumberFormatInfo nmbrF = new NumberFormatInfo() { NumberDecimalSeparator = "." };
                    decimal absVolume = Math.Abs(pVolume);
                    string volume = absVolume.ToString(nmbrF);
                    string price = pPrice.ToString(nmbrF);
                    ExchangeInfo filt = GetFilter(pQP);
                    if (!string.IsNullOrWhiteSpace(filt.BaseCcy))
                    {
                        // Price is rounded, not truncated, to the market's price scale.
                        price = pPrice.ToString("F" + filt.Lot_size_filter.PricePrecision, nmbrF);
                        if (pVolume < 0)
                        {
                            // Sell quantities are truncated, not rounded, so the quantity sent never
                            // exceeds the one asked for, often the whole balance. With precision 2,
                            // 1.2399 becomes "1.23", while a buy formatted with F2 would become "1.24".
                            decimal step = (decimal)Math.Pow(10, filt.Lot_size_filter.AmountPrecision);
                            volume = (Math.Truncate(absVolume * step) / step).ToString("F" + filt.Lot_size_filter.AmountPrecision, nmbrF);
                        }
                        else
                            volume = absVolume.ToString("F" + filt.Lot_size_filter.AmountPrecision, nmbrF);
                    }
                    try
                    {
                        string result = PostRequest("orders", "{\"symbol\": \"" + GetSymbol(pQP) + "\","
                        + "\"type\": \"LIMIT\","
                        + "\"quantity\": \"" + volume + "\","
                        + "\"side\": \"" + (pVolume < 0 ? "SELL" : "BUY") + "\","
                        + "\"price\": \"" + price + "\","
                        + "\"clientOrderId\": \"" + clOrdID + "\"}");
                        // Success is judged only by the client id appearing in the response text;
                        // any other answer returns null.
                        if (!string.IsNullOrWhiteSpace(result) && result.Contains(clOrdID))
                        {
                            // The requested price and signed volume are recorded against the new
                            // id; fills and cancels arrive later through Ws_OnMessage.
                            QPItem.AssignOrder(ExchangeName, clOrdID, pPrice, pQP, pVolume, 0, null);
                            return clOrdID;
                        }
                    }
                    catch (Exception ex)
                    {
                        SayError(ex, "PlaceOrder");
                    }
                }
            return null;
        }
        /// <summary>
        /// Cancels by client id and returns true whatever the answer. Error code 21301 in the reply
        /// marks the order through UnknownOrderSent.
        /// </summary>
        internal override bool CancelOrder(QPItem pOrder)
        {
	        string res = DeleteRequest("orders/cid:" + pOrder.OrderID);
	        if (res.Replace(" ", "").ToLower().Contains("\"code\":21301"))
		        pOrder.UnknownOrderSent = true;
	        return true;
        }
        /// <summary>
        /// The currency setter converts exchange codes through STR2XLM during deserialization, so
        /// the history reports internal codes.
        /// </summary>
        public struct Withdrawal
        {
            private string currency;
            public int Timestamp{ get; set; }
            public decimal Amount{ get; set; }

            [JsonProperty("withdrawalRequestsId")]
            public string Id{ get; set; }

            public string Status{ get; set; }

            public string Currency
            {
                get { return currency; }
                set{ currency = STR2XLM(value);}
            }
        }
        public struct DepositIn
        {
            private string currency;
            public int Timestamp{ get; set; }
            public decimal Amount{ get; set; }
            public string DepositNumber{ get; set; }
            public string Status{ get; set; }

            public string Currency
            {
                get { return currency; }
                set{ currency = STR2XLM(value);}
            }
        }
        public struct DepositsWithdrawals
        {
            public DepositIn[] Deposits{ get; set; }
            public Withdrawal[] Withdrawals { get; set; }
        }
        /// <summary>
        /// Call this periodically: it rebuilds auth when needed, reconnects, and reports whether a
        /// message arrived within the last 41 seconds.
        /// </summary>
        public override bool IsAlive(string pKey, string pSecret, string pPassphrase)
        {
            if (KeysChanged(pKey, pSecret) || !isAuthorized)
            {
                // The signer is rebuilt from the current secret even when the socket is already
                // closed. The rest of the state is reset only when an open socket is being closed.
                // The subscribe call below then reconnects and re-authenticates.
                if (hashMaker != null)
                    hashMaker.Dispose();
                hashMaker = null;
                if (ws != null && ws.IsAlive)
                {
                    ws.CloseAsync();
                    BalancesSent = false;
                    balances.Clear();
                }
            }
            Subscribe();

            // For example, 50 seconds of silence reports disconnected but leaves the socket open.
            // Over 99 seconds closes it, and the next call reconnects through Subscribe.
            Connected = lastHB > DateTime.MinValue;
            if (Connected)
            {
                double seconds = (DateTime.Now - lastHB).TotalSeconds;
                Connected = seconds < 41;
                if (!Connected && ws != null && ws.IsAlive && seconds > 99)
                {
                    ws.CloseAsync();
                    lastHB = DateTime.MinValue;
                    BalancesSent = false;
                }
                // Filters and fee info are refreshed only while the connection counts as live.
                GetExchangeInfo();
            }
            return Connected;
        }
        /// <summary>
        /// Falls back to 0.99845 until a fee rate is known from feeinfo or a trade event.
        /// </summary>
        internal override decimal GetPureVolumeMultiplier() => volumeFeeMultiplier > 0 ? volumeFeeMultiplier : 0.99845M;
        internal override decimal GetVolumeToBuyWithFee(string pSymbol, decimal pVolume)
        {
            // Grosses a wanted net amount up by the fee: 10 / 0.99845 is about 10.0155, so 10
            // remains after a fee of 0.00155.
            return pVolume / GetPureVolumeMultiplier();
        }
        internal override decimal GetVolumeToBuyWithoutFee(string pSymbol, decimal pVolume)
        {
            return pVolume * GetPureVolumeMultiplier();
        }
        /// <summary>
        /// Connected becomes true only when the REST answer is a non-empty array. The balances map
        /// is emptied before the request, so a failed call leaves it empty.
        /// </summary>
        internal override bool GetBalances()
        {
            Connected = false;
            try
            {
                BalancesSent = false;
                balances.Clear();
                string result = GetRequest("accounts/balances");
                if (!string.IsNullOrWhiteSpace(result))
                {
                    JArray accounts = JArray.Parse(result);
                    if (accounts != null && accounts.Count() > 0)
                    {
                        Connected = true;
                        Dictionary<string, BalanceElements> localAssets = new Dictionary<string, BalanceElements>();
                        foreach (JToken account in accounts)
                        {
                            string accountJson = account?.ToString();
                            if (!string.IsNullOrWhiteSpace(accountJson) && accountJson.Contains("balances"))
                            {
                                AccountDetails[] balancesArr = JsonConvert.DeserializeObject<AccountDetails[]>(JObject.Parse(accountJson).SelectToken("$.balances").ToString());
                                // Only assets listed in Balance.Currencies, after STR2XLM, are
                                // kept. Rows for the same asset in several accounts are summed
                                // into one free and locked pair.
                                if (balancesArr != null)
                                    foreach (AccountDetails balance in balancesArr.Where(x => Balance.Currencies.Contains(STR2XLM(x.Asset))))
                                    {
                                        string asset = STR2XLM(balance.Asset);
                                        if (localAssets.ContainsKey(asset))
                                        {
                                            BalanceElements assetBalance = localAssets[asset];
                                            assetBalance.free += balance.Free;
                                            assetBalance.locked += balance.Locked;
                                            localAssets[asset] = assetBalance;
                                        }
                                        else
                                            localAssets.Add(asset, new BalanceElements() { free = balance.Free, locked = balance.Locked });
                                        // This map is keyed by the exchange's own asset code,
                                        // which is why lookups go through XLM2STR first. An asset
                                        // repeated across accounts is summed, as above.
                                        balances.AddOrUpdate(balance.Asset, balance.Free, (k, v) => v + balance.Free);
                                    }
                            }

                        }
                        // The exchange's entry is replaced as a whole, with a fresh ISO timestamp.
                        Balance.Assets[ExchangeName] = new ExchangeBalances() { balances = localAssets, updatedAt = Balance.DateTimeISO() };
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
        /// Reads the cached free balance while BalancesSent is set. Otherwise it refreshes through
        /// GetBalances first, and a missing asset or an exception leaves pAvailable at 0.
        /// </summary>
        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable)
        {
	        pAvailable = 0;
            string symbol = XLM2STR(pSymbol);
            try
            {
                if (BalancesSent && balances.ContainsKey(symbol))
	                pAvailable = balances[symbol];
                else if (GetBalances() && balances.ContainsKey(symbol))
                    pAvailable = balances[symbol];
            }
            catch (Exception ex)
            {
                SayError(ex, "BalanceIsEnough");
            }
            return pAvailable >= pNeededVolume;
        }
        /// <summary>
        /// Requests wallet activity from start=1 to the current time in milliseconds. It returns a
        /// two-slot array with completed deposits in slot 0 and completed withdrawals in slot 1, a
        /// slot stays null when empty, and the method returns null when CanGetHistory refuses or an
        /// error is caught.
        /// </summary>
        public override string[] GetDepositsWithdrawals()
        {
            if (CanGetHistory())
            {
                try
                {
                    string result = GetRequest("wallets/activity", "end=" + Balance.GetSeconds().ToString() + "000&start=1");
                    if (result != null)
                    {
                        string[] res = new string[2];
                        DepositsWithdrawals history = JsonConvert.DeserializeObject<DepositsWithdrawals>(result);
                        IEnumerable<DepositIn> deposits = history.Deposits.Where(item => item.Status.ToUpper().StartsWith("COMPLETE"));
                        int total = deposits.Count();
                        if (total > 0)
                        {
                            Dictionary<string, HistoryItem> historyItems = new Dictionary<string, HistoryItem>(deposits.Count());
                            foreach (DepositIn item in deposits)
                            {
                                // Keys are MD5 hashes of the record id joined with its seconds
                                // timestamp. A duplicate key makes Add throw, which the catch
                                // reports.
                                historyItems.Add(ComputeMd5(item.DepositNumber + item.Timestamp), new HistoryItem()
                                {
                                    amount = item.Amount,
                                    symbol = item.Currency,
	                                createdAt = DateTimeOffset.FromUnixTimeSeconds(item.Timestamp).UtcDateTime.ToString("O"),//should send in UTC
	                                type = "deposit"
                                });
                            }
                            res[0] = JsonSerialize.Serialize(historyItems);
                        }
                        IEnumerable<Withdrawal> withdrawals = history.Withdrawals.Where(item => item.Status.ToUpper().StartsWith("COMPLETE"));
                        total = withdrawals.Count();
                        if (total > 0)
                        {
                            Dictionary<string, HistoryItem> historyItems = new Dictionary<string, HistoryItem>(withdrawals.Count());
                            foreach (Withdrawal item in withdrawals)
                            {
                                historyItems.Add(ComputeMd5(item.Id + item.Timestamp), new HistoryItem()
                                {
                                    amount = item.Amount,
                                    symbol = item.Currency.Length > 4 ? item.Currency.Substring(0, 4) : item.Currency,
	                                createdAt = DateTimeOffset.FromUnixTimeSeconds(item.Timestamp).UtcDateTime.ToString("O"),//should send in UTC
	                                type = "withdrawal"
                                });
                            }
                            res[1] = JsonSerialize.Serialize(historyItems);
                        }
                        historySent = DateTime.Now;
                        return res;
                    }
                }
                catch (Exception ex)
                {
                    SayError(ex, "GetDepositsWithdrawals");
                }
            }
            return null;
        }
        /// <summary>
        /// Without market limits, it requires at least 0.000001 units and a value above 1.
        /// Otherwise it requires the market's minimum quantity and a value of at least its minimum
        /// amount.
        /// </summary>
        internal override bool VolumeIsGood(string pSymbol, decimal pVolume, decimal pPrice)
        {
            ExchangeInfo filt = GetFilter(pSymbol);
            if (string.IsNullOrWhiteSpace(filt.BaseCcy))
                return pVolume >= 0.000001M && pVolume * pPrice > 1;
            else
                return pVolume >= filt.Lot_size_filter.MinQuantity
                    && pVolume * pPrice >= filt.Lot_size_filter.MinNotional;
        }
        internal override string Buy(string pQP, decimal pVolume, decimal pPrice)
        {
            // The requested amount is treated as net and grossed up by the fee before ordering.
            return PlaceOrder(pQP, pVolume / GetPureVolumeMultiplier(),
                pPrice);
        }
        internal override string Sell(string pQP, decimal pVolume, decimal pPrice)
        {
            decimal realVolume = pVolume;
            string symbol = GetSymbol(pQP);
            // The base currency is the part of the symbol before "_", converted to the exchange's
            // code to match the balances map keys.
            string currency = XLM2STR(symbol.Substring(0, symbol.IndexOf('_')));
            // A sell up to 0.1% above the cached free balance is cut to that balance. For example,
            // a balance of 5 and a request of 5.004 (limit 5.005) sends 5, while 5.006 is sent
            // unchanged.
            if (BalancesSent && balances.ContainsKey(currency) && realVolume > balances[currency]
                && realVolume <= balances[currency] * 1.001M)// to avoid any floating number problem
                realVolume = balances[currency];

            return PlaceOrder(pQP, -realVolume, pPrice);
        }
        /// <summary>
        /// Looks the order up by client id. Buys return the filled quantity times the fee
        /// multiplier and sells return the negated filled quantity, and price and timestamp are
        /// copied onto the order. Code 21301 marks the order unknown and returns 0.
        /// </summary>
        internal override decimal OrderExecution(QPItem pOrder)
        {
            if(volumeFeeMultiplier > 0)//to avoid unnecessary request
            {
                string result = GetRequest("orders/cid:" + pOrder.OrderID);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    if(result.Replace(" ", "").ToLower().Contains("\"code\":21301"))
                    {
                        pOrder.UnknownOrderSent = true;
                        return 0;
                    }
                    Order res = JsonConvert.DeserializeObject<Order>(result);
                    pOrder.Price = res.Price;
                    pOrder.Timestamp = res.Timestamp;
                    return res.Side.ToLower() == "buy" ? res.ExecutedQty * volumeFeeMultiplier : -res.ExecutedQty;
                }
            }
            // Reached when no fee rate is known yet or the lookup returned blank, so callers must
            // handle this exception as "no result".
            throw new NotFiniteNumberException();
        }
    }
}
