/*
 * Exercises FileAccessLog, which watches a folder tree and writes its changes to log files named
 * with a given prefix. Each test builds its folders under a fresh temp directory. Each test calls
 * FlushLog before reading a log, and polls with ClientStartTests.WaitFor until its lambda returns
 * non-null. The second test checks that a watched folder is held by one monitor at a time, so
 * later monitors wait and say so in their logs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TradingPlatformCommons;
using Xunit;

namespace LanverelTests
{
    public class FileAccessLogTests
    {
        [Fact]
        public void RecordsAChangeButNotOneInAnExcludedFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "lanverel-fal-" + Guid.NewGuid().ToString("N"));
            string watched = Path.Combine(root, "watched");
            string excluded = Path.Combine(watched, "Logs");
            Directory.CreateDirectory(excluded);
            bool createdNew;
            // createdNew reports whether this monitor got the folder at once; the Logs folder
            // inside watched is excluded.
            var log = new FileAccessLog(Path.Combine(root, "logs"), watched, new[] { excluded }, out createdNew, "Test_");
            Assert.True(createdNew);

            File.WriteAllText(Path.Combine(excluded, "skipped.txt"), "x");
            File.WriteAllText(Path.Combine(watched, "seen.txt"), "x");
            string text = ClientStartTests.WaitFor(() =>
            {
                // Flushing first moves buffered lines into the file before it is read; Single also
                // asserts there is exactly one Test_ log.
                log.FlushLog();
                string s = ClientStartTests.ReadShared(Directory.GetFiles(Path.Combine(root, "logs"), "Test_*").Single());
                return s.Contains("seen.txt") ? s : null;
            });
            Assert.DoesNotContain("skipped.txt", text);
        }

        static string LogText(FileAccessLog log, string logs, string prefix)
        {
            log.FlushLog();
            return ClientStartTests.ReadShared(Directory.GetFiles(logs, prefix + "*").Single());
        }

        // One monitor a folder: a second waits for the first to end and then holds the folder, so that a third waits too.
        [Fact]
        public void OnlyOneMonitorAFolderAtATime()
        {
            string root = Path.Combine(Path.GetTempPath(), "lanverel-fal-" + Guid.NewGuid().ToString("N"));
            string watched = Path.Combine(root, "watched"), logs = Path.Combine(root, "logs");
            Directory.CreateDirectory(watched);
            bool createdNew = false;
            var firstEnds = new ManualResetEvent(false);
            // The first monitor is built on its own thread, which stays alive until firstEnds is
            // set.
            var first = new Thread(() =>
            {
                new FileAccessLog(logs, watched, new string[0], out createdNew, "First_");
                firstEnds.WaitOne();
            });
            first.Start();
            // The thread's constructor writes createdNew; a true value means the first monitor
            // holds the folder.
            ClientStartTests.WaitFor(() => createdNew ? "" : null);

            // The same variable is reused: false here means the second monitor has to wait.
            var second = new FileAccessLog(logs, watched, new string[0], out createdNew, "Second_");
            Assert.False(createdNew);
            firstEnds.Set();
            first.Join();
            // Once the first thread has ended, the second monitor takes the folder and logs "fully
            // setup".
            ClientStartTests.WaitFor(() => LogText(second, logs, "Second_").Contains("fully setup") ? "" : null);

            var third = new FileAccessLog(logs, watched, new string[0], out createdNew, "Third_");
            // The 1.5 seconds would let the third monitor take the folder if the second did not
            // hold it.
            Thread.Sleep(1500);
            Assert.Contains("Trying to aquire", LogText(third, logs, "Third_"));
            Assert.DoesNotContain("fully setup", LogText(third, logs, "Third_"));
        }
    }
}
