using System;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace PrerequisiteSetup
{
	static class VCRedist2010
	{
		static void Main(string[] args)
		{
			const int requiredBld = 40219;

			// 32-bit Windows has no WOW6432Node: the runtime is recorded under SOFTWARE itself
			var vs2010install = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\VisualStudio\10.0\VC\Runtimes\x86", "Bld", null)
				?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\10.0\VC\Runtimes\x86", "Bld", null);
			var vs2010redist = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\VisualStudio\10.0\VC\VCRedist\x86", "Bld", null)
				?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\10.0\VC\VCRedist\x86", "Bld", null);

			// Either key with Bld of at least 40219 counts as installed. A missing key or value
			// gives null here. A value not stored as a DWORD is not an int. In both cases the code
			// falls through to running the installer.
			if (vs2010install is int && (int)vs2010install >= requiredBld)
			{
				return;
			}
			if (vs2010redist is int && (int)vs2010redist >= requiredBld)
			{
				return;
			}

			Process process = new Process
			{
				StartInfo =
				{
					FileName = "vcredist_2010_x86.exe",
					Verb = "runas",
				}
			};

			try
			{
				process.Start();
				process.WaitForExit();
			}
			catch (Win32Exception ex)
			{
				// the elevation was declined or the installer is missing: the runtime is not installed
				Console.WriteLine(ex.Message);
				// Exit code 1 is set only when the installer could not be started. The installer's
				// own exit code is not examined.
				Environment.ExitCode = 1;
			}
		}
	}
}
