/*
 * Reads one product's install data from its HKLM key and its settings from the database's Settings
 * table. The registry getters need no connection. The other getters take an already open
 * SqlConnection and all go through GetSetting, which other classes also use.
 */
using System;
using System.Data.SqlClient;

namespace Garranix.Classes
{
    public static class Openstore
    {
        private const string KeyName = @"SOFTWARE\LORROLIO\Openstore";

        public static bool IsInstalled()
        {
            return Utils.LocalMachineKeyExists(KeyName);
        }

        public static string GetServer()
        {
            return Utils.GetLocalMachineValue(KeyName, "Server") as string;
        }

        public static Version GetInstallInfoVersion()
        {
            return SafeParser.ToVersion(Utils.GetLocalMachineValue(KeyName, "Version") as string);
        }

        public static string GetStorecenterAddress(SqlConnection sqlConnection)
        {
            string address = GetSetting(sqlConnection, "StorecenterAddress");
            // An empty setting becomes null, so callers only have to test for null.
            return String.IsNullOrEmpty(address) ? null : address;
        }

        public static bool GetStoreCenterSupportsHTTPS(SqlConnection sqlConnection)
        {
            // Only the exact text "1" counts as true; a missing row gives false.
            return GetSetting(sqlConnection, "StorecenterSupportsHTTPS") == "1";
        }

        public static Version GetVersion(SqlConnection sqlConnection)
        {
            return SafeParser.ToVersion(GetSetting(sqlConnection, "OpenstoreVersion"));
        }

        /// <summary>
        /// A value of the Openstore database's Settings table, or null.
        /// </summary>
        internal static string GetSetting(SqlConnection sqlConnection, string name)
        {
            using (var command = new SqlCommand("SELECT Value FROM Settings WHERE Name = @name", sqlConnection))
            {
                command.Parameters.AddWithValue("@name", name);
                // ExecuteScalar yields null when there is no row and DBNull for a NULL value; the
                // as-cast turns both, and any non-string, into null.
                return command.ExecuteScalar() as string;
            }
        }
    }
}
