// Stand-in for the Visual C++ 2010 x86 redistributable installer (vcredist_2010_x86.exe) that PrerequisiteSetup
// (014) starts: it installs nothing, it records the install the way the real installer does, as the runtime's
// build number (Bld=40219) in the registry (Mono's registry here), and prints what it did.
using System;
using Microsoft.Win32;

namespace VCRedist
{
    static class Program
    {
        const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\VisualStudio\10.0\VC\VCRedist\x86";

        static void Main()
        {
            Registry.SetValue(Key, "Bld", 40219, RegistryValueKind.DWord);
            Console.WriteLine("vcredist_2010_x86 stand-in: recorded Bld=40219 under " + Key);
        }
    }
}
