using System;

namespace Garranix.Classes
{
    /// <summary>
    /// Writes lines to the log file that RSDLog opened.
    /// </summary>
    public static class TheLog
    {
        public static void WriteLine()
        {
            RSDLog.Append("");
        }

        public static void WriteLine(string format, params object[] args)
        {
            WriteLine(LogType.Info, format, args);
        }

        public static void WriteLine(LogType logType, string format, params object[] args)
        {
            // Without arguments the text is written as it is, so braces in it do not throw.
            string message = args == null || args.Length == 0 ? format : String.Format(format, args);
            RSDLog.Append(String.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, logType, message));
        }
    }
}
