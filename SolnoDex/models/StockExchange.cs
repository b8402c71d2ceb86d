using SolnoDex.api;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SolnoDex.models
{
    /// <summary>
    /// One exchange the program trades on. Its keys are kept in the settings under names that
    /// begin with its name; a secret is kept as the adapter holds it.
    /// </summary>
    internal class StockExchange : INotifyPropertyChanged
    {
        private const string APIKEY = "APIKEY", SECRET = "SECRET", PASSPHRASE = "PASSPHRASE";

        internal static List<StockExchange> StockExchanges = Load(new StockAPI[]
        {
            new BitForexUtils(), new BithumbUtils(), new BitstampUtils(), new BybitUtils(), new DigiFinexUtils(),
            new FtxUtils(), new PoloniexUtils(), new BinanceUtils(), new HitBTCUtils(), new HuobiUtils()
        });

        private bool connected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name => API.ExchangeName;
        public StockAPI API { get; private set; }
        public string ApiKey => API.Apikey;
        public bool Connected
        {
            get => connected;
            set
            {
                connected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Connected)));
            }
        }

        private static List<StockExchange> Load(StockAPI[] pAPIs)
        {
            Dictionary<string, string> dic = Utils.LoadSettings();
            foreach (StockAPI api in pAPIs)
            {
                dic.TryGetValue(api.ExchangeName + APIKEY, out string key);
                dic.TryGetValue(api.ExchangeName + SECRET, out string secret);
                dic.TryGetValue(api.ExchangeName + PASSPHRASE, out string passPhrase);
                api.Apikey = key;
                api.AssignSecret(secret);
                api.AssignPassPhrase(passPhrase);
            }
            return pAPIs.Select(api => new StockExchange { API = api }).ToList();
        }

        internal void SaveKeys()
        {
            Dictionary<string, string> dic = Utils.LoadSettings();
            dic[Name + APIKEY] = API.Apikey;
            dic[Name + SECRET] = API.Secret;
            dic[Name + PASSPHRASE] = API.PassPhrase;
            Utils.SaveDic(dic);
        }

        /// <summary>
        /// One pass of the engine: currencies, each keyed exchange's connection, balances and
        /// transfers, the status and balances sent to the platform, then the orders checked.
        /// </summary>
        internal static void CheckExchanges()
        {
            TradeController trade = TradeController.Trade;
            if (Balance.Currencies.Count == 0)
                trade.GetCurrencies().GetAwaiter().GetResult();
            List<StockExchange> keyed = StockExchanges.Where(i => !string.IsNullOrWhiteSpace(i.ApiKey)).ToList();
            foreach (StockExchange se in keyed)
            {
                se.Connected = se.API.IsAlive(se.ApiKey, se.API.Secret, se.API.PassPhrase);
                if (se.Connected && !se.API.BalancesSent)
                {
                    se.API.GetBalances();
                    trade.SendDepositsWithdrawals(se.API);
                }
            }
            trade.SendStatus(string.Join(",", keyed.Select(i => "\"" + i.Name + "\":" + (i.Connected ? "true" : "false")))).GetAwaiter().GetResult();
            trade.SendBalances().GetAwaiter().GetResult();
            trade.CheckOrdersToCancel();
            trade.CheckOrdersBalance();
        }
    }
}
