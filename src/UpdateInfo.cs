/*
 * Builds a list of candidate updates, plus the version they are compared against, for one of three
 * installed products. For Openstore and Storelogix, the code opens the SQL server the product
 * names and hands it to GetUpdateInfoFromOpenstoreDatabase. That method reads the Storecenter
 * address from the database and asks Storecenter for its version. It adds Storecenter's own suite
 * download first, carrying hashes from the repositories, and then appends repository suites of
 * that version. For Storecenter, no database is used: the code lists repository suites with the
 * local version's letter. Each public method logs any exception and returns null; a Storelogix
 * terminal then overrides LocalVersion.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Garranix.Classes;

namespace Garranix.Tools
{
    /// <summary>
    /// Holds the candidate update entries and the local version; Tag is set only when the data
    /// comes from a database, where it holds the connection's DataSource.
    /// </summary>
    public class UpdateInfo
    {
        public UpdateInfo()
        {
            Updates = new List<UpdateEntry>();
        }

        public UpdateInfo(IEnumerable<UpdateEntry> aUpdates, Version localVersion)
        {
            // Copies the given sequence into a new list, so entries added later go to this list
            // and not back to the caller's collection.
            Updates = new List<UpdateEntry>(aUpdates);
            LocalVersion = localVersion;
        }

        /// <summary>
        /// The setter is private, but callers can still add to or remove from the returned list.
        /// </summary>
        public List<UpdateEntry> Updates { get; private set; }
        /// <summary>
        /// Assigned after construction by the static builders below; it stays null when the
        /// database path returns early for lack of a Storecenter address.
        /// </summary>
        public Version LocalVersion { get; private set; }
        public object Tag { get; set; }

        /// <summary>
        /// Gets the information of the updates needed to update Openstore
        /// </summary>
        /// <returns>The update information</returns>
        public static UpdateInfo GetOpenstoreUpdateInfo(List<RemoteSoftwareRepository> remoteSoftwareRepositories)
        {
            // Any exception here, including SQL connection or query failures, is logged and falls
            // through to the null return at the end.
            try
            {
                if (Openstore.IsInstalled())
                {
                    TheLog.WriteLine(LogType.Info, "Openstore installed, collecting update information");
                    string serverIp = Openstore.GetServer();
                    // A null server address ends with a null result and no dedicated log line.
                    if (serverIp != null)
                    {
                        TheLog.WriteLine("Openstore Server: " + serverIp);
                        // The connection is disposed when this block exits, so the returned
                        // UpdateInfo keeps only the DataSource string and no live connection.
                        using (SqlConnection sqlConnection = SQLUtils.ConnectToSQLServer(serverIp))
                        {
                            // A using statement over a null reference is legal in C#; disposal is
                            // simply skipped, so this check inside the block is reached.
                            if (sqlConnection == null)
                            {
                                TheLog.WriteLine(LogType.Warning, "Unable to connect to Openstore database");
                                return null;
                            }

                            return GetUpdateInfoFromOpenstoreDatabase(sqlConnection, remoteSoftwareRepositories);
                        }
                    }
                }
                else
                {
                    TheLog.WriteLine(LogType.Info, "Openstore not installed");
                }
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Error, "{0}", ex);
            }
            return null;
        }

        /// <summary>
        /// Gets the information of the updates needed to update Storelogix (Do not use this function for non storelogix environments)
        /// </summary>
        /// <returns>The update information</returns>
        public static UpdateInfo GetStorelogixUpdateInfo(List<RemoteSoftwareRepository> remoteSoftwareRepositories)
        {
            try
            {
                // Follows the same pattern as the Openstore path, but checks the Storelogix
                // installation and server; the log texts still say Openstore.
                if (Storelogix.IsInstalled())
                {
                    TheLog.WriteLine(LogType.Info, "Storelogix installed, collecting update information");
                    string serverIp = Storelogix.GetServer();
                    if (serverIp != null)
                    {
                        TheLog.WriteLine("Openstore Server: " + serverIp);
                        using (SqlConnection sqlConnection = SQLUtils.ConnectToSQLServer(serverIp))
                        {
                            if (sqlConnection == null)
                            {
                                TheLog.WriteLine(LogType.Warning, "Unable to connect to Openstore database");
                                return null;
                            }

                            // The update list is built exactly as for Openstore; only LocalVersion
                            // is changed afterwards, and only on a terminal.
                            UpdateInfo uf = GetUpdateInfoFromOpenstoreDatabase(sqlConnection, remoteSoftwareRepositories);

                            if (Storelogix.IsTerminal()) // Compare with top if we are a terminal
                            {
                                TheLog.WriteLine("Slx Terminal found, matching top/terminal versions");
                                var localSlxVersion = Storelogix.GetInstallInfoVersion();
                                var topSlxVersion = Storelogix.GetVersion(sqlConnection);
                                TheLog.WriteLine("Local slx version: " + localSlxVersion);
                                TheLog.WriteLine("Top slx version: " + topSlxVersion);

                                // Being a terminal, check the storelogix version before upgrading the local openstore version,
                                // if it does not match, force an upgrade
                                if (Utils.CompareVersionWithoutRevision(localSlxVersion, topSlxVersion) != 0)
                                {
                                    // A nonzero result from CompareVersionWithoutRevision is
                                    // treated as a mismatch; if either version is null, any
                                    // exception is caught by the outer handler.
                                    TheLog.WriteLine("Top does not match local storelogix version, forcing update ({0}, {1})", localSlxVersion, topSlxVersion);
                                    // Sets Major to the top's major plus four, with Minor and
                                    // Build set to zero; for example, a top version of 3.2.1 gives
                                    // 7.0.0.
                                    uf.LocalVersion = new Version(topSlxVersion.Major + 4, 0, 0);
                                }
                                else
                                {
                                    // Being a terminal, the local openstore version will be matched by top (Storelogix version) openstore version
                                    var topOpenstoreVersion = Openstore.GetVersion(sqlConnection);
                                    TheLog.WriteLine("Remote Openstore version: " + topOpenstoreVersion);
                                    TheLog.WriteLine("Top matches local storelogix version, setting local version to {0}", topOpenstoreVersion);
                                    // On a match, the local version becomes the version stored on
                                    // the top, replacing the locally installed Openstore version.
                                    uf.LocalVersion = topOpenstoreVersion;
                                }
                            }

                            // On a non-terminal, LocalVersion stays as
                            // GetUpdateInfoFromOpenstoreDatabase set it from the local install
                            // info.
                            return uf;
                        }
                    }
                }
                else
                {
                    TheLog.WriteLine(LogType.Info, "Storelogix not installed");
                }
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Error, "{0}", ex);
            }
            return null;
        }

        /// <summary>
        /// Gets the information of the updates needed to update Openstore with a direct connection to a SQL server
        /// </summary>
        /// <returns>The update information</returns>
        public static UpdateInfo GetStorecenterUpdateInfo(IEnumerable<RemoteSoftwareRepository> softwareRepositories)
        {
            try
            {
                // No database is involved here, so the result is null only when Storecenter is not
                // installed or an exception occurs.
                if (!Storecenter.IsInstalled())
                {
                    TheLog.WriteLine(LogType.Info, "Storecenter not installed");
                    return null;
                }
                TheLog.WriteLine(LogType.Info, "Storecenter installed, collecting update information");
                var ui = new UpdateInfo();

                var localOsVersion = Storecenter.GetLocalVersion();
                ui.LocalVersion = localOsVersion;
                TheLog.WriteLine(LogType.Info, "Local SC Version: " + ui.LocalVersion);

                // Suite update is only available if remote softwareRepositories is not null
                if (softwareRepositories == null)
                {
                    // With no repositories, the result carries the local version and an empty
                    // Updates list.
                    TheLog.WriteLine(LogType.Warning, "No software repository available remotely, returning list with only SC suite without a hash");
                    return ui;
                }

                TheLog.WriteLine("Retreiving information from the remote repository");
                // Repositories without suites are skipped, and the rest are walked in order, so
                // among duplicate non-forced URLs the earliest repository's entry is kept.
                foreach (var softwareRepository in softwareRepositories.Where(r => r.OpenstoreSuites != null))
                {
                    // Selection is by version letter only; unlike the database path, no full
                    // version comparison follows.
                    List<RemoteOpenstoreSuite> rsuites = softwareRepository.OpenstoreSuites.Filter(localOsVersion.GetVersionLetter(), true)
                        .ToList();

                    TheLog.WriteLine("Found {0} Version {1} suites with download link", rsuites.Count, localOsVersion.GetVersionLetter());
                    TheLog.WriteLine("Filtering duplicate urls");
                    foreach (RemoteOpenstoreSuite suite in rsuites)
                    {
                        string update_full_url = softwareRepository.SourceRoot.GetFullUrl(suite.Url);

                        // A suite is skipped when an existing entry has the same full URL,
                        // ignoring case, unless the suite is forced. For example, if two
                        // repositories list the same URL, the second is dropped unless it is
                        // forced.
                        if (suite.Forced || !ui.Updates.Any(entry => String.Equals(entry.Url, update_full_url, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            var ue = new UpdateEntry(update_full_url, suite.Description, SafeParser.ToVersion(suite.Version), suite.Hash, suite.Forced);
                            ui.Updates.Add(ue);
                            TheLog.WriteLine(LogType.Info, "Adding {0} as update", ue);
                        }
                    }
                }

                return ui;
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Error, "{0}", ex);
            }
            return null;
        }

        /// <summary>
        /// Gets the collected update information.
        /// </summary>
        /// <param name="sqlConnection">The sql connection to the openstore database</param>
        /// <param name="softwareRepositories">The software repositories</param>
        /// <returns>The update information</returns>
        private static UpdateInfo GetUpdateInfoFromOpenstoreDatabase(SqlConnection sqlConnection, List<RemoteSoftwareRepository> softwareRepositories)
        {
            UpdateInfo ui = new UpdateInfo();

            // Both values are read before the null check, so the HTTPS query runs even when no
            // address is found.
            string scIp = Openstore.GetStorecenterAddress(sqlConnection);
            bool scSupportsHTTPS = Openstore.GetStoreCenterSupportsHTTPS(sqlConnection);

            if (scIp == null)
            {
                TheLog.WriteLine(LogType.Warning, "Storecenter IP not found, returning empty update list");
                // This early result has an empty list and a null LocalVersion, because the local
                // version is read only further down.
                return ui;
            }
            TheLog.WriteLine("Storecenter IP: " + scIp);

            TheLog.WriteLine("scSupportsHttps: " + (scSupportsHTTPS ? "yes" : "no"));

            ui.Tag = sqlConnection.DataSource;

            // The Storecenter is queried over HTTPS or HTTP according to the flag read from the
            // database.
            var remoteOsVersion = Utils.GetStorecenterVersion(scIp, scSupportsHTTPS);
            TheLog.WriteLine(LogType.Info, "Remote SC Version: " + remoteOsVersion);

            var localOsVersion = Openstore.GetInstallInfoVersion();
            ui.LocalVersion = localOsVersion;
            TheLog.WriteLine(LogType.Info, "Local OS Version: " + ui.LocalVersion);

            // LocalVersion is already set at this point, so a caller gets the local version but no
            // entries.
            if (remoteOsVersion == null)
            {
                TheLog.WriteLine(LogType.Warning, "Unable to retreive storecenter version, returning empty update list");
                return ui;
            }

            string schemeSc = scSupportsHTTPS ? "https" : "http";

            var fullurl = String.Format("{0}://{1}/OSCUpload/OpenStoreSuite{2}Update.exe",
                schemeSc, scIp, remoteOsVersion.GetVersionLetter());

            // Get the repositories' suites of that version to compare
            var matchingSuites = GetOpenstoreSuitesWithVersion(softwareRepositories, remoteOsVersion).ToList();

            // The Storecenter entry carries every distinct hash of repository suites that match
            // the remote version; suites without a hash were already excluded.
            var hashes = matchingSuites.Select(suite => suite.Hash).Distinct().ToList();
            TheLog.WriteLine("Found {0} unique hashes in {1} suites", hashes.Count, matchingSuites.Count);
            foreach (RemoteOpenstoreSuite matchingSuite in matchingSuites)
            {
                TheLog.WriteLine("{0}, {1}, {2}, {3}, {4}, {5}", matchingSuite.Name, matchingSuite.Version, matchingSuite.Hash, matchingSuite.Url, matchingSuite.Description, matchingSuite.Forced);
            }

            TheLog.WriteLine("Adding storecenter server as possible upgrade target: {0} with version {1}", fullurl, remoteOsVersion);
            // This entry is added first and is not forced, so a repository suite with the same URL
            // is added later only if that suite is forced.
            ui.Updates.Add(new UpdateEntry(fullurl, "Openstore Suite " + remoteOsVersion.GetVersionLetter() + " Update", remoteOsVersion, hashes, false));

            // Suite update is only available if remote softwareRepositories is not null
            if (softwareRepositories == null)
            {
                // The Storecenter entry is still present here, with an empty hash list, because
                // GetOpenstoreSuitesWithVersion returns an empty list for null repositories.
                TheLog.WriteLine(LogType.Warning, "No software repository available remotely, returning list with only SC suite without a hash");
                return ui;
            }

            TheLog.WriteLine("Retreiving information from the remote repository");
            foreach (var softwareRepository in softwareRepositories.Where(r => r.OpenstoreSuites != null))
            {
                List<RemoteOpenstoreSuite> rsuites = softwareRepository.OpenstoreSuites.Filter(remoteOsVersion.GetVersionLetter(), true).ToList();

                TheLog.WriteLine("Found {0} Version:{1} suites", rsuites.Count, remoteOsVersion);
                foreach (RemoteOpenstoreSuite suite in rsuites)
                {
                    // Beyond the letter filter, each suite must equal the remote Storecenter
                    // version when compared with CompareVersionWithoutRevision, so only suites of
                    // that exact release become entries.
                    if (Utils.CompareVersionWithoutRevision(remoteOsVersion, SafeParser.ToVersion(suite.Version)) == 0)
                    {
                        string update_full_url = softwareRepository.SourceRoot.GetFullUrl(suite.Url);

                        // The same duplicate rule applies as in the Storecenter path, and URLs are
                        // also compared with the Storecenter entry added above.
                        if (suite.Forced || !ui.Updates.Any(entry => String.Equals(entry.Url, update_full_url, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            UpdateEntry ue = new UpdateEntry(update_full_url, suite.Description, SafeParser.ToVersion(suite.Version), suite.Hash, suite.Forced);
                            ui.Updates.Add(ue);
                            TheLog.WriteLine(LogType.Info, "Adding {0} as update", ue);
                        }
                    }
                }
            }

            return ui;
        }

        /// <summary>
        /// Gets the openstore suites with Version remoteVersion from the remote repository
        /// </summary>
        /// <param name="remoteSoftwareRepositories">The software repository list</param>
        /// <param name="remoteVersion">The remote version.</param>
        /// <returns>List of found openstore suites</returns>
        private static IEnumerable<RemoteOpenstoreSuite> GetOpenstoreSuitesWithVersion(IEnumerable<RemoteSoftwareRepository> remoteSoftwareRepositories, Version remoteVersion)
        {
            TheLog.WriteLine(LogType.Info, "Searching repository for Openstore Suite version " + remoteVersion);
            var suites = new List<RemoteOpenstoreSuite>();
            // Null repositories yield an empty list, which leaves the Storecenter entry without
            // hashes.
            if (remoteSoftwareRepositories != null)
            {
                foreach (var repo in remoteSoftwareRepositories)
                {
                    if (repo.OpenstoreSuites != null)
                    {
                        // Suites without a hash are dropped. The version is parsed with 1.0.0 as
                        // the fallback, so an unparsable suite version is compared as 1.0.0
                        // against remoteVersion.
                        suites.AddRange(repo.OpenstoreSuites.Filter(remoteVersion.GetVersionLetter(), false)
                            .Where(suite => suite.Hash != null && Utils.CompareVersionWithoutRevision(SafeParser.ToVersion(suite.Version, new Version(1, 0, 0)), remoteVersion) == 0));
                    }
                }
            }
            TheLog.WriteLine(LogType.Info, "Found {0} matches", suites.Count);
            // The result is already a list; the caller's ToList makes a second copy.
            return suites;
        }
    }
}
