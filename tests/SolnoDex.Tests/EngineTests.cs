/*
 * Two exchange adapters get fake HTTP clients that log each request into Requests and answer
 * balance, order and history calls. Spread messages are fed to TradeController's private socket
 * handler through reflection. The tests check a cycle pass over keyed exchanges, a session opened
 * and closed by repeated spread signals, the order-creation lock, the quote-balance check for
 * buying, and that repeated execution reports update an order once.
 */
using Hardcodet.Wpf.TaskbarNotification;
using SolnoDex.api;
using SolnoDex.models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using WebSocketSharp;
using Xunit;

namespace SolnoDex.Tests
{
    /// <summary>
    /// The engine as the cycle and the platform's sockets drive it, with two exchanges answered
    /// here: Binance (BNNC) on the left, Bitstamp (BTSP) on the right.
    /// </summary>
    public class EngineTests : TestBase
    {
        internal const string QP = "BNNC_BTSP-BTC_USDT";
        /// <summary>
        /// Each entry is the exchange name plus the path; the left exchange's entries also carry
        /// the method and any side= query piece.
        /// </summary>
        internal readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Order ids come from this one counter for both fake exchanges, so every placed order gets
        /// a distinct id.
        /// </summary>
        private int orderID;
        /// <summary>
        /// Filled with the Balance.Assets keys when the left exchange gets a history request,
        /// recording which exchanges' balances were gathered by then.
        /// </summary>
        private List<string> assetsBeforeSending;

        public EngineTests()
        {
            Balance.Currencies.AddRange(new[] { "BTC", "USDT" });
            Utils.NotifyIcon = new TaskbarIcon();
            StockAPI binance = Exchange("BNNC").API, bitstamp = Exchange("BTSP").API;
            binance.Apikey = bitstamp.Apikey = "key";
            binance.Secret = bitstamp.Secret = "secret";
            SetField(binance, "client", Client("https://api.binance.com", req =>
            {
                string path = req.RequestUri.AbsolutePath, query = req.RequestUri.Query;
                // The first query piece holding side= is appended straight after the path, giving
                // e.g. BNNC POST /api/v3/orderside=BUY; when there is none, the null adds nothing.
                Requests.Add("BNNC " + req.Method + " " + path + query.Split('&').FirstOrDefault(p => p.Contains("side=")));
                if (path == "/api/v3/account")
                    return "{\"balances\":[{\"asset\":\"BTC\",\"free\":\"1\",\"locked\":\"0\"},{\"asset\":\"USDT\",\"free\":\"10000\",\"locked\":\"5\"}]}";
                if (path == "/api/v3/order")
                    return "{\"symbol\":\"BTCUSDT\",\"orderId\":" + ++orderID + ",\"executedQty\":\"0\",\"cummulativeQuoteQty\":\"0\",\"side\":\"BUY\"}";
                if (path.EndsWith("/history"))
                    assetsBeforeSending = Balance.Assets.Keys.OrderBy(k => k).ToList();
                // Paths under /sapi get an empty array and all others an empty object.
                return path.StartsWith("/sapi") ? "[]" : "{}";
            }));
            // This adapter keeps its client in a field named httpClient, not client.
            SetField(bitstamp, "httpClient", Client("https://www.bitstamp.net", req =>
            {
                string path = req.RequestUri.AbsolutePath;
                Requests.Add("BTSP " + path);
                if (path.StartsWith("/api/v2/balance"))
                    return "{\"btc_available\":\"2\",\"btc_reserved\":\"0\",\"usdt_available\":\"1000\",\"usdt_reserved\":\"0\"}";
                if (path.StartsWith("/api/v2/buy/") || path.StartsWith("/api/v2/sell/"))
                    return "{\"id\":\"" + ++orderID + "\",\"price\":\"50000\",\"amount\":\"0.01\"}";
                return "[]";
            }));
        }

        /// <summary>
        /// Single throws if the name is missing from the static StockExchanges list or appears
        /// twice.
        /// </summary>
        internal static StockExchange Exchange(string pName) => StockExchange.StockExchanges.Single(i => i.Name == pName);

        /// <summary>
        /// Builds a spread message for QP with the given Spread and Back_spread and fixed books:
        /// left ask 50000 and bid 49990, right ask 50020 and bid 50010. It wraps the message in a
        /// MessageEventArgs through its non-public constructor and hands it to the controller's
        /// handler with a null sender.
        /// </summary>
        internal static void Spread(decimal pSpread, decimal pBackSpread)
        {
            string tick = "[\"spread\",{\"QP\":\"" + QP + "\",\"tick\":{\"Spread\":" + pSpread + ",\"Back_spread\":" + pBackSpread +
                          ",\"ob\":{\"left\":{\"ask\":[[50000,1]],\"bid\":[[49990,1]]},\"right\":{\"ask\":[[50020,1]],\"bid\":[[50010,1]]}}}}]";
            var message = (MessageEventArgs)Activator.CreateInstance(typeof(MessageEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { true, false, Encoding.UTF8.GetBytes(tick) }, null);
            Invoke("WsOnMessageFromSpreads", null, message);
        }

        /// <summary>
        /// Calls a private instance method on the shared TradeController.Trade instance.
        /// </summary>
        internal static void Invoke(string pMethod, params object[] pArguments)
        {
            typeof(TradeController).GetMethod(pMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(TradeController.Trade, pArguments);
        }

        [Fact]
        public void CyclePassChecksTheKeyedExchangesAndGathersTheirBalances()
        {
            // Mono has no PresentationFramework: ConnectToWS is kept from RestoreSubscriptions, and the
            // pass stops at CheckForceClosing, which names WPF's Application.
            SetField(TradeController.Trade, "lastTimeTryedToConnectToBackend", DateTime.Now);
            // Record.Exception lets the test continue past whatever ends the pass, so the state
            // the pass left behind can still be checked.
            Exception stop = Record.Exception(() => StockExchange.CheckExchanges());

            // The pass may end normally or with FileNotFoundException; any other exception fails
            // the test and shows its text.
            Assert.True(stop == null || stop is System.IO.FileNotFoundException, stop?.ToString());
            Assert.True(Exchange("BNNC").Connected && Exchange("BTSP").Connected);
            // Both exchanges' balances were in Balance.Assets when the history request went out,
            // and Assets is empty again afterward.
            Assert.Equal(new[] { "BNNC", "BTSP" }, assetsBeforeSending);
            Assert.Empty(Balance.Assets);
            Assert.Contains("BTSP /api/v2/user_transactions/", Requests);
        }

        [Fact]
        public void SpreadSignalsOpenAndCloseASession()
        {
            // Amount 0.01 is the volume each leg trades, as the order volumes below show.
            UserInfo.User.Subscriptions.Add(new Subscription { QP = QP, Amount = 0.01M, Open = 1, Close = 0.5M });
            Exchange("BNNC").API.Connected = Exchange("BTSP").API.Connected = true;

            // The first signal places nothing; only its repeat opens the session.
            Spread(0.8M, 0.1M);
            Assert.Empty(QPItem.Orders);
            Spread(0.8M, 0.1M);

            // The leftAsk key for QP holds the left book's best ask of 50000.
            Assert.Equal(50000M, TradeController.Trade.CurrentPrices["leftAsk" + QP]);
            // Opening buys 0.01 on the left and sells 0.01 on the right, both under one session
            // id.
            Assert.Equal(new[] { ("BNNC", 0.01M), ("BTSP", -0.01M) }, QPItem.Orders.Select(i => (i.ExchangeName, i.OriginalVolume)).OrderBy(i => i.ExchangeName));
            Assert.Single(QPItem.Orders.Select(i => i.SessionID).Distinct());
            Assert.Contains("BNNC POST /api/v3/orderside=BUY", Requests);

            // Each order is marked executed at 50000 under its own trade id, then backdated one
            // minute before the closing signals.
            foreach (QPItem order in QPItem.Orders.ToList())
                QPItem.AssignOrder(order.ExchangeName, order.OrderID, 50000, QP, 0, order.OriginalVolume, "t" + order.OrderID);
            foreach (QPItem order in QPItem.Orders)
                order.Timestamp = DateTime.Now.AddMinutes(-1);
            // Closing also takes two signals. It adds two orders reversing the legs, a sell on the
            // left and a buy on the right, in the same session.
            Spread(2, 0.6M);
            Spread(2, 0.6M);

            Assert.Equal(4, QPItem.Orders.Count);
            Assert.Equal(new[] { -0.01M, 0.01M }, QPItem.Orders.Skip(2).OrderBy(i => i.ExchangeName).Select(i => i.OriginalVolume));
            Assert.Single(QPItem.Orders.Select(i => i.SessionID).Distinct());
        }

        [Fact]
        public void SpreadSignalLeavesTheOrderLockThatAnotherRoutineHolds()
        {
            // The lock is set as if another routine held it. A spread signal must leave it set,
            // and finally clears it so later tests are not blocked.
            SetField(TradeController.Trade, "isLockedOrderCreation", true);
            try
            {
                Spread(0.8M, 0.1M);
                Assert.True((bool)typeof(TradeController).GetField("isLockedOrderCreation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TradeController.Trade));
            }
            finally
            {
                SetField(TradeController.Trade, "isLockedOrderCreation", false);
            }
        }

        [Fact]
        public void BuyingBackIsCheckedAgainstTheQuoteBalance()
        {
            StockAPI binance = Exchange("BNNC").API;

            // Available is the free quote balance over the price: 10000 / 50000 = 0.2, short of
            // 0.3. The 5 locked USDT is left out, or the figure would be 0.2001.
            Assert.False(binance.BalanceIsEnoughToBuy("BTC_USDT", 0.3M, 50000, out decimal available));
            Assert.Equal(0.2M, available);
            Assert.True(binance.BalanceIsEnoughToBuy("BTC_USDT", 0.1M, 50000, out _));
        }

        [Fact]
        public void ExecutionReportUpdatesItsOrderOnce()
        {
            StockAPI bitstamp = Exchange("BTSP").API;
            string id = bitstamp.Buy(QP, 0.02M, 50000);
            var report = new StockAPI.TEEventArgs { OrderID = id, Volume = 0.01M, Price = 50010, TrdSeq = "7" };

            // A report with trade sequence 7 sent twice counts once, and sequence 8 then adds 0.01
            // at 50030.
            Invoke("TradeExecuted", bitstamp, report);
            Invoke("TradeExecuted", bitstamp, report);
            Invoke("TradeExecuted", bitstamp, new StockAPI.TEEventArgs { OrderID = id, Volume = 0.01M, Price = 50030, TrdSeq = "8" });

            QPItem order = QPItem.Orders.Single();
            // Volume stays the requested 0.02, not the answer's 0.01. Executed is 0.01 + 0.01 =
            // 0.02, and the price is the average of 50010 and 50030, which is 50020. Had the
            // duplicate counted, executed would be 0.03.
            Assert.Equal((0.02M, 0.02M, 50020M), (order.OriginalVolume, order.ExecutedVolume, order.Price));
            Assert.Equal(QP, order.QP);
        }
    }
}
