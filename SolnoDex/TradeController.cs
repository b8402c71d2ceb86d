/*
 * Runs a two-exchange spread trading bot. Saved subscriptions and orders are loaded at start. A
 * spreads WebSocket delivers ticks, and each tick can open a paired buy-on-left and sell-on-right
 * position or close it with the opposite orders. A backend WebSocket pushes trade-slot updates and
 * receives balances, errors, acknowledgements and statistics. The StockAPI objects built in
 * GetAPIs raise fill and expiry events, which update QPItem.Orders and trigger weighted-average
 * price and trade-summary uploads over HTTP with a JWT from GetToken. CurrentPrices, the order
 * collection, the in-process and partial-execution lists and isLockedOrderCreation are shared by
 * socket handlers, a background summary thread and the reconciliation methods CheckOrdersToCancel
 * and CheckOrdersBalance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SolnoDex.api;
using SolnoDex.models;
using Hardcodet.Wpf.TaskbarNotification;
using JWT;
using JWT.Serializers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using OtpNet;
using WebSocketSharp;

namespace SolnoDex
{
    /// <summary>
    /// Holds one process-wide controller in Trade. Disposing it releases both HTTP clients and both
    /// WebSockets.
    /// </summary>
    internal class TradeController : IDisposable
    {
        /// <summary>
        /// Held by Reconnect while it rewrites a socket's headers and reconnects it, so two
        /// reconnects of the same socket do not interleave.
        /// </summary>
        private static readonly object lockGetToken = new object();
        /// <summary>
        /// Taken in the spread-tick handler's finally block when a QP is taken out of QPsInProcess.
        /// </summary>
        private static readonly object lockQPsAreProcessing = new object();
        /// <summary>
        /// Taken whenever QPsWithPartialExecution is added to, removed from or cleared.
        /// </summary>
        private static readonly object lockQPsWithPartialExecution = new object();
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Built by the static initializer, so first touching TradeController kills any other
        /// process with the same name, loads settings, prepares both sockets and starts the summary
        /// thread.
        /// </summary>
        internal static TradeController Trade = new TradeController();

        /// <summary>
        /// Carries every status line and error text raised here and by the exchange APIs, and
        /// forwards them to whoever displays them.
        /// </summary>
        internal event EventHandler<StockAPI.StringEventArgs> OnMessage;

        /// <summary>
        /// Subscription Status value from the backend that asks for the position to be
        /// force-closed.
        /// </summary>
        private const string CLOSING = "closing";
        /// <summary>
        /// Subscription Status value that asks for a force-close followed by removal of the
        /// subscription and its order history.
        /// </summary>
        private const string DELETING = "deleting";
        /// <summary>
        /// Keeps its own double quotes so it can be spliced straight into a JSON array such as
        /// ["trade_slot_received",["&lt;QP&gt;"]].
        /// </summary>
        private const string TRADE_SLOT_RECEIVED = "\"trade_slot_received\"";

        /// <summary>
        /// Set while one code path places or reconciles orders. Spread ticks do not place orders
        /// while it is set, and CheckOrdersBalance returns at once. Each setter clears it in a
        /// finally block or on completion.
        /// </summary>
        private bool isLockedOrderCreation;
        /// <summary>
        /// Set when an amount or balance check could not finish or its error could not be sent. The
        /// next CheckOrdersToCancel pass clears it and runs CheckAmounts again for every
        /// subscription.
        /// </summary>
        private bool pricesUnknown;
        /// <summary>
        /// Counts CheckOrdersToCancel passes so that weighted-average prices are resent on every
        /// ninth pass.
        /// </summary>
        private byte checkOrdersToCancelIterator;
        /// <summary>
        /// Time of the last duplicate_connection error. IsDuplicateConnectionError uses it to hold
        /// off backend reconnects for nine minutes.
        /// </summary>
        private DateTime duplicate_connection_time = DateTime.MinValue;
        /// <summary>
        /// Limits the sync-time retry after a failed token request to one attempt in more than nine
        /// minutes.
        /// </summary>
        private DateTime lastApiKeyErrorTime;
        /// <summary>
        /// Limits backend reconnect attempts in ConnectToWS to one per minute.
        /// </summary>
        private DateTime lastTimeTryedToConnectToBackend = DateTime.MinValue;
        /// <summary>
        /// GetToken returns the cached token without checking expiry when it was called less than a
        /// minute ago.
        /// </summary>
        private DateTime lastTimeGetTokenCalled = DateTime.MinValue;
        /// <summary>
        /// DisableBalances marks balances for resending at most once in ten hours.
        /// </summary>
        private DateTime lastTimeBalancesSentSetToFalse = DateTime.MinValue;
        /// <summary>
        /// Cached access token and its local expiry time, read and refreshed by GetToken.
        /// </summary>
        private AccessTokenResult tokenInfo;
        /// <summary>
        /// Back-off in milliseconds that GetToken sleeps while the token stays expired: it grows by
        /// 10 and wraps back to 10 after passing 240.
        /// </summary>
        private byte tokenInfoExpiredWaitParameter = 10;
        /// <summary>
        /// Runs SendTradeSummaries for the lifetime of the process.
        /// </summary>
        private readonly Thread threadSendTradeSummaries;
        /// <summary>
        /// QPs whose spread tick is being handled now. A second tick for the same QP is dropped
        /// until the first one's finally block removes it.
        /// </summary>
        private readonly List<string> QPsInProcess = new List<string>();
        /// <summary>
        /// QPs that have an order filled short of its original volume by more than 1 percent. Ticks
        /// for them are ignored until the order expires or CheckOrdersToCancel clears the list.
        /// </summary>
        private readonly List<string> QPsWithPartialExecution = new List<string>();
        /// <summary>
        /// Used only for token requests. PostJWTRequest rewrites its default headers on every call.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();
        // The platform's API requests carry their headers each, so no other request changes them.
        private readonly HttpClient apiClient = new HttpClient();
        /// <summary>
        /// Time of the last volume-balancing attempt per QP in CheckOrdersBalance, which allows one
        /// attempt per minute for each QP.
        /// </summary>
        private readonly Dictionary<string, DateTime> dicLastTriesPlaceOrder = new Dictionary<string, DateTime>();
        /// <summary>
        /// Set when the spreads socket reports a successful authorization and cleared before it is
        /// reconnected. SubscribeToSpreads sends subscriptions only while it is set.
        /// </summary>
        private bool wsBrireraAuthorized;
        /// <summary>
        /// Exchange APIs keyed by their four-character exchange name, the same code found at the
        /// start and at offset 5 of a QP. Built lazily by GetAPIs.
        /// </summary>
        private Dictionary<string, StockAPI> APIs;
        /// <summary>
        /// Top-of-book prices keyed by side plus QP, for example "leftAskBNNC_BITF-BTC_USD".
        /// Written on each spread tick and read by the volume and session checks.
        /// </summary>
        internal Dictionary<string, decimal> CurrentPrices = new Dictionary<string, decimal>();
        /// <summary>
        /// Status and command channel to the backend. It is created here, and ConnectToWS and
        /// Reconnect bring it up.
        /// </summary>
        private WebSocketSharp.WebSocket wsBackend;
        private readonly WebSocketSharp.WebSocket wsBrirera;
        /// <summary>
        /// Gives other code static access to the singleton's spreads socket.
        /// </summary>
        internal static WebSocket WSSpreads => Trade.wsBrirera;

        /// <summary>
        /// The steps run in order. The settings are loaded before any handler is attached, so
        /// restoring them does not write them straight back.
        /// </summary>
        internal TradeController()
        {
            // Ends an older running instance first, so two bots do not trade the same accounts at
            // the same time.
            KillExistingArbibotProcess();
            Dictionary<string, string> dic = Utils.LoadSettings();
            if (dic.ContainsKey("subscriptions"))
                try
                {
                    // Saved subscriptions that fail to parse are dropped silently, and the bot
                    // starts with none.
                    foreach (Subscription s in JsonConvert.DeserializeObject<List<Subscription>>(dic["subscriptions"]))
                        UserInfo.User.Subscriptions.Add(s);
                }
                catch {}
            // Attached after loading, so every later add, remove or clear of a subscription
            // rewrites the settings file.
            UserInfo.User.Subscriptions.CollectionChanged += delegate { SaveSubscriptions(); };
            if(dic.ContainsKey("orders"))
                try
                {
                    // This replaces the QPItem.Orders collection object itself, which is why
                    // OrdersChanged is attached only afterwards, to the new instance.
                    QPItem.Orders = JsonConvert.DeserializeObject<ObservableCollection<QPItem>>(dic["orders"]);
                    // Clears TradeStatus on every active subscription restored from disk.
                    SetStatus();
                }
                catch {}

            // From here on every change to the order list is persisted by OrdersChanged.
            QPItem.Orders.CollectionChanged += OrdersChanged; //Handler OrdersChanged

            // Only builds the backend socket. ConnectToWS connects it later through Reconnect,
            // once a token is available.
            CreateBackendConnection();
            // The spreads socket is connected later by Reconnect from SubscribeToSpreads, which
            // also sets its auth headers.
            wsBrirera = new WebSocketSharp.WebSocket(ConfigurationManager.ConnectionStrings["SpreadURL"].ConnectionString);
            wsBrirera.OnMessage += WsOnMessageFromSpreads;
            // Socket errors go to the UI stream and to the error log. Neither socket reconnects
            // here.
            wsBrirera.OnError += delegate(object sender, WebSocketSharp.ErrorEventArgs e)
              {
                  string msg = e.Message + " / " + e.Exception;
                  OnMessage?.Invoke(this, new StockAPI.StringEventArgs { Data = msg });
                  log.Error(e.Exception, msg);
              };

            // Background, so this endless loop does not keep the process alive on exit.
            threadSendTradeSummaries = new Thread(SendTradeSummaries) { IsBackground = true};
            threadSendTradeSummaries.Start();
        }

        private string UserAgent()
        {
            // Version is cut to three parts, for example 1.4.2, and sent in every HTTP request and
            // socket handshake.
            return $"Arbibot ({typeof(TradeController).Assembly.GetName().Version.ToString(3)})";
        }
        /// <summary>
        /// Fans one line out to the console, to OnMessage listeners and to the trace log.
        /// </summary>
        private void Say(string pMessage)
        {
            Console.WriteLine(pMessage);
            OnMessage?.Invoke(this,
               new StockAPI.StringEventArgs { Data = pMessage });
            log.Trace(pMessage);
        }
        private void SayError(Exception pException, string pMethodName)
        {
            // With no exception the method name is the whole message, sent through Say.
            if (pException == null) {Say(pMethodName); return;}
            // Message plus inner exception, for example "SendToBackend: timeout / <inner>".
            string msg = pMethodName + ": " + pException.Message + " / " + pException.InnerException;
            log.Error(pException, msg);
            Console.WriteLine(msg);
            OnMessage?.Invoke(this, new StockAPI.StringEventArgs { Data = msg });
        }

        private bool ProcessExists(string pName)
        {
            // Matches on a substring of the process name, so any process whose name contains pName
            // counts. The ordering by Id has no effect on the count.
            Process[] processlist = Process.GetProcesses(".").OrderBy(proc => proc.Id).ToArray();
            return processlist.Count(p => p.ProcessName.Contains(pName)) > 0;
        }
        private void KillExistingArbibotProcess()
        {
            Process currProcess = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcesses(".").OrderBy(proc => proc.Id).ToArray();
            // Finds the first other process whose name equals this one's, so only one earlier
            // instance is killed.
            Process otherInst = processes.FirstOrDefault(p => p.Id != currProcess.Id && p.ProcessName == currProcess.ProcessName);
            otherInst?.Kill();
        }
        private bool StartSyncTimeProcess()
        {
            try
            {
                // A running helper counts as success, and no second copy is started.
                if (ProcessExists("setsynctime")) return true;
                // While a process named consent is running, no helper is started and false is
                // returned.
                if (ProcessExists("consent")) return false;
                string fileName = "setsynctime";
                var to = fileName + ".exe";
                // A file shipped without an extension is renamed to the .exe name, replacing an
                // older copy, before it is launched.
                if (File.Exists(fileName))
                {
                    if (File.Exists(to))
                    {
                        File.Delete(to);
                    }
                    File.Move(fileName, to);
                }
                // Shell execute with the runas verb starts the helper elevated, and its window is
                // hidden.
                Process p = Process.Start(new ProcessStartInfo { FileName = to, UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
                // True only if the helper is still running right after launch. Any exception, such
                // as a refused elevation prompt, falls through to false.
                return p.HasExited == false;
            }
            catch {}
            return false;
        }
        private async void SetSyncTimeParameter()
        {
            try
            {
                // The pipe is opened only when the helper process is running or was just started.
                if (StartSyncTimeProcess())
                {
                    // Local pipe, write only. Connect() blocks until the helper creates the pipe's
                    // server end.
                    using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "PipesOfValmelio", PipeDirection.Out, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Anonymous))
                    {
                        pipeClient.Connect();
                        // ReSharper disable once PossibleNullReferenceException
                        string serverTime = await (GetAPIs()["BNNC"] as BinanceUtils).GetServerTime();
                        // Writes the server time from the BNNC API as UTF-8 text. An empty answer
                        // sends nothing, and any error, including a missing BNNC entry, is
                        // swallowed.
                        if (!string.IsNullOrEmpty(serverTime))
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(serverTime);
                            pipeClient.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Handles every spreads-socket message: authorization replies, the instrument catalogue
        /// and spread ticks. Ticks drive opening and closing of positions.
        /// </summary>
        private void WsOnMessageFromSpreads(object sender, MessageEventArgs e)
        {
            // Binary frames and pings are ignored.
            if (e.IsText)
            {
                // Declared outside try so the finally block can release the QP whatever path the
                // tick takes.
                string qp = null;
                // Becomes true only when this call sets isLockedOrderCreation, so the finally
                // block clears only a lock this tick took.
                bool lockTaken = false;
                string str = e.Data ?? string.Empty;
                str = str.Trim();
                try
                {
                    // A successful authorization is detected by substring, not parsed. The
                    // catalogue is then requested, and its reply comes back as an "instruments"
                    // message.
                    if (str.Contains(@"""authorization""") && str.Contains(@"""success""") && str.Contains("true"))
                    {
                        Say(str);
                        wsBrireraAuthorized = true;
                        if (wsBrirera.IsAlive)
                            wsBrirera.SendAsync("[\"instruments\"]", null);
                    }
                    else if (str.StartsWith(@"[""instruments"""))
                    {
                        // The message has the form ["instruments",{...}]. This takes everything
                        // from the first brace, and the last character, the closing bracket, is
                        // dropped below to leave the bare object.
                        string j = str.Substring(str.IndexOf('{'));
                        // Replaces the shared instrument catalogue. CheckAmounts does nothing
                        // while it is still null.
                        StockAPI.Instruments = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(j.Substring(0, j.Length - 1));
                    }
                    else if(str.StartsWith(@"[""spread"""))
                    {
                        // Same unwrapping as for instruments: the object starts at the first
                        // brace.
                        string s = str.Substring(str.IndexOf('{'));
                        s = s.Substring(s.IndexOf('{'));
                        // Drops the trailing bracket before parsing the tick.
                        SpreadTick tickResult = JsonConvert.DeserializeObject<SpreadTick>(s.Substring(0, s.Length - 1));
                        qp = tickResult.QP;
                        // Unresolved partial fills freeze the QP. The early return still runs the
                        // finally block, which removes qp from QPsInProcess.
                        if (QPsWithPartialExecution.Contains(qp))
                        {
                            Say("2. " + qp + " was partially executed. Waiting for resolving. The signal is ignored.");
                            return;
                        }
                        if (QPsInProcess.Contains(qp))
                        {
                            Say(@"4." + qp + " is already being processing. The signal is ignored.");
                            return;
                        }
                        // Marks the QP busy until the finally block runs, so ticks arriving
                        // meanwhile are dropped.
                        QPsInProcess.Add(qp);

                        // Only a subscription with a positive amount is traded. Otherwise the tick
                        // is dropped, and the finally block still releases the QP.
                        Subscription subscription = UserInfo.User.Subscriptions.FirstOrDefault(i=>i.QP == tickResult.QP && i.Amount > decimal.Zero);
                        if(subscription != null){
                            // SubscribeToSpreads resubscribes a QP only when this timestamp is
                            // more than 99 seconds old.
                            subscription.LastMessageTime = DateTime.Now;
                            // Each level is an array in which index 0 is the price and index 1 the
                            // volume on offer, and only the best level is used.
                            decimal[] askLeft = tickResult.tick.ob.left.ask[0];
                            decimal[] bidLeft = tickResult.tick.ob.left.bid[0];
                            decimal[] askRight = tickResult.tick.ob.right.ask[0];
                            decimal[] bidRight = tickResult.tick.ob.right.bid[0];

                            // Saved under side+QP keys for CanContinueTrading, ExistsOpenSession,
                            // CheckAmounts and CheckOrdersBalance.
                            CurrentPrices["leftAsk" + tickResult.QP] = askLeft[0];
                            CurrentPrices["leftBid" + tickResult.QP] = bidLeft[0];
                            CurrentPrices["rightBid" + tickResult.QP] = bidRight[0];
                            CurrentPrices["rightAsk" + tickResult.QP] = askRight[0];

                            // Display line of the form "QP = spread% (leftAsk-rightBid)
                            // back_spread% (rightAsk-leftBid)".
                            str = tickResult.QP + " = " + tickResult.tick.Spread.ToString() + "% (" + askLeft[0] + "-" + bidRight[0] + ") \t\t " + tickResult.tick.Back_spread.ToString() + "% (" + askRight[0] + "-" + bidLeft[0] + ")";
                            OnMessage?.Invoke(this, new StockAPI.StringEventArgs {Data = str});
                            // A force-close goes ahead even when CanContinueTrading would block,
                            // for example when unfilled orders are still pending.
                            if (subscription.ExecutingForceClose || CanContinueTrading(tickResult.QP))
                            {
                                Dictionary<string, StockAPI> apis = GetAPIs();
                                // Only the left name is checked against the dictionary before the
                                // right exchange is indexed, and both must be connected.
                                if (apis.ContainsKey(tickResult.Left) && apis[tickResult.Left].Connected && apis[tickResult.Right].Connected)
                                {
                                    // Opening branch: buy on the left at its ask and sell on the
                                    // right at its bid. Antishoom decides whether this spread is
                                    // good enough to start.
                                    if (!subscription.ExecutingForceClose && Antishoom.IsGoodToStart(tickResult.QP, tickResult.tick.Spread))
                                    {
                                        Say("10. " + tickResult.QP + ", " + tickResult.tick.Spread + ": let's rock");
                                        // The target volume derived from the subscription amount,
                                        // before fees.
                                        decimal amountToBuyWithoutFee = apis[tickResult.Left].GetVolumeToBuyWithoutFee(tickResult.Symbol, subscription.Amount);
                                        // No more can be traded than both books offer at the best
                                        // level.
                                        decimal amountOnExchanges = Math.Min(bidRight[1], askLeft[1]);
                                        Say("12. " + tickResult.QP + ": minimal amount between both stock-exchanges = " + amountOnExchanges + " (before LockOrderCreation)");
                                        if (!isLockedOrderCreation)
                                        {
                                            // A second tick arriving while this is set skips order
                                            // placement entirely.
                                            isLockedOrderCreation = lockTaken = true;
                                            // Net volume already bought on the left for this QP.
                                            // Sells are recorded with negative executed volume,
                                            // which is why the right-side sum below takes the
                                            // absolute value.
                                            decimal boughtVolume = QPItem.Orders.Where(i => i.ExchangeName == tickResult.Left && 
                                                                                            i.QP == tickResult.QP).Sum(i => i.ExecutedVolume);
                                            Say("13. " + tickResult.QP + ": amount already bought before this signal = " + boughtVolume);
                                            // Example: target 1.0, already bought 0.4, books offer
                                            // 0.5, so the buy is min(0.5, 0.6) = 0.5.
                                            decimal amountToBuy = Math.Min(amountOnExchanges, amountToBuyWithoutFee - boughtVolume);

                                            decimal soldVolume = Math.Abs(QPItem.Orders.Where(i => i.ExchangeName == tickResult.Right &&
                                                                                                   i.QP == tickResult.QP).Sum(i => i.ExecutedVolume));
                                            Say("14. " + tickResult.QP + ": amount already sold before this signal = " + soldVolume + " (before ExistsOpenSession)");
                                            // Uses the same target as the buy side, minus what has
                                            // already been sold on the right.
                                            decimal amountToSell = Math.Min(amountOnExchanges, amountToBuyWithoutFee - soldVolume);
                                            
                                            // && binds tighter than ||, so a new session id is
                                            // issued when nothing has been traded yet, or when
                                            // ExistsOpenSession says the previous position is
                                            // closed.
                                            if (boughtVolume == decimal.Zero && soldVolume == decimal.Zero || !ExistsOpenSession(subscription))
                                            {
                                                QPItem.GenerateSessionID(tickResult.QP);
                                                Say("15. " + tickResult.QP + ": new session-id is generated");
                                            }

                                            // Both legs must meet each exchange's minimum order
                                            // size at the current price, or no order is placed.
                                            if (apis[tickResult.Left].VolumeIsGood(tickResult.QP, amountToBuy, askLeft[0]) &&
                                                apis[tickResult.Right].VolumeIsGood(tickResult.QP, amountToSell, bidRight[0]))
                                            {
                                                Say("16. Signal to start: " + qp + "=" + tickResult.tick.Spread + ", bid volume " + tickResult.Right + "=" + bidRight[1] + ", ask volume " + tickResult.Left + "=" + askLeft[1] + ", volume to buy=" + amountToBuy + ", volume to sell=" + amountToSell + ". Verifying balance is enough...");
                                                bool rightEnough = false;
                                                bool leftEnough = false;
                                                // The right side must hold enough of the coin to
                                                // sell. The left side must hold enough quote
                                                // currency for the fee-inclusive volume times the
                                                // ask. Both checks run in parallel.
                                                Parallel.Invoke(() => { rightEnough = apis[tickResult.Right].BalanceIsEnoughToSell(tickResult.Symbol, amountToSell, bidRight[0], out _); },
                                                                 () => { leftEnough = apis[tickResult.Left].BalanceIsEnough(apis[tickResult.Left].GetSymbolToBuy(tickResult.Symbol), apis[tickResult.Left].GetVolumeToBuyWithFee(tickResult.Symbol, amountToBuy) * askLeft[0], out _); });
                                                // Connections are checked again because the balance
                                                // calls take time.
                                                if (rightEnough && apis[tickResult.Right].Connected &&
                                                    leftEnough && apis[tickResult.Left].Connected)
                                                {
                                                    str += "  /  SIGNAL TO START!";
                                                    Say("17. " + qp + ": balances are enough. Placing orders...");
                                                    // Shows the slot as opening until TradeStatus is
                                                    // reset further down.
                                                    subscription.TradeStatus = "OPENING";
                                                    string orderIdL = null;
                                                    string orderIdR = null;
                                                    // Both legs are sent in parallel. A null id means
                                                    // that leg was not placed.
                                                    Parallel.Invoke(() => orderIdL = apis[tickResult.Left].Buy(tickResult.QP, amountToBuy, askLeft[0]),
                                                                    () => orderIdR = apis[tickResult.Right].Sell(tickResult.QP, amountToSell, bidRight[0]));
                                                    Say("18. " + qp + ": first attempt to place orders was made");
                                                    // Up to two retries, one second apart, only for the
                                                    // leg that failed while the other succeeded. If both
                                                    // legs succeeded or both failed, the loop stops at
                                                    // once.
                                                    for (byte attempt = 0; attempt < 2; attempt++)
                                                    {
                                                        if (orderIdL == null && orderIdR != null)
                                                        {
                                                            Thread.Sleep(1000);
                                                            orderIdL = apis[tickResult.Left].Buy(tickResult.QP, amountToBuy, askLeft[0]);
                                                            Say("19. " + qp + ": repeat to buy");
                                                        }
                                                        else if (orderIdR == null && orderIdL != null)
                                                        {
                                                            Thread.Sleep(1000);
                                                            orderIdR = apis[tickResult.Right].Sell(tickResult.QP, amountToSell, bidRight[0]);
                                                            Say("20. " + qp + ": repeat to sell");
                                                        }
                                                        else break;
                                                    }
                                                    if (orderIdR != null || orderIdL != null)
                                                        Say("21. " + "New orders for " + tickResult.QP + ": sell=" + amountToSell + " * " + bidRight[0] + ", ID " + orderIdR + "; buy=" + amountToBuy + " * " + askLeft[0] + ", ID " + orderIdL);
                                                    // If one leg is still unplaced, the position is
                                                    // lopsided. The lock is released first because
                                                    // CheckOrdersBalance does nothing while it is set,
                                                    // and it then evens out the volumes.
                                                    if (orderIdL == null && orderIdR != null || orderIdR == null && orderIdL != null)
                                                    {
                                                        isLockedOrderCreation = false;
                                                        CheckOrdersBalance();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (subscription.ExecutingForceClose || Antishoom.IsGoodToFinish(tickResult.QP, tickResult.tick.Back_spread))
                                    {
                                        // A force-close is logged and shown as closing whatever
                                        // the back spread is.
                                        if (subscription.ExecutingForceClose)
                                        {
                                            subscription.TradeStatus = CLOSING;
                                            string logMessage = tickResult.QP + ": trying to force-close the session (spread=" + tickResult.tick.Back_spread + ", setting=" + subscription.Close + ")";
                                            log.Info(logMessage);
                                            OnMessage?.Invoke(this, new StockAPI.StringEventArgs { Data = logMessage });
                                        }

                                        // Closing reverses the trade, selling on the left at its
                                        // bid and buying back on the right at its ask, so the
                                        // other sides of the books limit the volume.
                                        decimal amountOnExchanges = Math.Min(bidLeft[1], askRight[1]);
                                        if (!isLockedOrderCreation)
                                        {
                                            isLockedOrderCreation = lockTaken = true;
                                            decimal boughtVolume = QPItem.Orders.Where(i => i.ExchangeName == tickResult.Left && 
                                                                                            i.QP == tickResult.QP).Sum(i => i.ExecutedVolume);
                                            Say("Signal to finish. Volumes on exchanges=" + bidLeft[1] + "&" + askRight[1] + ", volume bought=" + boughtVolume);
                                            // Clamps the bought volume into the range 0 to the
                                            // book amount.
                                            boughtVolume = Math.Max(decimal.Zero, Math.Min(amountOnExchanges, boughtVolume));
                                            List<QPItem> lst = QPItem.Orders.Where(i => i.ExchangeName == tickResult.Left &&
                                                                                        i.QP == tickResult.QP).ToList();
                                            decimal boughtVolumeTmp = lst.Sum(i => i.ExecutedVolume);
                                            // Closing goes ahead only when the whole bought volume
                                            // fits on the books. Example: bought 2, book 1,
                                            // clamped 1 differs from 2, so the tick ends after
                                            // logging the orders.
                                            if (boughtVolume != boughtVolumeTmp)
                                            {
                                                Say("Bought=" + boughtVolume + ", additional check=" + boughtVolumeTmp + ". List of orders: " + JsonSerialize.Serialize(lst));
                                                return;
                                            }

                                            // The left exchange's minimum order size must be met
                                            // by the volume to sell back.
                                            if (apis[tickResult.Left].VolumeIsGood(tickResult.QP, boughtVolume, bidLeft[0]))
                                            {
                                                // Strips quote-currency parts to get the base asset
                                                // for the balance check. Example: "BTC-USDT" becomes
                                                // "BTC".
                                                string symbol = apis[tickResult.Left].GetSymbol(tickResult.QP).ToUpper()
                                                                                        .Replace("COIN-USDT-", "")
                                                                                        .Replace("-USDT", "");
                                                symbol = symbol.Replace("USDT", "")
                                                               .Replace("USD", "")
                                                               .Replace("-", "")
                                                               .Replace("_", "");
                                                // If the left account holds less of the coin than
                                                // was bought, only the available amount is sold.
                                                if (!apis[tickResult.Left].BalanceIsEnough(symbol, boughtVolume, out decimal avail))
                                                {
                                                    boughtVolume = avail;
                                                    if (!apis[tickResult.Left].VolumeIsGood(tickResult.QP, boughtVolume, bidLeft[0]))
                                                    {
                                                        // When that reduced amount is below the exchange
                                                        // minimum, a force-close goes on with no left leg,
                                                        // while a normal close gives up.
                                                        if (subscription.ExecutingForceClose) boughtVolume = decimal.Zero;
                                                        else return;
                                                    }
                                                }

                                                // Right-side sells are negative, so negating the sum
                                                // gives the volume to buy back, capped by the book.
                                                decimal soldVolume = Math.Min(amountOnExchanges, -QPItem.Orders.Where(i => i.ExchangeName == tickResult.Right &&
                                                                                                                           i.QP == tickResult.QP).Sum(i => i.ExecutedVolume));
                                                // A force-close goes on even when the buy-back
                                                // volume is below the right exchange's minimum.
                                                if (apis[tickResult.Right].VolumeIsGood(tickResult.QP, soldVolume, askRight[0]) ||
                                                    subscription.ExecutingForceClose)
                                                {
                                                    // Balance is checked only when there is something to
                                                    // buy back.
                                                    if (soldVolume != decimal.Zero)
                                                    {
                                                        Say("Signal to finish. Verifying balance enough to buy " + soldVolume + " " + tickResult.Symbol + " on " + tickResult.Right);
                                                        // The right account needs enough quote currency to
                                                        // buy soldVolume at the ask. Otherwise the volume is
                                                        // reduced to what is available, under the same
                                                        // force-close rule as the left side.
                                                        if (!apis[tickResult.Right].BalanceIsEnoughToBuy(tickResult.Symbol, soldVolume, askRight[0], out avail))
                                                        {
                                                            soldVolume = avail;
                                                            if (!apis[tickResult.Right].VolumeIsGood(tickResult.QP, soldVolume, askRight[0]))
                                                            {
                                                                if (subscription.ExecutingForceClose) soldVolume = decimal.Zero;
                                                                else return;
                                                            }
                                                        }
                                                    }

                                                    // Orders go out only when at least one leg has a
                                                    // volume.
                                                    if (boughtVolume != decimal.Zero || soldVolume != decimal.Zero)
                                                    {
                                                        str += "  /  SIGNAL TO FINISH!";
                                                        // Shows the slot as closing while the orders go out.
                                                        subscription.TradeStatus = CLOSING;

                                                        // Executed volumes are read again because fills may
                                                        // have arrived through TradeExecuted during the
                                                        // balance checks. Neither leg may exceed what is now
                                                        // held.
                                                        boughtVolume = Math.Min(boughtVolume, QPItem.Orders.Where(i => i.ExchangeName == tickResult.Left &&
                                                                                                                       i.QP == tickResult.QP).Sum(i => i.ExecutedVolume));
                                                        soldVolume = Math.Min(soldVolume, -QPItem.Orders.Where(i => i.ExchangeName == tickResult.Right &&
                                                                                                                    i.QP == tickResult.QP).Sum(i => i.ExecutedVolume));
                                                        if (boughtVolume > decimal.Zero || soldVolume > decimal.Zero)
                                                        {
                                                            Say("Signal to finish: " + tickResult.QP + "=" + tickResult.tick.Back_spread +
                                                                ", bid volume " + tickResult.Left + "=" + bidLeft[1] + ", ask volume " + tickResult.Right + "=" + askRight[1] +
                                                                ", bought volume=" + boughtVolume + "*" + bidLeft[0] + ", sold volume=" + soldVolume + "*" + askRight[0]);
                                                            string orderIdL = null;
                                                            string orderIdR = null;
                                                            // A leg with zero volume gets the placeholder "-",
                                                            // so the retry loop treats it as done instead of
                                                            // resending it.
                                                            Parallel.Invoke(() => orderIdL = boughtVolume == decimal.Zero ? "-" : apis[tickResult.Left].Sell(tickResult.QP, boughtVolume, bidLeft[0]),
                                                                            () => orderIdR = soldVolume == decimal.Zero ? "-" : apis[tickResult.Right].Buy(tickResult.QP, soldVolume, askRight[0]));
                                                            // Same one-sided retry as when opening, with 700 ms
                                                            // between attempts.
                                                            for (byte attempt = 0; attempt < 2; attempt++)
                                                            {
                                                                if (orderIdL == null && orderIdR != null)
                                                                {
                                                                    Thread.Sleep(700);
                                                                    orderIdL = apis[tickResult.Left].Sell(tickResult.QP, boughtVolume, bidLeft[0]);
                                                                }
                                                                else if (orderIdR == null && orderIdL != null)
                                                                {
                                                                    Thread.Sleep(700);
                                                                    orderIdR = apis[tickResult.Right].Buy(tickResult.QP, soldVolume, askRight[0]);
                                                                }
                                                                else break;
                                                            }

                                                            // The new order ids are also shown as a tray
                                                            // balloon.
                                                            if (orderIdR != null || orderIdL != null)
                                                            {
                                                                string message = "New orders for " + tickResult.QP + ": \nsell=" + boughtVolume + " * " + bidLeft[0] + ", ID " + orderIdL + "; \nbuy=" + soldVolume + " * " + askRight[0] + ", ID " + orderIdR;
                                                                log.Debug(message.Replace("\n", ""));
                                                                Utils.NotifyIcon.ShowBalloonTip("VALMELIO", message, BalloonIcon.Info);
                                                                OnMessage?.Invoke(this, new StockAPI.StringEventArgs { Data = message });
                                                            }
                                                            // If only one leg was placed, the lock is released
                                                            // and CheckOrdersBalance evens out the position.
                                                            if (orderIdL == null && orderIdR != null || orderIdR == null && orderIdL != null)
                                                            {
                                                                isLockedOrderCreation = false;
                                                                CheckOrdersBalance();
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else if (boughtVolume > decimal.Zero)
                                            {
                                                // The exchange API object is passed as sender, so
                                                // listeners can tell which exchange rejected the
                                                // volume.
                                                OnMessage?.Invoke(apis[tickResult.Left], new StockAPI.StringEventArgs {Data = "Volume is too small: " + boughtVolume + "*" + bidLeft[0]});
                                            }
                                        }
                                    }
                                }
                            }

                            // Reached only when the tick was not ended early by a return. It
                            // clears the opening or closing status set above.
                            subscription.TradeStatus = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are reported and the tick is dropped. The finally block still
                    // releases the lock and the QP.
                    SayError(ex, "WsOnMessageFromSpreads");
                }
                finally
                {
                    if (lockTaken)
                        isLockedOrderCreation = false;
                    // Removes the QP even when the tick ended early, so the next tick for it is
                    // handled.
                    lock (lockQPsAreProcessing)
                        if (QPsInProcess.Contains(qp))
                            QPsInProcess.Remove(qp);
                }
            }
        }

        /// <summary>
        /// Closes a live socket before disposing it. Returns true when a socket was passed in,
        /// false when it was null.
        /// </summary>
        private bool DisposeWS(WebSocket pWS)
        {
            if (pWS != null)
            {
                if (pWS.IsAlive) pWS.Close();
                ((IDisposable)pWS).Dispose();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds the backend socket only when none exists yet, and attaches its handlers once.
        /// </summary>
        private void CreateBackendConnection()
        {
            if (wsBackend == null)
            {
                wsBackend = new WebSocketSharp.WebSocket(ConfigurationManager.ConnectionStrings["StatusURL"].ConnectionString);
                wsBackend.OnMessage += WsOnMessageFromBackend;
                wsBackend.OnError += delegate(object sender, WebSocketSharp.ErrorEventArgs e)
                              {
                                  SayError(e.Exception, e.Message);
                              };
                // Gives the handshake and ping replies three minutes before a wait times out.
                wsBackend.WaitTime = TimeSpan.FromMinutes(3.0);
            }
        }
        private void ConnectToWS()
        {
            // For nine minutes after a duplicate_connection error no reconnect is tried, so the
            // other session is not pushed off again.
            if (!IsDuplicateConnectionError())
            {
                // Reconnects only a dead socket, and at most once a minute.
                if (!wsBackend.IsAlive && (DateTime.Now - lastTimeTryedToConnectToBackend).TotalMinutes > 1)
                {
                    lastTimeTryedToConnectToBackend = DateTime.Now;
                    Reconnect(wsBackend);
                    // After reconnecting, the trade slots are fetched again from the API.
                    RestoreSubscriptions();
                    // Balances on every exchange are marked unsent, so they are resent over the
                    // new connection.
                    if (APIs != null)
                        foreach (KeyValuePair<string, StockAPI> kvp in APIs)
                            kvp.Value.BalancesSent = false;
                }
            }
        }
        /// <summary>
        /// Returns the token held when the call began, unless this call refreshed it. Within a
        /// minute of the previous call the cache is returned without checking expiry. Callers check
        /// Token for null.
        /// </summary>
        private AccessTokenResult GetToken()
        {
            AccessTokenResult token = tokenInfo;
            if ((DateTime.Now - lastTimeGetTokenCalled).TotalMinutes > 1)
            {
                lastTimeGetTokenCalled = DateTime.Now;
                // The token is refreshed only when it has expired. The token is nulled first, so a
                // failed refresh gives callers a null token.
                if (tokenInfo.Expires < DateTime.Now)
                {
                    tokenInfo.Token = null;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    Dictionary<string, string> dic = Utils.LoadSettings();
                    if (dic.ContainsKey("SECRETNORNEVANAPIKEY"))
                    {
                        // A time-based one-time code computed from the base32 secret in settings.
                        // If no secret is stored, no request is made and the token stays null.
                        string digit = new Totp(Base32Encoding.ToBytes(dic["SECRETNORNEVANAPIKEY"])).ComputeTotp(DateTime.UtcNow);
                        // Blocks on the async call. The body has the form {"code":"123456"}, and
                        // the API key goes in the X-Authorization header.
                        string response = PostJWTRequest(httpClient, "new-access-token", dic["NORNEVANAPIKEY"], "{\"code\":\"" + digit + "\"}").GetAwaiter().GetResult();
                        // Responses that are not JSON, such as error pages, are ignored.
                        if (response.StartsWith("{"))
                        {
                            try
                            {
                                AccessToken accessToken = JsonConvert.DeserializeObject<AccessToken>(response);
                                log.Info("Success: " + accessToken.Success);
                                if (accessToken.Success)
                                {
                                    // The token's payload is decoded into JSON with user data,
                                    // service flags and an Exp field.
                                    string json = new JwtDecoder(new JsonNetSerializer(), null, new JwtBase64UrlEncoder()).Decode(accessToken.Result.Token, (byte[])null, false);
                                    // Copies the decoded user fields onto the shared
                                    // UserInfo.User.
                                    UserInfo.User.CopyPropertyValues(JsonConvert.DeserializeObject<UserInfo>(json));
                                    log.Info("Decode token: " + UserInfo.User.Service.trade_bot + ", type: " + UserInfo.User.Service.type + ", NickName: " + UserInfo.User.NickName);
                                    try
                                    {
                                        // The token is kept only when the service allows the trade
                                        // bot. Otherwise the tray shows it disabled and the
                                        // spreads socket is closed.
                                        if (UserInfo.User.Service.trade_bot)
                                            try
                                            {
                                                // Exp is in seconds since the Unix epoch in UTC, so
                                                // an Exp of 3600 means one hour after the epoch. It
                                                // is converted to local time to compare with
                                                // DateTime.Now.
                                                var endTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                                endTime = endTime.AddSeconds(UserInfo.User.Exp);
                                                tokenInfo = accessToken.Result;
                                                tokenInfo.Expires = endTime.ToLocalTime();
                                                token = tokenInfo;
                                                Utils.SetTrayIcon();
                                                Say("Token expires at: " + tokenInfo.Expires);
                                            }
                                            catch (Exception Ex)
                                            {
                                                log.Error(Ex, "GetToken (DateTime endTime): " + Ex.Message + " / " + Ex.InnerException);
                                            }
                                        else
                                        {
                                            Utils.SetDisabledIco();
                                            if (wsBrirera != null && wsBrirera.IsAlive)
                                                wsBrirera.Close();
                                        }
                                    }
                                    catch (Exception Ex)
                                    {
                                        log.Error(Ex, "GetToken (models.UserInfo.User.Service.trade_bot): " + Ex.Message + " / " + Ex.InnerException);
                                    }
                                }
                                else if ((DateTime.Now - lastApiKeyErrorTime).TotalMinutes > 9 && Utils.ApiKeyNotActivated())
                                {
                                    // A refused token on a not-yet-activated key may come from a
                                    // clock mismatch, so the sync-time helper is started at most
                                    // every nine minutes.
                                    lastApiKeyErrorTime = DateTime.Now;
                                    SetSyncTimeParameter();
                                }
                            }
                            catch (Exception Ex)
                            {
                                log.Error(Ex,"GetToken: "+Ex.Message+" / "+Ex.InnerException);
                            }
                        }
                    }
                }
                // While the token stays expired the calling thread sleeps 10, 20, … 240 ms on
                // successive checks, then starts again at 10. A valid token resets the wait.
                if (tokenInfo.Expires < DateTime.Now)
                {
                    Thread.Sleep((int) tokenInfoExpiredWaitParameter);
                    tokenInfoExpiredWaitParameter += 10;
                    if (tokenInfoExpiredWaitParameter > 240)
                    {
                        tokenInfoExpiredWaitParameter = 10;
                    }
                }
                else
                {
                    tokenInfoExpiredWaitParameter = 10;
                }
            }
            return token;
        }
        /// <summary>
        /// Clears TradeStatus on every subscription that has a QP and a positive amount.
        /// </summary>
        private static void SetStatus()
        {
            foreach (Subscription s in UserInfo.User.Subscriptions.Where(i=>i.QP != null && i.Amount > decimal.Zero).ToList())
                s.TradeStatus = null;
        }
        private void SendWAPrices(string pQP)
        {
            // Blank QPs are skipped.
            if (!string.IsNullOrWhiteSpace(pQP))
            {
                try
                {
                    WAPrice result = QPItem.GetWAPrices(pQP);
                    // Sent only when the stats belong to a QP and both bought and sold totals are
                    // non-negative. Any error is swallowed.
                    if (result != null && result.qp != null && result.bought >= decimal.Zero && result.sold >= decimal.Zero)
                    {
                        string json = JsonSerialize.Serialize(result);
                        // Wrapped as ["trade_slot_stats_changed",[{...}]] and sent after making
                        // sure the backend is connected.
                        ConnectAndSendToBackend("[\"trade_slot_stats_changed\"," + "[" + json + "]]");
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Async void, so callers do not wait and errors only reach the log. A finished session's
        /// history is uploaded.
        /// </summary>
        private async void SendTradeSummary(string pQP, long pSessionID)
        {
            try
            {
                // A session older than the newest one for this QP is finished, so its history is
                // sent. If the QP has no orders, Max throws and the error is logged.
                if (pSessionID < QPItem.Orders.Where(x => x.QP == pQP).Max(x => x.SessionID))
                {
                    string json = JsonSerialize.Serialize(QPItem.GetTradingHistory(pSessionID));
                    await ApiRequest("TradeSummaryURL", json);
                }
                else
                {
                    // The newest session is sent only when nothing for the QP is waiting to be
                    // filled or balanced.
                    if (CanContinueTrading(pQP))
                    {
                        Dictionary<string, StockAPI> apis = GetAPIs();
                        // The QP starts with the four-character left exchange code, for example
                        // BNNC in "BNNC_BITF-BTC_USD".
                        string left = pQP.Substring(0, 4);
                        decimal volume = QPItem.Orders.Where(i => i.QP == pQP && i.ExchangeName == left).Sum(i => i.ExecutedVolume);
                        // Nothing bought on the left means the session is flat, so its summary is
                        // sent.
                        if (volume == decimal.Zero)
                        {
                            string json = JsonSerialize.Serialize(QPItem.GetTradingHistory(pSessionID));
                            await ApiRequest("TradeSummaryURL", json);
                        }
                        else
                        {
                            string leftAskKey = "leftAsk" + pQP;
                            // A leftover position too small to trade at the current ask also
                            // counts as closed. Without a known ask, nothing is sent.
                            if (CurrentPrices.ContainsKey(leftAskKey) &&
                                !apis[left].VolumeIsGood(pQP, volume, CurrentPrices[leftAskKey]))
                            {
                                string json = JsonSerialize.Serialize(QPItem.GetTradingHistory(pSessionID));
                                await ApiRequest("TradeSummaryURL", json);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e, "SendTradeSummary: " + e.Message + " / " + e.InnerException);
            }
        }
        private void DisableBalances()
        {
            // At most every ten hours all exchanges are marked as not having sent balances, so
            // they are pushed again.
            if ((DateTime.Now - lastTimeBalancesSentSetToFalse).TotalHours > 10)
            {
                lastTimeBalancesSentSetToFalse = DateTime.Now;
                foreach (StockAPI api in GetAPIs().Values) api.BalancesSent = false;
            }
        }
        /// <summary>
        /// Endless worker loop. Each pass takes one order per comparer group, newest session first,
        /// and waits a long fixed time before each summary.
        /// </summary>
        private void SendTradeSummaries()
        {
            while (true)
            {
                try
                {
                    // QPItemComparer decides which orders count as duplicates of one another. This
                    // list only chooses which QP and session pairs get a summary.
                    List<QPItem> lSummariesTotalList = QPItem.Orders.Distinct(new QPItemComparer()).OrderByDescending(x => x.SessionID).ToList();
                    if (lSummariesTotalList.Count == 0)
                        Say("No orders are found in cache");
                    else
                    {
                        foreach (QPItem o in lSummariesTotalList)
                        {
                            // Waits before every send, so one pass over many sessions takes a long
                            // time.
                            Thread.Sleep(999990);
                            SendTradeSummary(o.QP, o.SessionID);
                            // Each step also makes sure the sync-time helper is running and
                            // refreshes the balance flags.
                            StartSyncTimeProcess();
                            DisableBalances();
                        }
                    }
                }
                catch {}
                // Between passes, unknown orders that never filled are purged.
                ClearUnknownOrders();
                Thread.Sleep(999990);
                DisableBalances();
            }
        }
        private static bool IsSubscribed(string pSymbol, string pStockExchange)
        {
            try
            {
                // True when an active subscription's QP names this exchange and its symbol part
                // matches the normalised symbol. Example: QP "BNNC_BITF-BTC_USD" gives "BTCUSD",
                // and "btc-usdt" gives "BTCUSDT" and then "BTCUSD", a match. QPs of 16 characters
                // or fewer never match.
                return UserInfo.User.Subscriptions.Any(i => i.Amount > decimal.Zero && (i.QP != null) && (i.QP.Length > 16) && i.QP.Contains(pStockExchange) &&
                                                             i.QP.Substring(10).Replace("_", "") == pSymbol.Replace("_", "").Replace("-", "").Replace("\"", "").ToUpper().Replace("USDT", "USD"));
            }
            catch (Exception e) { log.Error(e, "IsSubscribed " + pSymbol + " " + pStockExchange + ": " + e.Message + " / " + e.InnerException); }
            // Reached only after an exception, for example a null symbol, and counts the symbol as
            // subscribed so the event is still processed.
            return true;
        }

        /// <summary>
        /// Handles a fill reported by an exchange API: records it, flags partial fills, pushes
        /// stats and notifies the user.
        /// </summary>
        private void TradeExecuted(object sender, StockAPI.TEEventArgs e)
        {
            try
            {
                // A fill is processed when it already names a QP, or has no symbol, or its symbol
                // belongs to a subscription on that exchange.
                if (sender is StockAPI api && (e.QP != null || e.Symbol == null || IsSubscribed(e.Symbol, api.ExchangeName)))
                {
                    // Merges the fill into the matching stored order, which may return null.
                    QPItem order = QPItem.AssignOrder(api.ExchangeName, e.OrderID, e.Price, e.QP, decimal.Zero, e.Volume, e.TrdSeq);
                    if (order != null && order.QP != null)
                    {
                        decimal executedVolume = Math.Abs(order.ExecutedVolume);
                        decimal origVolume = Math.Abs(order.OriginalVolume);
                        // More than 1 percent left unfilled counts as partial. Example: original
                        // 1.0 and executed 0.98 leaves 0.02, which is 2 percent, so the QP is
                        // frozen. Executed 0.995 leaves 0.5 percent and is not.
                        if (executedVolume < origVolume && (origVolume - executedVolume) / origVolume > 0.01M)
                        {
                            lock (lockQPsWithPartialExecution)
                                if (!QPsWithPartialExecution.Contains(order.QP))
                                    QPsWithPartialExecution.Add(order.QP);
                        }
                        // Goes through the static instance, so stats go out from the singleton.
                        Trade?.SendWAPrices(order.QP);
                        Trade?.SendTradeSummary(order.QP, order.SessionID);
                    }
                    Say(order?.QP + " | " + api.ExchangeName + " | " + e.Volume + " | " + e.Price + " | " + e.OrderID + " | " + e.Data);
                    // A fill changes balances, so this exchange's balances are resent.
                    api.BalancesSent = false;
                    string msg = api.ExchangeName + ": order " + e.OrderID + " executed, " + e.Volume + " x " + e.Price;
                    Utils.NotifyIcon.ShowBalloonTip("VALMELIO", msg, BalloonIcon.Info);
                }
            }
            catch (Exception ex) { Trade?.SayError(ex, "TradeExecuted"); }
        }

        /// <summary>
        /// Handles an order that lapsed on the exchange. Unfilled orders are dropped from the list,
        /// and the QP is released from the partial-fill freeze.
        /// </summary>
        private void OrderExpired(object sender, StockAPI.TEEventArgs e)
        {
            // Only symbols of active subscriptions on that exchange are handled.
            if (sender is StockAPI api && IsSubscribed(e.Symbol, api.ExchangeName))
            {
                QPItem order = QPItem.Orders.FirstOrDefault(i => i.ExchangeName == api.ExchangeName && i.OrderID == e.OrderID);
                if (order != null)
                {
                    // An order with fills stays in the list, because its fills are still part of
                    // the position.
                    if (order.ExecutedVolume == decimal.Zero)
                        QPItem.Orders.Remove(order);
                    // Expiry ends a partial fill, so ticks for the QP are accepted again.
                    if (order.QP != null)
                        lock (lockQPsWithPartialExecution)
                            if (QPsWithPartialExecution.Contains(order.QP))
                                QPsWithPartialExecution.Remove(order.QP);
                    string msg = api.ExchangeName + ": order " + e.OrderID + " expired, executed= " + order.ExecutedVolume + " / " + e.Data;
                    log.Info(msg + ". " + e.Data);
                    Utils.NotifyIcon.ShowBalloonTip("VALMELIO", msg, BalloonIcon.Warning);
                    Trade?.OnMessage?.Invoke(sender, new StockAPI.StringEventArgs {Data = e.Data});
                }
            }
        }
        /// <summary>
        /// Handles backend messages: balance acknowledgements, trade-slot updates and the
        /// duplicate-connection error. Replies to pings.
        /// </summary>
        private void WsOnMessageFromBackend(object sender, MessageEventArgs e)
        {
            if (e.IsText)
            {
                try
                {
                    string s = e.Data;
                    Say("Received from backend: " + s);
                    if (s.StartsWith(@"[""balance_status"",{"""))
                    {
                        Dictionary<string, StockAPI> apis = GetAPIs();
                        // Reads the four characters after the opening brace and quote. Example:
                        // ["balance_status",{"BNNC":...}] gives BNNC, and that exchange's balances
                        // are marked as sent.
                        string key = s.Substring(s.IndexOf("{") + 2, 4);
                        apis[key].BalancesSent = true;
                    }
                    else if (s.StartsWith(@"[""update_trade_slot"""))
                    {
                        // Drops the leading bracket and every closing bracket, then parses from
                        // the first brace as one Subscription.
                        string json = s.Substring(1).Replace("]", "");
                        Subscription subs = JsonConvert.DeserializeObject<Subscription>(json.Substring(json.IndexOf("{")));
                        // The update is acknowledged before it is processed.
                        SendToBackend("[" + TRADE_SLOT_RECEIVED + ",[\"" + subs.QP + "\"]]");
                        // Closing and deleting both start a force-close of the slot.
                        if (subs.Status == CLOSING || subs.Status == DELETING)
                        {
                            subs.ExecutingForceClose = true;
                            // For a slot this bot does not know there is nothing to close, so it
                            // reports closed or deleted at once and stops.
                            if (!UserInfo.User.Subscriptions.Any(x => x.QP == subs.QP))
                            {
                                if (subs.Status == CLOSING)
                                    ConnectAndSendToBackend("[\"trade_slot_closed\",[\"" + subs.QP + "\"]]");
                                else
                                    ConnectAndSendToBackend("[\"trade_slot_deleted\",[\"" + subs.QP + "\"]]");
                                return;
                            }
                        }

                        // A known slot is updated in place, so objects bound to the UI stay the
                        // same.
                        Subscription item = UserInfo.User.Subscriptions.FirstOrDefault(x=>x.QP == subs.QP);
                        if (item != null)
                        {
                            item.Status = subs.Status;
                            item.ExecutingForceClose = subs.ExecutingForceClose;
                            item.Open = subs.Open;
                            item.Close = subs.Close;
                            item.Amount = subs.Amount;
                            // Normal updates check amounts and balances again. Force-close updates
                            // check at once whether the session is already flat.
                            if(!subs.ExecutingForceClose)
                                CheckAmounts(subs);
                            else
                                CheckForceClosing();
                        }
                        else if (!subs.ExecutingForceClose && CheckAmounts(subs))
                        {
                            // A new slot is added only when CheckAmounts did not report an error.
                            // The add runs on the UI thread because the collection is bound to it.
                            Application.Current.Dispatcher.Invoke(() =>
                                    UserInfo.User.Subscriptions.Add(subs));
                        }
                    }
                    else if (s == @"[""error"",{""event"":""authorization"",""errorCode"":""duplicate_connection"",""message"":""unauthorized""}]")
                    {
                        // Another client holds the session, so the socket is closed and the time
                        // recorded. The following ConnectToWS does nothing for nine minutes.
                        if (wsBackend != null)
                        {
                            duplicate_connection_time = DateTime.Now;
                            wsBackend.Close();
                            ConnectToWS();
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msgerr = "Ws_OnMessage: " + ex.Message + " / " + ex.InnerException;
                    OnMessage?.Invoke(sender, new StockAPI.StringEventArgs { Data = msgerr });
                    log.Error(ex, msgerr);
                }
            }
            else if (e.IsPing)
            {
                try
                {
                    // Ping frames reach here because Reconnect sets EmitOnPing, and a ping is sent
                    // back.
                    wsBackend.Ping();
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true when the socket is alive and no exception occurred, including for an empty
        /// message. Otherwise false, which callers read as "error not delivered".
        /// </summary>
        private bool SendToBackend(string pMessage)
        {
            if (wsBackend.IsAlive)
                try
                {
                    // ReSharper disable once InvertIf
                    if (!string.IsNullOrEmpty(pMessage))
                    {
                        wsBackend.SendAsync(pMessage, null);
                        // Zero-balance fragments are cut from the logged text to keep balance
                        // messages short.
                        Say("Sent to backend: " + pMessage.Replace(@""":{""locked"":0.00000000,""free"":0", ""));
                    }
                    return true;
                }
                catch (Exception Ex)
                {
                    SayError(Ex,"SendToBackend: "+Ex.Message+"  "+Ex.InnerException);
                }
            return false;
        }
        /// <summary>
        /// Calls ConnectToWS first, which may start a throttled reconnect before sending.
        /// </summary>
        private bool ConnectAndSendToBackend(string pMessage)
        {
            ConnectToWS();
            return SendToBackend(pMessage);
        }

        /// <summary>
        /// Decides whether a position is still open for the subscription, meaning enough is bought
        /// or sold to trade and enough coin is held. With no known prices it answers true.
        /// </summary>
        private bool ExistsOpenSession(Subscription pSubscription)
        {
            bool result = false;
            if (pSubscription != null)
            {
                decimal boughtAmount = pSubscription.GetBoughtAmount();
                decimal maxAmount = Math.Max(boughtAmount, pSubscription.GetSoldAmount());
                // If nothing has been bought or sold, there is no session.
                if (maxAmount > decimal.Zero)
                {
                    string rightBidKey = "rightBid" + pSubscription.QP;
                    string leftAskKey = "leftAsk" + pSubscription.QP;
                    // Without both prices the session is assumed open.
                    if (!CurrentPrices.ContainsKey(rightBidKey) || !CurrentPrices.ContainsKey(leftAskKey))
                        result = true;
                    else
                    {
                        // A position worth 1 or less at the right bid counts as closed. Example:
                        // 0.00002 at 30000 is 0.6, so false.
                        if (CurrentPrices[rightBidKey] * maxAmount > 1)
                        {
                            Dictionary<string, StockAPI> apis = GetAPIs();
                            // Characters 5 to 8 of the QP are the right exchange, which sells.
                            // Characters 0 to 3 are the left exchange, which buys.
                            StockAPI apiSell = apis[pSubscription.QP.Substring(5, 4)];
                            if (apiSell.VolumeIsGood(pSubscription.QP, maxAmount, CurrentPrices[rightBidKey]))
                            {
                                StockAPI apiBuy = apis[pSubscription.QP.Substring(0, 4)];
                                if (apiBuy.VolumeIsGood(pSubscription.QP, maxAmount, CurrentPrices[leftAskKey]))
                                {
                                    string pureSymbol = pSubscription.QP.Substring(10);
                                    // Takes the base asset from the symbol part. Example:
                                    // "BTC_USD" gives "BTC".
                                    pureSymbol = pureSymbol.Substring(0, pureSymbol.IndexOf("_"));
                                    // Holding the bought amount on the left means the position is
                                    // still there.
                                    if (apiBuy.BalanceIsEnough(pureSymbol, boughtAmount, out decimal availAmount, out decimal reservedAmount))
                                        result = true;
                                    else
                                    {
                                        // With less than that held, free plus reserved coin that
                                        // can still be traded also counts as open.
                                        if (apiBuy.VolumeIsGood(pSubscription.QP, availAmount + reservedAmount, CurrentPrices[leftAskKey]))
                                        {
                                            result = true;
                                            Say(pSubscription.QP + ", session is still open: " + availAmount + "*" + CurrentPrices[leftAskKey]);
                                        }
                                        else if (pSubscription.Status == DELETING)
                                            ClearOrdersHistory(pSubscription.QP);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        private void CheckForceClosing()
        {
            // Works on a copy because subscriptions may be removed inside the loop.
            foreach (Subscription item in UserInfo.User.Subscriptions.Where(i=>i.ExecutingForceClose).ToList())
            {
                // Finishes each force-close whose position has gone flat.
                if (!ExistsOpenSession(item))
                {
                    item.ExecutingForceClose = false;
                    ConnectAndSendToBackend("[\"trade_slot_closed\",[\"" + item.QP + "\"]]");
                    // For a deleted slot the deletion is reported as well, the slot is removed on
                    // the UI thread and the QP is unsubscribed from spreads. Unsubscribe errors
                    // are ignored.
                    if (item.Status == DELETING)
                    {
                        ConnectAndSendToBackend("[\"trade_slot_deleted\",[\"" + item.QP + "\"]]");
                        Application.Current.Dispatcher.Invoke(() => UserInfo.User.Subscriptions.Remove(item));
                        try{wsBrirera.Send("[\"unsubscribe\",\"" + item.QP + "\"]");}
                        catch {}
                    }
                }
            }
        }

        private string GetAnyQP(string pExchangeName)
        {
            // Error messages need some QP. This literal is used when no subscription mentions the
            // exchange.
            string qp = "BNNC_BITF-BTC_USD";
            Subscription s = UserInfo.User.Subscriptions.FirstOrDefault(x => x.QP.Contains(pExchangeName));
            if (s != null)qp = s.QP;
            return qp;
        }

        private void SendSyncErrorMessage(string pExchangeName)
        {
            // Reports a clock error for the exchange with status 5003 and an amount of 0.
            SendToBackend("[\"error\",{" + "\"status\":5003,\"name\":\"sync_error\",\"message\":\"Time synchronization error\",\"qp\":\"" + GetAnyQP(pExchangeName) + "\",\"stockexchange\":\"" + pExchangeName + "\",\"amount\":" + "0}]");
            // Starts the time-sync helper.
            SetSyncTimeParameter();
            // Amounts are checked again on the next CheckOrdersToCancel pass.
            pricesUnknown = true;
        }
        private void SendSystemMaintenanceMessage(string pExchangeName)
        {
            // Reports maintenance for the exchange with status 5004. No other state changes.
            SendToBackend("[\"error\",{" + "\"status\":5004,\"name\":\"maintenance_error\",\"message\":\"System is under maintenance\",\"qp\":\"" + GetAnyQP(pExchangeName) + "\",\"stockexchange\":\"" + pExchangeName + "\",\"amount\":" + "0}]");
        }
        // ReSharper disable once SuggestBaseTypeForParameter
        private bool CheckAmounts(Subscription pSubscription)
        {
            // Checks that the slot amount meets both exchanges' minimums and that both accounts
            // can cover what is left to trade, and acknowledges the slot if so. Returns false only
            // when an error reached the backend, and does nothing before the instrument catalogue
            // arrives.
            if (pSubscription != null && StockAPI.Instruments != null)
            {
                Dictionary<string, StockAPI> apis = GetAPIs();
                StockAPI leftSE = apis[pSubscription.QP.Substring(0, 4)];
                StockAPI rightSE = apis[pSubscription.QP.Substring(5, 4)];
                string pureSymbol = pSubscription.QP.Substring(10);
                // The left side buys, so its target volume excludes fees. The right-side check
                // below uses the raw amount.
                decimal amountToBuyWithoutFee = leftSE.GetVolumeToBuyWithoutFee(pureSymbol, pSubscription.Amount);
                string subscriptionAmount = pSubscription.Amount.ToString(CultureInfo.InvariantCulture);
                decimal minSellerPrice = 0;
                if (CurrentPrices != null && CurrentPrices.Count > 0)
                {
                    // The price is the lowest positive price stored under any key ending in this
                    // QP's symbol part, which can include other QPs with the same symbol.
                    var prices = CurrentPrices.Where(x => x.Key.EndsWith(pSubscription.QP.Substring(10)) && x.Value > decimal.Zero).ToList();
                    if (prices.Count > 0)
                        minSellerPrice = prices.Min(x => x.Value);
                }

                // With no price known, nothing can be checked, and the next pass retries.
                if (minSellerPrice == decimal.Zero)
                    pricesUnknown = true;
                else if (!leftSE.VolumeIsGood(pSubscription.QP, amountToBuyWithoutFee, minSellerPrice))
                {
                    // The left exchange rejects the amount as too small. If the report reached the
                    // backend, the slot is refused. Otherwise it is retried later.
                    if (SendToBackend("[\"error\",{" + "\"status\":5002,\"name\":\"subscription_min_amount_error\",\"message\":\"Trading amount is less than the minimum amount allowed by the stockexchange\",\"qp\":\"" + pSubscription.QP + "\",\"stockexchange\":\"" + leftSE.ExchangeName + "\",\"amount\":" + subscriptionAmount + "}]"))
                        return false;
                    pricesUnknown = true;
                }
                else if (!rightSE.VolumeIsGood(pSubscription.QP, pSubscription.Amount, minSellerPrice))
                {
                    if (SendToBackend("[\"error\",{" + "\"status\":5002,\"name\":\"subscription_min_amount_error\",\"message\":\"Trading amount is less than the minimum amount allowed by the stockexchange\",\"qp\":\"" + pSubscription.QP + "\",\"stockexchange\":\"" + rightSE.ExchangeName + "\",\"amount\":" + subscriptionAmount + "}]"))
                        return false;
                    pricesUnknown = true;
                }
                else
                {
                    try
                    {
                        // What is left to sell is the amount minus the absolute volume already
                        // sold on the right.
                        decimal amountToSellWithoutFee = pSubscription.Amount - Math.Abs(QPItem.Orders.Where(i => i.ExchangeName == rightSE.ExchangeName && i.QP == pSubscription.QP).Sum(i => i.ExecutedVolume));
                        if (amountToSellWithoutFee > decimal.Zero)
                        {
                            // The else below belongs to the inner if, so pricesUnknown is set only
                            // when the insufficient-funds report could not be sent.
                            if (!rightSE.BalanceIsEnoughToSell(pureSymbol, amountToSellWithoutFee, minSellerPrice, out decimal availableAmount))
                                if (SendToBackend("[\"error\",{" + "\"status\":5001,\"name\":\"insufficient_funds_error\",\"message\":\"Account has insufficient balance for trading. Not enough funds\",\"qp\":\"" + pSubscription.QP + "\",\"stockexchange\":\"" + rightSE.ExchangeName + "\",\"amount\":" + subscriptionAmount + ",\"available\":\"" + availableAmount.ToString(CultureInfo.InvariantCulture) + "\"}]"))
                                    return false;
                                else
                                    pricesUnknown = true;
                        }

                        // What is left to buy is the amount minus the volume already bought on the
                        // left.
                        decimal amountToBuyWithFee = pSubscription.Amount - QPItem.Orders.Where(i => i.ExchangeName == leftSE.ExchangeName && i.QP == pSubscription.QP).Sum(i => i.ExecutedVolume);
                        if (amountToBuyWithFee > decimal.Zero)
                        {
                            string symbol = leftSE.GetSymbolToBuy(pureSymbol);
                            // The left account needs quote currency worth that volume at the price
                            // found above. The report adds the currency code to the available
                            // amount.
                            if (!leftSE.BalanceIsEnough(symbol, amountToBuyWithFee * minSellerPrice, out decimal availableAmount))
                                if (SendToBackend("[\"error\",{" + "\"status\":5001,\"name\":\"insufficient_funds_error\",\"message\":\"Account has insufficient balance for trading. Not enough funds\",\"qp\":\"" + pSubscription.QP + "\",\"stockexchange\":\"" + leftSE.ExchangeName + "\",\"amount\":" + subscriptionAmount + ",\"available\":\"" + availableAmount.ToString(CultureInfo.InvariantCulture) + " " + symbol + "\"}]"))
                                    return false;
                                else
                                    pricesUnknown = true;
                        }
                        // The slot is acknowledged only when no check in this or an earlier call
                        // left pricesUnknown set.
                        if (!pricesUnknown)
                            SendToBackend("[" + TRADE_SLOT_RECEIVED + ",[\"" + pSubscription.QP + "\"]]");
                    }
                    catch (Exception E)
                    {
                        // Any error leaves the check to be retried on the next pass.
                        pricesUnknown = true;
                        SayError(E, "CheckAmounts " + pSubscription.QP);
                    }
                }
            }
            return true;
        }

        private void ClearUnknownOrders()
        {
            // Drops orders that were sent as unknown, never filled and are not new.
            foreach (QPItem qp in  QPItem.Orders.Where(x=>x.UnknownOrderSent && x.ExecutedVolume == decimal.Zero && !x.IsNewbye).ToList())
                QPItem.Orders.Remove(qp);
        }
        /// <summary>
        /// Removes the order history for one QP, or for every QP when pQP is null. Each removal is
        /// saved through OrdersChanged.
        /// </summary>
        internal void ClearOrdersHistory(string pQP)
        {
            try
            {
                // The full list is logged before deleting, so the removed orders can still be read
                // in the log.
                Say("Deleting orders history " + pQP + "\n" + JsonSerialize.Serialize(QPItem.Orders));
                if (pQP == null)
                    QPItem.Orders.Clear();
                else
                {
                    // Blocks order placement while the list is being changed.
                    isLockedOrderCreation = true;
                    List<QPItem> lst = QPItem.Orders.Where(x => x.QP == pQP).ToList();
                    Say("Orders to delete: " + pQP + "\n" + JsonSerialize.Serialize(lst));
                    foreach (QPItem order in lst)
                        QPItem.Orders.Remove(order);
                }
                Say("Orders history deleted " + pQP);
            }
            catch (Exception e){SayError(e, "ClearOrdersHistory " + pQP + ": " + e.Message + " / " + e.InnerException);}
            // Cleared at the end of every call, including the null branch and after errors.
            isLockedOrderCreation = false;
        }
        /// <summary>
        /// Fetches the trade slots from the API and replaces the local subscription list with them.
        /// Async void, so errors only reach the log.
        /// </summary>
        internal async void RestoreSubscriptions()
        {
            try
            {
                // A GET, since there is no body. Throws on a non-success status, which is logged
                // below.
                RequestResult response = await ApiRequest("TradeSlotsURL");
                if (!response.Error)
                {
                    var oJson = JObject.Parse(response.Result);
                    // Only a body whose success field is true replaces the local list.
                    if (oJson.SelectToken("$.success").ToString().ToLower() == "true")
                    {
                        // Prices and balances are checked afresh for the new list.
                        pricesUnknown = false;
                        ObservableCollection<Subscription> items = JsonConvert.DeserializeObject<ObservableCollection<Subscription>>(oJson.SelectToken("$.result.items").ToString());
                        foreach (Subscription item in items)
                        {
                            // Every slot is acknowledged to the backend. Closing and deleting
                            // slots are marked for force-close, and the rest have their amounts
                            // checked.
                            SendToBackend("[" + TRADE_SLOT_RECEIVED + ",[\"" + item.QP + "\"]]");
                            if (item.Status == CLOSING || item.Status == DELETING) item.ExecutingForceClose = true;
                            if (!item.ExecutingForceClose) CheckAmounts(item);
                        }
                        // The list is swapped on the UI thread. Each clear and add fires
                        // SaveSubscriptions through the collection handler.
                        await Application.Current.Dispatcher.BeginInvoke(
                                                        new Action(() =>
                                                        {
                                                            Say("Start UserInfo.User.Subscriptions.Clear");
                                                            UserInfo.User.Subscriptions.Clear();
                                                            foreach (Subscription item in items)
                                                                UserInfo.User.Subscriptions.Add(item);
                                                            Say("Finish UserInfo.User.Subscriptions.Clear");
                                                        }));
                        // Makes sure the sync-time helper is running.
                        StartSyncTimeProcess();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "RestoreSubscriptions: " + ex.Message + " / " + ex.InnerException);
            }
        }

        internal bool IsDuplicateConnectionError()
        {
            bool result = false;
            // False when no duplicate_connection error was ever seen. Otherwise true for nine
            // minutes after the last one.
            if (duplicate_connection_time != DateTime.MinValue)
                result = (DateTime.Now - duplicate_connection_time).TotalMinutes < 9;
            return result;
        }
        /// <summary>
        /// Decides whether a QP may take new trades. Any sign of unfinished business, such as
        /// unfilled, new or unassigned orders, or an imbalance large enough to trade, blocks it. No
        /// orders at all means yes.
        /// </summary>
        internal bool CanContinueTrading(string pQP)
        {
            if (QPItem.Orders.Count > 0)
            {
                try
                {
                    // Any order for the QP with nothing executed yet blocks trading.
                    if (QPItem.Orders.Any(i => i.QP == pQP && i.ExecutedVolume == decimal.Zero))
                        return false;
                    // Any order flagged IsNewbye for the QP also blocks it.
                    if (QPItem.Orders.Any(i => i.QP == pQP && i.IsNewbye))
                        return false;
                    // So does an order with no QP on either of this QP's exchanges.
                    if (QPItem.Orders.Any(i => i.QP == null && pQP.Contains(i.ExchangeName)))
                        return false;

                    string exchLeft = pQP.Substring(0, 4);
                    decimal volLeft = QPItem.Orders.Where(i => i.QP == pQP && i.ExchangeName == exchLeft)
                                                    .Sum(i => i.ExecutedVolume);
                    // A net sell on the left, a negative sum, allows trading.
                    if (volLeft < decimal.Zero) return true;
                    string exchRight = pQP.Substring(5, 4);
                    // Right-side sells are negative, so negating gives the sold volume. A net buy
                    // on the right allows trading.
                    decimal volRight = -QPItem.Orders.Where(i => i.QP == pQP && i.ExchangeName == exchRight)
                                                  .Sum(i => i.ExecutedVolume);
                    if (volRight < decimal.Zero) return true;
                    // Example: bought 1.0 on the left and sold 0.7 on the right gives 0.3. If 0.3
                    // meets both exchanges' minimums, trading waits for CheckOrdersBalance to even
                    // it out.
                    decimal vol = Math.Abs(volLeft - volRight);
                    if (vol > decimal.Zero)
                    {
                        Dictionary<string, StockAPI> apis = GetAPIs();
                        string rightBidKey = "rightBid" + pQP;
                        string leftAskKey = "leftAsk" + pQP;
                        // Without both prices an imbalance cannot be judged, so trading is
                        // blocked.
                        if (CurrentPrices.ContainsKey(rightBidKey) && CurrentPrices.ContainsKey(leftAskKey))
                        {
                            if (apis[exchLeft].VolumeIsGood(pQP, vol, CurrentPrices[leftAskKey]) &&
                                apis[exchRight].VolumeIsGood(pQP, vol, CurrentPrices[rightBidKey]))
                                return false;
                        }
                        else return false;
                    }
                }
                catch (Exception E)
                {
                    log.Error(E,"CanContinueTrading: "+E.Message+" / "+E.InnerException);
                    return false;
                }
            }
            // Reached when there are no orders, no imbalance, or an imbalance too small to trade.
            return true;
        }
        internal void SaveSubscriptions()
        {
            // Reads the settings first, so the other keys in the file are kept.
            Dictionary<string, string> dic = Utils.LoadSettings();
            dic["subscriptions"] = JsonSerialize.Serialize(UserInfo.User.Subscriptions);
            Utils.SaveDic(dic, false);
        }
        internal async Task SendStatus(string pStatus)
        {
            // Resubscribes stale QPs before the status goes out. There is no await, so the method
            // runs synchronously.
            SubscribeToSpreads();
            ConnectAndSendToBackend("[\"stock_status\",{" + pStatus + "}]");
        }
        internal void SendDepositsWithdrawals(StockAPI pAPI)
        {
            // Each transfer is sent as its own update_transfer_txs message keyed by exchange name.
            // Nothing is sent while the backend socket is down.
            string[] txs = pAPI.GetDepositsWithdrawals();
            if (txs != null)
                foreach (string tx in txs)
                {
                    if (tx != null && wsBackend != null && wsBackend.IsAlive)
                        try
                        {
                            wsBackend.Send("[\"update_transfer_txs\",{\"" + pAPI.ExchangeName + "\": " + tx + "}]");
                        }
                        catch { }
                }
        }
        internal async Task SendBalances()
        {
            try
            {
                // Sent only when the first asset entry has balances.
                if (Balance.Assets.Count > 0)
                    if (Balance.Assets.First().Value.balances.Count > 0)
                    {
                        string str = JsonSerialize.Serialize(Balance.Assets);
                        ConnectAndSendToBackend("[\"balance_status\"," + str + "]");
                        // Cleared after the send attempt, even when the backend was unreachable.
                        Balance.Assets.Clear();
                    }
            }
            catch { }
        }

        // ReSharper disable once InconsistentNaming
        internal async Task<RequestResult> ApiRequest(string pConfigParamName, string pBody = null)
        {
            // Starts as an error, and only a response that does not begin with {"success":false
            // clears the flag. Without a token nothing is sent, and Result reads "Token is null
            // !".
            RequestResult result = new RequestResult {Error = true};
            try
            {
                AccessTokenResult accessToken = GetToken();
                if (accessToken.Token != null)
                {
                    string url = ConfigurationManager.ConnectionStrings[pConfigParamName].ConnectionString;
                    // A body makes the request a POST. Headers are set per request because
                    // apiClient is shared.
                    HttpRequestMessage request = new HttpRequestMessage(pBody == null ? HttpMethod.Get : HttpMethod.Post, url);
                    request.Headers.Add("authorization", accessToken.Token);
                    request.Headers.Add("user-agent", UserAgent());
                    request.Headers.Add("X-App-ID", Utils.GetAppID());
                    // A GET throws on a non-success status, and the catch below puts the message
                    // into Result.
                    if (pBody == null)
                        result.Result = await (await apiClient.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
                    else {
                        // A POST returns the body whatever the status, so the backend's JSON error
                        // text is kept.
                        request.Content = new StringContent(pBody, Encoding.UTF8, "application/json");
                        HttpResponseMessage httpResponse = await apiClient.SendAsync(request);
                        result.Result = await httpResponse.Content.ReadAsStringAsync();
                    }        
                    if(!result.Result.StartsWith(@"{""success"":false"))
                        result.Error = false;
                }
                else
                {
                    result.Result = "Token is null !";
                }
                // The request and the response text are written to the log and the UI.
                Say(pConfigParamName + " " + pBody + ">" + result.Result);
            }
            catch (Exception Ex)
            {
                // On any exception Result holds the message plus inner exception, and Error stays
                // true.
                result.Result = Ex.Message + " / " + Ex.InnerException;
                SayError(Ex, pConfigParamName + " " + pBody);
            }
            return result;
        }
        // ReSharper disable once InconsistentNaming
        internal async Task<string> GetCurrencies()
        {
            // Loads the list of currency codes from the API into Balance.Currencies. Returns the
            // raw response text, or null after an exception.
            try
            {
                // Cleared first, so a failed request leaves the set empty instead of stale.
                Balance.Currencies.Clear();
                RequestResult response = await ApiRequest("CurrenciesURL");
                if (!response.Error)
                {
                    JObject oJson = JObject.Parse(response.Result);
                    if (oJson.SelectToken("$.success").ToString().ToLower() == "true")
                    {
                        // The codes are read from result.items after success is confirmed.
                        Item[] items = JsonConvert.DeserializeObject<Item[]>(oJson.SelectToken("$.result.items").ToString());
                        foreach (Item item in items)
                            Balance.Currencies.Add(item.Code);
                    }
                }
                return response.Result;
            }
            catch (Exception E) { log.Error(E, "GetCurrencies: " + E.Message + " / " + E.InnerException); }
            return null;
        }
        /// <summary>
        /// Posts JSON to the token service under the given method name and returns the raw response
        /// text.
        /// </summary>
        internal async Task<string> PostJWTRequest(HttpClient _client, string _methodName, string _apikey, string _content)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string url = ConfigurationManager.ConnectionStrings["TokenURL"].ConnectionString + _methodName;
            // The client's default headers are rebuilt on each call, which is why this client is
            // used only for token requests.
            _client.DefaultRequestHeaders.Clear();
            _client.DefaultRequestHeaders.Add("X-Authorization", _apikey);
            _client.DefaultRequestHeaders.Add("user-agent", UserAgent());
            _client.DefaultRequestHeaders.Add("X-App-ID", Utils.GetAppID());
            StringContent content = new StringContent(_content);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            log.Info("========================================================");
            log.Info("Request: " + url);
            try
            {
                // The body is read whatever the HTTP status, and the caller judges the text.
                HttpResponseMessage response = await _client.PostAsync(url, content);
                log.Info("Request sent: " + _content);
                string message = await response.Content.ReadAsStringAsync();
                // ReSharper disable once InverseTernaryRepresentation
                if (message != null && !message.StartsWith("{\"success\":true,\"result\":{\"token\":\""))
                {
                    // Only non-token responses are logged, so issued tokens stay out of the log.
                    log.Info("Response: " + message);
                    // A body containing ":429}" puts the calling thread to sleep for a long fixed
                    // time before returning.
                    if (message.Contains(":429}")) Thread.Sleep(3600000);
                }
                return message;
            }
            catch(Exception E) {
                log.Error(E,"PostJWTRequest: " + E.Message + " / " + E.InnerException);
                // Rethrown as a plain Exception carrying only the message, so the inner exception
                // is not passed on.
                throw new Exception(E.Message);
            }
        }

        // ReSharper disable once InconsistentNaming
        internal Dictionary<string, StockAPI> GetAPIs()
        {
            // ReSharper disable once InvertIf
            if (APIs == null)
            {
                // Built once, on first call, from StockExchange.StockExchanges. Every exchange's
                // events are wired here a single time.
                APIs = new Dictionary<string, StockAPI>(StockExchange.StockExchanges.Count);
                foreach (StockExchange item in StockExchange.StockExchanges)
                {
                    // Keyed by exchange name. Two exchanges with the same name would make Add
                    // throw.
                    APIs.Add(item.Name, item.API);
                    // Fills and expiries from every exchange go to the handlers above.
                    item.API.OnTE += TradeExecuted;
                    item.API.OnOrderExpired += OrderExpired;
                    item.API.OnSystemMaintenance += delegate { SendSystemMaintenanceMessage(item.Name); };
                    item.API.OnMessage += delegate(object sender, StockAPI.StringEventArgs e)
                                            {
                                                // Zero amounts written as standalone 0.00000000 are
                                                // removed before the text is forwarded, with the
                                                // exchange entry as sender.
                                                e.Data = Regex.Replace(e.Data, @"\b0\.00000000\b", "");
                                                OnMessage?.Invoke(item, e);
                                            };
                    // ReSharper disable twice RedundantDelegateCreation
                    if(item.API is BinanceUtils) (item.API as BinanceUtils).OnSyncTimeError += delegate { SendSyncErrorMessage(item.Name); };
                    // BinanceUtils and BybitUtils can report clock errors, which lead to
                    // SendSyncErrorMessage for that exchange.
                    if (item.API is BybitUtils) (item.API as BybitUtils).OnSyncTimeError += delegate { SendSyncErrorMessage(item.Name); };
                }
            }
            return APIs;
        }

        internal void Reconnect(WebSocket pWS)
        {
            try
            {
                // Gets the token before taking the lock, so GetToken may sleep or block without
                // holding it.
                AccessTokenResult accessToken = GetToken();
                // Without a token nothing happens, and the socket stays as it was.
                lock (lockGetToken)
                    if (accessToken.Token != null)
                    {
                        // Both auth header names carry the same token, along with the user agent
                        // and app id.
                        pWS.CustomHeaders = new Dictionary<string, string>{
                            {"authorization", accessToken.Token },
                            {"X-Authorization", accessToken.Token},
                            {"user-agent", UserAgent() },
                            {"X-App-ID", Utils.GetAppID()}};
                        // Ping frames are raised as messages, which WsOnMessageFromBackend
                        // answers.
                        pWS.EmitOnPing = true;
                        pWS.Log.File = Utils.GetLogFile(DateTime.Today);
                        pWS.Log.Level = WebSocketSharp.LogLevel.Info;
                        pWS.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                        // Any existing connection is closed before connecting again with the new
                        // headers.
                        pWS.Close();
                        pWS.Connect();
                        Say(pWS.Url + ": " + pWS.IsAlive);
                        // CreateBackendConnection builds a socket only when wsBackend is null.
                        if (!pWS.IsAlive)
                            CreateBackendConnection();
                    }
            }
            catch (Exception e) { log.Error("Reconnect: " + e.Message + " / " + e.InnerException); }
        }
        /// <summary>
        /// Checks every open order on its exchange: records fills, cancels what is not fully
        /// filled, drops orders that never filled and pushes stats. Also runs the force-close and
        /// amount checks. Order placement is blocked throughout.
        /// </summary>
        internal void CheckOrdersToCancel()
        {
            isLockedOrderCreation = true;
            try
            {
                // Orders that never got a QP are dropped once they pass a fixed age in seconds.
                List<SolnoDex.models.QPItem> lst = SolnoDex.models.QPItem.Orders.Where(i => i.QP == null && i.Timestamp.AddSeconds(9999) < DateTime.Now).ToList();

                foreach (QPItem item in lst)
                    SolnoDex.models.QPItem.Orders.Remove(item);
                // Candidates are orders not fully filled, or with no fills, that are not new and
                // were not sent as unknown. The loop below acts only on the first group.
                lst = SolnoDex.models.QPItem.Orders.Where(i=>i.ExecutedVolume != i.OriginalVolume 
                                                ||  
                                                i.ExecutedVolume == decimal.Zero).Where(i=> !i.IsNewbye && !i.UnknownOrderSent).ToList();
                if (lst.Count() > 0)
                {
                    Dictionary<string, StockAPI> apis = GetAPIs();
                    foreach (QPItem i in lst)
                        if (i.ExecutedVolume != i.OriginalVolume)
                        {
                            StockAPI api = apis[i.ExchangeName];
                            try
                            {
                                // Asks the exchange how much of the order has executed.
                                decimal execVolume = api.OrderExecution(i);
                                if (execVolume != decimal.Zero && i.ExecutedVolume != execVolume)
                                {
                                    i.ExecutedVolume = execVolume;
                                    // Moving item 0 to 0 raises CollectionChanged, so
                                    // OrdersChanged saves the new executed volume.
                                    SolnoDex.models.QPItem.Orders.Move(0, 0);
                                }

                                // Anything not fully filled, or with no original volume, is
                                // cancelled.
                                if (execVolume != i.OriginalVolume || i.OriginalVolume == decimal.Zero)
                                    api.CancelOrder(i);
                                if (i.QP != null)
                                {
                                    // The order is settled, so the QP's partial-fill freeze is
                                    // lifted and its stats and summary are sent.
                                    lock (lockQPsWithPartialExecution)
                                        if (QPsWithPartialExecution.Contains(i.QP))
                                            QPsWithPartialExecution.Remove(i.QP);
                                    SendWAPrices(i.QP);
                                    SendTradeSummary(i.QP, i.SessionID);
                                }
                                // Dropped when nothing executed. An order with no QP is dropped
                                // when its stored executed volume is zero, whatever the exchange
                                // reported.
                                if (i.ExecutedVolume == decimal.Zero)
                                    if (execVolume == decimal.Zero || i.QP == null)
                                        SolnoDex.models.QPItem.Orders.Remove(i);
                            }
                            catch { }
                        }
                }
                // A position may have gone flat since the last check, which ends any pending
                // force-close.
                CheckForceClosing();
                // An earlier check could not finish, so every subscription is checked again, and
                // only then is the flag left clear.
                if (pricesUnknown)
                {
                    pricesUnknown = false;
                    if (UserInfo.User.Subscriptions != null)
                        foreach (Subscription s in UserInfo.User.Subscriptions)
                            CheckAmounts(s);
                }
                else
                {
                    // ReSharper disable once PossibleNullReferenceException
                    if (checkOrdersToCancelIterator++ == 8)
                    {
                        // The counter wraps after reaching 8, so on every ninth pass
                        // weighted-average prices go out for each subscription and pricesUnknown
                        // is set to force a fresh amount check on the next pass.
                        checkOrdersToCancelIterator = 0;
                        if (UserInfo.User.Subscriptions != null)
                            foreach (Subscription s in UserInfo.User.Subscriptions)
                                SendWAPrices(s.QP);
                        pricesUnknown = true;
                    }
                }

                // Partial-fill freezes are lifted at the end of every pass.
                lock (lockQPsWithPartialExecution)
                    QPsWithPartialExecution.Clear();
            }
            finally {isLockedOrderCreation = false;}
        }
        /// <summary>
        /// Evens out a lopsided position by trading the difference between net bought and net sold.
        /// Skipped while placement is locked or while any order has no QP.
        /// </summary>
        internal void CheckOrdersBalance()
        {
            // ReSharper disable once InvertIf
            if (!isLockedOrderCreation)
                //multiple-bounce case is not supported at the moment
                if (!SolnoDex.models.QPItem.Orders.Any(i=>i.QP == null))
                {
                    // Holds the lock for the whole method. The finally block releases it even on
                    // early return.
                    Dictionary<string, StockAPI> apis = GetAPIs();
                    isLockedOrderCreation = true;
                    try
                    {
                        // Only QPs whose orders are all not new and all have some execution are
                        // considered.
                        foreach (var item in SolnoDex.models.QPItem.Orders.GroupBy(i => i.QP
                                                                      ).Where(j => j.All(x => !x.IsNewbye) && !j.Any(x => x.ExecutedVolume == decimal.Zero)))
                        {
                            // The subscription must be active, not force-closing, and not in the
                            // middle of handling a tick.
                            Subscription subs = UserInfo.User.Subscriptions.FirstOrDefault(i => !i.ExecutingForceClose && i.Amount > decimal.Zero &&
                                                                                                i.QP == item.Key && !QPsInProcess.Contains(i.QP));
                            // ReSharper disable once PossibleNullReferenceException
                            if (subs?.QP == item.Key)
                            {
                                // A QP is balanced at most once a minute, since fills from the
                                // last attempt may still be arriving.
                                if (dicLastTriesPlaceOrder.ContainsKey(subs.QP))
                                {
                                    if ((DateTime.Now - dicLastTriesPlaceOrder[subs.QP]).TotalMinutes < 1) continue;
                                    dicLastTriesPlaceOrder[subs.QP] = DateTime.Now;
                                }
                                else dicLastTriesPlaceOrder.Add(subs.QP, DateTime.Now);

                                subs.TradeStatus = null;
                                bool leftSold = false;
                                bool rightBought = false;
                                // Orders on the exchange that begins the QP are left-side. All
                                // others are right-side.
                                List<QPItem> leftList = item.Where(i => i.QP.StartsWith(i.ExchangeName)).ToList();
                                decimal leftVol = leftList.Sum(i => i.ExecutedVolume);

                                // A negative left sum means the left side ended up net selling.
                                if (leftVol < decimal.Zero) leftSold = true;
                                List<QPItem> rightList = item.Where(i => !i.QP.StartsWith(i.ExchangeName)).ToList();
                                // Negated, so right-side sells count as positive volume.
                                decimal rightVol = -rightList.Sum(i => i.ExecutedVolume);
                                if (rightVol < decimal.Zero)
                                {
                                    // If both sides are reversed, the right side is treated as
                                    // zero. Otherwise a net buy on the right is noted.
                                    if (leftSold) rightVol = decimal.Zero;
                                    else rightBought = true;
                                }

                                // Positive means more was bought than sold, so the surplus is
                                // sold. Negative means the shortfall is bought.
                                decimal vol = leftVol - rightVol;
                                // ReSharper disable once RedundantAssignment
                                QPItem lastOrder;
                                if (vol > decimal.Zero)
                                {
                                    string rightBidKey = "rightBid" + item.Key;
                                    if (CurrentPrices.ContainsKey(rightBidKey))
                                    {
                                        decimal p = CurrentPrices[rightBidKey];
                                        if (p > decimal.Zero)
                                        {
                                            string exchSell = item.Key.Substring(5, 4);
                                            if (!rightBought)
                                            {
                                                // When the current right bid is more than MinSpread
                                                // percent below the last left fill price, the
                                                // surplus is sold back on the left at its bid.
                                                // Example: last buy 100, right bid 98 gives 2
                                                // percent, which is over a MinSpread of 1.
                                                lastOrder = leftList.LastOrDefault();
                                                if (lastOrder != null && lastOrder.Price > decimal.Zero &&
                                                    100 * (lastOrder.Price - p) / lastOrder.Price > subs.MinSpread)
                                                {
                                                    exchSell = item.Key.Substring(0, 4);
                                                    p = CurrentPrices["leftBid" + item.Key];
                                                }
                                            }
                                            Say(item.Key + ": making volumes equal. Bought=" + leftVol + ", sold=" + rightVol + ". Trying to sell at " + exchSell + " with " + p);
                                            if (apis[exchSell].VolumeIsGood(item.Key, vol, p))
                                            {
                                                string pureSymbol = item.Key;
                                                // The BITF exchange is given the symbol part only,
                                                // for example "BTC_USD" from "BNNC_BITF-BTC_USD".
                                                if (exchSell == "BITF") pureSymbol = pureSymbol.Substring(10);
                                                // Short balance with some coin available reduces the
                                                // sale to what is held. With nothing available, the
                                                // full volume is sent.
                                                if (!apis[exchSell].BalanceIsEnoughToSell(pureSymbol, vol, p, out decimal availAmount))
                                                    if (availAmount > decimal.Zero)
                                                    {
                                                        vol = availAmount;
                                                        if (!apis[exchSell].VolumeIsGood(item.Key, vol, p))
                                                        {
                                                            Say(exchSell + ": not good volume " + vol + " " + item.Key + ". Sell is impossible.");
                                                            // The return ends the whole method, so any other QPs
                                                            // waiting for balancing are left for the next call.
                                                            return;
                                                        }
                                                    }
                                                apis[exchSell].Sell(item.Key, vol, p);
                                            }
                                            else Say(exchSell + ": not good volume " + vol + " " + item.Key + ". Sell is impossible.");
                                        }
                                    }
                                }
                                else if (vol < decimal.Zero)
                                {
                                    string leftAskKey = "leftAsk" + item.Key;
                                    if (CurrentPrices.ContainsKey(leftAskKey))
                                    {
                                        decimal p = CurrentPrices[leftAskKey];
                                        if (p > decimal.Zero)
                                        {
                                            // Shortfall is bought on the left at its ask, unless
                                            // that ask is more than MinSpread percent above the
                                            // last right fill price, in which case it is bought on
                                            // the right at its ask.
                                            string exchBuy = item.Key.Substring(0, 4);
                                            if (!leftSold)
                                            {
                                                lastOrder = rightList.LastOrDefault();
                                                if (lastOrder != null && lastOrder.Price > decimal.Zero &&
                                                    100 * (p - lastOrder.Price) / p > subs.MinSpread)
                                                {
                                                    exchBuy = item.Key.Substring(5, 4);
                                                    p = CurrentPrices["rightAsk" + item.Key];
                                                }
                                            }
                                            Say(item.Key + ": making volumes equal. Sold=" + rightVol + ", bought=" + leftVol + ". Trying to buy at " + exchBuy + " with " + p);
                                            // The volume check divides by the exchange's
                                            // pure-volume multiplier. The order itself uses the
                                            // undivided volume.
                                            if (apis[exchBuy].VolumeIsGood(item.Key, -vol / apis[exchBuy].GetPureVolumeMultiplier(), p))
                                                apis[exchBuy].Buy(item.Key, -vol, p);
                                            else Say(exchBuy + ": not good volume " + -vol + " " + item.Key + ". Buy is impossible.");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    finally { isLockedOrderCreation = false; }
                }
        }
        /// <summary>
        /// Any change to the order list rewrites the orders entry in settings and resets
        /// TradeStatus on active subscriptions.
        /// </summary>
        internal void OrdersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Dictionary<string, string> dic = Utils.LoadSettings();
            dic["orders"] = JsonSerialize.Serialize(QPItem.Orders);
            Utils.SaveDic(dic, false);
            SetStatus();
        }
        internal void SubscribeToSpreads()
        {
            // Builds the API list first, because the filter below looks up both exchanges by their
            // QP codes.
            var apis = GetAPIs();
            try
            {
                // Only active slots with no tick for over 99 seconds and both exchanges connected
                // are resubscribed.
                foreach (Subscription subscription in UserInfo.User.Subscriptions.Where(i=>i.QP != null && i.Amount > decimal.Zero && 
                    (DateTime.Now - i.LastMessageTime).TotalSeconds > 99 && apis[i.QP.Substring(0, 4)].Connected && 
                    apis[i.QP.Substring(5, 4)].Connected).ToList())
                {
                    // A dead socket is reconnected, and authorization must be confirmed again.
                    if (!wsBrirera.IsAlive)
                    {
                        wsBrireraAuthorized = false;
                        Reconnect(wsBrirera);
                    }
                    else
                    {
                        // A live socket that has sent nothing for this slot in over five minutes
                        // is reconnected too.
                        if ((DateTime.Now - subscription.LastMessageTime).TotalMinutes > 5)
                            Reconnect(wsBrirera);
                    }
                    // Authorization arrives later through WsOnMessageFromSpreads, so the method
                    // stops here and a later call sends the subscriptions.
                    if (!wsBrireraAuthorized || !wsBrirera.IsAlive) return;

                    // Sends ["subscribe","<QP>"]. Ticks for the QP then arrive in
                    // WsOnMessageFromSpreads.
                    wsBrirera.SendAsync("[\"subscribe\",\"" + subscription.QP + "\"]", null);
                }
            }
            catch (Exception E)
            {
                SayError(E, "SubscribeToSpreads: " + E.Message + " / " + E.InnerException);
            }
        }

        public void Dispose()
        {
            httpClient?.Dispose();
            apiClient?.Dispose();
            DisposeWS(wsBackend);
            DisposeWS(wsBrirera);
            // The class has no finalizer, so this only tells the runtime there is nothing left to
            // finalize.
            GC.SuppressFinalize(this);
        }
    }
}
