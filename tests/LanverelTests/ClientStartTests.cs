using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LanverelTests
{
    public class ClientStartTests
    {
        // Starts LanverelClient_CN.exe the way a user does, with its application data in a folder of the test's own.
        [Fact]
        public void StartWritesTheLogsAndRecordsFileAccess()
        {
            string home = Path.Combine(Path.GetTempPath(), "lanverel-start-" + Guid.NewGuid().ToString("N"));
            string appData = Path.Combine(home, "Lanverel");
            var start = new ProcessStartInfo("mono", "LanverelClient_CN.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            using (Process client = Process.Start(start))
            {
                try
                {
                    string mtLog = WaitFor(() => Directory.GetFiles(Path.Combine(appData, "Logs", "MT")).Select(ReadShared)
                        .FirstOrDefault(s => s.Contains("File Name : LanverelClient_CN.exe | Hash Values : ")));
                    Assert.Contains("MultiLanverel Version=", mtLog);
                    Assert.False(client.HasExited);

                    File.WriteAllText(Path.Combine(appData, "recorded.txt"), "x");
                    File.WriteAllText(Path.Combine(appData, "Logs", "ignored.txt"), "x");
                    string accessLog = WaitFor(() => Directory.GetFiles(Path.Combine(appData, "Logs", "FileAccessLogs"), "AppData_*").Select(ReadShared)
                        .FirstOrDefault(s => s.Contains("recorded.txt")));
                    Assert.DoesNotContain("ignored.txt", accessLog);
                    Assert.Single(Directory.GetFiles(Path.Combine(appData, "Logs", "FileAccessLogs"), "Executabe_*"));
                }
                finally
                {
                    client.Kill();
                }
            }
        }

        internal static string ReadShared(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        internal static T WaitFor<T>(Func<T> get, int seconds = 30) where T : class
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                T value = null;
                try { value = get(); } catch (IOException) { }
                if (value != null || DateTime.Now > end)
                {
                    Assert.NotNull(value);
                    return value;
                }
                Thread.Sleep(200);
            }
        }
    }
}
