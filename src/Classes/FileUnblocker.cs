/*
 * Clears a file's downloaded mark by deleting its Zone.Identifier alternate stream with the Win32
 * DeleteFile call, on Windows NT only; other platforms just get a log line.
 */
using System;
using System.Runtime.InteropServices;

namespace Garranix.Classes
{
    public static class FileUnblocker
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFile(string name);

        /// <summary>
        /// Removes the file's Zone.Identifier stream, which marks it as downloaded.
        /// </summary>
        public static void Unblock(string file)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                TheLog.WriteLine("No Zone.Identifier streams on this platform, {0} left as it is", file);
                return;
            }
            // A false result, as when no such stream exists, is neither logged nor reported.
            if (DeleteFile(file + ":Zone.Identifier"))
                TheLog.WriteLine("Unblocked {0}", file);
        }
    }
}
