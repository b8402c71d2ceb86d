/*
 * Runs a console loop that sets the Windows clock from UTC millisecond timestamps received over a
 * named pipe, and keeps the W32Time service configured to sync with time.windows.com. Main first
 * calls SetTime with a year-1 value, which skips the clock change and only applies the registry,
 * service and w32tm steps. Each pipe message then goes through SetTime, which sets the clock only
 * for years after 2019 and always repeats the w32tm configuration. StartService is shared by those
 * steps and reports errors to the console instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using Microsoft.Win32;
using System.Threading;

namespace setsynctime
{
    class Program
    {
        /// <summary>
        /// Fields are all 16-bit and in the order the Win32 SYSTEMTIME layout expects, since the
        /// struct is passed by reference to SetSystemTime.
        /// </summary>
        public struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        /// <summary>
        /// Returns false on failure; SetLastError lets the error code be read afterwards through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetSystemTime([In] ref SYSTEMTIME st);

        static void StartService(string serviceName)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                // The start type is switched to automatic through the W32Time registry key,
                // whatever serviceName is passed.
                if (sc.StartType != ServiceStartMode.Automatic)
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\W32Time", true))
                        key.SetValue("Start", 2);

                // Start is only requested, not awaited, so the service may still be starting when
                // the call returns.
                if (sc.Status != ServiceControllerStatus.Running)

                {
                    sc.Start();
                    Console.WriteLine("Служба была успешно запущена!");
                }
                else
                    Console.WriteLine("Служба уже запущена!");


            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// pDateTime must already be UTC, because SetSystemTime takes UTC fields; wDayOfWeek is
        /// left at zero.
        /// </summary>
        static void SetTime(DateTime pDateTime)
        {
            try
            {
                // At startup DateTime.MinValue has year 1, so the clock is left alone and only the
                // later configuration runs.
                if (pDateTime.Year > 2019)
                {
                    SYSTEMTIME st = new SYSTEMTIME
                    {
                        wYear = Convert.ToInt16(pDateTime.Year),
                        wMonth = Convert.ToInt16(pDateTime.Month),
                        wDay = Convert.ToInt16(pDateTime.Day),
                        wHour = Convert.ToInt16(pDateTime.Hour),
                        wMinute = Convert.ToInt16(pDateTime.Minute),
                        wSecond = Convert.ToInt16(pDateTime.Second),
                        wMilliseconds = Convert.ToInt16(pDateTime.Millisecond)
                    };
                    SetSystemTime(ref st);
                }

                Console.WriteLine("Setting registry key...");

                // The key is opened with full control so the value can be written; a missing key
                // makes key null and the outer catch reports it.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\services\W32Time\TimeProviders\NtpClient\", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl))

                {
                    key.SetValue("SpecialPollInterval", 3600, RegistryValueKind.DWord);
                }

                Console.WriteLine("Starting W32Time service...");
                StartService("W32Time");

                Console.WriteLine("w32tm /register");
                using (Process p = Process.Start("w32tm", @"/register")) p.WaitForExit();

                Console.WriteLine("Starting W32Time service...");
                StartService("W32Time");

                Console.WriteLine("w32tm /config /syncfromflags:manual /manualpeerlist:time.windows.com");
                using (Process p = Process.Start("w32tm", @"/config /syncfromflags:manual /manualpeerlist:time.windows.com")) p.WaitForExit();

                Console.WriteLine("w32tm /config /update");
                using (Process p = Process.Start("w32tm", @"/config /update")) p.WaitForExit();

                Console.WriteLine("w32tm /resync");
                using (Process p = Process.Start("w32tm", @"/resync")) p.WaitForExit();

                Console.WriteLine("w32tm /resync");
                // This second resync is started without waiting for it to finish.
                Process.Start("w32tm", @"/resync").Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + " / " + e.InnerException);
            }
        }

        static void Main()
        {
            try
            {
                SetTime(DateTime.MinValue);

                // Builtin Users get read/write access so processes without administrator rights
                // can send timestamps.
                PipeSecurity pipeSecurity = new PipeSecurity();
                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

                while (true)
                {
                    // One instance at a time, inbound only; a fresh server is created after each
                    // client is handled.
                    using (NamedPipeServerStream pipeServer = new NamedPipeServerStream("PipesOfValmelio", PipeDirection.In, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, pipeSecurity))
                    {
                        pipeServer.WaitForConnection();

                        using (StreamReader reader = new StreamReader(pipeServer))
                        {
                            string unixTime = reader.ReadLine();
                            if (!string.IsNullOrEmpty(unixTime))
                            {
                                Console.WriteLine(DateTime.Now.ToString() + ": " + unixTime);

                                // The range check keeps FromUnixTimeMilliseconds from throwing;
                                // for example "0" gives year 1970, which passes here but is below
                                // 2020, so SetTime skips the clock and only reruns w32tm.
                                if (long.TryParse(unixTime, out long unixMilliseconds) && unixMilliseconds >= DateTimeOffset.MinValue.ToUnixTimeMilliseconds() && unixMilliseconds <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
                                {
                                    DateTime dt = DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime;
                                    Console.WriteLine(DateTime.Now.ToString() + ": " + dt.ToString());

                                    SetTime(dt);
                                }
                            }
                        }
                        // The pause runs before the pipe is disposed, so clients that connect
                        // during it wait for the next instance.
                        Thread.Sleep(2000);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            // Reached only after an exception leaves the loop; it keeps the console open until
            // "exit" is typed.
            do { } while (Console.ReadLine() != "exit");
        }
    }
}
