using System;
using System.IO;
using System.Linq;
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
            var log = new FileAccessLog(Path.Combine(root, "logs"), watched, new[] { excluded }, out createdNew, "Test_");
            Assert.True(createdNew);

            File.WriteAllText(Path.Combine(excluded, "skipped.txt"), "x");
            File.WriteAllText(Path.Combine(watched, "seen.txt"), "x");
            string text = ClientStartTests.WaitFor(() =>
            {
                log.FlushLog();
                string s = ClientStartTests.ReadShared(Directory.GetFiles(Path.Combine(root, "logs"), "Test_*").Single());
                return s.Contains("seen.txt") ? s : null;
            });
            Assert.DoesNotContain("skipped.txt", text);
        }
    }
}
