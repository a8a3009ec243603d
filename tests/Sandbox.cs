/*
 * Gives each test its own temporary folder with the built program copied in and its config pointed
 * at a free local port. Serve runs Python's http.server over www/, and ServeSql runs a TDS stub
 * over a SQL script. Start launches the program under mono with TMPDIR set to the sandbox's tmp/
 * folder, so its log can be read as tmp/AutoUpdate.log. Every process started through Track is
 * killed on Dispose, and then the folder is deleted. The registry is machine-wide and shared: the
 * constructor wipes the product's tree and resets AutoAdminLogon to "0".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garranix.Tools.Tests
{
    /// <summary>
    /// A folder of its own for one test: the built program with its settings pointed at this
    /// machine, a web server for the repository and Storecenter files (www/), the SQL Server
    /// stand-in, and a LORROLIO registry that starts empty. The registry is the one that
    /// MONO_REGISTRY_PATH names for the tests and the programs they start.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public const string User = "/username=autoupdatetest";
        public const string Password = "/password=Welkom01";
        /// <summary>
        /// This cache is static, so the test input is built only once per test run.
        /// </summary>
        private static byte[] _recorder;
        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, which makes a unique folder name.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "autoupdate-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// FreePort lets the OS choose a port and then releases it for the web server to bind.
        /// </summary>
        public readonly int WebPort = FreePort();

        public Sandbox()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "www", "OSCUpload"));
            Directory.CreateDirectory(Path.Combine(Folder, "tmp"));
            // Copies the program together with its config and related files (names starting with
            // AutoUpdate.exe), native .so libraries and System.* assemblies.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.*")
                .Where(f => Path.GetFileName(f).StartsWith("AutoUpdate.exe") || f.EndsWith(".so") || Path.GetFileName(f).StartsWith("System.")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            string config = Path.Combine(Folder, "AutoUpdate.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:8080", "127.0.0.1:" + WebPort));
            // With false as the second argument, a missing tree is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\LORROLIO", false);
            SetRegistry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "AutoAdminLogon", "0");
        }

        /// <summary>The test input program (Recorder.cs), built once.</summary>
        public static byte[] Recorder
        {
            get
            {
                if (_recorder == null)
                {
                    string exe = Path.Combine(Path.GetTempPath(), "recorder-" + Guid.NewGuid().ToString("N") + ".exe");
                    // Builds Recorder.cs with mcs and waits for the build to finish before reading
                    // the file.
                    Run("mcs", "-out:" + exe + " " + Path.Combine(Root, "tests", "Recorder.cs")).WaitForExit();
                    _recorder = File.ReadAllBytes(exe);
                }
                return _recorder;
            }
        }

        public static string Root
        {
            get
            {
                // Walks up from the test binaries until a folder holding stubs/ appears. The
                // trailing '/' is trimmed first, so GetDirectoryName moves up a level instead of
                // only dropping the slash.
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
                return folder;
            }
        }

        public string Log
        {
            get
            {
                // FileShare.ReadWrite allows reading while the running program still has the log
                // open for writing.
                using (var reader = new StreamReader(new FileStream(Path.Combine(Folder, "tmp", "AutoUpdate.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }

        public string Started
        {
            get { return File.ReadAllText(Path.Combine(Folder, "started.txt")); }
        }

        public static void SetRegistry(string key, string name, string value)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
                registryKey.SetValue(name, value);
        }

        public static string Sha256(byte[] data)
        {
            // BitConverter gives dash-separated uppercase pairs, so removing the dashes leaves 64
            // uppercase hex digits.
            using (var sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", "");
        }

        /// <summary>Puts a file in www/, the web server's folder.</summary>
        public void Publish(string path, byte[] data)
        {
            string file = Path.Combine(Folder, "www", path);
            // Creates the subfolders that nested paths such as suites/x.exe need.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
        }

        public void Serve()
        {
            // Track makes Dispose kill the server, which is bound to loopback only.
            Track(Run("python3", "-m http.server " + WebPort + " --bind 127.0.0.1 -d " + Path.Combine(Folder, "www")));
            // WaitForPort tries for about 10 seconds (100 tries of 100 ms) and then returns
            // silently even if nothing is listening.
            WaitForPort(WebPort);
        }

        /// <summary>Starts the SQL Server stand-in on the data script; answers its port.</summary>
        public int ServeSql(string script)
        {
            int port = FreePort();
            File.WriteAllText(Path.Combine(Folder, "data.sql"), script);
            Track(Run("python3", Path.Combine(Root, "stubs", "tdsserver.py") + " " + port + " " + Path.Combine(Folder, "data.sql")));
            WaitForPort(port);
            return port;
        }

        /// <summary>
        /// Mono reads C:\lorrolio\install\x as one file name in the current folder, but starts a
        /// program by the path C:/lorrolio/install/x: a link joins the two.
        /// </summary>
        public void LinkInstallFolder(string fileName)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "C:", "lorrolio", "install"));
            // The file lives in Folder under the literal name "C:\lorrolio\install\x", and the
            // link sits three levels down in C:/lorrolio/install. So "../../../" leads back to
            // Folder.
            Run("ln", "-s \"../../../C:\\lorrolio\\install\\" + fileName + "\" \"" + Path.Combine(Folder, "C:", "lorrolio", "install", fileName) + "\"").WaitForExit();
        }

        public Process Start(params string[] arguments)
        {
            // The working folder is the sandbox, so relative paths resolve there. The arguments
            // are joined with spaces, so an argument containing a space arrives as two.
            var startInfo = new ProcessStartInfo("mono", "AutoUpdate.exe " + String.Join(" ", arguments)) { UseShellExecute = false, WorkingDirectory = Folder };
            // Mono takes its temp path from TMPDIR, so the program's temporary files and its log
            // go into tmp/.
            startInfo.EnvironmentVariables["TMPDIR"] = Path.Combine(Folder, "tmp");
            return Track(Process.Start(startInfo));
        }

        public bool WaitForLog(string text)
        {
            // Checks up to 300 times, sleeping 200 ms after each check, for about 60 seconds in
            // total.
            for (int i = 0; i < 300; i++, Thread.Sleep(200))
                if (File.Exists(Path.Combine(Folder, "tmp", "AutoUpdate.log")) && Log.Contains(text)) return true;
            return false;
        }

        public void Dispose()
        {
            foreach (Process process in _processes.Where(p => !p.HasExited)) process.Kill();
            Directory.Delete(Folder, true);
        }

        private static Process Run(string program, string arguments)
        {
            return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
        }

        private Process Track(Process process)
        {
            _processes.Add(process);
            return process;
        }

        private static int FreePort()
        {
            // Port 0 asks the OS for any free port.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Up to 100 connection attempts 100 ms apart. Refusals are swallowed until a
            // connection succeeds.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                }
            }
        }
    }
}
