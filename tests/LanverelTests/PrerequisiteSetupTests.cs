using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LanverelTests
{
    public class PrerequisiteSetupTests
    {
        static string Run(string registry)
        {
            var start = new ProcessStartInfo("mono", "PrerequisiteSetup.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process setup = Process.Start(start))
            {
                string output = setup.StandardOutput.ReadToEnd();
                Assert.True(setup.WaitForExit(60000));
                Assert.Equal(0, setup.ExitCode);
                return output;
            }
        }

        // Without the runtime's registry value the installer runs, and is waited for; the next run finds the value.
        [Fact]
        public void InstallsTheRuntimeOnlyWhenMissing()
        {
            string registry = Path.Combine(Path.GetTempPath(), "lanverel-registry-" + Guid.NewGuid().ToString("N"));
            string values = Path.Combine(registry, "LocalMachine", "software", "wow6432node", "microsoft", "visualstudio", "10.0", "vc", "vcredist", "x86", "values.xml");

            Assert.Contains("vcredist_2010_x86 stand-in: recorded Bld=40219", Run(registry));
            Assert.Contains("40219", File.ReadAllText(values));

            Assert.Equal("", Run(registry));
        }
    }
}
