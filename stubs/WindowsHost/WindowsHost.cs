// The stand-in for Windows: starts AlacrityPCcontrol in this process as Windows would, on a
// machine that reports Windows NT and has the registry keys every Windows machine has.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace WindowsHost
{
    class WindowsHost
    {
        static int Main(string[] args)
        {
            // Mono caches Environment.OSVersion in this private static field.
            typeof(Environment).GetField("os", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(6, 1, 7601, 0)));

            Registry.CurrentUser.CreateSubKey("Control Panel\\Desktop").Close();
            Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon").Close();
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon").Close();

            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlacrityPCcontrol.exe");
            return AppDomain.CurrentDomain.ExecuteAssembly(program, args);
        }
    }
}
