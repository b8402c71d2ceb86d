/*
 * Tests the Bybit adapter against a canned HTTP handler with a balance read, a limit sell whose
 * JSON body is captured in placed, an execution lookup and a deposit history query. In the first
 * test, each query-string request is checked for api_key and a trailing HMAC-SHA256 sign over the
 * text before it. Failing paths are gathered in badSignatures, which must be empty at the end. The
 * sell adds a QPItem to QPItem.Orders that OrderExecution then fills in. StockAPI.Instruments maps
 * the linear BTC_USDT symbol and is cleared in finally.
 */
using Newtonsoft.Json.Linq;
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
    public class BybitUtilsTests : TestBase
    {
        /// <summary>
        /// With the secret set encrypted, as the program sets it, requests are signed with the plain
        /// secret. Balances are read, a limit sell goes out with the price fixed to the symbol's
        /// price scale, and its fill comes back negative with the average price.
        /// </summary>
        [Fact]
        public void BalancesSellAndExecution()
        {
            Balance.Currencies.AddRange(new[] { "BTC", "USDT" });
            string qp = "BNNC_BYBT-BTC_USDT";
            var api = new BybitUtils();
            api.Apikey = "key";
            api.Secret = "secret";
            JObject placed = null;
            var badSignatures = new List<string>();
            SetField(api, "client", Client("https://api.example/", req =>
            {
                string path = req.RequestUri.AbsolutePath;
                // Signed text: the sorted pairs, to which "&sign=" + HMAC is added last.
                string signed = req.Content != null ? null : req.RequestUri.Query.TrimStart('?');
                if (signed != null)
                {
                    // sign marks where the signature pair starts, and the text before it is what
                    // gets hashed. A missing pair or a missing api_key=key& also counts as a bad
                    // signature.
                    int sign = signed.IndexOf("&sign=");
                    if (sign < 0 || !signed.Contains("api_key=key&") || signed.Substring(sign + 6) != Hmac("secret", signed.Substring(0, sign)))
                        badSignatures.Add(path);
                }
                switch (path)
                {
                    case "/v2/private/wallet/balance":
                        return "{\"ret_code\":0,\"ret_msg\":\"OK\",\"result\":{\"BTC\":{\"available_balance\":0.5,\"wallet_balance\":0.6},\"USDT\":{\"available_balance\":1000,\"wallet_balance\":1000},\"ETH\":{\"available_balance\":3}}}";
                    // price_scale 2 is the scale the sell's price is fixed to, so 50000.123 goes
                    // out as 50000.12.
                    case "/v2/public/symbols":
                        return "{\"ret_code\":0,\"ret_msg\":\"OK\",\"result\":[{\"name\":\"BTCUSDT\",\"status\":\"Trading\",\"base_currency\":\"BTC\",\"quote_currency\":\"USDT\",\"price_scale\":2," +
                               "\"taker_fee\":\"0.00075\",\"lot_size_filter\":{\"max_trading_qty\":100,\"min_trading_qty\":0.001,\"qty_step\":0.001},\"price_filter\":{\"min_price\":\"0.5\",\"max_price\":\"999999\"}}]}";
                    case "/private/linear/order/create":
                        placed = JObject.Parse(req.Content.ReadAsStringAsync().Result);
                        // The create reply echoes the order_link_id from the captured body, so it
                        // carries the id the adapter generated.
                        return "{\"ret_code\":0,\"ret_msg\":\"OK\",\"result\":{\"order_link_id\":\"" + placed["order_link_id"] + "\",\"side\":\"Sell\",\"order_status\":\"Created\",\"cum_exec_qty\":0,\"cum_exec_value\":0}}";
                    case "/private/linear/order/search":
                        // cum_exec_value 500.1 over cum_exec_qty 0.01 gives the 50010 average
                        // asserted later. placed is null-checked because this path answers whether
                        // or not a create came first.
                        return "{\"ret_code\":0,\"ret_msg\":\"OK\",\"result\":{\"order_link_id\":\"" + placed?["order_link_id"] + "\",\"side\":\"Sell\",\"order_status\":\"Filled\",\"cum_exec_qty\":0.01,\"cum_exec_value\":500.1,\"last_exec_time\":1690000000}}";
                }
                // Any other path gets a nonzero ret_code.
                return "{\"ret_code\":10001,\"ret_msg\":\"unexpected\"}";
            }));
            StockAPI.Instruments = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>
            {
                ["BYBT"] = new Dictionary<string, Dictionary<string, string>> { ["linear"] = new Dictionary<string, string> { ["BTC_USDT"] = "BTCUSDT" } }
            };
            try
            {
                // ETH is in the reply but not in Balance.Currencies, so only BTC and USDT are
                // kept.
                Assert.True(api.GetBalances());
                var balances = Balance.Assets["BYBT"].balances;
                Assert.Equal(new[] { "BTC", "USDT" }, balances.Keys.OrderBy(k => k));
                Assert.Equal(0.5M, balances["BTC"].free);
                Assert.Equal(1000M, balances["USDT"].free);

                string id = api.Sell(qp, 0.01M, 50000.123M);
                // The returned id is the order_link_id. Its start, BNNCBYBTBTC0USDT, is built from
                // the pair string, and the rest is not asserted.
                Assert.StartsWith("BNNCBYBTBTC0USDT", id);
                // Quantity 0.01 goes out unchanged, while price 50000.123 becomes 50000.12.
                Assert.Equal(new[] { "key", "BTCUSDT", "Sell", "0.01", "50000.12", "Limit", id },
                    new[] { "api_key", "symbol", "side", "qty", "price", "order_type", "order_link_id" }.Select(k => (string)placed[k]));
                QPItem order = Assert.Single(QPItem.Orders);
                Assert.Equal("BYBT", order.ExchangeName);
                Assert.Equal(qp, order.QP);
                // A sell is stored with a negative OriginalVolume.
                Assert.Equal(-0.01M, order.OriginalVolume);

                // The search reply gives quantity 0.01, returned negative, and 500.1 / 0.01 =
                // 50010 as the price.
                Assert.Equal(-0.01M, api.OrderExecution(order));
                Assert.Equal(50010M, order.Price);
                Assert.Empty(badSignatures);
            }
            finally
            {
                StockAPI.Instruments = null;
            }
        }

        /// <summary>
        /// A USDT deposit comes back in both the all-coins and the USDT-only fund records and is
        /// still published among the deposits.
        /// </summary>
        [Fact]
        public void DepositSeenInBothPassesIsPublished()
        {
            // Connected is set true up front because no balance read comes before this call.
            var api = new BybitUtils { Apikey = "key", Secret = "secret", Connected = true };
            // Only the fund records path returns the deposit, and it returns the same record
            // whatever coin filter the query holds. Every other path returns an empty list.
            SetField(api, "client", Client("https://api.example/", req => req.RequestUri.AbsolutePath == "/v2/private/wallet/fund/records"
                ? "{\"ret_code\":0,\"ret_msg\":\"OK\",\"result\":{\"data\":[{\"coin\":\"USDT\",\"type\":\"Deposit\",\"amount\":\"10\",\"tx_id\":\"tx1\",\"exec_time\":\"2023-07-01T00:00:00.000Z\"}]}}"
                : "{\"ret_code\":0,\"ret_msg\":\"OK\",\"result\":{\"data\":[]}}"));
            string[] result = api.GetDepositsWithdrawals();
            // result?[0] lets a null result fail the Contains check instead of throwing. The
            // published type is lowercase deposit, while the record sent Deposit.
            Assert.Contains("\"symbol\":\"USDT\",\"type\":\"deposit\"", result?[0]);
        }

        /// <summary>
        /// Returns lowercase hex HMAC-SHA256 of the text under the given key, in the form compared
        /// with the sign parameter.
        /// </summary>
        private static string Hmac(string pKey, string pText)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(pKey)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(pText))).Replace("-", "").ToLower();
        }
    }
}
