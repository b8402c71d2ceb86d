/*
 * Drives the Bitstamp adapter through a balance read, a limit sell and an execution query. A
 * canned HTTP handler records each request with its body. The test then checks the parsed
 * balances, the form bodies and the HMAC-SHA256 signature built from the signed-text fields.
 * Static state is shared with the rest of the program: currencies go into Balance.Currencies, the
 * instrument map is set on StockAPI.Instruments and set back to null in the finally block, and the
 * sell registers a QPItem in QPItem.Orders that the execution call then updates.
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
    public class BitstampUtilsTests : TestBase
    {
        [Fact]
        public void BalancesSellAndExecution()
        {
            const string qp = "BNNC_BTSP-BTC_USD";
            Balance.Currencies.AddRange(new[] { "BTC", "USD", "LINK" });
            // The platform names the exchange's instruments; the adapter's requests use them.
            StockAPI.Instruments = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>
            {
                ["BTSP"] = new Dictionary<string, Dictionary<string, string>> { ["spot"] = new Dictionary<string, string> { ["BTC_USD"] = "btcusd" } }
            };
            try
            {
                var api = new BitstampUtils { Apikey = "key", Secret = "secret" };
                var sent = new List<(HttpRequestMessage request, string body)>();
                // The handler appends every request and its body to sent, so later asserts read
                // the last entry. Any path not listed gets an error body.
                SetField(api, "httpClient", Client("https://www.bitstamp.net", req =>
                {
                    // Content is null on a bodiless request, so the stored body is null for it.
                    sent.Add((req, req.Content?.ReadAsStringAsync().Result));
                    switch (req.RequestUri.AbsolutePath)
                    {
                        case "/api/v2/balance/":
                            return "{\"btc_available\":\"0.50000000\",\"btc_reserved\":\"0.10000000\",\"btc_balance\":\"0.60000000\"," +
                                   "\"usd_available\":\"1000.00\",\"usd_reserved\":\"0.00\",\"usd_balance\":\"1000.00\",\"btcusd_fee\":\"0.500\",\"link_available\":\"20.00\"}";
                        case "/api/v2/sell/btcusd/":
                            return "{\"id\":\"1234\",\"datetime\":\"2024-01-01 00:00:00\",\"type\":\"1\",\"price\":\"60000\",\"amount\":\"0.01\"}";
                        case "/api/v2/order_status/":
                            return "{\"id\":1234,\"status\":\"Finished\",\"transactions\":[" +
                                   "{\"tid\":1,\"type\":2,\"btc\":\"0.00400000\",\"usd\":\"240.00\",\"price\":\"60000.00\",\"fee\":\"0.6\"}," +
                                   "{\"tid\":2,\"type\":2,\"btc\":\"0.00600000\",\"usd\":\"360.06\",\"price\":\"60010.00\",\"fee\":\"0.9\"}]}";
                        default:
                            return "{\"status\": \"error\", \"reason\": \"unexpected\"}";
                    }
                }));

                // BTC free and locked come from btc_available and btc_reserved. LINK is filled
                // from link_available alone, with no reserved or balance keys in the reply.
                Assert.True(api.GetBalances());
                ExchangeBalances assets = Balance.Assets["BTSP"];
                Assert.Equal((0.5m, 0.1m), (assets.balances["BTC"].free, assets.balances["BTC"].locked));
                Assert.Equal((1000m, 20m), (assets.balances["USD"].free, assets.balances["LINK"].free));
                // Without a body the content type is left out of the signed text.
                (HttpRequestMessage balance, _) = sent.Single();
                Assert.Equal(Hmac("BITSTAMP keyPOSTwww.bitstamp.net/api/v2/balance/" + balance.Headers.GetValues("X-Auth-Nonce").Single() +
                                  balance.Headers.GetValues("X-Auth-Timestamp").Single() + "v2"), balance.Headers.GetValues("X-Auth-Signature").Single());

                // Amount 0.01 and price 60000 pass into the form body unchanged, followed by the
                // two flags, which are written as True.
                Assert.Equal("1234", api.Sell(qp, 0.01m, 60000m));
                (HttpRequestMessage order, string body) = sent.Last();
                Assert.Equal("amount=0.01&price=60000&daily_order=True&fok_order=True", body);
                // Signed text: auth, method, host, path, content type, nonce, timestamp, version, body.
                string signed = "BITSTAMP key" + "POST" + "www.bitstamp.net" + "/api/v2/sell/btcusd/" + "application/x-www-form-urlencoded" +
                                order.Headers.GetValues("X-Auth-Nonce").Single() + order.Headers.GetValues("X-Auth-Timestamp").Single() + "v2" + body;
                // The expected value is the lowercase hex HMAC-SHA256 of that text under the
                // secret, so any change in field order breaks the match.
                Assert.Equal(Hmac(signed), order.Headers.GetValues("X-Auth-Signature").Single());
                Assert.Equal("BITSTAMP key", order.Headers.GetValues("X-Auth").Single());
                QPItem sold = QPItem.Orders.Single(o => o.OrderID == "1234");
                // A sell is recorded with a negative OriginalVolume, here -0.01.
                Assert.Equal(("BTSP", qp, -0.01m), (sold.ExchangeName, sold.QP, sold.OriginalVolume));

                // The status reply holds two fills, 0.004 at 60000 and 0.006 at 60010. Their
                // amounts sum to 0.01, returned negative for a sell. Their weighted price is
                // 600.06 USD over 0.01 BTC, which gives 60006, and that becomes the order's price.
                Assert.Equal(-0.01m, api.OrderExecution(sold));
                // The status query carries only the order id in its form body.
                Assert.Equal("id=1234", sent.Last().body);
                Assert.Equal(60006m, sold.Price);
            }
            finally
            {
                // Clearing the static map keeps this instrument table from staying in place for
                // other tests.
                StockAPI.Instruments = null;
            }
        }

        /// <summary>
        /// Returns lowercase hex HMAC-SHA256 under the test secret, which is the form the
        /// X-Auth-Signature header must match.
        /// </summary>
        private static string Hmac(string pText)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("secret")))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(pText))).Replace("-", "").ToLower();
        }
    }
}
