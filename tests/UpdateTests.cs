/*
 * Checks the update logic against a sandbox: an index served as repository.xml, the Recorder
 * program standing in for installers and for a newer build, registry values for each installed
 * product, and a SQL stub with Settings and Terminals tables. Whole-program tests start the
 * program and read its log and started.txt. Other tests call UpdateInfo and Downloader directly.
 * Suite, Index and Repositories build the index XML, and OpenstoreMachine and Database prepare the
 * SQL side.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Garranix.Classes;
using Xunit;

namespace Garranix.Tools.Tests
{
    public class UpdateTests
    {
        private const string Storecenter = @"SOFTWARE\LORROLIO\Storecenter";
        private const string Openstore = @"SOFTWARE\LORROLIO\Openstore";
        private const string Storelogix = @"SOFTWARE\LORROLIO\Storelogix";

        [Fact]
        public void NoRepository_ShowsNoInternetAccess_AndNothingToUpdate_ShowsNoUpdateRequired()
        {
            using (var sandbox = new Sandbox())
            {
                // No server has been started yet, so the repository cannot be reached.
                sandbox.Start("/noinstall", "/autorun", Sandbox.User, Sandbox.Password, "/domain=.");
                Assert.True(sandbox.WaitForLog("sNotification1=" + Strings.NoInternetAccess));
                // An empty index gives the program nothing to install.
                sandbox.Publish("repository.xml", Index(""));
                sandbox.Serve();
                // The password as a restart hands it on, in the environment.
                Environment.SetEnvironmentVariable(Program.PasswordVariable, "Welkom01");
                // There is no /password switch, so the password must come from the environment
                // variable.
                sandbox.Start("/noinstall", "/autorun", Sandbox.User, "/domain=.");
                // The child takes its environment when it starts, so clearing the variable now
                // keeps it out of later tests.
                Environment.SetEnvironmentVariable(Program.PasswordVariable, null);
                Assert.True(sandbox.WaitForLog("sNotification1=" + Strings.NoUpdateRequired));
            }
        }

        [Fact]
        public void NewerAutoUpdate_IsDownloaded_SwappedIn_AndRestartedWithTheCredentials()
        {
            using (var sandbox = new Sandbox())
            {
                // The entry carries Recorder's own hash, so the download passes the hash check.
                sandbox.Publish("repository.xml", Index(String.Format("<AutoUpdate Version=\"9.0.0\" Url=\"new/AutoUpdate.exe\" Hash=\"{0}\" />", Sandbox.Sha256(Sandbox.Recorder))));
                sandbox.Publish("new/AutoUpdate.exe", Sandbox.Recorder);
                sandbox.Serve();
                byte[] running = File.ReadAllBytes(Path.Combine(sandbox.Folder, "AutoUpdate.exe"));
                Assert.True(sandbox.Start("/noinstall", "/autorun", Sandbox.User, Sandbox.Password, "/domain=.").WaitForExit(30000));
                // The running build is kept as AutoUpdate.exe.old.exe, and the downloaded one
                // takes its name.
                Assert.Equal(running, File.ReadAllBytes(Path.Combine(sandbox.Folder, "AutoUpdate.exe.old.exe")));
                Assert.Equal(Sandbox.Recorder, File.ReadAllBytes(Path.Combine(sandbox.Folder, "AutoUpdate.exe")));
                // Recorder writes the command line, then " | ", then the environment password. The
                // restart passes on the switches without /noinstall or /password, and sends the
                // password through the environment.
                Assert.Contains("/autorun /username=autoupdatetest /domain=. | Welkom01", sandbox.Started);
            }
        }

        [Fact]
        public void Storecenter_NewestSuiteOfItsLetter_ForcedWins_IsDownloadedAndStarted()
        {
            using (var sandbox = new Sandbox())
            {
                // Major version 7 puts this machine on letter G.
                Sandbox.SetRegistry(Storecenter, "Version", "7.1.0");
                // With auto-logon on, no credentials are asked for, and they are passed on empty.
                Sandbox.SetRegistry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "AutoAdminLogon", "1");
                // The two 7.2.0 suites differ: Other.exe has a wrong hash and is not forced, while
                // SuiteG is forced. The 6.9.0 suite has letter F.
                sandbox.Publish("repository.xml", Index(Suite("7.2.0", "suites/Other.exe", "00", false) + Suite("7.2.0", "suites/SuiteG.exe", Sandbox.Sha256(Sandbox.Recorder), true)
                    + Suite("6.9.0", "suites/SuiteF.exe", "", false)));
                sandbox.Publish("suites/SuiteG.exe", Sandbox.Recorder);
                // Installers are started from C:\lorrolio\install, which the link maps to the
                // downloaded file.
                sandbox.LinkInstallFolder("SuiteG.exe");
                sandbox.Serve();
                Assert.True(sandbox.Start("/noinstall", "/autorun").WaitForExit(30000));
                Assert.Contains("SuiteG.exe /autorun /username= /password= /domain=", sandbox.Started);
                // This product's installer is started without /silent, unlike the Openstore one.
                Assert.DoesNotContain("/silent", sandbox.Started);
                // The unforced suite with the same version is never fetched.
                Assert.DoesNotContain("url: http://127.0.0.1:" + sandbox.WebPort + "/suites/Other.exe", sandbox.Log);
            }
        }

        [Fact]
        public void Openstore_WaitsWhileATillIsOpen_ThenStartsTheStorecentersInstaller()
        {
            using (var sandbox = new Sandbox())
            {
                // The Storecenter's version is published in OSCUpload/Version.txt.
                int sqlPort = OpenstoreMachine(sandbox, "7.2.0");
                sandbox.Publish("OSCUpload/OpenStoreSuiteGUpdate.exe", Sandbox.Recorder);
                // The index offers only a URL that is never published. The installer actually
                // comes from the Storecenter's OSCUpload folder, as the next test's URL list
                // shows.
                sandbox.Publish("repository.xml", Index(Suite("7.2.0.9", "suites/Unpublished.exe", Sandbox.Sha256(Sandbox.Recorder), false)));
                sandbox.LinkInstallFolder("OpenStoreSuiteGUpdate.exe");
                sandbox.Serve();
                string[] arguments = { "/noinstall", "/autorun", Sandbox.User, Sandbox.Password, "/domain=." };

                sandbox.Start(arguments);
                // Kassa 1 is open in the Database script, so the run waits, names it, and starts
                // nothing.
                Assert.True(sandbox.WaitForLog("sNotification1=" + Strings.NotAllTerminalsClosed + " sNotification2=Kassa 1 sSkipText=" + Strings.StartImmediately));
                Assert.False(File.Exists(Path.Combine(sandbox.Folder, "started.txt")));

                // With every till closed, a fresh run goes straight through.
                Execute(sqlPort, "UPDATE Terminals SET IsOpen = 0");
                Assert.True(sandbox.Start(arguments).WaitForExit(30000));
                Assert.Contains("OpenStoreSuiteGUpdate.exe /autorun /username=autoupdatetest /password=Welkom01 /domain=. /silent", sandbox.Started);
            }
        }

        [Fact]
        public void OpenstoreUpdateInfo_TakesTheStorecentersVersion_AndHashesOfMatchingSuites()
        {
            using (var sandbox = new Sandbox())
            {
                int sqlPort = OpenstoreMachine(sandbox, "7.2.0.4");
                sandbox.Serve();
                var repositories = Repositories(Suite("7.2.0.1", "a.exe", "H1", false), Suite("7.2.0.2", "A.EXE", "H1", false), Suite("7.2.0", "b.exe", "H2", true),
                    Suite("7.3.0", "c.exe", "H3", false));

                UpdateInfo updateInfo = UpdateInfo.GetOpenstoreUpdateInfo(repositories);
                // Tag is the server value from the registry.
                Assert.Equal("127.0.0.1," + sqlPort, updateInfo.Tag);
                // LocalVersion comes from the registry (7.1.0), not from Version.txt.
                Assert.Equal(new Version(7, 1, 0), updateInfo.LocalVersion);
                // The first URL is built from the StorecenterAddress setting, over http because
                // StorecenterSupportsHTTPS is '0'. A.EXE is dropped as a case-insensitive
                // duplicate of a.exe.
                Assert.Equal(new[] { "http://127.0.0.1:" + sandbox.WebPort + "/OSCUpload/OpenStoreSuiteGUpdate.exe", "http://repository/a.exe", "http://repository/b.exe" },
                    updateInfo.Updates.Select(u => u.Url));
                // The first update collects the matching suites' distinct hashes: H1 appears twice
                // but is listed once.
                Assert.Equal(new[] { "H1", "H2" }, updateInfo.Updates[0].Hash);

                Execute(sqlPort, "UPDATE Settings SET Value = '' WHERE Name = 'StorecenterAddress'");
                // An empty address gives an empty update list rather than null.
                Assert.Empty(UpdateInfo.GetOpenstoreUpdateInfo(repositories).Updates);
                Sandbox.SetRegistry(Openstore, "Server", "127.0.0.1,1");
                // Nothing listens on port 1, so the database cannot be reached and the result is
                // null.
                Assert.Null(UpdateInfo.GetOpenstoreUpdateInfo(repositories));
            }
        }

        [Fact]
        public void StorelogixTerminal_TakesTheTopsOpenstoreVersion_OrForcesAnUpdateWhenItDiffers()
        {
            using (var sandbox = new Sandbox())
            {
                int sqlPort = sandbox.ServeSql(Database(sandbox.WebPort));
                Sandbox.SetRegistry(Storelogix, "Server", "127.0.0.1," + sqlPort);
                Sandbox.SetRegistry(Storelogix, "Terminal", "1");
                Sandbox.SetRegistry(Storelogix, "Version", "3.1.0.7");
                Assert.Equal(new Version(7, 2, 0), UpdateInfo.GetStorelogixUpdateInfo(null).LocalVersion);
                Sandbox.SetRegistry(Storelogix, "Version", "3.0.0");
                // 3.0.0 does not match, so the result is 7.0.0, which counts as older than the
                // 7.2.0 on offer.
                Assert.Equal(new Version(7, 0, 0), UpdateInfo.GetStorelogixUpdateInfo(null).LocalVersion);
            }
        }

        [Fact]
        public void StorecenterUpdateInfo_OffersSuitesOfItsLetterWithALink_OncePerUrlUnlessForced()
        {
            using (new Sandbox())
            {
                // Without a Version value, no update info is produced.
                Assert.Null(UpdateInfo.GetStorecenterUpdateInfo(Repositories()));
                Sandbox.SetRegistry(Storecenter, "Version", "7.1.0");
                // Trace: H1 is kept. H2 is dropped because A.EXE repeats a.exe. H3 is kept because
                // it is forced despite the same URL. H4 is dropped for its empty URL, and H5
                // because 6.9.0 has letter F.
                UpdateInfo updateInfo = UpdateInfo.GetStorecenterUpdateInfo(Repositories(Suite("7.2.0", "a.exe", "H1", false), Suite("7.2.1", "A.EXE", "H2", false),
                    Suite("7.3.0", "a.exe", "H3", true), Suite("7.4.0", "", "H4", false), Suite("6.9.0", "f.exe", "H5", false)));
                Assert.Equal(new[] { "H1", "H3" }, updateInfo.Updates.Select(u => u.Hash.Single()));
                // A relative URL is resolved against the repository base.
                Assert.Equal("http://repository/a.exe", updateInfo.Updates[1].Url);
            }
        }

        [Fact]
        public void Download_ChecksTheHash_StopsWhenCancelled_AndFailsAfterItsTries()
        {
            using (var sandbox = new Sandbox())
            {
                byte[] data = new byte[200000];
                sandbox.Publish("file.bin", data);
                sandbox.Serve();
                var uri = new Uri("http://127.0.0.1:" + sandbox.WebPort + "/file.bin");
                string target = Path.Combine(sandbox.Folder, "download", "file.bin");
                bool cancelled;
                long last = 0;

                // The download succeeds if any listed hash matches, and a lowercase hash is
                // accepted. The callback keeps the latest byte count and continues as long as that
                // count is not above the total.
                Assert.True(Downloader.DownloadWithRetry(uri, target, 10, new[] { "00", Sandbox.Sha256(data).ToLower() }, (value, total) => (last = value) <= total, out cancelled));
                Assert.Equal(data.Length, last);
                // With only a wrong hash the download fails without a cancel, and the file is
                // deleted.
                Assert.False(Downloader.DownloadWithRetry(uri, target, 10, new[] { "00" }, (value, total) => true, out cancelled));
                Assert.False(cancelled);
                Assert.False(File.Exists(target));
                // A callback that returns false cancels the download and removes the partial file.
                Assert.False(Downloader.DownloadWithRetry(uri, target, 10, null, (value, total) => false, out cancelled));
                Assert.True(cancelled);
                Assert.False(File.Exists(target));
                DateTime start = DateTime.Now;
                Assert.False(Downloader.DownloadWithRetry(new Uri(uri, "missing.bin"), target, 400, null, (value, total) => true, out cancelled));
                // With 400 as the third argument, the failing call takes at least 800 ms, which
                // means at least two pauses of that length between tries.
                Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(800));
            }
        }

        private static string Suite(string version, string url, string hash, bool forced)
        {
            // Forced is written as lowercase "true" or "false".
            return String.Format("<OpenstoreSuite Name=\"Suite\" Version=\"{0}\" Url=\"{1}\" Hash=\"{2}\" Description=\"Suite {0}\" Forced=\"{3}\" />", version, url, hash, forced ? "true" : "false");
        }

        private static byte[] Index(string entries)
        {
            return Encoding.UTF8.GetBytes("<SoftwareRepository>" + entries + "</SoftwareRepository>");
        }

        private static List<RemoteSoftwareRepository> Repositories(params string[] suites)
        {
            var index = System.Xml.Linq.XElement.Parse(Encoding.UTF8.GetString(Index(String.Concat(suites))));
            return new List<RemoteSoftwareRepository> { RemoteSoftwareRepository.Parse(index, "http://repository/") };
        }

        private static string Database(int storecenterPort)
        {
            // Script for the TDS stub. StorecenterAddress points at the sandbox web server, Kassa
            // 1 is open and Kassa 2 is closed.
            return "CREATE TABLE Settings (Name TEXT, Value TEXT); CREATE TABLE Terminals (Name TEXT, IsOpen INTEGER);"
                + "INSERT INTO Settings VALUES ('StorecenterAddress', '127.0.0.1:" + storecenterPort + "'), ('StorecenterSupportsHTTPS', '0'), ('OpenstoreVersion', '7.2.0'),"
                + " ('StorelogixVersion', '3.1.0'); INSERT INTO Terminals VALUES ('Kassa 1', 1), ('Kassa 2', 0);";
        }

        /// <summary>An Openstore machine at 7.1.0 whose Storecenter is at that version; answers the SQL port.</summary>
        private static int OpenstoreMachine(Sandbox sandbox, string storecenterVersion)
        {
            int sqlPort = sandbox.ServeSql(Database(sandbox.WebPort));
            // "host,port" is SQL Server's syntax for a server with an explicit port.
            Sandbox.SetRegistry(Openstore, "Server", "127.0.0.1," + sqlPort);
            Sandbox.SetRegistry(Openstore, "Version", "7.1.0");
            sandbox.Publish("OSCUpload/Version.txt", Encoding.ASCII.GetBytes(storecenterVersion));
            return sqlPort;
        }

        private static void Execute(int sqlPort, string sql)
        {
            // Uses the same "host,port" form to change the stub's data in the middle of a test.
            using (SqlConnection connection = SQLUtils.ConnectToSQLServer("127.0.0.1," + sqlPort))
            using (var command = new SqlCommand(sql, connection))
                command.ExecuteNonQuery();
        }
    }
}
