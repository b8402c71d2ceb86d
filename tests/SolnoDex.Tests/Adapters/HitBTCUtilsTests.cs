/*
 * Tests the HitBTC adapter against a canned HTTP handler that logs each request as method, path
 * with query, and body in sent. The public symbol list must arrive unsigned. Every other request
 * must carry HS256 auth with key "key" and an HMAC over method, path, body and timestamp, and
 * paths that fail land in badSignatures. A sell is placed, then its fill is read through the
 * active-order lookup and the order history. The symbol steps also drive the VolumeIsGood checks
 * at the end.
 */
using SolnoDex.api;
using SolnoDex.models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SolnoDex.Tests
{
    public class HitBTCUtilsTests : TestBase
    {
        /// <summary>
        /// Balances are read, a limit sell goes out signed with HS256, its quantity floored to the
        /// step and its price rounded to the tick, and its fill is read from the order history once
        /// the order is no longer active.
        /// </summary>
        [Fact]
        public void BalancesSellAndExecution()
        {
            Balance.Currencies.AddRange(new[] { "BTC", "USDT" });
            string qp = "BNNC_HTBT-BTC_USDT";
            var api = new HitBTCUtils { Apikey = "key", Secret = "secret" };
            var sent = new List<string>();
            var badSignatures = new List<string>();
            SetField(api, "client", Client("https://api.example/api/3/", req =>
            {
                // PathAndQuery is used so the history lookup matches together with its query
                // string.
                string path = req.RequestUri.PathAndQuery;
                string body = req.Content?.ReadAsStringAsync().Result;
                sent.Add(req.Method + " " + path + " " + body);
                // A signed symbol request gets a non-JSON body instead of the list.
                if (path == "/api/3/public/symbol")
                    return req.Headers.Authorization != null ? "unsigned expected" :
                        "{\"BTCUSDT\":{\"type\":\"spot\",\"base_currency\":\"BTC\",\"quote_currency\":\"USDT\",\"status\":\"working\",\"quantity_increment\":\"0.0001\",\"tick_size\":\"0.01\"}," +
                        "\"ETHBTC\":{\"type\":\"spot\",\"base_currency\":\"ETH\",\"quote_currency\":\"BTC\",\"status\":\"working\",\"quantity_increment\":\"0.001\",\"tick_size\":\"0.000001\"}}";

                // HS256 base64(key:signature:timestamp), signature = HMAC(method + path + body + timestamp).
                string[] auth = req.Headers.Authorization?.Scheme == "HS256"
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(req.Headers.Authorization.Parameter)).Split(':') : new string[3];
                // A request without HS256 auth gets an empty triple, so it always counts as bad. A
                // null body is hashed as empty text.
                if (auth[0] != "key" || auth[1] != Hmac("secret", req.Method.Method + path + body + auth[2]))
                    badSignatures.Add(path);

                switch (req.Method.Method + " " + path)
                {
                    case "GET /api/3/spot/balance":
                        return "[{\"currency\":\"BTC\",\"available\":\"0.5\",\"reserved\":\"0.1\"},{\"currency\":\"USDT\",\"available\":\"1000\",\"reserved\":\"0\"},{\"currency\":\"ETH\",\"available\":\"3\",\"reserved\":\"0\"}]";
                    case "POST /api/3/spot/order":
                        // The client_order_id f4307c6e is what Sell returns and what both later
                        // lookups use.
                        return "{\"id\":828680665,\"client_order_id\":\"f4307c6e\",\"symbol\":\"BTCUSDT\",\"side\":\"sell\",\"status\":\"new\",\"type\":\"limit\",\"quantity\":\"0.0123\",\"price\":\"50000.12\",\"quantity_cumulative\":\"0\"}";
                    case "GET /api/3/spot/order/f4307c6e":
                        // The active-order lookup answers not found, and the fill is then taken
                        // from the history reply below.
                        return "{\"error\":{\"code\":20002,\"message\":\"Order not found\",\"description\":\"\"}}";
                    case "GET /api/3/spot/history/order?client_order_id=f4307c6e":
                        return "[{\"client_order_id\":\"f4307c6e\",\"symbol\":\"BTCUSDT\",\"side\":\"sell\",\"status\":\"filled\",\"quantity\":\"0.0123\",\"price\":\"50000.12\",\"price_average\":\"50010.5\",\"quantity_cumulative\":\"0.0123\"}]";
                }
                return "{\"error\":{\"code\":404,\"message\":\"unexpected\"}}";
            }));

            Assert.True(api.GetBalances());
            var balances = Balance.Assets["HTBT"].balances;
            Assert.Equal(new[] { "BTC", "USDT" }, balances.Keys.OrderBy(k => k));
            Assert.Equal(0.5M, balances["BTC"].free);
            Assert.Equal(0.1M, balances["BTC"].locked);
            Assert.Equal(1000M, balances["USDT"].free);

            Assert.Equal("f4307c6e", api.Sell(qp, 0.01234M, 50000.123M));
            // Quantity 0.01234 is floored to the 0.0001 step, giving 0.0123, and price 50000.123
            // is rounded to the 0.01 tick, giving 50000.12.
            Assert.Contains("POST /api/3/spot/order symbol=BTCUSDT&side=sell&type=limit&time_in_force=GTC&quantity=0.0123&price=50000.12", sent);
            QPItem order = Assert.Single(QPItem.Orders);
            Assert.Equal("HTBT", order.ExchangeName);
            Assert.Equal(qp, order.QP);
            // OriginalVolume holds the floored 0.0123, negative for a sell.
            Assert.Equal(-0.0123M, order.OriginalVolume);

            Assert.Equal(-0.0123M, api.OrderExecution(order));
            // price_average 50010.5 from the history entry becomes the order's price.
            Assert.Equal(50010.5M, order.Price);
            // The order was found in the history, and UnknownOrderSent stays false.
            Assert.False(order.UnknownOrderSent);
            Assert.Empty(badSignatures);

            // The quantity step is the smallest quantity the exchange takes.
            Assert.False(api.VolumeIsGood(qp, 0.00005M, 50000M));
            Assert.True(api.VolumeIsGood(qp, 0.0001M, 50000M));
        }

        /// <summary>
        /// A null text is hashed as empty, which matches bodiless requests.
        /// </summary>
        private static string Hmac(string pKey, string pText)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(pKey)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(pText ?? ""))).Replace("-", "").ToLower();
        }
    }
}
