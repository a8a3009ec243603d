using System;
using System.Collections.Generic;
using System.Linq;

namespace Garranix.Classes
{
    public static class Extensions
    {
        /// <summary>
        /// The suite letter of a version: A for major 1 ... G for major 7.
        /// </summary>
        public static string GetVersionLetter(this Version version)
        {
            return ((char)('A' + version.Major - 1)).ToString();
        }

        /// <summary>
        /// The suites of that version letter; with onlyWithUrl only those with a download link.
        /// </summary>
        public static IEnumerable<RemoteOpenstoreSuite> Filter(this IEnumerable<RemoteOpenstoreSuite> suites, string versionLetter, bool onlyWithUrl)
        {
            return suites.Where(suite =>
            {
                Version version = SafeParser.ToVersion(suite.Version);
                return version != null && version.GetVersionLetter() == versionLetter && (!onlyWithUrl || !String.IsNullOrEmpty(suite.Url));
            });
        }
    }
}
