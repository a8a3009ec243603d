/*
 * Tells whether the product's HKLM key exists and reads its Version string as a Version, null when
 * missing or unparseable.
 */
using System;

namespace Garranix.Classes
{
    public static class Storecenter
    {
        private const string KeyName = @"SOFTWARE\LORROLIO\Storecenter";

        public static bool IsInstalled()
        {
            return Utils.LocalMachineKeyExists(KeyName);
        }

        public static Version GetLocalVersion()
        {
            return SafeParser.ToVersion(Utils.GetLocalMachineValue(KeyName, "Version") as string);
        }
    }
}
