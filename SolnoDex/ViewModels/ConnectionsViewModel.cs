/*
 * Backs the Connections page. It exposes the shared exchange list and the saved platform key for
 * binding, plus three commands: save the platform key, store an exchange's key set, or clear that
 * set. ValmelioKey reads the settings afresh on each get, so after a save, a PropertyChanged for
 * it makes the view show the new value. Each command is a RelayCommand that can always run.
 */
using SolnoDex.models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace SolnoDex.ViewModels
{
    /// <summary>
    /// The Connections page: the platform key and the exchanges' keys.
    /// </summary>
    internal class ConnectionsViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ConnectionsViewModel()
        {
            SaveValmelioKeyCommand = new RelayCommand(SaveValmelioKey);
            EditSEApiKeyCommand = new RelayCommand(EditSEApiKey);
            DeleteSEApiKeyCommand = new RelayCommand(DeleteSEApiKey);
        }

        /// <summary>
        /// The static list itself is returned, not a copy.
        /// </summary>
        public List<StockExchange> StockExchanges => StockExchange.StockExchanges;

        /// <summary>
        /// The saved platform API key, without its secret.
        /// </summary>
        public string ValmelioKey
        {
            get
            {
                Utils.LoadSettings().TryGetValue("NORNEVANAPIKEY", out string key);
                return key;
            }
        }

        public ICommand SaveValmelioKeyCommand { get; }
        public ICommand EditSEApiKeyCommand { get; }
        public ICommand DeleteSEApiKeyCommand { get; }

        /// <summary>
        /// The platform key is the API key and its TOTP secret joined with ':'.
        /// </summary>
        private void SaveValmelioKey(object pText)
        {
            string text = (pText as string)?.Trim();
            // The last ':' splits, so "ab:cd:EF" gives key "ab:cd" and secret "EF".
            int i = text?.LastIndexOf(':') ?? -1;
            // i > 0 rejects null, text without ':' and text that starts with ':'; a trailing ':'
            // still saves, with an empty secret.
            if (i > 0)
            {
                Utils.SaveNornevanApiKey(text.Substring(0, i), text.Substring(i + 1));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValmelioKey)));
            }
        }

        /// <summary>
        /// The key is set first: the secret and the pass phrase are encrypted with it.
        /// </summary>
        private void EditSEApiKey(object pParameters)
        {
            // The parameter must be an object array of exchange, key, secret and pass phrase in
            // that order; a value that is not a string becomes null.
            object[] parameters = (object[])pParameters;
            StockExchange se = (StockExchange)parameters[0];
            se.API.Apikey = parameters[1] as string;
            se.API.Secret = parameters[2] as string;
            se.API.PassPhrase = parameters[3] as string;
            se.SaveKeys();
        }

        private void DeleteSEApiKey(object pStockExchange)
        {
            StockExchange se = (StockExchange)pStockExchange;
            se.API.Apikey = null;
            se.API.Secret = null;
            se.API.PassPhrase = null;
            se.Connected = false;
            // Besides the in-memory keys, the settings entry kept under the exchange's name is
            // removed.
            Utils.RemoveSettings(se.Name);
        }
    }

    internal class RelayCommand : ICommand
    {
        private readonly Action<object> execute;

        public RelayCommand(Action<object> pExecute)
        {
            execute = pExecute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute(parameter);
    }
}
