/*
 * Checks the client's start-up from outside. Each test launches LanverelClient_CN.exe under mono
 * with a fresh configuration folder, then polls the log files the client writes there until the
 * expected lines appear or a timeout fails the test. RunClient owns the process and kills it
 * afterwards. The checks receive the client's application data folder and read its files through
 * ReadShared, which copes with files the client still holds open, wrapped in WaitFor retries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LanverelTests
{
    /// <summary>
    /// Being in the xUnit collection named OTC keeps these tests from running in parallel with the
    /// other tests of that collection, such as BrokerInfoTests.
    /// </summary>
    [Collection("OTC")]
    public class ClientStartTests
    {
        // Runs LanverelClient_CN.exe the way a user does, with its application data in a folder of the test's own,
        // and kills it once the checks are done.
        static void RunClient(string arguments, Action<Process, string> whileRunning)
        {
            string home = Path.Combine(Path.GetTempPath(), "lanverel-start-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("mono", "LanverelClient_CN.exe " + arguments)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
            };
            // Mono takes the application data folder from XDG_CONFIG_HOME, so the client writes
            // under this test's own folder, and the callback below is handed home/Lanverel as that
            // folder.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            using (Process client = Process.Start(start))
            {
                try
                {
                    whileRunning(client, Path.Combine(home, "Lanverel"));
                }
                finally
                {
                    // Kill runs in finally, so a failed assertion still ends the client process.
                    client.Kill();
                }
            }
        }

        static string MtLogWith(string appData, string text)
        {
            // Polls for up to 40 seconds for the first MT log file whose text contains the given
            // text, and returns that whole text. Until the folder exists, GetFiles throws
            // DirectoryNotFoundException, which is an IOException, so WaitFor counts it as not
            // there yet.
            return WaitFor(() => Directory.GetFiles(Path.Combine(appData, "Logs", "MT")).Select(ReadShared).FirstOrDefault(s => s.Contains(text)), 40);
        }

        [Fact]
        public void StartWritesTheLogsAndRecordsFileAccess()
        {
            RunClient("", (client, appData) =>
            {
                // The version line is looked for in the same file that holds the hash line, and
                // HasExited shows the client is still running after writing both.
                string mtLog = MtLogWith(appData, "File Name : LanverelClient_CN.exe | Hash Values : ");
                Assert.Contains("MultiLanverel Version=", mtLog);
                Assert.False(client.HasExited);

                // One file goes straight into the application data folder and one goes under Logs.
                // The access log must name the first file and must not name the second.
                File.WriteAllText(Path.Combine(appData, "recorded.txt"), "x");
                File.WriteAllText(Path.Combine(appData, "Logs", "ignored.txt"), "x");
                string accessLog = WaitFor(() => Directory.GetFiles(Path.Combine(appData, "Logs", "FileAccessLogs"), "AppData_*").Select(ReadShared)
                    .FirstOrDefault(s => s.Contains("recorded.txt")));
                Assert.DoesNotContain("ignored.txt", accessLog);
                Assert.Single(Directory.GetFiles(Path.Combine(appData, "Logs", "FileAccessLogs"), "Executabe_*"));
            });
        }

        // -do1 -ou<user> -op<pass>: the client logs in to the OTC server (the stand-in) at start.
        [Fact]
        public void StartWithOtcLoginLogsInAndShowsTheAccounts()
        {
            RunClient("-do1 -outrader1 -oppass1", (client, appData) =>
            {
                // Waits for the login line that lists both accounts, then requires the unpacking
                // line in that same log file.
                string mtLog = MtLogWith(appData, "OTC: logged in, accounts T1-A, T1-B");
                Assert.Contains("OTC: Data unpacked", mtLog);
            });
        }

        internal static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the test open a log that the client still has open for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        internal static T WaitFor<T>(Func<T> get, int seconds = 30) where T : class
        {
            // Calls get every 200 ms until it returns non-null, and an IOException counts as null.
            // Past the deadline, Assert.NotNull fails the test, so null is never returned. With
            // the default of 30 seconds that allows about 150 tries.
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
