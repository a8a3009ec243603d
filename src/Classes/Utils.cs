/*
 * Static, stateless helpers shared by the other classes. The registry reads back the product
 * classes, AutoLogon and the Windows detection. Delete backs the downloader's cleanup, and
 * GetFullUrl resolves against a repository's SourceRoot. The SQL and HTTP getters query an open
 * connection or a web address. Win32 imports back the Windows password check, and the shortcut
 * writer builds a .lnk file byte by byte.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace Garranix.Classes
{
    public static class Utils
    {
        private const int Logon32LogonInteractive = 2;
        private const int Logon32ProviderDefault = 0;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature and accepts only a certificate
        /// with no policy errors; any error is logged with the subject and refused.
        /// </summary>
        public static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None) return true;
            TheLog.WriteLine(LogType.Error, "Certificate of {0} refused: {1}", certificate == null ? "(none)" : certificate.Subject, sslPolicyErrors);
            return false;
        }

        /// <summary>
        /// Deletes the file if it exists; never throws.
        /// </summary>
        public static void Delete(string file)
        {
            try
            {
                if (File.Exists(file)) File.Delete(file);
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Warning, "Unable to delete {0}: {1}", file, ex.Message);
            }
        }

        /// <summary>
        /// Starts the executable with the arguments of this run.
        /// </summary>
        /// <returns>true when it started</returns>
        public static bool StartOnNewLocation(string executable)
        {
            try
            {
                // Skip(1) drops the program path. An argument with a space or quote is wrapped in
                // quotes with its inner quotes removed, so /Password=a"b c is passed as
                // "/Password=ab c".
                string arguments = String.Join(" ", Environment.GetCommandLineArgs().Skip(1)
                    .Select(arg => arg.IndexOfAny(new[] { ' ', '"' }) < 0 ? arg : "\"" + arg.Replace("\"", "") + "\""));
                TheLog.WriteLine("Starting {0}", executable);
                // Without the shell the path must be an executable file; the working folder is the
                // executable's own, so relative paths resolve next to it.
                Process.Start(new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(executable))
                });
                return true;
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Error, "Unable to start {0}: {1}", executable, ex);
                return false;
            }
        }

        /// <summary>
        /// Writes a Shell Link (.lnk) file that points at the target, making its folder.
        /// </summary>
        public static void CreateShortcut(string shortcutFile, string target)
        {
            // Encoding.Default writes the target in the system ANSI code page with a closing NUL;
            // the offsets below use the byte length, so multi-byte characters keep them correct.
            string fullTarget = Path.GetFullPath(target);
            string workingFolder = Path.GetDirectoryName(fullTarget) ?? "";
            byte[] localBasePath = Encoding.Default.GetBytes(fullTarget + "\0");
            const int linkInfoHeaderSize = 0x1C, volumeIdSize = 0x11;

            string folder = Path.GetDirectoryName(shortcutFile);
            if (!String.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            using (var writer = new BinaryWriter(File.Create(shortcutFile)))
            {
                // ShellLinkHeader: HasLinkInfo | HasWorkingDir | IsUnicode, normal window.
                writer.Write(0x4C);
                // The header adds up to 0x4C = 76 bytes: 4 size, 16 GUID, 4 flags, 4 attributes,
                // 32 zeroed times, size and icon, 4 show command, and 12 zeroed hotkey and
                // reserved bytes.
                writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                writer.Write(0x02 | 0x10 | 0x80);
                writer.Write(0x20);
                writer.Write(new byte[3 * 8 + 4 + 4]);
                writer.Write(1);
                writer.Write(new byte[2 + 2 + 4 + 4]);
                // LinkInfo: a fixed volume and the local path of the target.
                writer.Write(linkInfoHeaderSize + volumeIdSize + localBasePath.Length + 1);
                // Seven ints from size to suffix offset make the 0x1C header. The whole LinkInfo
                // is header, 0x11 volume block, path and one NUL suffix byte: for C:\a.exe, 28 +
                // 17 + 9 + 1 = 55.
                writer.Write(linkInfoHeaderSize);
                writer.Write(1);
                writer.Write(linkInfoHeaderSize);
                writer.Write(linkInfoHeaderSize + volumeIdSize);
                writer.Write(0);
                writer.Write(linkInfoHeaderSize + volumeIdSize + localBasePath.Length);
                // The volume block is four ints plus an empty label byte, 4 * 4 + 1 = 17 = 0x11,
                // and its label offset 0x10 points at that byte.
                writer.Write(volumeIdSize);
                writer.Write(3);
                writer.Write(0);
                writer.Write(0x10);
                writer.Write((byte)0);
                writer.Write(localBasePath);
                writer.Write((byte)0);
                // StringData: the working folder; then the terminal block.
                writer.Write((ushort)workingFolder.Length);
                // The count written before is in UTF-16 units, matching the two bytes per unit
                // that Encoding.Unicode writes here.
                writer.Write(Encoding.Unicode.GetBytes(workingFolder));
                writer.Write(0);
            }
            TheLog.WriteLine("Shortcut {0} -> {1}", shortcutFile, fullTarget);
        }

        /// <summary>
        /// Whether .NET 4.5 or later runs: ReflectionContext came with 4.5.
        /// </summary>
        public static bool IsDotNet45Installed()
        {
            // Type.GetType with false returns null instead of throwing; an unqualified name is
            // searched in the calling assembly and mscorlib.
            return Type.GetType("System.Reflection.ReflectionContext", false) != null;
        }

        /// <summary>
        /// Checks the user name and password as a Windows logon.
        /// </summary>
        public static bool ValidateWindowsPassword(string domain, string userName, string password)
        {
            IntPtr token;
            // SetLastError on the import makes GetLastWin32Error valid for the log; on success the
            // token is only closed, so the handle does not leak.
            if (!LogonUser(userName, domain, password, Logon32LogonInteractive, Logon32ProviderDefault, out token))
            {
                TheLog.WriteLine(LogType.Warning, "Logon of {0}\\{1} failed ({2})", domain, userName, Marshal.GetLastWin32Error());
                return false;
            }
            CloseHandle(token);
            return true;
        }

        /// <summary>
        /// The url made absolute against the repository's source root.
        /// </summary>
        public static string GetFullUrl(this string sourceRoot, string url)
        {
            // An absolute url replaces the root. A relative one replaces the root's last segment
            // unless the root ends in a slash, which repository roots keep.
            return new Uri(new Uri(sourceRoot), url).AbsoluteUri;
        }

        /// <summary>
        /// Compares major, minor and build; null sorts lowest.
        /// </summary>
        public static int CompareVersionWithoutRevision(Version a, Version b)
        {
            // With nulls the result is 0 - 1 = -1 when only a is null, 1 - 0 = 1 when only b is,
            // and 0 when both are.
            if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            return new Version(a.Major, a.Minor, Math.Max(a.Build, 0)).CompareTo(new Version(b.Major, b.Minor, Math.Max(b.Build, 0)));
        }

        /// <summary>
        /// The names of the tills that are still open.
        /// </summary>
        public static List<string> GetOpenTerminals(SqlConnection sqlConnection)
        {
            var terminals = new List<string>();
            // The connection must already be open; the names come back sorted by the query.
            using (var command = new SqlCommand("SELECT Name FROM Terminals WHERE IsOpen = 1 ORDER BY Name", sqlConnection))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read()) terminals.Add(reader.GetString(0));
            }
            return terminals;
        }

        /// <summary>
        /// The Storecenter's version from OSCUpload/Version.txt, or null when it can't be read.
        /// </summary>
        public static Version GetStorecenterVersion(string address, bool https)
        {
            string url = String.Format("{0}://{1}/OSCUpload/Version.txt", https ? "https" : "http", address);
            try
            {
                using (var client = new WebClient())
                {
                    // The body is trimmed before parsing. Text that is not a version gives null
                    // without a log line; only a failed request is logged.
                    return SafeParser.ToVersion(client.DownloadString(url));
                }
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Warning, "Unable to read {0}: {1}", url, ex.Message);
                return null;
            }
        }

        internal static bool LocalMachineKeyExists(string keyName)
        {
            // OpenSubKey opens read-only and gives null for a missing key; on 64-bit Windows a
            // 32-bit process reads the redirected WOW6432Node view.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                return key != null;
            }
        }

        internal static object GetLocalMachineValue(string keyName, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                // A missing value gives null. The value keeps its registry type, so the callers'
                // as-string casts turn DWORDs into null.
                return key == null ? null : key.GetValue(valueName);
            }
        }
    }
}
