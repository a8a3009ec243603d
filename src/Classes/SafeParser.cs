/*
 * Turns strings or file version info into System.Version, trimming whitespace and giving the
 * fallback, null by default, instead of throwing.
 */
using System;
using System.Diagnostics;

namespace Garranix.Classes
{
    /// <summary>
    /// Parses without throwing: bad input gives the fallback.
    /// </summary>
    public static class SafeParser
    {
        public static Version ToVersion(string value)
        {
            return ToVersion(value, null);
        }

        public static Version ToVersion(string value, Version fallback)
        {
            Version version;
            // TryParse needs two to four parts, so "7" gives the fallback while " 7.1\r\n" parses
            // as 7.1.
            return value != null && Version.TryParse(value.Trim(), out version) ? version : fallback;
        }

        public static Version ToVersion(FileVersionInfo fileVersionInfo, Version fallback)
        {
            return fileVersionInfo == null ? fallback : ToVersion(fileVersionInfo.FileVersion, fallback);
        }
    }
}
