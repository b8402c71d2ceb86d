/*
 * Tests the FTX adapter against a canned HTTP handler. The handler checks each request's FTX-KEY
 * header and its FTX-SIGN, a hex HMAC-SHA256 of timestamp, method, path and body under the plain
 * secret. The first test reads balances, places a sell whose JSON body is captured in placed, and
 * reads the fill back by the client id the adapter generated. The second test lists deposits. The
 * sell adds the QPItem that OrderExecution updates.
 */
using Newtonsoft.Json.Linq;
using SolnoDex.api;
using SolnoDex.models;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SolnoDex.Tests
{
    public class FtxUtilsTests : TestBase
    {
        /// <summary>
        /// Balances read, a sell placed under its client id and signed with the decrypted secret,
        /// and its execution read: negative volume at the average fill price.
        /// </summary>
        [Fact]
        public void BalancesSellAndExecution()
        {
            Balance.Currencies.AddRange(new[] { "BTC", "USD" });
            var api = new FtxUtils { Apikey = "key" };
            api.Secret = "secret";
            // The setter stores the secret in another form, so the property no longer reads back
            // as plain text. The signatures checked below still use the plain secret.
            Assert.NotEqual("secret", api.Secret);
            JObject placed = null;
            SetField(api, "client", Client("https://api.example/api/", req =>
            {
                // Single() fails the test if a request lacks the timestamp header or sends it more
                // than once.
                string ts = req.Headers.GetValues("FTX-TS").Single();
                // A bodiless request is signed over an empty body.
                string body = req.Content?.ReadAsStringAsync().Result ?? "";
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("secret")))
                    Assert.Equal(BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(ts + req.Method.Method + req.RequestUri.AbsolutePath + body))).Replace("-", "").ToLower(),
                        req.Headers.GetValues("FTX-SIGN").Single());
                Assert.Equal("key", req.Headers.GetValues("FTX-KEY").Single());
                string path = req.RequestUri.AbsolutePath;
                if (path == "/api/wallet/balances")
                    return "{\"success\":true,\"result\":[{\"coin\":\"BTC\",\"free\":0.5,\"total\":0.6},{\"coin\":\"USD\",\"free\":1000,\"total\":1000},{\"coin\":\"ETH\",\"free\":3,\"total\":3}]}";
                if (path == "/api/orders" && req.Method == HttpMethod.Post)
                {
                    placed = JObject.Parse(body);
                    return "{\"success\":true,\"result\":{\"id\":9596912,\"market\":\"BTC_USD\",\"side\":\"sell\",\"status\":\"new\",\"clientId\":\"" + placed["clientId"] + "\"}}";
                }
                // This lookup is answered only after a sell, using the clientId from its body.
                // Before that, the path falls through to the not-found reply.
                if (placed != null && path == "/api/orders/by_client_id/" + placed["clientId"])
                    return "{\"success\":true,\"result\":{\"side\":\"sell\",\"size\":0.01,\"filledSize\":0.01,\"avgFillPrice\":30010.5,\"status\":\"closed\"}}";
                return "{\"success\":false,\"error\":\"Order not found\"}";
            }));

            Assert.True(api.GetBalances());
            var balances = Balance.Assets["FTXM"].balances;
            Assert.Equal(new[] { "BTC", "USD" }, balances.Keys.OrderBy(k => k));
            Assert.Equal(0.5M, balances["BTC"].free);
            // Locked is total minus free, 0.6 - 0.5 = 0.1.
            Assert.Equal(0.1M, balances["BTC"].locked);

            string qp = "BTSP_FTXM-BTC_USD";
            string id = api.Sell(qp, 0.01M, 30000M);
            Assert.NotNull(id);
            // The returned id is the clientId the adapter put in the body, not the exchange id
            // 9596912.
            Assert.Equal(id, (string)placed["clientId"]);
            Assert.Equal("sell", (string)placed["side"]);
            Assert.Equal("limit", (string)placed["type"]);
            // Size and price go out as given, with no rounding.
            Assert.Equal(0.01M, (decimal)placed["size"]);
            Assert.Equal(30000M, (decimal)placed["price"]);
            QPItem order = QPItem.Orders.Single();
            Assert.Equal(id, order.OrderID);
            Assert.Equal(qp, order.QP);
            Assert.Equal(-0.01M, order.OriginalVolume);

            // filledSize 0.01 is returned negative for the sell, and avgFillPrice 30010.5 becomes
            // the order's price.
            Assert.Equal(-0.01M, api.OrderExecution(order));
            Assert.Equal(30010.5M, order.Price);
        }

        /// <summary>
        /// A completed deposit without a transaction id, such as an internal transfer, is listed.
        /// </summary>
        [Fact]
        public void DepositWithoutTxidIsListed()
        {
            var api = new FtxUtils { Apikey = "key" };
            api.Secret = "secret";
            api.Connected = true;
            // Only the deposits path returns a record, and every other path returns an empty list.
            SetField(api, "client", Client("https://api.example/api/", req => req.RequestUri.AbsolutePath == "/api/wallet/deposits"
                ? "{\"success\":true,\"result\":[{\"coin\":\"USD\",\"size\":100,\"status\":\"complete\",\"time\":\"2024-01-01T00:00:00+00:00\",\"txid\":null}]}"
                : "{\"success\":true,\"result\":[]}"));

            string[] history = api.GetDepositsWithdrawals();
            // IsType fails on a null history before it is indexed. The record's size of 100 shows
            // up as amount.
            Assert.Contains("\"amount\":100", Assert.IsType<string[]>(history)[0]);
        }
    }
}
