/*
 * Tests the BitForexUtils adapter against canned HTTP answers. Api gives the adapter one fixed
 * pair rule and a client that records each request and answers it by path. The tests check the
 * signature and parameters of the last request with Signed, then check the balances and orders the
 * adapter stored. An order must be placed before its execution is read.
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
    public class BitForexUtilsTests : TestBase
    {
        private const string QP = "BTFX_BNNC-BTC_USDT";

        private static BitForexUtils Api(List<HttpRequestMessage> pSent)
        {
            var api = new BitForexUtils { Apikey = "key", Secret = "secret" };
            // The pair rule is set directly, so the adapter never asks for rules. Amounts are sent
            // with 4 decimals and prices with 2, and the smallest order is 0.0001.
            SetField(api, "Filters", new[] { new BitForexUtils.ExchangeInfo { Symbol = "coin-usdt-btc", AmountPrecision = 4, PricePrecision = 2, MinOrderAmount = 0.0001m } });
            // The mainAccount path answers only for usdt and fails for any other currency. Any
            // path not listed gets a failure answer.
            SetField(api, "client", Client("https://api.bitforex.com", req =>
            {
                pSent.Add(req);
                string query = req.RequestUri.Query;
                switch (req.RequestUri.AbsolutePath)
                {
                    case "/api/v1/fund/allAccount":
                        return "{\"data\":[{\"currency\":\"btc\",\"active\":0.5,\"frozen\":0.1,\"fix\":0.6},{\"currency\":\"usdt\",\"active\":1000,\"frozen\":0,\"fix\":1000}," +
                               "{\"currency\":\"eth\",\"active\":2,\"frozen\":0,\"fix\":2}],\"success\":true,\"time\":1500000000000}";
                    case "/api/v1/fund/mainAccount":
                        return query.Contains("&currency=usdt&")
                            ? "{\"data\":{\"currency\":\"usdt\",\"active\":1000,\"frozen\":0,\"fix\":1000},\"success\":true}"
                            : "{\"code\":\"1003\",\"success\":false,\"message\":\"unknown currency\"}";
                    case "/api/v1/trade/placeOrder":
                        return "{\"data\":{\"orderId\":\"42\"},\"success\":true,\"time\":1500000000000}";
                    case "/api/v1/trade/orderInfo":
                        return "{\"data\":{\"avgPrice\":60000.5,\"dealAmount\":0.01,\"lastTime\":1500000000000,\"orderAmount\":0.01,\"orderId\":42," +
                               "\"orderState\":2,\"symbol\":\"coin-usdt-btc\",\"tradeFee\":0.00001,\"tradeType\":1},\"success\":true}";
                    default:
                        return "{\"success\":false}";
                }
            }));
            return api;
        }

        /// <summary>
        /// Checks signData (hex HMAC-SHA256 of the path and the query before it) and returns the
        /// signed path and query.
        /// </summary>
        private static string Signed(HttpRequestMessage pRequest)
        {
            string pathAndQuery = pRequest.RequestUri.PathAndQuery;
            // The offset 10 is the length of "&signData=". Here the signed text starts with the
            // path, not only the query.
            int at = pathAndQuery.IndexOf("&signData=");
            string payload = pathAndQuery.Substring(0, at);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("secret")))
                Assert.Equal(BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "").ToLower(), pathAndQuery.Substring(at + 10));
            return payload;
        }

        [Fact]
        public void BalancesBuyAndExecution()
        {
            Balance.Currencies.AddRange(new[] { "BTC", "USDT" });
            // Maps the pair name to the exchange's own symbol. The map is static, so the finally
            // block clears it for the other tests.
            StockAPI.Instruments = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>
            {
                ["BTFX"] = new Dictionary<string, Dictionary<string, string>> { ["spot"] = new Dictionary<string, string> { ["BTC_USDT"] = "coin-usdt-btc" } }
            };
            try
            {
                var sent = new List<HttpRequestMessage>();
                BitForexUtils api = Api(sent);

                Assert.True(api.GetBalances());
                Assert.StartsWith("/api/v1/fund/allAccount?accessKey=key&nonce=", Signed(sent.Last()));
                ExchangeBalances assets = Balance.Assets["BTFX"];
                Assert.Equal(new[] { "BTC", "USDT" }, assets.balances.Keys.OrderBy(k => k));
                Assert.Equal((0.5m, 0.1m), (assets.balances["BTC"].free, assets.balances["BTC"].locked));

                // A buy is grossed up by the fee ratio (0.999) and rounded to the pair's 4 decimals.
                Assert.Equal("42", api.Buy(QP, 0.01m, 60000.5m));
                string order = Signed(sent.Last());
                // The gross-up gives 0.01 / 0.999 ≈ 0.010010, which is sent at 4 decimals as
                // 0.0100. The asserted string also shows the parameters sorted by name.
                Assert.StartsWith("/api/v1/trade/placeOrder?accessKey=key&amount=0.0100&nonce=", order);
                Assert.EndsWith("&price=60000.5&symbol=coin-usdt-btc&tradeType=1", order);
                QPItem bought = QPItem.Orders.Single(o => o.OrderID == "42");
                Assert.Equal(("BTFX", QP, 0.01m), (bought.ExchangeName, bought.QP, bought.OriginalVolume));

                // The fee taken in the bought coin is left out of the executed volume.
                Assert.Equal(0.00999m, api.OrderExecution(bought));
                Assert.Contains("&orderId=42&", Signed(sent.Last()));
                // The stored price is the answer's avgPrice. The executed volume above is
                // dealAmount 0.01 less tradeFee 0.00001, which gives 0.00999.
                Assert.Equal(60000.5m, bought.Price);
            }
            finally
            {
                StockAPI.Instruments = null;
            }
        }

        [Fact]
        public void BalanceOfTheQuoteCoinToBuyWith()
        {
            // No Instruments map is set in this test, and the balance request names the currency
            // in lower case.
            var sent = new List<HttpRequestMessage>();
            BitForexUtils api = Api(sent);
            // The left exchange checks its quote coin: GetSymbolToBuy("BTC_USDT") gives "USDT".
            Assert.True(api.BalanceIsEnough(api.GetSymbolToBuy("BTC_USDT"), 500m, out decimal available));
            Assert.Contains("&currency=usdt&", Signed(sent.Last()));
            // available is the active amount, 1000, and 500 fits within it, so the check passes.
            Assert.Equal(1000m, available);
        }
    }
}
