/*
 * Reads the machine-wide Winlogon settings: auto-logon counts as on only when AutoAdminLogon is
 * the string "1", and the password comes back as a string or null.
 */
namespace Garranix.Classes
{
    /// <summary>
    /// Windows auto-logon, as the Winlogon key holds it.
    /// </summary>
    public static class AutoLogon
    {
        private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

        public static bool Enabled
        {
            get { return "1".Equals(Utils.GetLocalMachineValue(WinlogonKey, "AutoAdminLogon") as string); }
        }

        public static string Password
        {
            get { return Utils.GetLocalMachineValue(WinlogonKey, "DefaultPassword") as string; }
        }
    }
}
