/*
 * Covers StockAPI's symbol lookup with and without the static Instruments map, and which adapters
 * store their secret encrypted.
 */
using SolnoDex.api;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace SolnoDex.Tests
{
    public class StockAPITests : TestBase
    {
        [Fact]
        public void SymbolComesFromTheInstrumentsWhenTheyAreKnown()
        {
            const string qp = "BYBT_DGFX-BTC_USDT";
            // With Instruments null, the symbol is the part of the pair after the dash.
            Assert.Equal("BTC_USDT", new BybitUtils().GetSymbol(qp));
            StockAPI.Instruments = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>
            {
                ["BYBT"] = new Dictionary<string, Dictionary<string, string>> { ["spot"] = new Dictionary<string, string> { ["BTC_USDT"] = "BTCUSDT" } },
                ["DGFX"] = new Dictionary<string, Dictionary<string, string>> { ["spot"] = new Dictionary<string, string> { ["BTC_USDT"] = "usdt_btc" } }
            };
            try
            {
                Assert.Equal("BTCUSDT", new BybitUtils().GetSymbol(qp));
                // DigiFinexUtils does not return the mapped usdt_btc as it stands but btc_usdt.
                Assert.Equal("btc_usdt", new DigiFinexUtils().GetSymbol(qp));
            }
            finally
            {
                StockAPI.Instruments = null;
            }
        }

        [Fact]
        public void SecretIsEncryptedOnceWhereTheAdapterSupportsIt()
        {
            var bybit = new BybitUtils { Apikey = "key" };
            bybit.Secret = "secret";
            string encrypted = bybit.Secret;
            bybit.BalancesSent = true;
            // Assigning the same secret again after BalancesSent leaves both the stored form and
            // the flag unchanged.
            bybit.Secret = "secret";
            var bitstamp = new BitstampUtils { Apikey = "key", Secret = "secret" };
            // Encrypt under an explicit key, followed by Decrypt with that same key, gives the
            // plain secret back.
            string roundTrip = StockAPI.Decrypt((string)typeof(StockAPI).GetMethod("Encrypt", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bitstamp, new object[] { "secret", "own key" }), "own key");

            Assert.NotEqual("secret", encrypted);
            Assert.Equal(encrypted, bybit.Secret);
            Assert.True(bybit.BalancesSent);
            // BitstampUtils keeps the secret as it was assigned.
            Assert.Equal("secret", bitstamp.Secret);
            Assert.Equal("secret", roundTrip);
        }
    }
}
