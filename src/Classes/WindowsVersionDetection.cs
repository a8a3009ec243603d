/*
 * Classifies the running system once, at construction. NT 6.1 becomes Windows 7 or Server 2008 R2,
 * and 6.2 becomes Server 2012 only, depending on whether the registry InstallationType starts with
 * "Server". Everything else, including client 6.2, stays Other.
 */
using System;

namespace Garranix.Classes
{
    public class WindowsVersionDetection
    {
        public WindowsVersionDetection()
        {
            Version version = Environment.OSVersion.Version;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || version.Major != 6) return;
            string installationType = Utils.GetLocalMachineValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType") as string;
            bool server = installationType != null && installationType.StartsWith("Server");
            if (version.Minor == 1) WindowsVersion = server ? WindowsVersion.WindowsServer2008R2 : WindowsVersion.Windows7;
            else if (version.Minor == 2 && server) WindowsVersion = WindowsVersion.WindowsServer2012;
        }

        public WindowsVersion WindowsVersion { get; private set; }
    }
}
