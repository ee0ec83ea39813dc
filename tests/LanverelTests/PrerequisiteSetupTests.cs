using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LanverelTests
{
    public class PrerequisiteSetupTests
    {
        static string Run(string registry, string directory = null, int exitCode = 0)
        {
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrerequisiteSetup.exe"))
            {
                WorkingDirectory = directory ?? AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The setup's registry lives in files under this path, so each test starts from its
            // own empty registry.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process setup = Process.Start(start))
            {
                string output = setup.StandardOutput.ReadToEnd();
                // Any error output fails the run.
                Assert.Equal("", setup.StandardError.ReadToEnd());
                Assert.True(setup.WaitForExit(60000));
                Assert.Equal(exitCode, setup.ExitCode);
                return output;
            }
        }

        static string NewRegistry()
        {
            return Path.Combine(Path.GetTempPath(), "lanverel-registry-" + Guid.NewGuid().ToString("N"));
        }

        // Without the runtime's registry value the installer runs, and is waited for; the next run finds the value.
        [Fact]
        public void InstallsTheRuntimeOnlyWhenMissing()
        {
            string registry = NewRegistry();
            // Each key is a directory of lower-cased names holding its values in values.xml.
            string values = Path.Combine(registry, "LocalMachine", "software", "wow6432node", "microsoft", "visualstudio", "10.0", "vc", "vcredist", "x86", "values.xml");

            Assert.Contains("vcredist_2010_x86 stand-in: recorded Bld=40219", Run(registry));
            Assert.Contains("40219", File.ReadAllText(values));

            // The second run finds the recorded Bld value and prints nothing.
            Assert.Equal("", Run(registry));
        }

        // On 32-bit Windows the runtime is recorded without WOW6432Node, and is found there; an installer that cannot
        // be started (missing, or its elevation declined) ends the setup with a message and a failure code.
        [Fact]
        public void FindsThe32BitRecordAndReportsAnInstallerThatCannotStart()
        {
            string registry = NewRegistry();
            string key = Path.Combine(registry, "LocalMachine", "software", "microsoft", "visualstudio", "10.0", "vc", "vcredist", "x86");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"Bld\" type=\"int\">40219</value></values>");
            // Found under the 32-bit path, so nothing is installed and nothing printed.
            Assert.Equal("", Run(registry));

            // No installer is found when run from the temp directory, so the run ends with exit
            // code 1.
            Assert.Contains("Cannot find the specified file", Run(NewRegistry(), Path.GetTempPath(), 1));
        }
    }
}
