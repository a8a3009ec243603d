/*
 * Turns on TLS 1.2 for the running process and writes the machine-wide registry values that enable
 * TLS 1.2 and strong crypto for Windows SCHANNEL, WinHTTP and .NET 4.0 programs. Every write goes
 * through SetDWord, which creates missing keys under HKEY_LOCAL_MACHINE and logs a failure as a
 * warning instead of throwing. A failed write therefore does not stop the writes after it.
 */
using System;
using System.Net;
using Garranix.Classes;
using Microsoft.Win32;

namespace Garranix.InstallScript.Export
{
    public static class TORLADORToolsInner
    {
        private const string Tls12Key = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\";

        /// <summary>
        /// Switches on TLS 1.2 for this process, and for Windows: SCHANNEL's client and server and
        /// WinHTTP's default protocols (TLS 1.1 and 1.2).
        /// </summary>
        public static void EnableTLS12()
        {
            // The OR keeps any protocols that are already enabled and adds TLS 1.2 for this
            // process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // SCHANNEL keeps separate Client and Server subkeys, and both need the same two
            // values.
            foreach (string side in new[] { "Client", "Server" })
            {
                SetDWord(Tls12Key + side, "Enabled", 1);
                SetDWord(Tls12Key + side, "DisabledByDefault", 0);
            }
            // 0xA00 is the WinHTTP flag for TLS 1.1 (0x200) ORed with the flag for TLS 1.2
            // (0x800). The Wow6432Node copy on the next line covers 32-bit programs on 64-bit
            // Windows.
            SetDWord(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp", "DefaultSecureProtocols", 0xA00);
            SetDWord(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp", "DefaultSecureProtocols", 0xA00);
        }

        /// <summary>
        /// Lets .NET 4.0 programs use strong crypto (and with it TLS 1.2).
        /// </summary>
        public static void Net40UseStrongCrypto()
        {
            SetDWord(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319", "SchUseStrongCrypto", 1);
            SetDWord(@"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v4.0.30319", "SchUseStrongCrypto", 1);
        }

        private static void SetDWord(string keyName, string valueName, int value)
        {
            try
            {
                // CreateSubKey opens the key, or creates it along with any missing parents.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
                {
                    key.SetValue(valueName, value, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so the caller carries on with its other values.
                TheLog.WriteLine(LogType.Warning, "Unable to set {0}\\{1}: {2}", keyName, valueName, ex.Message);
            }
        }
    }
}
