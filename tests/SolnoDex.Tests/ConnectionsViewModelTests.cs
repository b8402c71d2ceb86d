/*
 * Exercises ConnectionsViewModel commands against the settings store in the folder that TestBase
 * redirects. A platform key is split at its colon into a key shown on the view model and a secret
 * written to settings. Exchange keys are edited and deleted, and each time read back through
 * StockExchange's private static Load, as the next start would read them.
 */
using SolnoDex.api;
using SolnoDex.models;
using SolnoDex.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SolnoDex.Tests
{
    public class ConnectionsViewModelTests : TestBase
    {
        /// <summary>
        /// Calls the private static StockExchange.Load by reflection with the given adapters, as at
        /// a restart. The index checks below rely on the result following the adapters' order.
        /// </summary>
        private static List<StockExchange> LoadAtNextStart(params StockAPI[] pAPIs)
        {
            return (List<StockExchange>)typeof(StockExchange).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { pAPIs });
        }

        [Fact]
        public void PlatformKeyIsSavedAndShownWithoutItsSecret()
        {
            var vm = new ConnectionsViewModel();
            var changed = new List<string>();
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Surrounding spaces are trimmed, and the text after the colon becomes the secret.
            vm.SaveValmelioKeyCommand.Execute(" KEY1:JBFHX9CSUMMI2IFV ");
            // A value without a colon changes nothing, so only one PropertyChanged is raised
            // across both calls.
            vm.SaveValmelioKeyCommand.Execute("KEY2");

            Assert.Equal("KEY1", vm.ValmelioKey);
            Assert.Equal("JBFHX9CSUMMI2IFV", Utils.LoadSettings()["SECRETNORNEVANAPIKEY"]);
            Assert.Equal(new[] { "ValmelioKey" }, changed);
        }

        [Fact]
        public void ExchangeKeysAreReadBackAtTheNextStartAndDeleted()
        {
            var vm = new ConnectionsViewModel();
            StockExchange bitstamp = vm.StockExchanges.Single(i => i.Name == "BTSP");
            StockExchange bybit = vm.StockExchanges.Single(i => i.Name == "BYBT");
            vm.EditSEApiKeyCommand.Execute(new object[] { bitstamp, "key1", "secret1", "" });
            vm.EditSEApiKeyCommand.Execute(new object[] { bybit, "key2", "secret2", "" });
            // Bybit's stored secret is read before the reload so it can be compared with what Load
            // restores.
            string encrypted = bybit.API.Secret;

            List<StockExchange> next = LoadAtNextStart(new BitstampUtils(), new BybitUtils());

            // Bitstamp's secret reads back as plain text, while Bybit's comes back in the same
            // encrypted form it was saved in.
            Assert.Equal(("key1", "secret1"), (next[0].ApiKey, next[0].API.Secret));
            Assert.NotEqual("secret2", encrypted);
            Assert.Equal(("key2", encrypted), (next[1].ApiKey, next[1].API.Secret));

            vm.DeleteSEApiKeyCommand.Execute(bitstamp);
            vm.DeleteSEApiKeyCommand.Execute(bybit);
            next = LoadAtNextStart(new BitstampUtils(), new BybitUtils());
            Assert.True(next.All(i => i.ApiKey == null && i.API.Secret == null));
            // Deleting also removes every settings key that starts with the exchange name.
            Assert.DoesNotContain(Utils.LoadSettings().Keys, k => k.StartsWith("BTSP") || k.StartsWith("BYBT"));
        }
    }
}
