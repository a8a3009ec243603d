using System;
using System.IO;

namespace Garranix.Classes
{
    /// <summary>
    /// The log file AutoUpdate.log in the temp folder; disposing closes it.
    /// </summary>
    public sealed class RSDLog : IDisposable
    {
        private static readonly object Lock = new object();
        private static StreamWriter _writer;

        private RSDLog()
        {
        }

        private static string LogFile
        {
            get { return Path.Combine(Path.GetTempPath(), "AutoUpdate.log"); }
        }

        /// <summary>
        /// Opens the log file.
        /// </summary>
        /// <param name="append">true keeps the lines of earlier runs, so a restart can be read back</param>
        public static RSDLog InitLog(bool append)
        {
            lock (Lock)
            {
                if (_writer != null) _writer.Dispose();
                var stream = new FileStream(LogFile, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                _writer = new StreamWriter(stream) { AutoFlush = true };
            }
            return new RSDLog();
        }

        internal static void Append(string line)
        {
            lock (Lock)
            {
                if (_writer != null) _writer.WriteLine(line);
            }
        }

        public void Dispose()
        {
            lock (Lock)
            {
                if (_writer != null) _writer.Dispose();
                _writer = null;
            }
        }
    }
}
