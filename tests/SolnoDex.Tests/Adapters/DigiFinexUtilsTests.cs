/*
 * Exercises the DigiFinex adapter through a canned HTTP handler and through its private socket
 * message handler. The first test reads balances, places a buy whose form body and ACCESS-SIGN
 * header are captured, reads its execution and checks the quote-coin balance. The second test
 * feeds compressed messages straight to Ws_OnMessage by reflection. Balances are stored under
 * Balance.Assets["DGFX"], and the buy adds the single QPItem that OrderExecution updates.
 */
using SolnoDex.api;
using SolnoDex.models;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using WebSocketSharp;
using Xunit;

namespace SolnoDex.Tests
{
    public class DigiFinexUtilsTests : TestBase
    {
        /// <summary>
        /// Balances read, a buy placed with the pair's precision and signed over its form body,
        /// its execution read, and the USDT balance found for the buy-side check.
        /// </summary>
        [Fact]
        public void BalancesBuyAndExecution()
        {
            Balance.Currencies.AddRange(new[] { "BTC", "USDT" });
            var api = new DigiFinexUtils { Apikey = "key" };
            api.Secret = "secret";
            string body = null, sign = null;
            SetField(api, "client", Client("https://api.example/v3/", req =>
            {
                switch (req.RequestUri.AbsolutePath)
                {
                    case "/v3/trades/symbols":
                        // price_precision 2 and amount_precision 4 set the buy's rounding, so
                        // 0.01234 becomes 0.0123 and 30000.123 becomes 30000.12.
                        return "{\"code\":0,\"symbol_list\":[{\"symbol\":\"BTC_USDT\",\"price_precision\":2,\"amount_precision\":4,\"minimum_amount\":0.0001,\"minimum_value\":2}]}";
                    case "/v3/spot/assets":
                        // ETH is left out because it is not in Balance.Currencies. BTC locked is
                        // total minus free, 0.6 - 0.5 = 0.1.
                        return "{\"code\":0,\"list\":[{\"currency\":\"BTC\",\"free\":0.5,\"total\":0.6},{\"currency\":\"USDT\",\"free\":1000,\"total\":1000},{\"currency\":\"ETH\",\"free\":3,\"total\":3}]}";
                    case "/v3/spot/order/new":
                        body = req.Content.ReadAsStringAsync().Result;
                        sign = req.Headers.GetValues("ACCESS-SIGN").Single();
                        return "{\"code\":0,\"order_id\":\"198361cecdc65f9c8c9bb2fa68faec40\"}";
                    case "/v3/spot/order":
                        // The execution query must name the order id in its query string, and a
                        // mismatch fails the test inside the handler.
                        Assert.Equal("?order_id=198361cecdc65f9c8c9bb2fa68faec40", req.RequestUri.Query);
                        return "{\"code\":0,\"data\":[{\"symbol\":\"btc_usdt\",\"order_id\":\"198361cecdc65f9c8c9bb2fa68faec40\",\"created_date\":1550000000,"
                            + "\"finished_date\":0,\"price\":30000.12,\"amount\":0.0123,\"executed_amount\":0.0123,\"avg_price\":29990.5,\"status\":2,\"type\":\"buy\"}]}";
                }
                // Any other path gets an empty body.
                return "";
            }));

            Assert.True(api.GetBalances());
            var balances = Balance.Assets["DGFX"].balances;
            Assert.Equal(new[] { "BTC", "USDT" }, balances.Keys.OrderBy(k => k));
            Assert.Equal(0.5M, balances["BTC"].free);
            Assert.Equal(0.1M, balances["BTC"].locked);

            string qp = "DGFX_BTSP-BTC_USDT";
            string id = api.Buy(qp, 0.01234M, 30000.123M);
            Assert.Equal("198361cecdc65f9c8c9bb2fa68faec40", id);
            // The form fields are in alphabetical order, and the symbol is lowercased to btc_usdt.
            Assert.Equal("amount=0.0123&price=30000.12&symbol=btc_usdt&type=buy", body);
            // The signature is hex HMAC-SHA256 of the form body alone under the secret.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("secret")))
                Assert.Equal(BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "").ToLower(), sign);
            QPItem order = QPItem.Orders.Single();
            Assert.Equal(qp, order.QP);
            // OriginalVolume keeps the requested 0.01234, not the rounded 0.0123 that was sent.
            Assert.Equal(0.01234M, order.OriginalVolume);

            // The result is executed_amount, 0.0123, positive for a buy, and avg_price 29990.5
            // becomes the order's price.
            Assert.Equal(0.0123M, api.OrderExecution(order));
            Assert.Equal(29990.5M, order.Price);

            // The left exchange's buy check asks for the quote coin, GetSymbolToBuy("BTC_USDT").
            Assert.True(api.BalanceIsEnough(api.GetSymbolToBuy("BTC_USDT"), 500M, out decimal available));
            // available is the USDT free amount, 1000, from the earlier balance read.
            Assert.Equal(1000M, available);
        }

        /// <summary>
        /// A balance push whose amount holds the auth request id's digits updates the balance; only
        /// the reply with that id is taken as the auth reply.
        /// </summary>
        [Fact]
        public void SocketAuthReplyMatchedById()
        {
            // USDT is added to Balance.Currencies, as unlisted coins such as ETH are dropped in
            // the balance reads above.
            Balance.Currencies.Add("USDT");
            var api = new DigiFinexUtils();
            // Every HTTP call gets an empty body, so only socket messages feed this test.
            SetField(api, "client", Client("https://api.example/v3/", req => ""));
            // receive deflates the text after a two-byte header and wraps the bytes in a
            // MessageEventArgs built through its non-public constructor. It then invokes the
            // private Ws_OnMessage with it, so the handler runs with no socket open.
            Action<string> receive = text =>
            {
                var packed = new MemoryStream();
                packed.Write(new byte[] { 0x78, 0x9C }, 0, 2);
                using (var deflate = new DeflateStream(packed, CompressionMode.Compress, true))
                    deflate.Write(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));
                var message = Activator.CreateInstance(typeof(MessageEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { false, false, packed.ToArray() }, null);
                typeof(DigiFinexUtils).GetMethod("Ws_OnMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(api, new[] { null, message });
            };
            // The free amount 1231.5 contains the digits 1231 that the next reply uses as its id,
            // while this push has a null id. It must therefore update USDT and not count as the
            // auth reply.
            receive("{\"method\":\"balance.update\",\"params\":[{\"currency\":\"USDT\",\"free\":1231.5,\"total\":1231.5}],\"id\":null}");
            Assert.True(api.BalanceIsEnough("USDT", 1000M, out decimal available));
            Assert.Equal(1231.5M, available);
            // This reply carries id 1231 and a success status. Connected is checked only after it.
            receive("{\"error\":null,\"result\":{\"status\":\"success\"},\"id\":1231}");
            Assert.True(api.Connected);
        }
    }
}
