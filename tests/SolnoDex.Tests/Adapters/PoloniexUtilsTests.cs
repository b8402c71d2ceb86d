/*
 * Drives PoloniexUtils against an HttpClient whose answers each test scripts. Every request's
 * HMAC-SHA256 signature is checked against the plain secret, even though the Secret getter returns
 * another form of it. The first test runs balances, a limit sell and that sell's execution lookup
 * in that order. The sell's posted JSON is captured so the lookup answer can echo its client order
 * id. The second test sums one currency across two accounts, swaps the secret mid-test, feeds
 * IsAlive an empty and then a filled markets list, and checks the quantity a sell sends.
 */
using Newtonsoft.Json.Linq;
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
    public class PoloniexUtilsTests : TestBase
    {
        /// <summary>
        /// Balances read, a sell placed under its client id and signed with the decrypted secret,
        /// and its execution read: negative volume at the average price.
        /// </summary>
        [Fact]
        public void BalancesSellAndExecution()
        {
            // Only currencies listed here are kept from a balances answer, so the ETH entry below
            // is dropped, as the key check after GetBalances shows.
            Balance.Currencies.AddRange(new[] { "BTC", "USDT" });
            var api = new PoloniexUtils { Apikey = "key" };
            api.Secret = "secret";
            // The getter returns something other than the assigned text, yet the signatures below
            // are computed with "secret", so the adapter must recover the plain text before
            // signing.
            Assert.NotEqual("secret", api.Secret);
            // The taker fee is known (from feeinfo or a fill) before executions are asked for.
            SetField(api, "volumeFeeMultiplier", 0.998M);
            // Holds the last order body posted, so the execution lookup can match its client id;
            // it stays null until a sell is sent.
            JObject placed = null;
            SetField(api, "client", Client("https://api.example/", req =>
            {
                string ts = req.Headers.GetValues("signTimestamp").Single();
                string body = req.Content?.ReadAsStringAsync().Result;
                // Query pairs are split and empty pieces dropped, so a request with no query adds
                // no pairs.
                var parts = req.RequestUri.Query.TrimStart('?').Split('&').Where(p => p != "").ToList();
                if (body != null)
                    parts.Add("requestBody=" + body);
                parts.Add("signTimestamp=" + ts);
                // Pairs are sorted ordinally before joining. For a POST with body B at time T this
                // gives requestBody=B&signTimestamp=T, because r sorts before s. The signed text
                // is the method, a newline, the path, a newline, then these pairs.
                string parameters = string.Join("&", parts.OrderBy(p => p, StringComparer.Ordinal));
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("secret")))
                    Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(req.Method.Method + "\n" + req.RequestUri.AbsolutePath + "\n" + parameters))),
                        req.Headers.GetValues("signature").Single());
                Assert.Equal("key", req.Headers.GetValues("key").Single());
                string path = req.RequestUri.AbsolutePath;
                if (path == "/accounts/balances")
                    return "[{\"accountId\":\"1\",\"accountType\":\"SPOT\",\"balances\":[{\"currencyId\":\"28\",\"currency\":\"BTC\",\"available\":\"0.5\",\"hold\":\"0.1\"},"
                        + "{\"currencyId\":\"214\",\"currency\":\"USDT\",\"available\":\"1000\",\"hold\":\"0\"},{\"currencyId\":\"267\",\"currency\":\"ETH\",\"available\":\"3\",\"hold\":\"0\"}]}]";
                if (path == "/orders" && req.Method == HttpMethod.Post)
                {
                    placed = JObject.Parse(body);
                    return "{\"id\":\"21934611974062080\",\"clientOrderId\":\"" + placed["clientOrderId"] + "\"}";
                }
                // Executions are looked up under /orders/cid: plus the client id; the null check
                // sends any lookup made before a sell to the error answer.
                if (placed != null && path == "/orders/cid:" + placed["clientOrderId"])
                    return "{\"id\":\"21934611974062080\",\"clientOrderId\":\"" + placed["clientOrderId"] + "\",\"symbol\":\"BTC_USDT\",\"state\":\"FILLED\",\"side\":\"SELL\","
                        + "\"type\":\"LIMIT\",\"quantity\":\"0.01\",\"price\":\"30000\",\"avgPrice\":\"30020\",\"filledQuantity\":\"0.01\",\"filledAmount\":\"300.2\",\"updateTime\":1700000000000}";
                // Any other path gets an error object in a 200 reply, since the Answering handler
                // in TestBase always reports OK.
                return "{\"code\":21301,\"message\":\"Order does not exist\"}";
            }));

            Assert.True(api.GetBalances());
            var balances = Balance.Assets["PLNX"].balances;
            Assert.Equal(new[] { "BTC", "USDT" }, balances.Keys.OrderBy(k => k));
            // available becomes free and hold becomes locked.
            Assert.Equal(0.5M, balances["BTC"].free);
            Assert.Equal(0.1M, balances["BTC"].locked);

            string qp = "BTSP_PLNX-BTC_USDT";
            string id = api.Sell(qp, 0.01M, 30000M);
            Assert.NotNull(id);
            // The id Sell returns is the client order id it put in the posted body.
            Assert.Equal(id, (string)placed["clientOrderId"]);
            Assert.Equal("BTC_USDT", (string)placed["symbol"]);
            Assert.Equal("SELL", (string)placed["side"]);
            Assert.Equal("LIMIT", (string)placed["type"]);
            // Quantity and price go out as JSON strings, written without trailing zeros.
            Assert.Equal("0.01", (string)placed["quantity"]);
            Assert.Equal("30000", (string)placed["price"]);
            QPItem order = QPItem.Orders.Single();
            Assert.Equal(id, order.OrderID);
            Assert.Equal(qp, order.QP);
            // A sell is stored with a negative volume.
            Assert.Equal(-0.01M, order.OriginalVolume);

            // The execution is the filled quantity 0.01 negated, with no 0.998 applied, and the
            // order's price becomes avgPrice 30020 instead of the 30000 limit.
            Assert.Equal(-0.01M, api.OrderExecution(order));
            Assert.Equal(30020M, order.Price);
        }

        /// <summary>
        /// An asset held in two accounts is summed; a secret changed while the socket is closed
        /// signs the next requests; an empty markets answer does not throw out of IsAlive; a sell
        /// of 1.2399 at quantity scale 2 is cut to 1.23, not rounded to 1.24.
        /// </summary>
        [Fact]
        public void TwoAccountsNewSecretEmptyMarketsAndSellTruncation()
        {
            Balance.Currencies.AddRange(new[] { "BTC", "USDT" });
            var api = new PoloniexUtils { Apikey = "key" };
            api.Secret = "old";
            // The handler captures markets and body. The test changes markets between calls, and
            // after Sell it reads body, which holds the last request's content.
            string secret = "old", markets = "", body = null;
            int badSignatures = 0;
            SetField(api, "client", Client("https://api.example/", req =>
            {
                string ts = req.Headers.GetValues("signTimestamp").Single();
                body = req.Content?.ReadAsStringAsync().Result;
                // The expected text carries only the body pair and the timestamp, so it fits
                // requests without query parameters. A mismatch is counted instead of asserted,
                // and the total is checked once at the end.
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                    if (Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(req.Method.Method + "\n" + req.RequestUri.AbsolutePath + "\n"
                        + (body == null ? "" : "requestBody=" + body + "&") + "signTimestamp=" + ts))) != req.Headers.GetValues("signature").Single())
                        badSignatures++;
                switch (req.RequestUri.AbsolutePath)
                {
                    case "/accounts/balances":
                        // One currency in two accounts: 0.5 in SPOT plus 0.25 in FUTURES gives
                        // 0.75 free.
                        return "[{\"accountType\":\"SPOT\",\"balances\":[{\"currency\":\"BTC\",\"available\":\"0.5\",\"hold\":\"0.1\"}]},"
                            + "{\"accountType\":\"FUTURES\",\"balances\":[{\"currency\":\"BTC\",\"available\":\"0.25\",\"hold\":\"0\"}]}]";
                    case "/markets":
                        return markets;
                    case "/orders":
                        return "{\"clientOrderId\":\"" + JObject.Parse(body)["clientOrderId"] + "\"}";
                }
                return "{}";
            }));
            Assert.True(api.GetBalances());
            Assert.Equal(0.75M, Balance.Assets["PLNX"].balances["BTC"].free);
            // An amount equal to the free balance counts as enough.
            Assert.True(api.BalanceIsEnough("BTC", 0.75M, out _));

            api.Secret = "new";
            // The handler's secret has to follow the adapter's, or every later signature would
            // count as bad.
            secret = "new";
            // The socket object is created but never connected, and a fresh lastHB is set beside
            // it.
            SetField(api, "ws", new WebSocketSharp.WebSocket("ws://127.0.0.1:1"));
            SetField(api, "lastHB", DateTime.Now);
            StockAPI.Instruments = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>
            {
                ["PLNX"] = new Dictionary<string, Dictionary<string, string>> { ["spot"] = new Dictionary<string, string> { ["BTC_USDT"] = "BTC_USDT" } }
            };
            try
            {
                // With markets still empty, IsAlive has to return true and not throw.
                Assert.True(api.IsAlive("key", api.Secret, null));
                markets = "[{\"symbol\":\"BTC_USDT\",\"baseCurrencyName\":\"BTC\",\"quoteCurrencyName\":\"USDT\",\"state\":\"NORMAL\","
                    + "\"symbolTradeLimit\":{\"priceScale\":2,\"quantityScale\":2,\"minQuantity\":\"0.0001\",\"minAmount\":\"1\"}}]";
                // This time the answer lists BTC_USDT with quantityScale 2, which then governs
                // what Sell sends.
                Assert.True(api.IsAlive("key", api.Secret, null));
                Assert.NotNull(api.Sell("BTSP_PLNX-BTC_USDT", 1.2399M, 30000M));
                Assert.Equal("1.23", (string)JObject.Parse(body)["quantity"]);
                // Zero covers every request made after the secret change, including those from
                // IsAlive and the order post.
                Assert.Equal(0, badSignatures);
            }
            finally
            {
                // Instruments is static, so it is cleared here to keep it from reaching other
                // tests.
                StockAPI.Instruments = null;
            }
        }
    }
}
