/*
 * Tests the program's startup logging, its window, the tray behavior, its self-install, the
 * authentication helpers and the parsing and version rules. Some tests run the built program as a
 * separate process inside a Sandbox and then check its log and files. Others build Form1 in this
 * process after setting the static Program.CommandLine, and reach its private fields and handlers
 * by reflection through Field and Call. Tests run one at a time, because Sandbox.cs turns off
 * xUnit parallelization and they share the registry and that static.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Garranix.Classes;
using Xunit;

namespace Garranix.Tools.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Start_MasksThePassword_DeletesTheOldExe_AndLogsEachStep()
        {
            using (var sandbox = new Sandbox())
            {
                // This is the name the previous build gets during a self-update, as UpdateTests
                // shows, so the startup clean-up must remove it.
                File.WriteAllText(Path.Combine(sandbox.Folder, "AutoUpdate.exe.old.exe"), "");
                // WaitForExit(30000) returns false if the process is still running after 30
                // seconds, so a hang fails the test instead of blocking it.
                Assert.True(sandbox.Start("/noinstall", "/installonly", "/password=geheim").WaitForExit(30000));
                // Here a six-letter value is logged as XXXXX, so the mask does not reveal the
                // password's length.
                Assert.Contains("/password=XXXXX", sandbox.Log);
                Assert.DoesNotContain("geheim", sandbox.Log);
                Assert.Contains("Cleaning up old update file", sandbox.Log);
                Assert.Contains("OS: Other", sandbox.Log);
                Assert.False(File.Exists(Path.Combine(sandbox.Folder, "AutoUpdate.exe.old.exe")));
            }
        }

        [Fact]
        public void Window_OpensWithItsTexts_AndStaysHiddenWhenStartedMinimized()
        {
            // NewForm sets the command line before the constructor runs, so the form sees these
            // switches.
            using (Form1 form = NewForm("/noinstall"))
            {
                form.Show();
                Assert.True(form.Visible);
                Assert.Equal(Strings.Title, form.Text);
                Assert.NotNull(form.Icon);
                Assert.Equal(Strings.ToolDescription, Field<Label>(form, "lblDescription").Text);
                // The logo image must load with its 123 by 35 pixel size.
                Assert.Equal(new System.Drawing.Size(123, 35), Field<PictureBox>(form, "pbLogoRight").Image.Size);
            }
            // With /startminimized the form hides itself during Show, so Visible stays false.
            using (Form1 form = NewForm("/noinstall", "/startminimized"))
            {
                form.Show();
                Assert.False(form.Visible);
            }
        }

        [Fact]
        public void Tray_MinimizeHides_ClickShows_CloseHidesUnlessAborted_AbortCancelsADownload()
        {
            // No using block here, because the last Abort click disposes the form itself.
            Form1 form = NewForm("/noinstall");
            form.Show();
            Call(form, "btnMinimize_Click");
            Assert.False(form.Visible);
            Call(form, "notifyIcon1_Click");
            Assert.True(form.Visible);
            // Without an abort, closing only hides the window to the tray, and the form stays
            // alive.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            form.Show();
            // In the running state Abort only sets the _cancel flag and keeps the window open.
            Call(form, "UiRunning");
            Field<Button>(form, "btnAbort").PerformClick();
            Assert.True(Field<bool>(form, "_cancel"));
            Assert.False(form.IsDisposed);
            // Back in the start state, Abort closes and disposes the form.
            Call(form, "UiStart");
            Field<Button>(form, "btnAbort").PerformClick();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void InstallOnly_CopiesANewerBuild_WritesTheShortcut_AndLeavesTheSameVersion()
        {
            using (var sandbox = new Sandbox())
            {
                // Under Mono the special folders are empty: the paths are relative to the folder.
                string installed = Path.Combine(sandbox.Folder, @"LORROLIO\AutoUpdate.exe");
                // An older build is placed at the install path, so the run has a reason to copy.
                File.WriteAllText(installed, "an older build");
                Assert.True(sandbox.Start("/installonly").WaitForExit(30000));
                // After the run, the installed copy is byte-for-byte the running executable.
                Assert.Equal(File.ReadAllBytes(Path.Combine(sandbox.Folder, "AutoUpdate.exe")), File.ReadAllBytes(installed));
                string shortcut = Encoding.Default.GetString(File.ReadAllBytes(Path.Combine(sandbox.Folder, @"LORROLIO\Auto Update.lnk")));
                // A Windows shell link file begins with its header size 0x4C stored as a
                // little-endian 32-bit value, which reads as 'L' followed by three zero bytes.
                Assert.StartsWith("L\0\0\0", shortcut);
                // The link stores the target path as a zero-terminated string.
                Assert.Contains(installed + "\0", shortcut);

                // The second run finds the same version installed.
                Assert.True(sandbox.Start("/installonly").WaitForExit(30000));
                Assert.Contains("Installed Version: 1.1.0.0", sandbox.Log);
                // The log is split at each "We are newer" marker, and the copy line must appear in
                // exactly one of the pieces.
                Assert.Single(sandbox.Log.Split(new[] { "We are newer" }, StringSplitOptions.None), part => part.Contains("Copying executable"));
            }
        }

        [Fact]
        public void Authentication_SkippedWithAutoLogon_ElseTheWindowsLogonDecides()
        {
            const string winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
            // AutoLogon.Enabled follows the string value "1" or "0" of the Winlogon AutoAdminLogon
            // value.
            Sandbox.SetRegistry(winlogon, "AutoAdminLogon", "1");
            Assert.True(AutoLogon.Enabled);
            Sandbox.SetRegistry(winlogon, "AutoAdminLogon", "0");
            Assert.False(AutoLogon.Enabled);
            // The domain "." means the local machine, so this needs a local test account. The next
            // line differs only in one capital letter and must fail.
            Assert.True(Utils.ValidateWindowsPassword(".", "autoupdatetest", "Welkom01"));
            Assert.False(Utils.ValidateWindowsPassword(".", "autoupdatetest", "welkom01"));
        }

        [Fact]
        public void DotNet45_IsInstalled()
        {
            Assert.True(Utils.IsDotNet45Installed());
        }

        [Fact]
        public void CommandLineAndVersionRules()
        {
            // Switch names match regardless of case, quotes around a value are stripped, a value
            // may contain a space, and the unknown bare argument is passed over without an error.
            CommandLine commandLine = CmdLineToClass.ParseArguments(new[] { "/AUTORUN", "/username=\"jan\"", "/password=a b", "extra" }, new CommandLine());
            Assert.True(commandLine.Autorun);
            Assert.False(commandLine.Beta);
            Assert.Equal("jan", commandLine.Username);
            Assert.Equal("a b", commandLine.Password);

            // Text that will not parse gives null, and blank text gives the supplied default.
            Assert.Null(SafeParser.ToVersion("7.x"));
            Assert.Equal(new Version(1, 0, 0), SafeParser.ToVersion(" ", new Version(1, 0, 0)));
            Assert.Equal(0, Utils.CompareVersionWithoutRevision(new Version(7, 2, 0, 1), new Version(7, 2, 0, 9)));
            // A missing build number counts as 0, so 7.2 equals 7.2.0.
            Assert.Equal(0, Utils.CompareVersionWithoutRevision(new Version(7, 2), new Version(7, 2, 0)));
            // Parts are compared as numbers, so 2 is less than 10, which a text comparison would
            // get wrong.
            Assert.True(Utils.CompareVersionWithoutRevision(new Version(7, 2, 1), new Version(7, 10, 0)) < 0);
            Assert.True(Utils.CompareVersionWithoutRevision(null, new Version(1, 0)) < 0);
            // Major 1 maps to A and major 7 to G, counting letters from A.
            Assert.Equal("A", new Version(1, 5).GetVersionLetter());
            Assert.Equal("G", new Version(7, 0).GetVersionLetter());
        }

        private static Form1 NewForm(params string[] arguments)
        {
            Program.CommandLine = CmdLineToClass.ParseArguments(arguments, new CommandLine());
            return new Form1();
        }

        private static T Field<T>(Form1 form, string name)
        {
            // The binding flags find private instance fields declared on Form1. An unknown name
            // makes GetField return null, and the call then throws.
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Call(Form1 form, string name)
        {
            MethodInfo method = typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
            // Event handlers get the form as sender and EventArgs.Empty, and parameterless methods
            // get no arguments.
            method.Invoke(form, method.GetParameters().Length == 0 ? null : new object[] { form, EventArgs.Empty });
        }
    }
}
