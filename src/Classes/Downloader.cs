/*
 * Downloads a file into a target path over WebRequest, then checks its SHA-256 against a list of
 * allowed hashes. DownloadWithRetry creates the folder and calls Download up to three times, then
 * hashes the finished file with GetSha256. Only an exception leads to another try. A cancel from
 * the progress callback or a hash mismatch ends the call at once, and every failing path deletes
 * the partial or wrong file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace Garranix.Classes
{
    public static class Downloader
    {
        private const int Tries = 3;

        /// <summary>
        /// Downloads the file, trying again after retryDelay milliseconds when it fails.
        /// </summary>
        /// <param name="progress">gets (bytes done, total bytes); answering false cancels</param>
        /// <param name="hashes">the SHA-256 hashes (hex) the file may have; none: not checked</param>
        /// <returns>true when the file is there and matches one of the hashes</returns>
        public static bool DownloadWithRetry(Uri uri, string targetFile, int retryDelay, IEnumerable<string> hashes, Func<long, long, bool> progress, out bool cancelled)
        {
            cancelled = false;
            string folder = Path.GetDirectoryName(targetFile);
            if (!String.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            // Thread.Sleep runs only between tries, so three tries with a 5000 ms delay wait at
            // most 10 seconds beyond the transfers.
            for (int attempt = 1; attempt <= Tries; attempt++)
            {
                try
                {
                    if (!Download(uri, targetFile, progress))
                    {
                        TheLog.WriteLine(LogType.Warning, "Download of {0} cancelled", uri);
                        cancelled = true;
                        Utils.Delete(targetFile);
                        return false;
                    }
                    // GetSha256 returns 64 upper-case hex digits, and the allowed hashes are
                    // compared ignoring case, so lower-case entries also match.
                    string hash = GetSha256(targetFile);
                    // A null or empty hash list accepts any complete file.
                    if (hashes == null || !hashes.Any() || hashes.Contains(hash, StringComparer.OrdinalIgnoreCase))
                    {
                        TheLog.WriteLine("Downloaded {0} to {1}", uri, targetFile);
                        // Off Windows a program starts only with the execute bit, which Mono sets for this attribute.
                        if (Environment.OSVersion.Platform == PlatformID.Unix)
                            File.SetAttributes(targetFile, File.GetAttributes(targetFile) | (FileAttributes)unchecked((int)0x80000000));
                        return true;
                    }
                    TheLog.WriteLine(LogType.Error, "Hash {0} of {1} matches none of {2}", hash, uri, String.Join(", ", hashes));
                    Utils.Delete(targetFile);
                    return false;
                }
                catch (Exception ex)
                {
                    TheLog.WriteLine(LogType.Warning, "Download of {0}, try {1} of {2}, failed: {3}", uri, attempt, Tries, ex.Message);
                    Utils.Delete(targetFile);
                }
                if (attempt < Tries) Thread.Sleep(retryDelay);
            }
            return false;
        }

        private static bool Download(Uri uri, string targetFile, Func<long, long, bool> progress)
        {
            var request = WebRequest.Create(uri);
            using (WebResponse response = request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (FileStream target = File.Create(targetFile))
            {
                // ContentLength is -1 when the response gives no length, and it is passed to
                // progress unchanged, so callbacks must handle that value.
                long total = response.ContentLength, done = 0;
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    done += read;
                    // Returning from inside the using blocks closes the response and the file
                    // first, so the caller can then delete the partial file.
                    if (!progress(done, total)) return false;
                }
            }
            return true;
        }

        private static string GetSha256(string file)
        {
            using (var sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                // BitConverter gives pairs such as "0A-FF"; removing the dashes leaves the plain
                // hex string.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            }
        }
    }
}
