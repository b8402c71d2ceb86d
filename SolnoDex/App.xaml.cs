/*
 * Runs the app's background work: on startup it loads the tray icon and starts a thread that calls
 * StockExchange.CheckExchanges in an endless loop, and on exit it disposes the tray icon.
 */
using NLog;
using SolnoDex.models;
using System;
using System.Threading;
using System.Windows;

namespace SolnoDex
{
    public partial class App : Application
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Utils.LoadIcon();
            // IsBackground lets the process end at shutdown even though this thread never leaves
            // its loop.
            new Thread(RunEngine) { IsBackground = true }.Start();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // The ?. skips disposal when no tray icon was set.
            Utils.NotifyIcon?.Dispose();
        }

        /// <summary>
        /// A pass of the engine every 30 seconds; a failed pass is logged and the next one comes.
        /// </summary>
        private static void RunEngine()
        {
            while (true)
            {
                try
                {
                    StockExchange.CheckExchanges();
                }
                catch (Exception ex)
                {
                    log.Error(ex, "CheckExchanges: " + ex.Message + " / " + ex.InnerException);
                }
                Thread.Sleep(30000);
            }
        }
    }
}
