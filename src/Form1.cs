/*
 * Runs an updater window that installs itself into a fixed Program Files folder and then updates
 * the application packages. On construction it removes a leftover executable from an earlier
 * self-update, sets up TLS, and copies itself to the installed path, relaunching from there.
 * Pressing Start, or an autorun command line, runs StartUpdate on a background thread. That thread
 * checks Windows credentials, may install .NET 4.5, replaces its own executable when a newer tool
 * build is published, then downloads the newest package and starts its installer. Worker code
 * reaches controls only through Ui* methods, which re-invoke themselves on the UI thread; button
 * behaviour changes by swapping the _abortClick and _startClick delegates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Garranix.Classes;
using Garranix.InstallScript.Export;
using Garranix.Tools.Dialogs;

namespace Garranix.Tools
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Outcome of one StartUpdate run. Each value except InstallSucceeded becomes an on-screen
        /// notification, while InstallSucceeded ends the process. None means no step decided a
        /// result and is shown like NoUpdateAvailable.
        /// </summary>
        public enum Result
        {
            None,
            NoUpdateAvailable,
            NoInternetAccess,
            DownloadFailed,
            InstallFailed,
            InstallSucceeded,
        }

        /// <summary>
        /// Set by either Abort handler and read by the download progress callbacks on the worker
        /// thread. A callback returns !_cancel, so setting this stops the running download; each
        /// download resets it to false before starting.
        /// </summary>
        private bool _cancel;

        private string _domain;

        /// <summary>
        /// Besides being the fallback package source, a non-null value makes WaitForTerminalClose
        /// poll open terminals, whichever package is being installed.
        /// </summary>
        private UpdateInfo _osUpdateInfo;

        private string _password;

        private UpdateInfo _scUpdateInfo;

        /// <summary>
        /// Filled once per StartUpdate; CheckForToolUpdate reads it, so it must be set before that
        /// call.
        /// </summary>
        private List<RemoteSoftwareRepository> _softwareRepositories;

        private string _username;
        /// <summary>
        /// Fixed at construction from the start-minimized switch; while false, SetVisibleCore turns
        /// every show request into hide.
        /// </summary>
        private readonly bool _allowVisible;
        /// <summary>
        /// Only btnAbort_Click sets this. While it is false, OnFormClosing turns every close except
        /// a Windows shutdown into hide-to-tray.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Indirection for the Abort button: the constructor subscribes a wrapper that calls
        /// whatever this holds, so each Ui* state can replace or null it (UiRunning nulls it)
        /// without touching event subscriptions. The designer-hooked btnAbort_Click_1 still runs on
        /// every click.
        /// </summary>
        private EventHandler _abortClick;
        /// <summary>
        /// Same indirection for Start: it begins as btnStart_Click and is replaced by
        /// UiShowBigNotificationWithSkip with a one-shot skip handler.
        /// </summary>
        private EventHandler _startClick;

        public Form1()
        {
            // Controls must exist before the wrappers below subscribe to their Click events and
            // before UiStart writes their texts.
            InitializeComponent();


            // Registers the shared helper as the certificate callback for every
            // ServicePointManager connection in this process, including the WebClient and
            // downloader requests made later.
            ServicePointManager.ServerCertificateValidationCallback += Utils.ValidateRemoteCertificate;

            _allowVisible = !Program.CommandLine.StartMinimized;
            _allowClose = false;
            _abortClick = btnAbort_Click;
            _startClick = btnStart_Click;
            btnAbort.Click += delegate(object o, EventArgs e) { if (_abortClick != null) _abortClick(o, e); };
            btnStart.Click += delegate(object o, EventArgs e) { if (_startClick != null) _startClick(o, e); };

            // The idle state is set before the install steps, because those can end the process
            // through Environment.Exit.
            UiStart();

            // Order matters. The .old.exe left by a previous self-update is removed first, and TLS
            // is configured before any download. Relocation runs last because on success it starts
            // the installed copy and exits this one.
            CleanupUpdate();
            EnableTLS12();
            InstallAndStartOnNewLocationAndClose();

            // With InstallOnly, Install has copied the executable but no relaunch happened, so the
            // process ends without waiting for input.
            if (Program.CommandLine.InstallOnly)
            {
                TheLog.WriteLine("InstallOnly, Closing");
                Environment.Exit(0);
            }

            TheLog.WriteLine("Ready for user input");
        }


        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // A tool window is kept off the taskbar, leaving the tray icon as the way back to
                // a hidden form.
                cp.ExStyle |= 0x80; // Turn on WS_EX_TOOLWINDOW style bit
                return cp;
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            // The handle is still created because the worker thread's Invoke calls need one.
            // Without a handle, InvokeRequired reports false and the Ui* methods would touch
            // controls from the worker thread.
            if (!_allowVisible)
            {
                value = false;
                if (!IsHandleCreated) CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Hide to the tray instead of closing, unless closing is allowed or Windows shuts down.
            if (!( _allowClose || e.CloseReason == CloseReason.WindowsShutDown))
            {
                // The tray icon and its balloon are shown so notifyIcon1_Click can bring the
                // window back. Cancelling the event keeps the form, and any worker thread using
                // it, alive.
                notifyIcon1.Visible = true;
                notifyIcon1.ShowBalloonTip(500);
                Hide();
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }


        private void EnableTLS12()
        {
            WindowsVersionDetection wvd = new WindowsVersionDetection();
            TheLog.WriteLine("OS: {0}", wvd.WindowsVersion);
            // TLS 1.2 is switched on only for the three OS values listed, while the strong-crypto
            // setting for .NET 4.0 is applied on every OS.
            if ((wvd.WindowsVersion == WindowsVersion.Windows7) ||
                (wvd.WindowsVersion == WindowsVersion.WindowsServer2012) ||
                (wvd.WindowsVersion == WindowsVersion.WindowsServer2008R2))
            {
                TORLADORToolsInner.EnableTLS12();
            }
            TORLADORToolsInner.Net40UseStrongCrypto();
        }

        /// <summary>
        /// Cleans up old update file on startup
        /// </summary>
        private void CleanupUpdate()
        {
            // The .old.exe is the previous executable that CheckForToolUpdate renamed aside before
            // restarting. It can be deleted now because that process has ended.
            if (File.Exists(Application.ExecutablePath + ".old.exe"))
            {
                TheLog.WriteLine("Cleaning up old update file");
                Utils.Delete(Application.ExecutablePath + ".old.exe");
            }
        }

        /// <summary>
        /// Installs itself if not started from the correct location. Restarts on the new location.
        /// </summary>
        private void InstallAndStartOnNewLocationAndClose()
        {
            // NoInstall skips relocation entirely. When Install returns a path and InstallOnly is
            // off, this process exits only if starting the installed copy reports success;
            // otherwise it carries on from the current location.
            if (!Program.CommandLine.NoInstall)
            {
                TheLog.WriteLine("InstallAndStartOnNewLocationAndClose");

                string sExecutable = Install();
                if (sExecutable != null)
                {
                    if (!Program.CommandLine.InstallOnly)
                    {
                        TheLog.WriteLine("Installed, starting on new location");
                        if (Utils.StartOnNewLocation(sExecutable))
                            Environment.Exit(0);
                    }
                }
            }
        }

        /// <summary>
        /// Installs itself, if it's not already installed and started from the correct location. Otherwise it just updates its own executable.
        /// </summary>
        /// <returns>the new location the executable has been installed, or null if it didn't install itself.</returns>
        public static string Install()
        {
            // ProgramFilesX86 yields an empty string on 32-bit Windows, so the plain Program Files
            // folder is used there.
            string programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (programFilesFolder == "")
                programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
               
            string commonProgramsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            string myProgramsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Programs);

            string startMenuShortcut = System.IO.Path.Combine(commonProgramsFolder, @"LORROLIO\Auto Update.lnk");
            // A shortcut in the per-user Programs folder is deleted on every call; only the
            // all-users Start menu shortcut is recreated.
            string oldStartMenuShortcut = System.IO.Path.Combine(myProgramsFolder, @"LORROLIO\Auto Update.lnk");
            Utils.Delete(oldStartMenuShortcut);

            string installedExecutable = System.IO.Path.Combine(programFilesFolder, @"LORROLIO\AutoUpdate.exe");
            string installedFolder = System.IO.Path.Combine(programFilesFolder, @"LORROLIO");
            if (!Directory.Exists(installedFolder)) Directory.CreateDirectory(installedFolder);
            // The comparison ignores case, matching how Windows paths compare.
            if (!Application.ExecutablePath.Equals(installedExecutable, StringComparison.InvariantCultureIgnoreCase))
            {
                TheLog.WriteLine("Started from the wrong location, copying self to correct path if we are newer");

                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Version installedVersion = new Version(1, 0, 0, 0);            
                TheLog.WriteLine("Version: " + currentVersion);

                if (File.Exists(installedExecutable))
                {
                    installedVersion = SafeParser.ToVersion(FileVersionInfo.GetVersionInfo(installedExecutable),
                        new Version(1, 0, 0, 0));
                    TheLog.WriteLine("Installed Version: " + installedVersion);
                }

                if (installedVersion < currentVersion)
                {
                    TheLog.WriteLine("We are newer, overwriting old version");

                    if (File.Exists(installedExecutable)) Utils.Delete(installedExecutable);

                    TheLog.WriteLine("Copying executable to {0}", installedExecutable);
                    File.Copy(Application.ExecutablePath, installedExecutable, true);
                }
                FileUnblocker.Unblock(installedExecutable);
                Utils.CreateShortcut(startMenuShortcut, installedExecutable);
                // A non-null return tells InstallAndStartOnNewLocationAndClose to launch this
                // path.
                return installedExecutable;
            }
            // Already running from the installed path: the shortcut is refreshed and null means no
            // relaunch.
            Utils.CreateShortcut(startMenuShortcut, installedExecutable);
            return null;
        }

        /// <summary>
        ///     Starts the update if running with autorun
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Form1_Load(object sender, EventArgs e)
        {
            if (Program.CommandLine.InstallOnly) return;
            // Autorun is what Restart passes to a relaunched copy. The command-line credentials
            // seed the fields, so ShowAuthenticationDialogAndValidateUser tries them before
            // showing any dialog, and the update starts without pressing Start.
            if (Program.CommandLine.Autorun)
            {
                _username = Program.CommandLine.Username;
                _password = Program.CommandLine.Password;
                _domain = Program.CommandLine.Domain;

                TheLog.WriteLine("Automatically starting update");

                // It is a background thread so it cannot keep the process alive, and the UI thread
                // stays free to serve its Invoke calls.
                var t = new Thread(StartUpdate)
                {
                    IsBackground = true
                };
                t.Start();
            }
        }

        private void StartUpdate()
        {
            bool bAuthenticationSucceeded = false;

            TheLog.WriteLine("Starting Update");

            // With AutoLogon enabled, no credentials are checked and bAuthenticationSucceeded
            // stays false. That later leaves /silent off the installer arguments.
            if (!AutoLogon.Enabled)
            {
                if (!ShowAuthenticationDialogAndValidateUser())
                {
                    TheLog.WriteLine("Authentication dialog returned false, canceling");
                    return;
                }
                bAuthenticationSucceeded = true;
            }

            // Start and Abort are disabled while the repositories are fetched.
            UiProcessing();

            Result result = Result.None;
            try
            {
                // The /dotnet45installed flag is added by the Restart below. It stops the
                // relaunched process from entering this install again even if detection still
                // reports .NET 4.5 missing. Restart ends this process, so nothing after it runs
                // here.
                if (!Program.CommandLine.DotNet45Installed && !Utils.IsDotNet45Installed())
                {
                    DIYInstall45();
                    Restart(Application.ExecutablePath, "/dotnet45installed");
                }

                // Get the information from the update database        
                _softwareRepositories = RemoteSoftwareRepository.Retreive();
                // A null list and an empty list are both treated as no server contact.
                if (_softwareRepositories == null || !_softwareRepositories.Any())
                {
                    TheLog.WriteLine(LogType.Error, "Unable to contact LORROLIO servers.");
                    result = Result.NoInternetAccess;
                }
                else
                {
                    // True only when the user cancelled the tool download. UiStart has already
                    // reset the window, so no notification follows. A successful tool update never
                    // returns here, because Restart exits.
                    if (CheckForToolUpdate())
                    {
                        return;
                    }
                    // Look for storecenter, openstore or storelogix update info

                    _scUpdateInfo = UpdateInfo.GetStorecenterUpdateInfo(_softwareRepositories);
                    // The two fallback sources are tried in order and the first non-null one is
                    // used.
                    _osUpdateInfo = UpdateInfo.GetOpenstoreUpdateInfo(_softwareRepositories) ??
                                    UpdateInfo.GetStorelogixUpdateInfo(_softwareRepositories);

                    // Download and start actual update installation
                    if (_scUpdateInfo != null)
                    {
                        TheLog.WriteLine("Processing Storecenter information");
                        result = DownloadAndStartOpenstoreSuite(_scUpdateInfo, bAuthenticationSucceeded);
                    }

                    // The second package is tried when the first produced no result, had nothing
                    // newer, or had its download cancelled. For example, if the first reports
                    // NoUpdateAvailable and the second has a newer entry, the second result
                    // replaces the first.
                    if (result == Result.NoUpdateAvailable || result == Result.None || result == Result.DownloadFailed)
                    {
                        if (_osUpdateInfo != null)
                        {
                            TheLog.WriteLine("Processing Openstore information");
                            result = DownloadAndStartOpenstoreSuite(_osUpdateInfo, bAuthenticationSucceeded);
                        }
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                // A missing file is reported as no update available rather than as a failure.
                TheLog.WriteLine(LogType.Error, "{0}", ex);
                result = Result.NoUpdateAvailable;
            }

            switch (result)
            {
                case Result.NoInternetAccess:
                    UiShowBigNotification(Strings.NoInternetAccess, "");
                    break;
                case Result.NoUpdateAvailable:
                    UiShowBigNotification(Strings.NoUpdateRequired, "");
                    break;
                case Result.DownloadFailed:
                    UiShowBigNotification(Strings.DownloadFailed, "");
                    break;
                case Result.InstallFailed:
                    UiShowBigNotification(Strings.DownloadFailed, "");
                    break;
                case Result.InstallSucceeded:
                    // On success the process ends before any notification.
                    Environment.Exit(0);
                    break;
                default:
                    UiShowBigNotification(Strings.NoUpdateRequired, "");
                    break;
            }
        }

        /// <summary>
        /// Downloads the .NET Framework 4.5 installer from Microsoft's download service into
        /// %temp%\dotnet and runs it, blocking the worker thread until that process exits. Any
        /// earlier copy is deleted first, and a failed delete is ignored.
        /// </summary>
        private void DIYInstall45()
        {
            // install .net 4.5
            var dir = Environment.ExpandEnvironmentVariables("%temp%\\dotnet\\");
            var sLocalPath = Path.Combine(dir, "NDP452-KB2901907-x86-x64-AllOS-ENU.exe");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            if (File.Exists(sLocalPath))
            {
                try
                {
                    File.Delete(sLocalPath);
                }
                catch (Exception)
                {
                }
            }
            var dl = new WebClient();
            dl.DownloadFile("https://download.microsoft.com/download/E/2/1/E21644B5-2DF2-47C2-91BD-63C560427900/NDP452-KB2901907-x86-x64-AllOS-ENU.exe",
                            sLocalPath);
            var p = Process.Start(sLocalPath);
            // wait until finished
            p.WaitForInputIdle();
            // Only waits for the installer process to end; its exit code is not read.
            p.WaitForExit();
        }

        /// <summary>
        /// Callable from any thread: a call from the worker thread is re-run synchronously on the
        /// UI thread.
        /// </summary>
        private void UiSetProgress(string sDescription, long nValue, long nTotal)
        {
            if (InvokeRequired)
            {
                Invoke(new ThreadStart(() => UiSetProgress(sDescription, nValue, nTotal)));
                return;
            }

            // If they contradict, treat value to be the total and show 100%, since we'll be closing immediately anyway.
            if (nTotal < nValue) nTotal = nValue;

            lblDescription.Text = sDescription;
            // Maximum is set before Value so the new Value never lies outside the range, which
            // ProgressBar rejects with an exception. For example, 150 of 100 becomes 150 of 150
            // and shows as full.
            progressBar1.Maximum = (int)nTotal;
            progressBar1.Value = (int)nValue;
        }

        /// <summary>
        /// Busy state: Start and Abort are disabled, Minimize is hidden and the notification panel
        /// is cleared. It is used while fetching repositories and right before an installer starts.
        /// </summary>
        private void UiProcessing()
        {
            if (InvokeRequired)
            {
                Invoke(new ThreadStart(UiProcessing));
                return;
            }

            TheLog.WriteLine("UIProcessing");
            lblDescription.Text = Strings.ToolDescription;
            progressBar1.Value = 0;

            btnStart.Enabled = false;
            btnStart.Text = Strings.Start;
            btnMinimize.Visible = false;
            btnMinimize.Text = Strings.Minimize;
            btnAbort.Enabled = false;
            btnAbort.Text = Strings.Abort;
            _abortClick = btnAbort_Click;

            pnlNotification.Visible = false;
        }

        /// <summary>
        /// Final message state: only Abort is enabled, and it closes the window through
        /// btnAbort_Click. Start stays disabled and Minimize hidden, so the user can read the
        /// result and quit.
        /// </summary>
        private void UiShowBigNotification(string sNotification1, string sNotification2)
        {
            if (InvokeRequired)
            {
                Invoke(new ThreadStart(() => UiShowBigNotification(sNotification1, sNotification2)));
                return;
            }

            TheLog.WriteLine("UiShowBigNotification sNotification1={0} sNotification2={1}", sNotification1,
                             sNotification2);
            lblDescription.Text = Strings.ToolDescription;
            btnStart.Enabled = false;
            btnStart.Text = Strings.Start;
            btnMinimize.Visible = false;
            btnMinimize.Text = Strings.Minimize;
            btnAbort.Enabled = true;
            btnAbort.Text = Strings.Abort;
            _abortClick = btnAbort_Click;

            lblNotificationText1.Text = sNotification1;
            lblNotificationText2.Text = sNotification2;
            pnlNotification.Visible = true;
        }

        /// <summary>
        /// Shows a big notification and a button to skip waiting for the event
        /// </summary>
        /// <param name="sNotification1">first notification text</param>
        /// <param name="sNotification2">second notification text</param>
        /// <param name="sSkipText">the start button text</param>
        /// <param name="skipAction">the action when the button is pressed</param>
        private void UiShowBigNotificationWithSkip(string sNotification1, string sNotification2, string sSkipText, Action skipAction)
        {
            if (InvokeRequired)
            {
                Invoke(new ThreadStart(() => UiShowBigNotificationWithSkip(sNotification1, sNotification2, sSkipText, skipAction)));
                return;
            }

            TheLog.WriteLine("UiShowBigNotificationWithSkip sNotification1={0} sNotification2={1} sSkipText={2} skipAction={3}",
                sNotification1, sNotification2, sSkipText, skipAction);
            lblDescription.Text = Strings.ToolDescription;
            btnStart.Enabled = true;
            btnStart.Text = sSkipText;
            // Start becomes a one-shot button. This lambda runs the skip action on the UI thread,
            // then clears _startClick and disables Start, so repeated clicks cannot run the action
            // twice. Afterwards Start does nothing until _startClick is assigned again.
            _startClick = (o, e) =>
            {
                if (skipAction != null) skipAction();
                _startClick = null;
                btnStart.Enabled = false;
            };
            btnMinimize.Visible = true;
            btnMinimize.Text = Strings.Minimize;
            btnAbort.Enabled = true;
            btnAbort.Text = Strings.Abort;
            _abortClick = btnAbort_Click;

            lblNotificationText1.Text = sNotification1;
            lblNotificationText2.Text = sNotification2;
            pnlNotification.Visible = true;
        }

        /// <summary>
        /// Idle state, also setting the window title: Start launches btnStart_Click's worker thread
        /// and Abort closes the window.
        /// </summary>
        private void UiStart()
        {
            if (InvokeRequired)
            {
                Invoke(new ThreadStart(UiStart));
                return;
            }

            Text = Strings.Title;
            TheLog.WriteLine("UiStart");
            lblDescription.Text = Strings.ToolDescription;
            progressBar1.Value = 0;

            btnStart.Enabled = true;
            btnStart.Text = Strings.Start;
            btnMinimize.Visible = false;
            btnMinimize.Text = Strings.Minimize;
            btnAbort.Enabled = true;
            btnAbort.Text = Strings.Abort;
            _abortClick = btnAbort_Click;

            pnlNotification.Visible = false;
        }

        /// <summary>
        /// Running state: _abortClick is null, so Abort no longer closes the form. Its only effect
        /// is btnAbort_Click_1 setting _cancel, which cancels the current download; Minimize lets
        /// the user hide to the tray instead.
        /// </summary>
        private void UiRunning()
        {
            if (InvokeRequired)
            {
                Invoke(new ThreadStart(UiRunning));
                return;
            }

            TheLog.WriteLine("UiRunning");
            lblDescription.Text = Strings.UpdatingSystem;
            progressBar1.Value = 0;

            btnStart.Enabled = false;
            btnStart.Text = Strings.Start;
            btnMinimize.Visible = true;
            btnMinimize.Text = Strings.Minimize;
            btnAbort.Enabled = true;
            btnAbort.Text = Strings.Abort;
            _abortClick = null;

            pnlNotification.Visible = false;
        }

        /// <summary>
        /// From the worker thread, reruns itself synchronously on the UI thread, which owns the
        /// dialog, and passes the answer back through the captured bResult.
        /// </summary>
        private bool ShowAuthenticationDialogAndValidateUser()
        {
            if (InvokeRequired)
            {
                bool bResult = false;
                Invoke(new ThreadStart(() => { bResult = ShowAuthenticationDialogAndValidateUser(); }));
                return bResult;
            }

            TheLog.WriteLine("Showing password dialog");

            // Defaults for the first dialog: the current Windows user and domain plus the
            // AutoLogon password.
            String userName = Environment.UserName;
            String password = AutoLogon.Password;
            String domain = Environment.UserDomainName;

            bool bAuthenticating;
            do
            {
                // Preset credentials from autorun are tried once without a dialog. On failure
                // _username is cleared, so the next pass shows the dialog prefilled with the
                // values just tried. The loop ends only on a valid login or when the dialog is
                // cancelled.
                if (String.IsNullOrEmpty(_username))
                {
                    using (var enterUserPasswordDialog = new EnterUserPasswordDialog(userName, password, domain))
                    {
                        DialogResult dr = enterUserPasswordDialog.ShowDialog();
                        if (dr == DialogResult.Cancel)
                        {
                            TheLog.WriteLine(LogType.Warning, "Password dialog cancelled, aborting...");
                            TheLog.WriteLine();
                            return false;
                        }

                        userName = enterUserPasswordDialog.UserName;
                        password = enterUserPasswordDialog.Password;
                        domain = enterUserPasswordDialog.Domain;
                    }
                }
                else
                {
                    userName = _username;
                    password = _password;
                    domain = _domain;
                }

                bAuthenticating = Utils.ValidateWindowsPassword(domain, userName, password);

                // Authentication failed
                if (!bAuthenticating)
                {
                    MessageBox.Show("Het inloggen is mislukt. Controleert de gebruikersnaam en het wachtwoord.",
                                    "Waarschuwing", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    TheLog.WriteLine(LogType.Warning, "Authentication failed, asking for better username.");
                    _username = null;
                }
            } while (!bAuthenticating);

            TheLog.WriteLine("Username & Password verified, saving data for autologon.");

            // These stored values are what Restart and StartSoftwareUpdater hand to the next
            // process.
            _username = userName;
            _password = password;
            _domain = domain;

            TheLog.WriteLine();

            return true;
        }

        private bool CheckForToolUpdate()
        {
            // One entry per repository that publishes a tool update, with its URL resolved against
            // the repository's SourceRoot.
            var updates = from r in _softwareRepositories
                where r.AutoUpdate != null
                select new UpdateEntry(Utils.GetFullUrl(r.SourceRoot, r.AutoUpdate.Url), "AutoUpdate Update", SafeParser.ToVersion(r.AutoUpdate.Version,null), r.AutoUpdate.Hash, false);

            // 1.0.0 is passed to the parser as the fallback when ProductVersion cannot be read.
            var localVersion = SafeParser.ToVersion(Application.ProductVersion, new Version(1, 0, 0));

            TheLog.WriteLine("Checking for updated tool version");

            // Only entries that CompareVersionWithoutRevision ranks above the local version are
            // tried, in repository order. An exception on one is logged and the next is tried.
            foreach (var update in from update in updates where Utils.CompareVersionWithoutRevision(update.Version, localVersion) > 0 select update)
            {
                try
                {
                    TheLog.WriteLine("New tool version found, updating... {0} -> {1}", localVersion, update.Version);

                    // The download goes to a temporary name beside the executable, so the running
                    // file is left alone unless the download succeeds.
                    var sTargetFile = Application.ExecutablePath + ".new.tmp";
                    Utils.Delete(Application.ExecutablePath + ".old.exe");
                    Utils.Delete(sTargetFile);

                    bool downloadCancelled;

                    TheLog.WriteLine(LogType.Info, "Downloading {0} {1} from url: {2}", update.Description,
                                     update.Version, update.Url);
                    _cancel = false;
                    string sMessage = string.Format(Strings.Downloading, update.Description);

                    bool downloadResult = Downloader.DownloadWithRetry(new Uri(update.Url), sTargetFile, 1000*4,
                                                                       update.Hash,
                                                                       delegate(long nValue, long nTotal)
                                                                       {
                                                                           UiSetProgress(sMessage, nValue, nTotal);
                                                                           return !_cancel;
                                                                       }, out downloadCancelled);

                    // On cancel the idle UI is restored, and true makes StartUpdate stop without a
                    // notification.
                    if (downloadCancelled)
                    {
                        UiStart();
                        return true;
                    }
                    if (downloadResult && File.Exists(sTargetFile))
                    {
                        var sExecutable = Application.ExecutablePath;
                        // A running executable can be renamed but not overwritten. So the current
                        // file moves aside to .old.exe, which CleanupUpdate deletes on the next
                        // start, and the download takes its name. Restart then launches it and
                        // exits.
                        File.Move(sExecutable, Application.ExecutablePath + ".old.exe");
                        File.Move(sTargetFile, sExecutable);
                        Restart(sExecutable, "");
                    }
                }
                catch (Exception ex)
                {
                    TheLog.WriteLine(LogType.Error, "{0}", ex);
                }
            }

            // False means no newer tool was found or every attempt failed; StartUpdate then
            // continues with the package update.
            return false;
        }

        /// <summary>
        /// Relaunches with /autorun, the stored username and domain, and the beta, store-check and
        /// start-minimized switches carried over, with extraArguments last. It never returns,
        /// because Environment.Exit ends this process.
        /// </summary>
        public void Restart(string sExecutableFullPath, string extraArguments)
        {
            TheLog.WriteLine("Starting the update executable: " + sExecutableFullPath);

            var startInfo = new ProcessStartInfo(sExecutableFullPath,
                                                 string.Format(
                                                     "/autorun /username=\"{0}\" /domain=\"{1}\" {2} {3} {4} {5}",
                                                     _username, _domain,
                                                     Program.CommandLine.Beta ? "/beta" : "",
                                                     Program.CommandLine.SkipStoreClosedCheck
                                                         ? "/skipstoreclosedcheck"
                                                         : "",
                                                     Program.CommandLine.StartMinimized
                                                         ? "/startminimized"
                                                         : "",
                                                     extraArguments))
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(sExecutableFullPath) ?? @"c:\"
                };
            // The password travels in an environment variable rather than on the command line.
            // Process.Start applies EnvironmentVariables only when UseShellExecute is false.
            startInfo.EnvironmentVariables[Program.PasswordVariable] = _password;
            Process.Start(startInfo);
            Environment.Exit(0);
        }

        private Result DownloadAndStartOpenstoreSuite(UpdateInfo dbInfo, bool useAuthentication)
        {
            bool succeeded = false;
            Result result = Result.None;

            if (dbInfo != null)
            {
                UiRunning();
                // Keeps entries that have a URL and a version ranked above the installed version.
                List<UpdateEntry> availableUpdates = (from u in dbInfo.Updates
                                                      where
                                                          u != null && !String.IsNullOrEmpty(u.Url) &&
                                                          u.Version != null &&
                                                          Utils.CompareVersionWithoutRevision(u.Version,
                                                                                              dbInfo.LocalVersion) > 0
                                                      select u).ToList();

                // Of those, only entries at the highest version remain. For example, with 5.0
                // installed and 5.1, 5.2 and 5.2 offered, the two 5.2 entries stay. With no newer
                // entry the Max lambda never runs, because filtering an empty list enumerates
                // nothing, and the list stays empty.
                List<UpdateEntry>
                    updatesToInstall =
                        (from u2 in availableUpdates
                         where
                             Utils.CompareVersionWithoutRevision(u2.Version,
                                                                 availableUpdates.Max(u => u.Version)) ==
                             0
                         select u2).ToList();

                TheLog.WriteLine("Found " + updatesToInstall.Count + " possible upgrade(s)");
                // Any forced entry drops every non-forced one.
                if (updatesToInstall.Any(u => u.Forced))
                {
                    TheLog.WriteLine(LogType.Warning, "Forced entry found, clearing all other entries");
                    updatesToInstall = updatesToInstall.Where(u => u.Forced).ToList();
                }
                TheLog.WriteLine(LogType.Info, "Processing " + updatesToInstall.Count + " upgrades");

                foreach (UpdateEntry update in updatesToInstall)
                {
                    TheLog.WriteLine("Update found: {0} {1}, installed version {2}", update.Description,
                                     update.Version, dbInfo.LocalVersion);
                    // Records that at least one update was attempted, so the check at the end does
                    // not report NoUpdateAvailable.
                    succeeded = true;
                    int nLastIndexOf = update.Url.Replace("\\", "/").LastIndexOf("/", StringComparison.Ordinal);
                    string sFilename = update.Url.Substring(nLastIndexOf + 1);
                    var sTargetFile = String.Format(@"C:\lorrolio\install\{0}", sFilename);

                    bool downloadResult = false;

                    try
                    {
                        TheLog.WriteLine(LogType.Info, "Downloading {0} {1} from url: {2}", update.Description,
                                         update.Version, update.Url);
                        string sMessage = string.Format(Strings.Downloading, update.Description);
                        _cancel = false;

                        bool downloadCancelled;

                        downloadResult = Downloader.DownloadWithRetry(new Uri(update.Url), sTargetFile, 1000 * 4,
                                                                      update.Hash,
                                                                      delegate(long nValue, long nTotal)
                                                                          {
                                                                              // After a cancel the bar shows 0 of 1, and returning
                                                                              // false tells the downloader to stop.
                                                                              if (_cancel)
                                                                              {
                                                                                  UiSetProgress(sMessage, 0, 1);
                                                                              }
                                                                              else
                                                                              {
                                                                                  UiSetProgress(sMessage, nValue,
                                                                                                nTotal);
                                                                              }
                                                                              return !_cancel;
                                                                          }, out downloadCancelled);
                        // A cancelled download ends the loop with DownloadFailed, which lets
                        // StartUpdate try the other package.
                        if (downloadCancelled)
                        {
                            result = Result.DownloadFailed;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception leaves downloadResult false, so the entry is marked
                        // InstallFailed below and the loop moves on to the next entry.
                        TheLog.WriteLine(LogType.Error, "Download failed: {0}", ex);
                    }

                    if (downloadResult && File.Exists(sTargetFile))
                    {
                        try
                        {
                            // WaitForTerminalClose returns true on every path, so once the file is
                            // present the installer starts and the process ends. Close is
                            // marshalled because this runs on the worker thread, and
                            // Environment.Exit ends the process however the close was handled.
                            if (WaitForTerminalClose())
                            {
                                StartSoftwareUpdater(sTargetFile, useAuthentication);
                                Invoke(new ThreadStart(Close));
                                Environment.Exit(0);
                            }

                            UiProcessing();

                            result = Result.InstallSucceeded;

                            break;
                        }
                        catch (Exception)
                        {
                            // Any exception while waiting for terminals or starting the installer
                            // marks InstallFailed and ends the loop.
                            result = Result.InstallFailed;
                            break;
                        }
                    }
                    else
                        result = Result.InstallFailed;
                }
            }
            // None with nothing attempted means no newer entry existed. For example, a null
            // dbInfo, or an empty update list, yields NoUpdateAvailable.
            if (result == Result.None && !succeeded)
                result = Result.NoUpdateAvailable;
            return result;
        }

        /// <summary>
        /// Starts the downloaded installer with /autorun and the stored credentials on its command
        /// line, without waiting for it. /silent is added only when credentials were validated
        /// through the dialog in this run.
        /// </summary>
        private void StartSoftwareUpdater(string sTargetFile, bool useAuthentication)
        {
            TheLog.WriteLine("Starting the software updater: " + sTargetFile);

            var startInfo = new ProcessStartInfo(sTargetFile,
                                                 string.Format(
                                                     "/autorun /username=\"{0}\" /password=\"{1}\" /domain=\"{2}\" {3}",
                                                     _username, _password, _domain, useAuthentication ? "/silent" : ""))
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(sTargetFile) ?? @"c:\"
                };
            Process.Start(startInfo);
        }

        /// <summary>
        /// Only a non-null _osUpdateInfo triggers the wait, using its Tag as the SQL connection
        /// argument. Each round lists the open terminals, offers a skip button, and waits before
        /// querying again.
        /// </summary>
        private bool WaitForTerminalClose()
        {
            // If openstore or storelogix
            if (_osUpdateInfo != null)
            {
                TheLog.WriteLine("Waiting for Terminal Close");
                using (var sqlConnection = SQLUtils.ConnectToSQLServer(_osUpdateInfo.Tag.ToString()))
                {
                    List<string> openTerminals = Utils.GetOpenTerminals(sqlConnection);
                    bool force = false;
                    // SkipStoreClosedCheck bypasses the loop entirely. Otherwise the loop ends
                    // when the query returns no terminals or the user presses the skip button.
                    while (openTerminals.Count > 0 && !Program.CommandLine.SkipStoreClosedCheck)
                    {
                        // The skip handler runs on the UI thread from the Start button and sets
                        // the captured force flag, which the worker checks after each one-second
                        // sleep.
                        Action skip = delegate { force = true; };
                        UiShowBigNotificationWithSkip(Strings.NotAllTerminalsClosed,
                                                      string.Join(", ", openTerminals),
                                                      Strings.StartImmediately,
                                                      skip);

                        // Up to 300 steps of 1000 ms, about five minutes, between queries, ending
                        // early when force is set.
                        for (int i = 0; i < 300*1000; i += 1000)
                        {
                            Application.DoEvents();
                            Thread.Sleep(1000);
                            if (force) break;
                        }
                        if (force)
                        {
                            TheLog.WriteLine(LogType.Warning, "Terminal Close wait skipped");
                            break;
                        }

                        openTerminals = Utils.GetOpenTerminals(sqlConnection);
                    }
                }
            }
            TheLog.WriteLine("All Terminals Closed");
            // Resets the window to the busy state before the installer is started.
            UiProcessing();

            return true;
        }

        /// <summary>
        /// Application click events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnMinimize_Click(object sender, EventArgs e)
        {
            // Same hide-to-tray as a blocked close; the form and any running worker stay alive.
            notifyIcon1.Visible = true;
            notifyIcon1.ShowBalloonTip(500);
            Hide();
        }

        /// <summary>
        /// Reached through _abortClick. _allowClose is set before Close so that OnFormClosing lets
        /// this close through instead of hiding the form.
        /// </summary>
        private void btnAbort_Click(object sender, EventArgs e)
        {
            _cancel = true;
            _allowClose = true;
            TheLog.WriteLine("Abort Pressed");
            Close();
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            TheLog.WriteLine("Start Pressed");

            // It is a background thread so it cannot keep the process alive after the window
            // closes.
            var t = new Thread(StartUpdate) {IsBackground = true};
            t.Start();
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            // Minimizing hides the form to the tray, and returning to Normal hides the icon again.
            if (FormWindowState.Minimized == WindowState)
            {
                notifyIcon1.Visible = true;
                notifyIcon1.ShowBalloonTip(500);
                Hide();
            }
            else if (FormWindowState.Normal == WindowState)
            {
                notifyIcon1.Visible = false;
            }
        }

        /// <summary>
        /// Because it touches only _cancel, Abort still cancels a download in the running state,
        /// where _abortClick is null.
        /// </summary>
        private void btnAbort_Click_1(object sender, EventArgs e)
        {
            // Always hooked (by the designer): Abort also cancels a running download.
            _cancel = true;
        }

        /// <summary>
        /// Show passes through SetVisibleCore, so the window appears only when _allowVisible is
        /// true.
        /// </summary>
        private void notifyIcon1_Click(object sender, EventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
        }
    }
}
