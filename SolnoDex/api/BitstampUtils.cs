/*
 * Connects the trading program to the Bitstamp exchange through its REST API v2 and a websocket
 * trade feed. REST calls go through PostRequest, which creates the HttpClient and loads
 * trading-pair filters on first use, signs each request with HMAC-SHA256 headers, and returns the
 * body text or an empty string. Order placement, status, cancel, balance and history methods block
 * on PostRequest and parse its JSON text, feeding Balance.Assets, QPItem and the Connected flag.
 * Pair precision and minimum-order data held in Filters shape order rounding and volume checks.
 * The websocket path subscribes to live trade channels and raises OnTE twice for each trade, once
 * per side. Errors are mostly caught, logged and reported through OnMessage, with null, false or
 * zero returned.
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
using System.Threading.Tasks;
using WebSocketSharp;

namespace SolnoDex.api
{
    /// <summary>
    /// Implements the StockAPI operations for one Bitstamp account; the HTTP client and websocket
    /// it holds are released by Dispose.
    /// </summary>
    internal class BitstampUtils : StockAPI, IDisposable
    {
        /// <summary>
        /// Prefix joined with the method name and a trailing slash to form every signed POST path,
        /// e.g. "balance" becomes "/api/v2/balance/".
        /// </summary>
        private const string APIENDPOINT = "/api/v2/";
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so one lock guards websocket creation across all instances, although each
        /// instance keeps its own socket.
        /// </summary>
        private static readonly object lockWS = new object();
        /// <summary>
        /// Currency key that IsAlive probes with a single-balance request; set by GetBalances and
        /// cleared when keys change, which forces a full balance read instead.
        /// </summary>
        private string currencyToCheckIsAlive;
        /// <summary>
        /// Trading-pair rules filtered to USD pairs of the known currencies; null or empty makes
        /// order rounding skip and the minimum-volume check fall back to the base class.
        /// </summary>
        private ExchangeInfo[] Filters;
        private HttpClient httpClient;
        private WebSocket ws;
        /// <summary>
        /// Buy volumes are divided by this before sending and filled buy volumes are multiplied by
        /// it; at 1.0 neither step changes the amount.
        /// </summary>
        private decimal volumeFeeMultiplier = 1.0m;
        public override string ExchangeName => "BTSP";

        /// <summary>
        /// Subscribes this instance to one pair's live trades, creating and connecting the socket
        /// on first use; errors are reported and not thrown.
        /// </summary>
        private void Subscribe(string pCurrencyPair)
        {
            try
            {
                // Only socket creation is locked, so a second caller reuses the same socket and
                // the message handler is attached once.
                lock (lockWS)
                {
                    if (ws == null)
                    {
                        ws = new WebSocket("wss://ws.bitstamp.net");
                        ws.Log.File = Utils.GetLogFile(DateTime.Today);
                        ws.Log.Level = WebSocketSharp.LogLevel.Info;
                        ws.OnMessage += Ws_OnMessage;
                        ws.SslConfiguration.EnabledSslProtocols =
                            SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                    }
                }
                // Connecting happens outside the lock; the subscribe message goes out only when
                // the socket is alive afterwards, so a failed connect sends nothing and raises no
                // error here.
                if (!ws.IsAlive)
                    ws.Connect();
                if (ws.IsAlive)
                    ws.SendAsync(
                        "{\"event\": \"bts:subscribe\",\"data\": {\"channel\": \"live_trades_" + pCurrencyPair + "\"}}",
                        null
                    );
            }
            catch (Exception e)
            {
                SayError(e, nameof(Subscribe));
            }
        }

        /// <summary>
        /// Turns each live trade message into two OnTE events with the same price, trade id and raw
        /// text: the buy order with positive volume, then the sell order with negative volume.
        /// </summary>
        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            try
            {
                var execData = JsonConvert.DeserializeObject<TEData>(e.Data);
                // Messages whose data has no positive amount raise nothing; a missing amount
                // deserializes to zero.
                if (execData.Data.Amount > 0.0m)
                {
                    // A channel like live_trades_btcusd splits into three parts, the third being
                    // the symbol; any other shape is skipped.
                    var chArray = execData.Channel.Split('_');
                    if (chArray.Length == 3)
                    {
                        OnTE?.Invoke(this, new TEEventArgs
                        {
                            OrderID = execData.Data.buy_order_id,
                            Volume = execData.Data.Amount,
                            Symbol = chArray[2],
                            Price = execData.Data.Price,
                            TrdSeq = execData.Data.Id,
                            Data = e.Data
                        });
                        OnTE?.Invoke(this, new TEEventArgs
                        {
                            OrderID = execData.Data.Sell_order_id,
                            Volume = -execData.Data.Amount,
                            Symbol = chArray[2],
                            Price = execData.Data.Price,
                            TrdSeq = execData.Data.Id,
                            Data = e.Data
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                SayError(ex, nameof(Ws_OnMessage));
            }
        }

        /// <summary>
        /// Sends a fill-or-kill limit order; the sign of pVolume chooses buy or sell, and the
        /// returned order id is also registered with QPItem under this exchange name.
        /// </summary>
        private string PlaceOrder(string pSymbol, decimal pVolume, decimal pPrice)
        {
            var symbol = GetSymbol(pSymbol);
            var side = pVolume > 0.0m ? "buy" : "sell";
            var price = pPrice;
            var volumeAbs = Math.Abs(pVolume);
            // Only buys are scaled; sells keep their absolute volume.
            if (volumeFeeMultiplier > 0.0m && pVolume > 0.0m) volumeAbs /= volumeFeeMultiplier;
            if (Filters != null && Filters.Length != 0)
                try
                {
                    // ExchangeInfo is a struct, so a missing pair yields a default with zero
                    // precisions and no rounding takes place, rather than an exception.
                    var info = Filters.FirstOrDefault(x => x.Symbol == symbol);
                    var pxPrec = info.PricePrecision;
                    var amountPrec = info.AmountPrecision;
                    // Example: with base_decimals 8, 0.123456789 rounds to 0.12345679; Math.Round
                    // uses banker's rounding at an exact midpoint.
                    if (amountPrec > 0) volumeAbs = Math.Round(volumeAbs, amountPrec);
                    if (pxPrec > 0) price = Math.Round(price, pxPrec);
                }
                catch
                {
                }

            // Posts to /api/v2/buy/{symbol}/ or /api/v2/sell/{symbol}/ with invariant-culture
            // numbers so the decimal separator is always a point.
            var result = PostRequest(side + "/" + symbol,
                "amount=" + volumeAbs.ToString(CultureInfo.InvariantCulture) + "&price=" +
                price.ToString(CultureInfo.InvariantCulture) + "&daily_order=True&fok_order=True").GetAwaiter()
                .GetResult();
            // The Contains check is only a cheap filter; replies that mention id still go through
            // the JSON parse, and a missing id token throws into the catch.
            if (!string.IsNullOrEmpty(result) && result.Contains("id"))
                try
                {
                    var orderId = JObject.Parse(result).SelectToken("$.id").ToString();
                    if (!string.IsNullOrEmpty(orderId))
                    {
                        // Registers the order with the requested price and signed volume, not the
                        // rounded values that were sent.
                        QPItem.AssignOrder(ExchangeName, orderId, pPrice, pSymbol, pVolume);
                        return orderId;
                    }
                }
                catch (Exception e)
                {
                    SayError(e, nameof(PlaceOrder));
                }

            return null;
        }

        /// <summary>
        /// Downloads the public pair list and keeps only pairs whose url_symbol is a known currency
        /// in lower case plus "usd", e.g. "BTC" keeps "btcusd"; returns null on any failure.
        /// </summary>
        private async Task<ExchangeInfo[]> GetExchangeInfo()
        {
            try
            {
                return JsonConvert
                    .DeserializeObject<ExchangeInfo[]>(
                        await (await httpClient.GetAsync("/api/v2/trading-pairs-info/")).Content.ReadAsStringAsync())
                    .Where(x => Balance.Currencies.Any(i => x.Symbol == i.ToLower() + "usd")).ToArray();
            }
            catch (Exception e)
            {
                log.Error(e, nameof(GetExchangeInfo) + ": " + e.Message + " / " + e.InnerException);
                return null;
            }
        }

        /// <summary>
        /// Runs before every request but does its work only once: the client is created and Filters
        /// loaded on the first call. Because the client is assigned before the load, a failed load
        /// leaves Filters null and is not retried.
        /// </summary>
        private async Task CreateConnection()
        {
            try
            {
                if (httpClient == null)
                {
                    httpClient = new HttpClient {BaseAddress = new Uri("https://www.bitstamp.net")};
                    Filters = await GetExchangeInfo();
                }
            }
            catch (Exception e)
            {
                log.Error(e, nameof(CreateConnection) + ": " + e.Message + " / " + e.InnerException);
            }
        }

        /// <summary>
        /// Returns the HMAC-SHA256 of the text keyed by the secret as lowercase hex, 64 characters,
        /// or an empty string if hashing throws.
        /// </summary>
        private string CreateSignature(string queryString, string secret)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(secret);
                var messageBytes = Encoding.UTF8.GetBytes(queryString);
                using (var hmac = new HMACSHA256(bytes))
                return BitConverter.ToString(hmac.ComputeHash(messageBytes)).Replace("-", "").ToLower();
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Sends one signed POST and returns the response body, or an empty string when the send
        /// fails; HTTP error statuses still return their body.
        /// </summary>
        private async Task<string> PostRequest(string pMethod, string pParameters)
        {
            await CreateConnection();
            var auth = "BITSTAMP " + Apikey;
            var path = APIENDPOINT + pMethod + "/";
            var contentType = "application/x-www-form-urlencoded";
            var uuid4 = Guid.NewGuid().ToString();
            // Milliseconds since the Unix epoch in UTC, written as a whole number.
            var timestamp = ((long) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
            var version = "v2";
            // The signed text joins auth value, method, host, path, content type (only when there
            // is a body), nonce, timestamp, version and body in this exact order. Any change here
            // or in the header values makes the signature fail.
            var queryString = auth + "POST" + httpClient.BaseAddress.Host + path + (pParameters != null ? contentType : "") + uuid4 + timestamp + version +
                              pParameters;
            // The headers live on the shared client, so they are cleared and rewritten for each
            // call; each request carries its own nonce and timestamp.
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("X-Auth", auth);
            httpClient.DefaultRequestHeaders.Add("X-Auth-Signature", CreateSignature(queryString, Secret));
            httpClient.DefaultRequestHeaders.Add("X-Auth-Nonce", uuid4);
            httpClient.DefaultRequestHeaders.Add("X-Auth-Timestamp", timestamp);
            httpClient.DefaultRequestHeaders.Add("X-Auth-Version", version);
            StringContent stringContent = null;
            // A null parameter string posts no body and no content type. The signed text then has
            // no content type and nothing appended after the version.
            if (pParameters != null)
            {
                stringContent = new StringContent(pParameters);
                stringContent.Headers.ContentType =
                    new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            }

            try
            {
                var result = await (await httpClient.PostAsync(path, stringContent)).Content
                    .ReadAsStringAsync();
                // Every response body is traced, written to the console and raised through
                // OnMessage.
                Say(path + "> " + result);
                return result;
            }
            catch (Exception e)
            {
                log.Error(e, nameof(PostRequest) + " " + pMethod + ": " + e.Message + " / " + e.InnerException);
                return "";
            }
        }

        /// <summary>
        /// Reports a message on three outputs: the trace log, the console and the OnMessage event.
        /// </summary>
        private void Say(string pMessage)
        {
            log.Trace(pMessage);
            Console.WriteLine(pMessage);
            OnMessage?.Invoke(this, new StringEventArgs {Data = pMessage});
        }

        /// <summary>
        /// Same three outputs as Say, at error level, with the method name, exception message and
        /// inner exception in one line.
        /// </summary>
        private void SayError(Exception pException, string pMethodName)
        {
            var message = pMethodName + ": " + pException.Message + " / " + pException.InnerException;
            log.Error(pException, message);
            Console.WriteLine(message);
            OnMessage?.Invoke(this, new StringEventArgs
            {
                Data = message
            });
        }

        /// <summary>
        /// Disposes the client, starts closing a live socket and disposes it, then clears the field
        /// so a later Subscribe would build a new socket.
        /// </summary>
        public void Dispose()
        {
            httpClient?.Dispose();
            if (ws != null)
            {
                if (ws.IsAlive)
                    ws.CloseAsync();
                ((IDisposable) ws).Dispose();
                ws = null;
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Normalises a pair name to lowercase without underscores, e.g. "BTC_USD" gives "btcusd";
        /// names containing a dash are first passed through GetSymbol.
        /// </summary>
        private string GetSymbolDeprecated(string pQP)
        {
            var symbol = pQP;
            if (symbol.Contains('-'))
                symbol = GetSymbol(pQP);
            return symbol.Replace("_", "").ToLower();
        }

        public override string ExecuteMethod(string pMethod, string pHttpMethod, string pKey, string pSecret)
        {
            return null;
        }

        internal override event EventHandler<StringEventArgs> OnMessage;
        internal override event EventHandler<TEEventArgs> OnTE;

        /// <summary>
        /// Reads up to 1000 account transactions and splits deposits (type 0) and withdrawals (type
        /// 1) into two JSON maps: index 0 holds deposits, index 1 withdrawals, and an entry stays
        /// null when it has none. Returns null when history is not allowed, the reply is not a JSON
        /// array, or nothing qualifies.
        /// </summary>
        public override string[] GetDepositsWithdrawals()
        {
            if (CanGetHistory())
            {
                var response = PostRequest("user_transactions", "limit=1000").GetAwaiter().GetResult();
                // An empty reply from a failed request is not an array and so yields null.
                var jarray = response.TrimStart().StartsWith("[") ? JArray.Parse(response) : null;
                if (jarray != null && jarray.Count() > 0)
                {
                    var source = new Dictionary<string, HistoryItem>();
                    foreach (var token in jarray)
                    {
                        // String tokens are parsed as embedded JSON; objects are turned back into
                        // text first, so both go through the same parse.
                        var jokenAsString = token.Type == JTokenType.String ? (string) token : token.ToString();
                        if (jokenAsString.Contains("type"))
                        {
                            var jobject = JObject.Parse(jokenAsString);
                            var type = jobject.SelectToken("$.type").ToString();
                            if (type == "0" || type == "1")
                            {
                                var dateTime = jobject.SelectToken("$.datetime").ToString();
                                // The first known currency with a positive amount becomes the
                                // item's currency and the loop stops there, so each transaction
                                // gives at most one item; zero or negative amounts are skipped.
                                foreach (var currency in Balance.Currencies)
                                {
                                    var amountToken = jobject.SelectToken("$." + currency.ToLower());
                                    decimal result;
                                    if (amountToken != null && decimal.TryParse(amountToken.ToString(), out result) && result > 0.0m)
                                    {
                                        // The key is the MD5 of the id text plus datetime;
                                        // Dictionary.Add throws on a repeated key, and no catch
                                        // surrounds it, so the exception leaves this method.
                                        source.Add(ComputeMd5(jobject.SelectToken("$.id") + dateTime),
                                            new HistoryItem
                                            {
                                                amount = result,
                                                symbol = currency,
                                                createdAt = dateTime,
                                                type = type == "0" ? "deposit" : "withdrawal"
                                            });
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (source.Count > 0)
                    {
                        string[] strArray = new string[2];
                        var dictionary = source.Where(x => x.Value.type == "deposit")
                            .ToDictionary(k => k.Key, v => v.Value);
                        if (dictionary.Count > 0)
                            strArray[0] = JsonSerialize.Serialize(dictionary);
                        dictionary = source.Where(x => x.Value.type == "withdrawal")
                            .ToDictionary(k => k.Key, v => v.Value);
                        if (dictionary.Count > 0)
                            strArray[1] = JsonSerialize.Serialize(dictionary);
                        return strArray;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sets Connected from a fresh account request. The first call, or any call after the keys
        /// change, does a full balance read; later calls only query the single currency remembered
        /// by GetBalances.
        /// </summary>
        public override bool IsAlive(string pKey, string pSecret, string pPassphrase)
        {
            Connected = false;
            if (KeysChanged(pKey, pSecret))
            {
                BalancesSent = false;
                currencyToCheckIsAlive = null;
            }

            if (currencyToCheckIsAlive == null)
                GetBalances();
            else
                BalanceIsEnough(currencyToCheckIsAlive, 9.0m, out var _);
            return Connected;
        }

        /// <summary>
        /// Accepts an order when its value in quote currency meets the pair's minimum order, or 25
        /// when that is missing, e.g. 0.001 at 30000 is 30 and passes. Without filters, or on
        /// error, the base class decides.
        /// </summary>
        internal override bool VolumeIsGood(string pSymbol, decimal pVolume, decimal pPrice)
        {
            var symbol = GetSymbol(pSymbol);
            if (Filters != null && Filters.Length != 0)
                try
                {
                    var info = Filters.FirstOrDefault(x => x.Symbol == symbol);
                    var minNotional = info.MinNotional;
                    var minimum = minNotional > 0.0M ? minNotional : 25.0M;
                    return pVolume * pPrice >= minimum;
                }
                catch
                {
                }

            return base.VolumeIsGood(pSymbol, pVolume, pPrice);
        }

        /// <summary>
        /// Queries one currency's balance and returns whether its available amount covers the need;
        /// Connected becomes true only when the reply has the expected key.
        /// </summary>
        internal override bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable)
        {
            pAvailable = 0m;
            Connected = false;
            // A null body means the request is signed and sent without content type.
            var result = PostRequest("balance/" + pSymbol, null).GetAwaiter().GetResult();
            if (result != null)
                try
                {
                    // For "BTC" the key sought is "btc_available".
                    var equals = pSymbol.ToLower() + "_available";
                    // Any non-numeric value in the reply makes this deserialization throw, which
                    // lands in the catch and returns false.
                    var keyValuePair = JsonConvert.DeserializeObject<Dictionary<string, decimal>>(result)
                        .FirstOrDefault(x => x.Key == equals);
                    if (keyValuePair.Key == equals)
                    {
                        Connected = true;
                        pAvailable = keyValuePair.Value;
                        if (pAvailable >= pNeededVolume)
                            return true;
                        Say("Insufficient balance, amount is too big: " + pNeededVolume + " " + pSymbol +
                            ", available: " + pAvailable);
                    }
                }
                catch (Exception ex)
                {
                    SayError(ex, nameof(BalanceIsEnough));
                }

            return false;
        }

        /// <summary>
        /// Reads all balances, builds per-currency free and locked amounts for known currencies,
        /// stores them in Balance.Assets and picks the currency IsAlive will probe next. Returns
        /// whether any known currency was found.
        /// </summary>
        internal override bool GetBalances()
        {
            Connected = false;
            currencyToCheckIsAlive = null;
            try
            {
                var result = PostRequest("balance", null).GetAwaiter().GetResult();
                // Error replies are recognised by this exact text with its spacing; other error
                // shapes go on to deserialization and fail there into the catch.
                if (result != null && !result.Contains("status\": \"error\", \"reason"))
                {
                    var source = JsonConvert.DeserializeObject<Dictionary<string, decimal>>(result).Where(x =>
                        !x.Key.Contains("balance") && Balance.Currencies.Contains(x.Key.Split('_')[0].ToUpper()));
                    if (source != null && source.Count() > 0)
                    {
                        Connected = true;
                        var dictionary = new Dictionary<string, BalanceElements>();
                        foreach (var keyValuePair in source)
                            if (keyValuePair.Key.Contains("reserved") || keyValuePair.Key.Contains("available"))
                            {
                                var separatorIndex = keyValuePair.Key.IndexOf("_");
                                if (separatorIndex > 0)
                                {
                                    var key = keyValuePair.Key.Substring(0, separatorIndex).ToUpper();
                                    // The element is read, changed and written back, so reserved
                                    // and available keys for one currency merge into one entry in
                                    // either order.
                                    if (!dictionary.ContainsKey(key))
                                        dictionary[key] = default;
                                    var be = dictionary[key];
                                    if (keyValuePair.Key.Contains("reserved"))
                                        be.locked = keyValuePair.Value;
                                    else
                                        be.free = keyValuePair.Value;
                                    dictionary[key] = be;
                                    // Ends as the last currency seen with a positive free amount,
                                    // or the first currency seen when none has any.
                                    if (be.free > 0.0m || currencyToCheckIsAlive == null)
                                        currencyToCheckIsAlive = key;
                                }
                            }

                        if (dictionary.Count > 0)
                            Balance.Assets[ExchangeName] = new ExchangeBalances
                            {
                                balances = dictionary,
                                updatedAt = Balance.DateTimeISO()
                            };
                    }
                }
            }
            catch (Exception ex)
            {
                SayError(ex, nameof(GetBalances));
            }

            return Connected;
        }

        /// <summary>
        /// Cancels unless the order was already reported unknown by OrderExecution; a reply without
        /// "amount" is raised as an exception carrying the reply text, otherwise true.
        /// </summary>
        internal override bool CancelOrder(QPItem pOrder)
        {
            if (!pOrder.UnknownOrderSent)
            {
                var result = PostRequest("cancel_order", "id=" + pOrder.OrderID).GetAwaiter().GetResult();
                if (!result.Contains("amount"))
                    throw new Exception(result);
            }

            return true;
        }

        /// <summary>
        /// Returns the signed filled volume of a finished order and sets its average price; zero
        /// when the order is open, not found, has no trades or its reply can't be parsed.
        /// </summary>
        internal override decimal OrderExecution(QPItem pOrder)
        {
            var executedVolume = 0.0m;
            if (pOrder.OriginalVolume != 0.0m)
            {
                var result = PostRequest("order_status", "id=" + pOrder.OrderID).GetAwaiter().GetResult();
                try
                {
                    if (result.Contains("Order not found"))
                    {
                        // Marks the order so CancelOrder skips the cancel request.
                        pOrder.UnknownOrderSent = true;
                    }
                    else if (result.Contains("Finished") && result.Contains("transactions"))
                    {
                        var jarray = JArray.Parse(JObject.Parse(result).SelectToken("$.transactions").ToString());
                        if (jarray != null && jarray.Count > 0)
                        {
                            // Only transactions of type "2" are summed as trades here.
                            var array = jarray.Where(x => x.SelectToken("$.type").ToString() == "2").ToArray();
                            if (array != null && array.Count() > 0)
                            {
                                // The base currency field name is the pair without "usd", e.g.
                                // "btcusd" gives "btc".
                                var symbol = GetSymbol(pOrder.QP).Replace("usd", "");
                                var usdAmount = 0.0m;
                                foreach (var jtoken in array)
                                {
                                    var tradeAmount = decimal.Parse(jtoken.SelectToken("$." + symbol).ToString(),
                                        CultureInfo.InvariantCulture);
                                    executedVolume += tradeAmount;
                                    usdAmount += decimal.Parse(jtoken.SelectToken("$.usd").ToString(),
                                        CultureInfo.InvariantCulture);
                                }

                                if (executedVolume > 0.0m)
                                {
                                    // Average price is quote over base: fills of 0.1 for 3000 and
                                    // 0.1 for 3100 give 0.2 and 6100, price 30500.
                                    pOrder.Price = usdAmount / executedVolume;
                                    // Buys are scaled by volumeFeeMultiplier, the inverse of the
                                    // division in PlaceOrder; sells become negative, e.g. 0.2 sold
                                    // returns -0.2.
                                    executedVolume *= pOrder.OriginalVolume >= 0 ? volumeFeeMultiplier : -1m;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SayError(ex, nameof(OrderExecution) + " " + pOrder.OrderID);
                }
            }

            return executedVolume;
        }

        internal override string Buy(string pQP, decimal pVolume, decimal pPrice)
        {
            return PlaceOrder(pQP, pVolume, pPrice);
        }

        internal override string Sell(string pQP, decimal pVolume, decimal pPrice)
        {
            // Negates the volume so PlaceOrder chooses the sell side.
            return PlaceOrder(pQP, -pVolume, pPrice);
        }

        /// <summary>
        /// One trade from the live feed; Json.NET matches property names to JSON keys ignoring
        /// case, so the mixed casing still binds.
        /// </summary>
        private struct ExecutionReport
        {
            public decimal Amount { get; set; }
            public decimal Price { get; set; }
            public string buy_order_id { get; set; }
            public string Sell_order_id { get; set; }
            public string Id { get; set; }
        }

        /// <summary>
        /// Envelope of a feed message: channel name and trade data.
        /// </summary>
        private struct TEData
        {
            public string Channel { get; set; }
            public ExecutionReport Data { get; set; }
        }

        /// <summary>
        /// Per-pair rules from the trading-pairs list; decimals drive rounding in PlaceOrder and
        /// MinNotional drives VolumeIsGood.
        /// </summary>
        internal struct ExchangeInfo
        {
            [JsonProperty("counter_decimals")] public int PricePrecision { get; set; }

            [JsonProperty("base_decimals")] public int AmountPrecision { get; set; }

            /// <summary>
            /// Parses text like "25.0 USD" to 25.0; empty gives 0, and text in any other form makes
            /// decimal.Parse throw, which the callers catch.
            /// </summary>
            public decimal MinNotional
            {
                get
                {
                    return !string.IsNullOrEmpty(Minimum_order)
                        ? decimal.Parse(Minimum_order.ToLower().Replace(" usd", ""), CultureInfo.InvariantCulture)
                        : 0.0M;
                }
            }

            public string Minimum_order { get; set; }

            [JsonProperty("url_symbol")] public string Symbol { get; set; }
        }
    }
}
