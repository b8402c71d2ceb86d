/*
 * Tests the Huobi adapter against a canned HTTP handler with balances of the spot account, a sell
 * on it, its partial fill and an unknown order. Apart from the public symbol list, every request
 * must pass SignatureIsValid, and failing URLs collect in bad, which must be empty at the end. The
 * account list supplies the spot id, 100009, used both for the balance path and the order's
 * account-id. The symbol's precisions and minimum order value drive the rounding and the
 * VolumeIsGood checks.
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
    public class HuobiUtilsTests : TestBase
    {
        /// <summary>
        /// Balances of the spot account, a sell placed on it with the symbol's precision, and its
        /// fills read back; every private request carries a valid signature version 2.
        /// </summary>
        [Fact]
        public void BalancesSellAndExecution()
        {
            Balance.Currencies.AddRange(new[] { "BTC", "USDT" });
            var api = new HuobiUtils { Apikey = "key" };
            api.Secret = "secret";
            var bad = new List<string>();
            JObject placed = null;
            SetField(api, "client", Client("https://api.example/", req =>
            {
                string path = req.RequestUri.AbsolutePath;
                // The symbol list is answered before the signature check, so it is the only path
                // that skips it.
                if (path == "/v1/common/symbols")
                    return "{\"status\":\"ok\",\"data\":[{\"base-currency\":\"btc\",\"quote-currency\":\"usdt\",\"symbol\":\"btcusdt\",\"state\":\"online\","
                        + "\"price-precision\":2,\"amount-precision\":4,\"min-order-amt\":0.0001,\"max-order-amt\":1000,"
                        + "\"limit-order-min-order-amt\":0.0001,\"limit-order-max-order-amt\":100,\"min-order-value\":5}]}";
                if (!SignatureIsValid(req))
                    bad.Add(req.RequestUri.ToString());
                // Two accounts come back, and only the spot one, 100009, is used afterwards.
                if (path == "/v1/account/accounts")
                    return "{\"status\":\"ok\",\"data\":[{\"id\":1,\"type\":\"otc\",\"state\":\"working\"},{\"id\":100009,\"type\":\"spot\",\"state\":\"working\"}]}";
                // Each row holds one currency and type. Trade rows give free and frozen rows give
                // locked, so BTC gets 0.5 free and 0.1 locked.
                if (path == "/v1/account/accounts/100009/balance")
                    return "{\"status\":\"ok\",\"data\":{\"id\":100009,\"type\":\"spot\",\"list\":["
                        + "{\"currency\":\"btc\",\"type\":\"trade\",\"balance\":\"0.5\"},{\"currency\":\"btc\",\"type\":\"frozen\",\"balance\":\"0.1\"},"
                        + "{\"currency\":\"usdt\",\"type\":\"trade\",\"balance\":\"1000\"},{\"currency\":\"eth\",\"type\":\"trade\",\"balance\":\"3\"}]}}";
                if (path == "/v1/order/orders/place" && req.Method == HttpMethod.Post)
                {
                    placed = JObject.Parse(req.Content.ReadAsStringAsync().Result);
                    return "{\"status\":\"ok\",\"data\":\"356501383558845\"}";
                }
                // field-cash-amount 300.5 over field-amount 0.01 gives 30050. The state is
                // partial-filled.
                if (path == "/v1/order/orders/356501383558845")
                    return "{\"status\":\"ok\",\"data\":{\"id\":356501383558845,\"symbol\":\"btcusdt\",\"type\":\"sell-limit\","
                        + "\"field-amount\":\"0.0100000000\",\"field-cash-amount\":\"300.5\",\"state\":\"partial-filled\"}}";
                // Any other path, including unknown order ids, gets an error status.
                return "{\"status\":\"error\",\"err-code\":\"base-record-invalid\",\"err-msg\":\"record invalid\",\"data\":null}";
            }));

            Assert.True(api.GetBalances());
            var balances = Balance.Assets["HUOB"].balances;
            Assert.Equal(new[] { "BTC", "USDT" }, balances.Keys.OrderBy(k => k));
            Assert.Equal(0.5M, balances["BTC"].free);
            Assert.Equal(0.1M, balances["BTC"].locked);
            Assert.Equal(1000M, balances["USDT"].free);

            string qp = "BTSP_HUOB-BTC_USDT";
            // 0.0002 × 30000 = 6 USDT, which clears the min-order-value of 5.
            Assert.True(api.VolumeIsGood(qp, 0.0002M, 30000M));
            Assert.False(api.VolumeIsGood(qp, 0.0001M, 30000M)); // 3 USDT is under the 5 USDT minimum

            // 0.01234 becomes 0.0123 at amount-precision 4, and 30000.123 becomes 30000.12 at
            // price-precision 2. Both go out as strings.
            string id = api.Sell(qp, 0.01234M, 30000.123M);
            Assert.Equal("356501383558845", id);
            Assert.Equal("100009", (string)placed["account-id"]);
            Assert.Equal("btcusdt", (string)placed["symbol"]);
            Assert.Equal("sell-limit", (string)placed["type"]);
            Assert.Equal("0.0123", (string)placed["amount"]);
            Assert.Equal("30000.12", (string)placed["price"]);
            QPItem order = QPItem.Orders.Single();
            Assert.Equal(qp, order.QP);
            // OriginalVolume keeps the unrounded request, negative for the sell.
            Assert.Equal(-0.01234M, order.OriginalVolume);

            // Only the filled 0.01 is returned, negative, not the 0.0123 placed.
            Assert.Equal(-0.01M, api.OrderExecution(order));
            Assert.Equal(30050M, order.Price);
            Assert.False(order.UnknownOrderSent);

            // Order id 1 gets the error reply, so execution is zero and UnknownOrderSent is set.
            var unknown = new QPItem { OrderID = "1", QP = qp };
            Assert.Equal(0M, api.OrderExecution(unknown));
            Assert.True(unknown.UnknownOrderSent);
            Assert.Empty(bad);
        }

        /// <summary>
        /// Rebuilds "METHOD\nhost\npath\nsorted parameters" from the request and checks its
        /// HmacSHA256 (base64) against the Signature sent, and that the parameters came sorted.
        /// </summary>
        private static bool SignatureIsValid(HttpRequestMessage pRequest)
        {
            // The pairs stay percent-encoded as sent, so sorting and hashing use their encoded
            // form.
            List<string> parameters = pRequest.RequestUri.Query.TrimStart('?').Split('&').ToList();
            string signature = parameters.FirstOrDefault(p => p.StartsWith("Signature="));
            if (signature == null)
                return false;
            // The Signature pair is removed before rebuilding, because it is the one value the
            // hash does not cover.
            parameters.Remove(signature);
            // The pairs must already arrive in ordinal order and include the key, version 2,
            // HmacSHA256 and a timestamp.
            if (!parameters.SequenceEqual(parameters.OrderBy(p => p, StringComparer.Ordinal))
                || !parameters.Contains("AccessKeyId=key") || !parameters.Contains("SignatureVersion=2")
                || !parameters.Contains("SignatureMethod=HmacSHA256") || !parameters.Any(p => p.StartsWith("Timestamp=")))
                return false;
            // The host is fixed to api.example, the host of the client's base address.
            string payload = pRequest.Method.Method + "\napi.example\n" + pRequest.RequestUri.AbsolutePath + "\n" + string.Join("&", parameters);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("secret")))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))) == Uri.UnescapeDataString(signature.Substring(10));
        }
    }
}
