/*
 * Holds one candidate download and normalizes its hash list so the downloader can treat an empty
 * list as unchecked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garranix.Classes
{
    /// <summary>
    /// A download that can bring the software to Version; Hash holds the SHA-256 hashes the file
    /// may have (none: not checked).
    /// </summary>
    public class UpdateEntry
    {
        /// <summary>
        /// A null hash becomes an empty list, so the file is not checked.
        /// </summary>
        public UpdateEntry(string url, string description, Version version, string hash, bool forced)
            : this(url, description, version, hash == null ? new string[0] : new[] { hash }, forced)
        {
        }

        public UpdateEntry(string url, string description, Version version, IEnumerable<string> hashes, bool forced)
        {
            Url = url;
            Description = description;
            Version = version;
            // Null and empty entries are dropped: {"", "AB"} keeps only "AB", and a blank hash
            // alone means no check.
            Hash = hashes.Where(hash => !String.IsNullOrEmpty(hash)).ToList();
            Forced = forced;
        }

        public string Url { get; private set; }
        public string Description { get; private set; }
        public Version Version { get; private set; }
        public List<string> Hash { get; private set; }
        public bool Forced { get; private set; }

        public override string ToString()
        {
            // For example, description Suite, version 7.1, forced, with hashes AB and CD gives
            // "Suite 7.1 (url) forced, hashes: AB, CD".
            return String.Format("{0} {1} ({2}){3}, hashes: {4}", Description, Version, Url, Forced ? " forced" : "", String.Join(", ", Hash));
        }
    }
}
