using System;
using System.Diagnostics;
using System.Threading;
using TradingPlatformCommons;

namespace WlmTrader.Common
{
    /// <summary>
    /// Settings and handlers shared by the client, its OTC library and the position engines.
    /// </summary>
    public static class Constants
    {
        public const string VERSION_NUMBER = "18.12.01.01";

        // folder under the user's application data that holds the logs
        public static string AppdataFolder = "Lanverel";

        /// <summary>
        /// Set by the client's static constructor before Main runs, and null until then.
        /// </summary>
        public static string[] CTPDEMOHOSTIP;
        public static string[] CTPDEMOHOSTPORT;
        public static string[] CTPDEMOPRICEIP;
        public static string[] CTPDEMOPRICEPORT;
        public static string cul = "en";
        public static int SystemMode;

        // seconds between two lines of ResourceMonitorProc
        public static int ResourceMonitorInterval = 10;

        /// <summary>
        /// Both handlers flush right after logging so the entry reaches the log even if the process
        /// ends next.
        /// </summary>
        public static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            LanverelUtility.Log("Unhandled thread exception: " + e.Exception, LogLevel.ERROR);
            LanverelUtility.FlushLog();
        }

        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LanverelUtility.Log("Unhandled exception (terminating=" + e.IsTerminating + "): " + e.ExceptionObject, LogLevel.ERROR);
            LanverelUtility.FlushLog();
        }

        public static void OutputTrace(string s)
        {
            LanverelUtility.Output2Trace(s);
        }

        // SHFE and INE tell closing today's lots from closing yesterday's
        public static bool IsCloseTodayAllowed(string exchange)
        {
            // Exact, case-sensitive match; any other code, null included, gives false.
            return exchange == "SHFE" || exchange == "INE";
        }

        /// <summary>
        /// Logs the resource use of this process every ResourceMonitorInterval seconds; runs on its own thread.
        /// </summary>
        public static void ResourceMonitorProc()
        {
            // Refresh is needed on every pass because Process caches its property values. Without
            // it each line would repeat the first snapshot.
            Process process = Process.GetCurrentProcess();
            while (true)
            {
                process.Refresh();
                LanverelUtility.Log(string.Format("Resources: WorkingSet={0}KB, PrivateMemory={1}KB, Threads={2}, CPU={3:0.0}s",
                    process.WorkingSet64 / 1024, process.PrivateMemorySize64 / 1024, process.Threads.Count, process.TotalProcessorTime.TotalSeconds), LogLevel.INFO);
                LanverelUtility.FlushLog();
                // The interval is in seconds: 10 sleeps 10000 ms. The loop never returns, so
                // callers must run it on a background thread.
                Thread.Sleep(ResourceMonitorInterval * 1000);
            }
        }
    }
}
