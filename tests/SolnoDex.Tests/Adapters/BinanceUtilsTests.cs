/*
 * Tests the BinanceUtils adapter against canned HTTP answers instead of a live server. Each test
 * builds the adapter through Api, which records every outgoing request. The tests then check that
 * request's signature and query with Signed, and check what the adapter stored in Balance and
 * QPItem.Orders. The calls in BalancesOrdersAndExecutions depend on one another in order: each
 * order must be placed before its execution is read.
 */
using SolnoDex.api;
using SolnoDex.models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SolnoDex.Tests
{
    public class BinanceUtilsTests : TestBase
    {
        private const string QP = "BNNC_BTSP-BTC_USDT";
        /// <summary>
        /// Exchange rules for the one pair: prices step by 0.01, quantities step by 0.00001
        /// starting at 0.00001, and an order must be worth at least 5 USDT. The rounding and volume
        /// checks below rely on these three filters.
        /// </summary>
        private const string Rules = "{\"symbols\":[{\"symbol\":\"BTCUSDT\",\"status\":\"TRADING\",\"baseAsset\":\"BTC\",\"quoteAsset\":\"USDT\",\"filters\":[" +
            "{\"filterType\":\"PRICE_FILTER\",\"minPrice\":\"0.01\",\"maxPrice\":\"1000000.00\",\"tickSize\":\"0.01\"}," +
            "{\"filterType\":\"LOT_SIZE\",\"minQty\":\"0.00001\",\"maxQty\":\"9000.00\",\"stepSize\":\"0.00001\"}," +
            "{\"filterType\":\"NOTIONAL\",\"minNotional\":\"5.00\",\"maxNotional\":\"9000000.00\"}]}]}";

        /// <summary>
        /// Builds an adapter with fixed credentials. Its client adds each request to pSent, in
        /// order, before answering with pAnswer's text, so a test can inspect sent.Last() right
        /// after each call.
        /// </summary>
        private static BinanceUtils Api(List<HttpRequestMessage> pSent, Func<HttpRequestMessage, string> pAnswer)
        {
            var api = new BinanceUtils { Apikey = "key", Secret = "secret" };
            SetField(api, "client", Client("https://api.example/", req => { pSent.Add(req); return pAnswer(req); }));
            return api;
        }

        /// <summary>
        /// Checks the key header and the signature (hex HMAC-SHA256 of the query before it) and
        /// returns the signed query.
        /// </summary>
        private static string Signed(HttpRequestMessage pRequest)
        {
            string query = pRequest.RequestUri.Query.TrimStart('?');
            // The offset 11 used below is the length of "&signature=", so the payload is exactly
            // the text the signature covers. A request without a signature makes Substring throw,
            // which fails the test.
            int at = query.IndexOf("&signature=");
            string payload = query.Substring(0, at);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("secret")))
                Assert.Equal(BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "").ToLower(), query.Substring(at + 11));
            Assert.Equal("key", pRequest.Headers.GetValues("X-MBX-APIKEY").Single());
            Assert.Contains("recvWindow=", payload);
            Assert.Contains("timestamp=", payload);
            return payload;
        }

        [Fact]
        public void BalancesOrdersAndExecutions()
        {
            // Only the listed currencies are kept, so the ETH balance in the account answer must
            // not appear among the stored balances.
            Balance.Currencies.AddRange(new[] { "BTC", "USDT" });
            var sent = new List<HttpRequestMessage>();
            BinanceUtils api = Api(sent, req =>
            {
                string path = req.RequestUri.AbsolutePath, query = req.RequestUri.Query;
                if (path == "/api/v3/exchangeInfo")
                    return Rules;
                if (path == "/api/v3/account")
                    return "{\"balances\":[{\"asset\":\"BTC\",\"free\":\"0.50000000\",\"locked\":\"0.10000000\"}," +
                           "{\"asset\":\"USDT\",\"free\":\"1000.00\",\"locked\":\"0.00\"},{\"asset\":\"ETH\",\"free\":\"2.0\",\"locked\":\"0.0\"}]}";
                // Any POST is treated as an order placement. The side in the query picks id 28 for
                // a buy and 29 for a sell, and both come back with nothing executed.
                if (req.Method == HttpMethod.Post)
                    return "{\"symbol\":\"BTCUSDT\",\"orderId\":" + (query.Contains("side=BUY") ? "28" : "29") +
                           ",\"executedQty\":\"0.00000000\",\"cummulativeQuoteQty\":\"0.00000000\",\"status\":\"NEW\"}";
                // The trailing '&' keeps "orderId=28" from matching a longer id. Order 28 filled
                // 0.01 for 600.005 USDT; order 29 filled 0.004 of its 0.01 for 240.4 USDT.
                return query.Contains("orderId=28&")
                    ? "{\"orderId\":28,\"side\":\"BUY\",\"executedQty\":\"0.01000000\",\"cummulativeQuoteQty\":\"600.00500000\",\"status\":\"FILLED\"}"
                    : "{\"orderId\":29,\"side\":\"SELL\",\"executedQty\":\"0.00400000\",\"cummulativeQuoteQty\":\"240.40000000\",\"status\":\"PARTIALLY_FILLED\"}";
            });

            Assert.True(api.GetBalances());
            Signed(sent.Last());
            ExchangeBalances assets = Balance.Assets["BNNC"];
            Assert.Equal(new[] { "BTC", "USDT" }, assets.balances.Keys.OrderBy(k => k));
            Assert.Equal((0.5m, 0.1m), (assets.balances["BTC"].free, assets.balances["BTC"].locked));
            Assert.Equal(1000m, assets.balances["USDT"].free);

            // The buy price is cut down to the 0.01 tick, the sell price raised to it.
            Assert.Equal("28", api.Buy(QP, 0.01m, 60000.505m));
            Assert.Equal(HttpMethod.Post, sent.Last().Method);
            Assert.StartsWith("symbol=BTCUSDT&side=BUY&type=LIMIT&timeInForce=GTC&quantity=0.01&price=60000.5&", Signed(sent.Last()));
            Assert.Equal("29", api.Sell(QP, 0.01m, 60100.001m));
            Assert.StartsWith("symbol=BTCUSDT&side=SELL&type=LIMIT&timeInForce=GTC&quantity=0.01&price=60100.01&", Signed(sent.Last()));
            // Placing an order records it in QPItem.Orders, and a sell keeps a negative
            // OriginalVolume.
            QPItem bought = QPItem.Orders.Single(o => o.OrderID == "28"), sold = QPItem.Orders.Single(o => o.OrderID == "29");
            Assert.Equal(("BNNC", QP, 0.01m), (bought.ExchangeName, bought.QP, bought.OriginalVolume));
            Assert.Equal(("BNNC", QP, -0.01m), (sold.ExchangeName, sold.QP, sold.OriginalVolume));

            Assert.Equal(0.01m, api.OrderExecution(bought));
            Assert.Equal(HttpMethod.Get, sent.Last().Method);
            Assert.StartsWith("symbol=BTCUSDT&orderId=28&", Signed(sent.Last()));
            // The price is the quote amount divided by the filled quantity: 600.005 / 0.01 =
            // 60000.5.
            Assert.Equal(60000.5m, bought.Price);
            // A sell's executed volume comes back negative, like its OriginalVolume. Its price,
            // 240.4 / 0.004 = 60100, differs from the 60100.01 that was asked.
            Assert.Equal(-0.004m, api.OrderExecution(sold));
            Assert.Equal(60100m, sold.Price);
        }

        [Fact]
        public void VolumeIsGoodJudgesTheQuantityLeftAfterTheLotStep()
        {
            Balance.Currencies.Add("BTC");
            BinanceUtils api = Api(new List<HttpRequestMessage>(), req => Rules);
            // 0.000089 BTC is worth 5.34 USDT, but only 0.00008 (4.80 USDT) can be sent: under the 5 USDT minimum.
            Assert.False(api.VolumeIsGood(QP, 0.000089m, 60000m));
            // 0.0001 is a whole number of lot steps and is worth 6 USDT, so it passes.
            Assert.True(api.VolumeIsGood(QP, 0.0001m, 60000m));
        }

        [Fact]
        public void ServerTimeAndClockError()
        {
            // Every request other than the time query gets the -1021 error answer.
            BinanceUtils api = Api(new List<HttpRequestMessage>(), req => req.RequestUri.AbsolutePath == "/api/v3/time"
                ? "{\"serverTime\":1499827319559}"
                : "{\"code\":-1021,\"msg\":\"Timestamp for this request is outside of the recvWindow.\"}");
            Assert.Equal("1499827319559", api.GetServerTime().GetAwaiter().GetResult());

            // A -1021 answer must raise OnSyncTimeError exactly once, make the balance read fail,
            // and leave no balances stored for the exchange.
            int raised = 0;
            api.OnSyncTimeError += delegate { raised++; };
            Assert.False(api.GetBalances());
            Assert.Equal(1, raised);
            Assert.False(Balance.Assets.ContainsKey("BNNC"));
        }
    }
}
