/*
 * Static helpers for the desktop app: tray icon setup and status display, an autostart registry
 * value, an uninstall entry tweak, and a per-user settings store. The tray icon's Tag holds a
 * small status state that SetTrayIcon, SetDisabledIco and ApiKeyNotActivated read and change on
 * the icon's dispatcher. Settings are a string dictionary, written by SaveDic with BinaryFormatter
 * and DataProtection.Protect to a .cfg file in the app-data folder plus timestamped backups.
 * LoadSettings reverses this with a type-restricting binder, retries, prunes old backups and,
 * after repeated failures, promotes the newest backup. settingsFileBytes caches the last bytes
 * written or read and is shared by both.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Controls;
using System.Windows;
using System.Drawing;
using SolnoDex.models;
using System.Threading;
using SolnoDex.Views;
using System.Windows.Media;
using Application = System.Windows.Application;
using System.Security;
using NLog;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Reflection;
using Type = System.Type;

namespace SolnoDex
{
    internal static class Utils
    {
        /// <summary>
        /// Held only around reads and writes of the main settings file, not around whole load or
        /// save operations.
        /// </summary>
        private static readonly object lockSettingsFile = new object();
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stays null until LoadIcon runs; the other icon helpers swallow the resulting exception
        /// if it is still null.
        /// </summary>
        internal static TaskbarIcon NotifyIcon = null;

        private sealed class SettingsBinder : SerializationBinder
        {
            /// <summary>
            /// The only types the settings dictionary may contain, including the default string
            /// comparer the dictionary serializes with it.
            /// </summary>
            private static readonly Type[] allowedTypes = new Type[]
            {
                typeof(Dictionary<string, string>),
                typeof(KeyValuePair<string, string>),
                typeof(KeyValuePair<string, string>[]),
                EqualityComparer<string>.Default.GetType()
            };

            /// <summary>
            /// Any type outside the list, or one that cannot be resolved, throws
            /// SerializationException, which LoadSettings catches and counts as a failed attempt.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !allowedTypes.Contains(type))
                {
                    throw new SerializationException("Unexpected type in settings: " + typeName);
                }
                return type;
            }
        }

        /// <summary>
        /// The file to save to is always the app-data one; the file to load from may instead be the
        /// copy beside the program.
        /// </summary>
        private static string GetSettingsFile(bool pForSaving=false)
        {
            string fileName = Assembly.GetExecutingAssembly().GetName().Name + ".cfg";
            string userFile = GetAppDataDir() + fileName;
            try
            {
                if (!pForSaving)
                {
                    // Only the first characters are compared, i.e. the drive letters; the program
                    // folder is considered only when it lies on another drive.
                    if (AppDomain.CurrentDomain.BaseDirectory[0] != userFile[0])
                    {
                        string AppDirFileName = AppDomain.CurrentDomain.BaseDirectory + fileName;
                        // The program-folder copy wins only when both files exist and it is newer,
                        // which happens after SaveDic wrote there because the app-data drive was
                        // full.
                        if (File.Exists(AppDirFileName) && File.Exists(userFile) && File.GetLastWriteTime(userFile) < File.GetLastWriteTime(AppDirFileName))
                        {
                            userFile = AppDirFileName;
                        }
                    }
                }
            }
            catch
            {
            }
            return userFile;
        }

        /// <summary>
        /// Set by SaveDic after protecting and by LoadSettings after reading; LoadSettings reuses
        /// it instead of rereading the file while it is non-empty.
        /// </summary>
        private static byte[] settingsFileBytes = null;

        private static System.Windows.Controls.MenuItem AddMenuItem(string pHeader, RoutedEventHandler pOnClick)
        {
            System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem() { Header = pHeader };
            item.Click += pOnClick;
            return item;
        }

        /// <summary>
        /// Shows the main window and its taskbar button again; the Settings menu item uses the same
        /// handler.
        /// </summary>
        private static void NotifyIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.MainWindow.Visibility = Visibility.Visible;
            System.Windows.Application.Current.MainWindow.ShowInTaskbar = true;
        }

        /// <summary>
        /// Runs once per install: after the batch file exists it returns early. Any failure, such
        /// as a missing uninstall key, is swallowed.
        /// </summary>
        private static void SetAddRemoveProgramsIcon()
        {
            try
            {
                string iconPath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "resources", "icon.ico");
                if (!System.IO.File.Exists(iconPath))
                {
                    return;
                }
                string uninstallBat = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "resources", "uninstall.bat");
                if (!File.Exists(uninstallBat))
                {
                    using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        // Only the first uninstall entry whose display name contains the fixed
                        // text is changed; the loop stops after it.
                        foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                        {
                            using RegistryKey displayNameKey = uninstallKey.OpenSubKey(subKeyName, true);
                            object displayName = displayNameKey.GetValue("DisplayName");
                            Console.WriteLine(displayName);
                            if (displayName == null || !displayName.ToString().Contains("VALMELIO TRADING BOT"))
                            {
                                continue;
                            }
                            displayNameKey.SetValue("DisplayIcon", iconPath);
                            // The batch ends the running process, removes the autostart value
                            // written by LoadIcon, runs the per-user application maintenance
                            // command and deletes the program folder.
                            using (StreamWriter writer = new StreamWriter(uninstallBat))
                            {
                                writer.WriteLine("taskkill /F /IM SolnoDex.exe");
                                writer.WriteLine(@"reg delete HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run /v NORNEVAN /f");
                                writer.WriteLine(@"rundll32.exe dfshim.dll,ShArpMaintain SolnoDex.application, Culture=neutral, PublicKeyToken=0000000000000000, processorArchitecture=msil");
                                writer.WriteLine("rd /S /Q \"" + System.Windows.Forms.Application.StartupPath + "\"");
                            }
                            displayNameKey.SetValue("UninstallString", "\"" + uninstallBat + "\"");
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Restores the normal icon and clears the status only if a status is set; queued
        /// asynchronously, so it returns before the change happens.
        /// </summary>
        internal static void SetTrayIcon()
        {
            try
            {
                NotifyIcon.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (NotifyIcon.Tag != null)
                    {
                        NotifyIcon.Tag = null;
                        NotifyIcon.Icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/SolnoDex;component/resources/icon.ico")).Stream);
                    }
                }));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Runs synchronously on the icon's dispatcher. Tag "2" marks the disabled state, so
        /// repeated calls show the balloon and log only once until the Tag changes.
        /// </summary>
        internal static void SetDisabledIco()
        {
            try
            {
                NotifyIcon.Dispatcher.Invoke(new Action(() =>
                {
                    if ((string)NotifyIcon.Tag != "2")
                    {
                        NotifyIcon.Tag = "2";
                        NotifyIcon.ShowBalloonTip("NORNEVAN", "Subscription ended", BalloonIcon.Warning);
                        NotifyIcon.Icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/SolnoDex;component/resources/logo_grey_53x53.ico")).Stream);
                        log.Warn("Subscription ended");
                    }
                }));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Counts consecutive calls through Tag and reports true only on the third: from null, the
        /// first call sets "1", the second "0", the third shows the error, disables the icon (Tag
        /// "2") and returns true. A further call starts again at "1", and SetTrayIcon resets the
        /// count to null.
        /// </summary>
        internal static bool ApiKeyNotActivated()
        {
            bool result = false;
            try
            {
                // Invoke rather than BeginInvoke, because result must be set before the method
                // returns; any exception leaves it false.
                NotifyIcon.Dispatcher.Invoke(new Action(() =>
                {
                    string appStatus = (string)NotifyIcon.Tag;
                    if (appStatus != "0" && appStatus != "1")
                    {
                        NotifyIcon.Tag = "1";
                        return;
                    }
                    else if (appStatus != "0")
                    {
                        NotifyIcon.Tag = "0";
                        return;
                    }
                    NotifyIcon.ShowBalloonTip("VALMELIO", "Make sure the API key is activated and system time is set correctly", BalloonIcon.Error);
                    SetDisabledIco();
                    log.Warn("Make sure the API key is activated and system time is set correctly");
                    result = true;
                }));
            }
            catch
            {
            }
            return result;
        }
        /// <summary>
        /// Must run before the other icon helpers, which assume NotifyIcon is set.
        /// </summary>
        internal static void LoadIcon()
        {
            log.Info("=Starting nornevan=");
            // Registers the program under the current user's Run key with an -autostart argument,
            // replacing any earlier value.
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\", true))
            {
                rk.SetValue("NORNEVAN", "\"" + Assembly.GetExecutingAssembly().Location + "\" -autostart");
            }

            log.Info("Initializing notify icon...");
            NotifyIcon = new TaskbarIcon()
            {
                ToolTipText = "VALMELIO",
                MenuActivation = PopupActivationMode.LeftOrRightClick,
            };
            // When hosted in a browser the icon stays hidden and no menu is built.
            if (BrowserInteropHelper.IsBrowserHosted)
            {
                NotifyIcon.Visibility = Visibility.Hidden;
            }
            else
            {
                log.Info("Initializing notify icon menu...");
                NotifyIcon.Icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/SolnoDex;component/resources/icon.ico")).Stream);
                NotifyIcon.TrayMouseDoubleClick += new RoutedEventHandler(NotifyIcon_TrayMouseDoubleClick);
                NotifyIcon.ContextMenu = new System.Windows.Controls.ContextMenu();
                NotifyIcon.ContextMenu.Items.Add(AddMenuItem("Settings", new RoutedEventHandler(NotifyIcon_TrayMouseDoubleClick)));
                NotifyIcon.ContextMenu.Items.Add(AddMenuItem("Exit", new RoutedEventHandler((object sender, RoutedEventArgs e) =>
                {
                    FancyBalloon fb = new FancyBalloon() { BalloonText = "VALMELIO" };
                    // An order counts as open when its executed volume differs from its original
                    // volume and no unknown-order request was sent for it; only then does
                    // confirming the exit balloon show a second warning balloon.
                    if (QPItem.Orders.Any(i => i.ExecutedVolume != i.OriginalVolume && !i.UnknownOrderSent))
                    {
                        fb.OnYes += new EventHandler((object snder, EventArgs ev) =>
                        {
                            FancyBalloon openOrdersBalloon = new FancyBalloon() { BalloonText = "There are OPEN orders!" };
                            NotifyIcon.ShowCustomBalloon(openOrdersBalloon, PopupAnimation.Slide, 4000);
                        });
                    }
                    NotifyIcon.ShowCustomBalloon(fb, System.Windows.Controls.Primitives.PopupAnimation.Slide, 4000);
                })));
            }
            log.Info("Decimal separator=" + Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            // Idle connections are closed after 4000 ms, and at most 8 connections are kept per
            // endpoint.
            System.Net.ServicePointManager.MaxServicePointIdleTime = 4000;
            System.Net.ServicePointManager.DefaultConnectionLimit = 8;
            SetAddRemoveProgramsIcon();
            log.Info("Application started.");
        }

        /// <summary>
        /// Serializes once, then makes up to 9 write attempts; any exception retries after a
        /// growing pause, and the first attempt that gets past the writes ends the loop.
        /// </summary>
        internal static void SaveDic(Dictionary<string, string> pDic, bool pShowBalloon = true)
        {
            var binFormatter = new BinaryFormatter();
            var mStream = new MemoryStream();
            binFormatter.Serialize(mStream, pDic);
            for (int i = 0; i < 9; i++)
            {
                try
                {
                    string sf = GetSettingsFile(true);
                    // Caching the protected bytes lets the next LoadSettings use them without
                    // reading the file back.
                    settingsFileBytes = DataProtection.Protect(mStream.ToArray());
                    // The first three characters give the drive root, e.g. "C:\".
                    string disk = sf.Substring(0, 3);
                    DriveInfo drv = new DriveInfo(disk);
                    if (settingsFileBytes.Length < drv.AvailableFreeSpace)
                    {
                        lock (lockSettingsFile)
                        {
                            File.WriteAllBytes(sf, settingsFileBytes);
                        }
                        // The timestamped backup is written only if there is room for a second
                        // copy as well; LoadSettings later prunes these and falls back to them.
                        if (settingsFileBytes.Length < drv.AvailableFreeSpace - settingsFileBytes.Length)
                        {
                            File.WriteAllBytes(sf + "_" + DateTime.Now.Ticks.ToString(), settingsFileBytes);
                        }
                        if (pShowBalloon && NotifyIcon != null)
                        {
                            NotifyIcon.ShowBalloonTip("Saving", "Settings were saved...", BalloonIcon.Info);
                        }
                    }
                    else
                    {
                        // Out of space: the copy goes beside the program if that is on another
                        // drive with room, which GetSettingsFile then prefers while it is newer.
                        // The error is logged and shown either way.
                        string programDisk = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3);
                        if (programDisk != disk)
                        {
                            DriveInfo programDrive = new DriveInfo(programDisk);
                            if (settingsFileBytes.Length < programDrive.AvailableFreeSpace)
                            {
                                lock (lockSettingsFile)
                                {
                                    File.WriteAllBytes(AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.GetFileName(sf), settingsFileBytes);
                                }
                            }
                        }
                        string err = "!!! NOT ENOUGH SPACE ON " + disk;
                        log.Error(err);
                        NotifyIcon?.ShowBalloonTip("Saving", err, BalloonIcon.Error);
                    }
                    break;
                }
                catch
                {
                }
                // Pauses grow by 10 ms per attempt, from 90 ms to 170 ms.
                System.Threading.Thread.Sleep((i + 9) * 10);
            }
        }

        /// <summary>
        /// Creates the folder if missing and returns it with a trailing separator, so callers
        /// append file names directly.
        /// </summary>
        internal static string GetAppDataDir()
        {
            string appData = System.Environment.ExpandEnvironmentVariables("%AppData%");
            string dir = appData + System.IO.Path.DirectorySeparatorChar.ToString() + Assembly.GetExecutingAssembly().GetName().Name;
            System.IO.Directory.CreateDirectory(dir);
            dir = dir + System.IO.Path.DirectorySeparatorChar.ToString();
            return dir;
        }
        /// <summary>
        /// Also fills numbered slots 0 to 8 with the same key and secret, but only slots that do
        /// not exist yet; filled slots keep their earlier values while the unnumbered entries are
        /// always overwritten.
        /// </summary>
        internal static void SaveNornevanApiKey(string pKey, string pSecret)
        {
            Dictionary<string, string> dic = LoadSettings();
            dic["NORNEVANAPIKEY"] = pKey;
            dic["SECRETNORNEVANAPIKEY"] = pSecret;
            for (int i = 0; i < 9; i++)
            {
                string key = "NORNEVANAPIKEY" + i;
                if (!dic.ContainsKey(key))
                {
                    dic[key] = pKey;
                    dic["SECRETNORNEVANAPIKEY" + i] = pSecret;
                }
            }
            SaveDic(dic);
        }
        /// <summary>
        /// Creates and saves a new GUID on first use, so later calls return the same value while
        /// the settings survive.
        /// </summary>
        internal static string GetAppID()
        {
            var dic = LoadSettings();
            if (!dic.ContainsKey("ID"))
            {
                dic.Add("ID", Guid.NewGuid().ToString());
                Utils.SaveDic(dic);
            }
            return dic["ID"];
        }
        internal static void RemoveSettings(string pPrefix)
        {
            var dic = LoadSettings();
            if (dic != null)
            {
                // ToList copies the matches first, because removing from a dictionary while
                // enumerating it throws.
                foreach (var item in dic.Where(k => k.Key.StartsWith(pPrefix)).ToList())
                {
                    dic.Remove(item.Key);
                }
            }
            Utils.SaveDic(dic);
        }
        /// <summary>
        /// Returns an empty dictionary when the settings file does not exist or nothing can be
        /// read; in that case the backups are not consulted.
        /// </summary>
        internal static Dictionary<string, string> LoadSettings()
        {
            string file = GetSettingsFile();
            if (File.Exists(file))
            {
                for (int i = 0; i < 9; i++)
                {
                    try
                    {
                        // Cached bytes, from a save or an earlier load, are used without touching
                        // the disk.
                        if (settingsFileBytes == null || settingsFileBytes.Length == 0)
                        {
                            lock (lockSettingsFile)
                            {
                                settingsFileBytes = File.ReadAllBytes(file);
                            }
                        }
                        if (settingsFileBytes.Length > 0)
                        {
                            byte[] b = DataProtection.Unprotect(settingsFileBytes);
                            // A null result from unprotecting counts as a failed attempt.
                            if (b != null)
                            {
                                var mStream = new MemoryStream();
                                var binFormatter = new BinaryFormatter();
                                binFormatter.Binder = new SettingsBinder();

                                mStream.Write(b, 0, b.Length);
                                mStream.Position = 0L;

                                var result = binFormatter.Deserialize(mStream) as Dictionary<string, string>;
                                string[] allFiles = Directory.GetFiles(GetAppDataDir(), "*.cfg_*");
                                // Backup names end in tick counts of the same length, so a sorted
                                // array is oldest first; above 9 backups the oldest are deleted,
                                // leaving 7. E.g. 12 backups delete 5.
                                if (allFiles != null && allFiles.Length > 9)
                                {
                                    Array.Sort(allFiles);
                                    for (int k = 0; k < allFiles.Length - 7; k++)
                                    {
                                        File.Delete(allFiles[k]);
                                    }
                                }
                                return result;
                            }
                        }
                    }
                    catch
                    {
                    }
                    // The next attempt reads the file again rather than the same cached bytes.
                    settingsFileBytes = null;
                    // Waits 100 ms, then 20 ms longer per attempt, up to 260 ms.
                    System.Threading.Thread.Sleep(100 + 20 * i);
                }
                try
                {
                    string[] allFiles = Directory.GetFiles(GetAppDataDir(), "*.cfg_*");
                    if (allFiles != null && allFiles.Length > 0)
                    {
                        if (allFiles.Length > 1)
                        {
                            Array.Sort(allFiles);
                        }
                        // After 9 failed attempts the newest backup replaces the main file and
                        // loading starts again; each round consumes one backup, until one loads or
                        // none remain.
                        int i = allFiles.Length - 1;
                        File.Delete(file);
                        File.Move(allFiles[i], file);
                        settingsFileBytes = null;
                        return LoadSettings();
                    }
                }
                catch
                {
                }
            }
            // Also reached when promoting a backup throws.
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// One log file per day, named in yyyy-MM-dd form, in the app-data folder.
        /// </summary>
        internal static string GetLogFile(DateTime pDate)
        {
            return GetAppDataDir() + pDate.ToString("yyyy-MM-dd") + ".log";
        }
    }
}
