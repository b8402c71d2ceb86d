using Newtonsoft.Json.Linq;
using SolnoDex.api;
using SolnoDex.models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolnoDex.Tests
{
    public class BithumbUtilsTests : TestBase
    {
        /// <summary>
        /// Balances are read, a signed limit buy goes out grossed up by the taker fee and floored to
        /// the pair's amount precision, and its fill comes back net of the fee with the average price.
        /// The quote coin's balance, as the buy check asks for it, is read under its own code.
        /// </summary>
        [Fact]
        public void BalancesBuyAndExecution()
        {
            Balance.Currencies.AddRange(new[] { "BTC", "USDT" });
            string qp = "BTHB_BTSP-BTC_USDT";
            var api = new BithumbUtils { Apikey = "key", Secret = "secret" };
            var bodies = new Dictionary<string, JObject>();
            var badSignatures = new List<string>();
            SetField(api, "client", Client("https://global-openapi.bithumb.pro/", req =>
            {
                string path = req.RequestUri.AbsolutePath;
                if (path == "/openapi/v1/spot/config")
                    return "{\"code\":\"0\",\"data\":{\"coinConfig\":[{\"name\":\"BTC\",\"minTxAmt\":\"0.0001\",\"takerFeeRate\":\"0.002\"}]," +
                           "\"spotConfig\":[{\"symbol\":\"BTC-USDT\",\"accuracy\":[\"2\",\"4\"]}]}}";

                var json = bodies[path] = JObject.Parse(req.Content.ReadAsStringAsync().Result);
                // The signature is the HMAC of the body's other pairs, sorted, as key=value joined by '&'.
                var pairs = new SortedSet<string>(json.Properties().Where(p => p.Name != "signature").Select(p => p.Name + "=" + p.Value));
                if ((string)json["apiKey"] != "key" || (string)json["signature"] != Hmac("secret", string.Join("&", pairs)))
                    badSignatures.Add(path);

                switch (path)
                {
                    case "/openapi/v1/spot/assetList":
                        return (string)json["coinType"] == "USDT" ? "{\"code\":\"0\",\"data\":[{\"coinType\":\"USDT\",\"count\":\"1000\",\"frozen\":\"0\"}]}"
                            : json["coinType"] != null ? "{\"code\":\"0\",\"data\":[]}"
                            : "{\"code\":\"0\",\"data\":[{\"coinType\":\"BTC\",\"count\":\"0.5\",\"frozen\":\"0.1\"},{\"coinType\":\"USDT\",\"count\":\"1000\",\"frozen\":\"0\"},{\"coinType\":\"ETH\",\"count\":\"3\",\"frozen\":\"0\"}]}";
                    case "/openapi/v1/spot/placeOrder":
                        return "{\"code\":\"0\",\"msg\":\"success\",\"data\":{\"orderId\":\"23132134242\",\"symbol\":\"BTC-USDT\"}}";
                    case "/openapi/v1/spot/singleOrder":
                        return "{\"code\":\"0\",\"data\":{\"oId\":\"23132134242\",\"price\":\"50000.12\",\"avgPrice\":\"49990\",\"tradedNum\":\"0.1002\",\"side\":\"buy\",\"status\":\"success\",\"symbol\":\"BTC-USDT\",\"createTime\":1690000000000}}";
                }
                return "{\"code\":\"9999\",\"msg\":\"unexpected\"}";
            }));
            StockAPI.Instruments = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>
            {
                ["BTHB"] = new Dictionary<string, Dictionary<string, string>> { ["spot"] = new Dictionary<string, string> { ["BTC_USDT"] = "BTC-USDT" } }
            };
            try
            {
                Assert.True(api.GetBalances());
                var balances = Balance.Assets["BTHB"].balances;
                Assert.Equal(new[] { "BTC", "USDT" }, balances.Keys.OrderBy(k => k));
                Assert.Equal(0.5M, balances["BTC"].free);
                Assert.Equal(0.1M, balances["BTC"].locked);

                Assert.Equal("23132134242", api.Buy(qp, 0.1M, 50000.123M));
                // 0.1 / (1 - 0.002) = 0.10020..., floored to 4 decimals.
                JObject placed = bodies["/openapi/v1/spot/placeOrder"];
                Assert.Equal(new[] { "buy", "BTC-USDT", "0.1002", "50000.12", "limit" },
                    new[] { "side", "symbol", "quantity", "price", "type" }.Select(k => (string)placed[k]));
                QPItem order = Assert.Single(QPItem.Orders);
                Assert.Equal("BTHB", order.ExchangeName);
                Assert.Equal(qp, order.QP);
                Assert.Equal(0.1M, order.OriginalVolume);

                Assert.Equal(0.1002M * 0.998M, api.OrderExecution(order));
                Assert.Equal(49990M, order.Price);
                Assert.Empty(badSignatures);

                // The buy check asks for the quote coin by the code GetSymbolToBuy gives.
                Assert.True(api.BalanceIsEnough(api.GetSymbolToBuy("BTC_USDT"), 500M, out decimal available));
                Assert.Equal(1000M, available);
            }
            finally
            {
                StockAPI.Instruments = null;
            }
        }

        /// <summary>
        /// A dealt buy whose fee is 0.2 percent of its quantity sets the fee multiplier to 0.998.
        /// </summary>
        [Fact]
        public void DealtOrderSetsTheFeeMultiplier()
        {
            var api = new BithumbUtils();
            string fill = "{\"code\":\"00007\",\"topic\":\"ORDER\",\"data\":{\"oId\":\"1\",\"symbol\":\"BTC-USDT\",\"side\":\"buy\",\"status\":\"fullDealt\"," +
                          "\"dealPrice\":\"50000\",\"dealQuantity\":\"0.1\",\"dealVolume\":\"5000\",\"fee\":\"0.0002\",\"feeType\":\"BTC\"}}";
            var message = Activator.CreateInstance(typeof(WebSocketSharp.MessageEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { true, false, Encoding.UTF8.GetBytes(fill) }, null);
            typeof(BithumbUtils).GetMethod("Ws_OnMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(api, new[] { null, message });
            Assert.Equal(0.998M, api.GetVolumeToBuyWithoutFee("BTC_USDT", 1M));
        }

        /// <summary>
        /// The Console page asks for the orders history on its own thread and blocks it until the
        /// answer comes: loading the exchange filters on the way must not need that thread back.
        /// </summary>
        [Fact]
        public void OrdersHistoryDoesNotNeedTheCallersThread()
        {
            var api = new BithumbUtils { Apikey = "key", Secret = "secret" };
            SetField(api, "client", new HttpClient(new AnswersLater()) { BaseAddress = new Uri("https://global-openapi.bithumb.pro/") });
            string history = null;
            var page = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new NeverComesBack());
                history = api.OrdersHistory();
            }) { IsBackground = true };
            page.Start();
            Assert.True(page.Join(10000));
            Assert.Equal("{\"code\":\"0\"}\n{\"code\":\"0\"}\n{\"code\":\"0\"}", history);
        }

        /// <summary>A UI thread that is blocked: what is posted to it never runs.</summary>
        private class NeverComesBack : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { }
        }

        private class AnswersLater : HttpMessageHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                await Task.Delay(10).ConfigureAwait(false);
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"code\":\"0\"}") };
            }
        }

        private static string Hmac(string pKey, string pText)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(pKey)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(pText))).Replace("-", "").ToLower();
        }
    }
}
