/*
 * Starts the client. The static constructor first fills the shared Constants with demo endpoints,
 * culture and mode. Main then parses command-line login options and can wait until a given clock
 * time. It sets up exception handlers, a timestamped log and two file-access logs, and starts
 * background threads that hash binaries and monitor resources. Finally it runs the login form with
 * the parsed options and flushes the logs once the message loop ends.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using TradingPlatformCommons;
using WlmTrader.Common;
using WlmTrader.Controls.Forms;
using System.Globalization;
using System.IO;
using System.Collections.Generic;

namespace LanverelClient_CN
{
    static class Program
    {
        /// <summary>
        /// Runs before Main, so these Constants values are set before any code reads them; each
        /// host and price array has two entries, each with a matching port array.
        /// </summary>
        static Program() 
        {
            Constants.CTPDEMOHOSTIP = new string[] { "180.168.146.187", "180.168.146.187" };
            Constants.CTPDEMOHOSTPORT = new string[] { "10201", "10130" };
            Constants.CTPDEMOPRICEIP = new string[] { "180.168.146.187", "180.168.146.187" };
            Constants.CTPDEMOPRICEPORT = new string[] { "10211", "10131" };
            Constants.cul = "zh-Hans";
            Constants.SystemMode = 1;
        }

        /// <summary>
        /// Both are assigned in Main's setup block and flushed after the message loop exits.
        /// </summary>
        private static FileAccessLog AppDataFileAccessLog;
        private static FileAccessLog ExecutableFileAccessLog;

        [STAThread]
        static void Main(string[] args)
        {
            // Each option is a three-character prefix followed directly by its value, so -cuabc
            // stores abc under chinaLogin; a repeated prefix overwrites the earlier value and
            // unknown arguments are ignored.
            Dictionary<string, string> loginInfo = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                if (arg.StartsWith("-st")) { loginInfo["startTime"] = arg.Substring(3); }
                else if (arg.StartsWith("-dg")) { loginInfo["doGlobalLogin"] = arg.Substring(3); }
                else if (arg.StartsWith("-gu")) { loginInfo["globalLogin"] = arg.Substring(3); }
                else if (arg.StartsWith("-gp")) { loginInfo["globalPass"] = arg.Substring(3); }
                else if (arg.StartsWith("-dc")) { loginInfo["doChinaLogin"] = arg.Substring(3); }
                else if (arg.StartsWith("-cu")) { loginInfo["chinaLogin"] = arg.Substring(3); }
                else if (arg.StartsWith("-cp")) { loginInfo["chinaPass"] = arg.Substring(3); }
                else if (arg.StartsWith("-do")) { loginInfo["doOTCLogin"] = arg.Substring(3); }
                else if (arg.StartsWith("-ou")) { loginInfo["OTCLogin"] = arg.Substring(3); }
                else if (arg.StartsWith("-op")) { loginInfo["OTCPass"] = arg.Substring(3); }
            }

            string startTime;
            if (loginInfo.TryGetValue("startTime", out startTime))
            {
                // Expects H:M:S, e.g. 09:30:00 gives 9*3600 + 30*60 + 0 = 34200 seconds after
                // midnight.
                string[] comp = startTime.Split(':');
                int ttarget = int.Parse(comp[0]) * 3600 + int.Parse(comp[1]) * 60 + int.Parse(comp[2]);
                while (true)
                {
                    int tnow = (DateTime.Now.Hour * 3600 + DateTime.Now.Minute * 60 + DateTime.Now.Second);
                    // Polls once a second until local time is within the ten seconds from the
                    // target; the +86400 branch matches targets past midnight, so 24:00:05 (86405)
                    // releases between 00:00:05 and 00:00:15.
                    if ((tnow >= ttarget && tnow <= ttarget + 10) || (tnow + 86400 >= ttarget && tnow + 86400 <= ttarget + 10)) 
                    { 
                        break; 
                    }
                    Thread.Sleep(1000); 
                }
            }

            // Registered only after any start-time wait, so exceptions thrown while parsing or
            // waiting do not reach these handlers.
            Application.ThreadException += Constants.Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += Constants.CurrentDomain_UnhandledException;

            // Any failure while creating folders or logs is swallowed and startup continues.
            try
            {
                var logPath = string.Format("{0}/{1}/Logs/MT", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Constants.AppdataFolder);
                var fileaccesspath = string.Format("{0}/{1}/Logs/FileAccessLogs", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Constants.AppdataFolder);
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                if (!Directory.Exists(fileaccesspath))
                {
                    Directory.CreateDirectory(fileaccesspath);
                }
                if (Directory.Exists(logPath))
                {
                    // Each run gets its own UTF-8 file named by its local start time, and the
                    // Trace listener sends Trace output to the same logger writer.
                    var sw = new StreamWriter(new FileStream(logPath + "/" + DateTime.Now.ToString("yyyy-MM-dd-HH_mm_ss") + ".txt", FileMode.Create), System.Text.Encoding.UTF8);
                    LanverelUtility.AddLogger(sw, LogLevel.All, true, false);
                    Trace.Listeners.Add(new TextWriterTraceListener(LanverelUtility.LogTextWriter));
                }
                var appData = string.Format("{0}/{1}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Constants.AppdataFolder);
                var appSubfolders = string.Format("{0}/{1}/Logs", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Constants.AppdataFolder);
                bool isDirty;
                // Covers the app-data folder with its Logs subfolder, and below, the executable
                // folder with its de, es, ja and ru subfolders; neither dirty flag is read here.
                AppDataFileAccessLog = new FileAccessLog(fileaccesspath, appData, new string[] { appSubfolders }, out isDirty, "AppData_");

                var exe = AppDomain.CurrentDomain.BaseDirectory;
                string[] exeSubfolders = new string[] { exe + "de", exe + "es", exe + "ja", exe + "ru" };
                ExecutableFileAccessLog = new FileAccessLog(fileaccesspath, exe, exeSubfolders, out isDirty, "Executabe_");
            }
            catch (Exception) { }
            LanverelUtility.Log("MultiLanverel Version=" + Constants.VERSION_NUMBER, LogLevel.All);
            // Background thread, so hashing neither delays the UI nor keeps the process alive; it
            // logs every .exe found recursively, then at most 100 .dll files outside the de, es,
            // ja and ru folders.
            var thread = new Thread(() =>
            {
                try
                {
                    LanverelUtility.Log("Compute files hash values", LogLevel.All);
                    foreach (string filename in Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe", SearchOption.AllDirectories))
                    {
                        LanverelUtility.LogFileHashValues(filename, LogLevel.All);
                    }
                    int count = 1;
                    foreach (string filename in Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll", SearchOption.AllDirectories))
                    {
                        // count starts at 1 and grows only for hashed files, so the loop stops
                        // after the hundredth.
                        if (count > 100) { break; }
                        if (filename.Contains("\\de\\") || filename.Contains("\\es\\") || filename.Contains("\\ja\\") || filename.Contains("\\ru\\")) { continue; }
                        LanverelUtility.LogFileHashValues(filename, LogLevel.All);
                        count += 1;
                    }
                }
                catch (Exception ex)
                {
                    LanverelUtility.Log("Exception occured when computing file hashes: " + ex.ToString(), LogLevel.All);
                }
            }); thread.IsBackground = true; thread.Start();

            // Set before the login form is built, so its resources load in the culture chosen by
            // the static constructor.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(Constants.cul);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var loginForm = new B1_Login(loginInfo);

            new Thread(() => Constants.ResourceMonitorProc()) { IsBackground = true }.Start();

            Application.Run(loginForm);
            // Reached when the login form's message loop ends.
            Trace.Flush();
            AppDataFileAccessLog.FlushLog();
            ExecutableFileAccessLog.FlushLog();
        }
    }
}
