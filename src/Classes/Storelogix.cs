/*
 * Reads another product's install data from its own HKLM key, and its version from the shared
 * Settings table through the common GetSetting query.
 */
using System;
using System.Data.SqlClient;

namespace Garranix.Classes
{
    public static class Storelogix
    {
        private const string KeyName = @"SOFTWARE\LORROLIO\Storelogix";

        public static bool IsInstalled()
        {
            return Utils.LocalMachineKeyExists(KeyName);
        }

        public static string GetServer()
        {
            return Utils.GetLocalMachineValue(KeyName, "Server") as string;
        }

        public static bool IsTerminal()
        {
            // Only the string "1" counts as a terminal; a DWORD value is not a string and reads as
            // false.
            return "1".Equals(Utils.GetLocalMachineValue(KeyName, "Terminal") as string);
        }

        public static Version GetInstallInfoVersion()
        {
            return SafeParser.ToVersion(Utils.GetLocalMachineValue(KeyName, "Version") as string);
        }

        public static Version GetVersion(SqlConnection sqlConnection)
        {
            return SafeParser.ToVersion(Openstore.GetSetting(sqlConnection, "StorelogixVersion"));
        }
    }
}
