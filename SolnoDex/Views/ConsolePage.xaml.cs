/*
 * Shows a live feed of trading messages in a list and fills the list's context menu with commands
 * that replace the feed with order data. Page_Loaded subscribes Trade_OnMessage to
 * TradeController.Trade.OnMessage and builds the menu, and Page_Unloaded removes that handler.
 * Menu commands that dump orders set waitAMinute, and Trade_OnMessage skips incoming messages
 * until more than a minute has passed, so the dump stays on screen. Submenus for deleting the last
 * session, showing the WA price and showing session history get one entry per subscription whose
 * Amount is positive.
 */
using SolnoDex.api;
using SolnoDex.models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace SolnoDex.Views
{
    public partial class ConsolePage : Page
    {
        /// <summary>
        /// Time of the last order dump. While it is under a minute old, live messages are dropped
        /// rather than appended. It starts at DateTime's default value, so messages show from the
        /// first one.
        /// </summary>
        private DateTime waitAMinute;
        public ConsolePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Can run each time the page is shown. Clearing the menu first keeps items from piling up
        /// across loads.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            TradeController.Trade.OnMessage += Trade_OnMessage;
            var menu = viewer.ContextMenu;
            menu.Items.Clear();
            menu.Items.Add(new MenuItem { Command = ApplicationCommands.Copy, CommandTarget = viewer});
            menu.Items.Add(new MenuItem { Command = ApplicationCommands.SelectAll, CommandTarget = viewer });
            var ordersMenuItem = new MenuItem
            {
                Header = "Orders",
                CommandTarget = viewer
            };
            // Replaces the list with the serialized Orders and pauses the live feed for a minute.
            ordersMenuItem.Click += (sender1, e1) =>
            {
                waitAMinute = DateTime.Now;
                lstConsole.ListItems.Clear();
                lstConsole.ListItems.Add(new ListItem(new Paragraph(new Run(JsonSerialize.Serialize(QPItem.Orders)))));
            };
            menu.Items.Add(ordersMenuItem);
            // The three submenus exist only when at least one subscription has Amount above zero.
            // Each such subscription adds one entry under each submenu, headed by its QP with a
            // leading underscore as the access-key marker.
            var enabledQPs = UserInfo.User.Subscriptions.Where(i => i.Amount > 0);
            if (enabledQPs.Count() > 0)
            {
                var deleteLastSessionMenu = new MenuItem
                {
                    Header = "Delete last session info",
                    CommandTarget = viewer
                };
                menu.Items.Add(deleteLastSessionMenu);
                var waPrice = new MenuItem
                {
                    Header = "Show WA price",
                    CommandTarget = viewer
                };
                menu.Items.Add(waPrice);
                var lastSessionInfo = new MenuItem
                {
                    Header = "Show Trading History for last session",
                    CommandTarget = viewer
                };
                menu.Items.Add(lastSessionInfo);
                foreach (var s in enabledQPs)
                {
                    var deleteSessionItem = new MenuItem
                    {
                        Header = "_" + s.QP,
                        CommandTarget = viewer
                    };
                    deleteLastSessionMenu.Items.Add(deleteSessionItem);
                    deleteSessionItem.Click += (sender1, e1) => {
                        // The session to delete is that of the last order for this QP, and every
                        // order sharing its SessionID is removed, whatever its QP. Nothing happens
                        // if this QP has no orders or the user cancels.
                        var last = QPItem.Orders.LastOrDefault(i => i.QP == s.QP);
                        if (last != null)
                        {
                            if (MessageBox.Show($"Delete information about session #{last.SessionID} ?", "Confirm deletion", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                            {
                                // ToList snapshots the matches so Orders can be changed inside the
                                // loop.
                                foreach (var item in QPItem.Orders.Where(i => i.SessionID == last.SessionID).ToList())
                                {
                                    QPItem.Orders.Remove(item);
                                }
                            }
                        }
                    };
                    var waPriceItem = new MenuItem
                    {
                        Header = "_" + s.QP,
                        CommandTarget = viewer
                    };
                    waPrice.Items.Add(waPriceItem);
                    waPriceItem.Click += (sender1, e1) => {
                        MessageBox.Show(QPItem.GetWAPrices(s.QP).ToString());
                    };
                    var historyItem = new MenuItem
                    {
                        Header = "_" + s.QP,
                        CommandTarget = viewer
                    };
                    lastSessionInfo.Items.Add(historyItem);
                    historyItem.Click += (sender1, e1) => {
                        var last = QPItem.Orders.LastOrDefault(i => i.QP == s.QP);
                        if (last != null)
                        {
                            // The figures shown come from GetTradingHistory for the session of
                            // this QP's last order.
                            var result = QPItem.GetTradingHistory(last.SessionID);
                            MessageBox.Show($"{s.QP}\nSession ID: {last.SessionID}\n\nVolume: {result.volume}\nBuy equity: {result.buyEquity}\nSell equity: {result.sellEquity}\nProfit/Loss: {result.pl}\nPL %: {result.plPercent}");
                        }
                    };
                }
            }
            var tradeHistoryMenuItem = new MenuItem
            {
                Header = "Orders history",
                CommandTarget = viewer
            };
            // Only exchanges whose Name contains an uppercase H get an entry.
            foreach (var se in StockExchange.StockExchanges.Where(i => i.Name.Contains("H")))
            {
                var item = new MenuItem { Header = se.Name };
                item.Click += (sender1, e1) => {
                    // The API's type picks which OrdersHistory to call. An API that is none of the
                    // three listed types leaves data null.
                    string data;
                    if (se.API is HitBTCUtils)
                    {
                        data = (se.API as HitBTCUtils)?.OrdersHistory();
                    }
                    else if (se.API is BithumbUtils)
                    {
                        data = (se.API as BithumbUtils)?.OrdersHistory();
                    }
                    else
                    {
                        data = (se.API as HuobiUtils)?.OrdersHistory();
                    }
                    // Pauses the live feed, as the Orders item does.
                    waitAMinute = DateTime.Now;
                    lstConsole.ListItems.Clear();
                    lstConsole.ListItems.Add(new ListItem(new Paragraph(new Run(data))));
                    lstConsole.ListItems.Add(new ListItem(new Paragraph()));
                };
                tradeHistoryMenuItem.Items.Add(item);
            }
            menu.Items.Add(tradeHistoryMenuItem);
        }
        /// <summary>
        /// Page state is touched only inside Dispatcher.Invoke, on the page's own thread. Messages
        /// are dropped, not queued, when Data is null, when the main window is hidden or minimized,
        /// or when a dump is under a minute old. Any exception from the update is swallowed.
        /// </summary>
        private void Trade_OnMessage(object sender, StockAPI.StringEventArgs e)
        {
            if (e.Data != null) {
                try
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        if (Application.Current.MainWindow.Visibility == Visibility.Visible
                            && Application.Current.MainWindow.WindowState != WindowState.Minimized)
                        {
                            if ((DateTime.Now - waitAMinute).TotalMinutes > 1)
                            {
                                // Caps the list: at 80 items it is emptied before the new one is
                                // added, so it never holds more than 80.
                                if (lstConsole.ListItems.Count >= 80)
                                {
                                    lstConsole.ListItems.Clear();
                                }
                                // The prefix comes from the sender as a StockAPI or as a
                                // StockExchange. Any other sender gets no prefix.
                                string exchangeName = (sender as StockAPI)?.ExchangeName ?? (sender as StockExchange)?.Name;
                                // Messages longer than 999 characters are cut to their first 220
                                // plus "...". A 1500-character message therefore shows 223
                                // characters after the prefix.
                                lstConsole.ListItems.Add(new ListItem(new Paragraph(new Run((exchangeName != null ? (exchangeName + ": ") : "") + (e.Data.Length > 999 ? e.Data.Substring(0, 220) + "..." : e.Data)))));
                                // From 20 items on, the list scrolls to the end on every even
                                // count: 20, 22, 24 and so on.
                                if (lstConsole.ListItems.Count > 19 && lstConsole.ListItems.Count % 2 == 0)
                                {
                                    scrollToEnd.BringIntoView();
                                }
                            }
                        }
                    });
                }
                catch { }
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Pairs with the subscription in Page_Loaded, so an unloaded page stops receiving
            // messages and a reload doesn't add a second handler.
            TradeController.Trade.OnMessage -= Trade_OnMessage;
        }
    }
}
