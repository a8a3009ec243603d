using System;
using System.Windows.Forms;
using Garranix.Classes;

namespace Garranix.Tools
{
    internal static class Program
    {
        public static CommandLine CommandLine;

        /// <summary>
        /// The environment variable in which a restart hands the password on, so that it is not on
        /// a command line that other processes can read.
        /// </summary>
        public const string PasswordVariable = "AutoUpdatePassword";

        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            using (RSDLog.InitLog(true))
            {
                // Parsed before logging so the password can be masked in the logged command line.
                CommandLine = CmdLineToClass.ParseArguments<CommandLine>(args, new CommandLine());
                CommandLine.Password = CommandLine.Password ?? Environment.GetEnvironmentVariable(PasswordVariable);
                try
                {
                    // When no password is given a placeholder is replaced instead, so the Replace
                    // call never gets an empty search string, which would throw.
                    TheLog.WriteLine("Commandline: {0}", Environment.CommandLine.Replace(string.IsNullOrEmpty(CommandLine.Password) ? "NOTDEFINED" : CommandLine.Password, "XXXXX"));
                }
                catch (Exception ex)
                {
                    // If masking fails, the command line is logged in full.
                    TheLog.WriteLine(LogType.Warning, "{0}", ex);
                    TheLog.WriteLine("Commandline: {0}", Environment.CommandLine);
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
        }
    }
}
