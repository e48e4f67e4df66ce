/*
 * Runs the installer's real entry point on this thread and drives its window from a Windows Forms
 * timer, then checks the files, registry values and local data that the install and uninstall
 * leave behind. RunMain is the only way the tests start Main, and Eventually polls for effects
 * that show up after Main returns. The constructor records the current-user Run and Uninstall
 * values and redirects the data folder before any test body runs. Dispose restores those values,
 * so the tests share real registry keys but leave them as they found them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AccessInstaller.Tests {
    // Each test runs in a fresh temporary current folder, where Mono puts the install folder, with
    // the local data folder redirected there too; the registry keys are put back as they were.
    public sealed class JobTests : IDisposable {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Access";
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the Run value as it
        /// was before the test.
        /// </summary>
        private readonly object? _runValue = Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue("Access");
        private readonly Dictionary<string, object>? _uninstallValues;

        public JobTests() {
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                _uninstallValues = key?.GetValueNames().ToDictionary(name => name, name => key.GetValue(name));
            // The folder must exist before it becomes the current directory, because the
            // installer's folders are created beneath it.
            Directory.CreateDirectory(_folder);
            Environment.CurrentDirectory = _folder;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
            // If the redirect did not take effect, a test would create and delete the user's real
            // local data folder, so the test stops here instead.
            Assert.StartsWith(_folder, LocalData);
        }

        public void Dispose() {
            Environment.CurrentDirectory = _previousDirectory;
            if (_runValue != null)
                using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue("Access", _runValue);
            else Registry.CurrentUser.OpenSubKey(RunKey, true)?.DeleteValue("Access", false);
            // The key is deleted even when it existed before and is then rebuilt from the saved
            // values, which drops anything the test added to it.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            if (_uninstallValues != null)
                using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                    foreach (var value in _uninstallValues) key.SetValue(value.Key, value.Value);
            Directory.Delete(_folder, true);
        }

        private static string LocalData =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Access");

        // Calls the installer's Main as its users start it, while a Windows Forms timer hands the
        // open window to onTick every 100 ms. Returns false when the window had to be closed
        // because it was still open after 30 seconds; what onTick throws closes it and is rethrown.
        private static bool RunMain(string[] args, Action<Form> onTick) {
            // The 30-second limit is measured from here, so it also covers the time Main spends
            // before its window first opens.
            var started = DateTime.Now;
            bool closedInTime = true;
            Exception? failure = null;
            // A Windows Forms timer ticks only while a message loop is pumping on this thread, so
            // the ticks happen inside the Invoke call below.
            using (var timer = new Timer { Interval = 100 }) {
                timer.Tick += (_, _) => {
                    // Ticks before the first window opens, and after the last one closes, do
                    // nothing.
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                    if (form == null) return;
                    try {
                        // onTick is called again on every tick while a window stays open, so each
                        // callback keeps its own flag to act only once.
                        if (DateTime.Now - started < TimeSpan.FromSeconds(30)) onTick(form);
                        else { closedInTime = false; form.Close(); }
                    } catch (Exception error) { failure = error; timer.Stop(); form.Close(); }
                };
                timer.Start();
                // The entry point is static, so the target is null and args is passed as Main's
                // single string[] argument.
                typeof(SetupForm).Assembly.EntryPoint!.Invoke(null, new object[] { args });
            }
            // An exception thrown inside the tick handler would otherwise be lost in the message
            // loop, so it is rethrown only after Main has returned.
            if (failure != null) throw new Exception("The window's check failed", failure);
            return closedInTime;
        }

        private static bool Eventually(Func<bool> condition) {
            // The condition is checked at most 100 times, with 100 ms between checks, and then
            // once more for the result, so a false result takes about 10 seconds.
            for (int i = 0; i < 100 && !condition(); i++) System.Threading.Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void InstallButtonInstallsRegistersStartsTheAppAndClosesTheWindow() {
            Form? window = null;
            bool closedItself = RunMain(new string[0], form => {
                // The first tick clicks the default button, and later ticks do nothing, so the
                // window has to close on its own within the time limit.
                if (window == null) ((Button)(window = form).AcceptButton).PerformClick();
            });

            Assert.True(closedItself);
            Assert.True(window!.IsDisposed);
            using (var payload = new MemoryStream()) {
                typeof(SetupForm).Assembly.GetManifestResourceStream("Access.Payload.exe")!.CopyTo(payload);
                Assert.Equal(payload.ToArray(), File.ReadAllBytes(InstallerOperations.AppPath));
            }
            string uninstaller = Path.Combine(InstallerOperations.InstallDirectory, "Access-Uninstall.exe");
            Assert.True(File.Exists(uninstaller));
            Assert.Equal($"\"{InstallerOperations.AppPath}\" --background",
                Registry.CurrentUser.OpenSubKey(RunKey)!.GetValue("Access"));
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)!) {
                Assert.Equal("0.2.0", key.GetValue("DisplayVersion"));
                Assert.Equal($"\"{uninstaller}\" --uninstall", key.GetValue("UninstallString"));
            }
            string log = Path.Combine(InstallerOperations.InstallDirectory, "Access.log");
            // The launched app writes its log in its own process, so the test polls until the log
            // holds exactly the one argument.
            Assert.True(Eventually(() => File.Exists(log) && File.ReadAllText(log).Trim() == "--setup"));
        }

        [Fact]
        public void InstallErrorShowsInRedAndTheButtonWorksAgain() {
            // A plain file in the current folder, where the install folder would be created, makes
            // the install fail.
            File.WriteAllText("Access", "a file where the install folder goes");
            Label? status = null;
            bool clicked = false;
            RunMain(new string[0], form => {
                var button = (Button)form.AcceptButton;
                // After the click, the button is expected to stay disabled until the install has
                // ended, so a re-enabled button signals that the error is showing.
                if (!clicked) { clicked = true; button.PerformClick(); }
                else if (button.Enabled) {
                    var panel = form.Controls[0];
                    // The status label is taken to be the last control of the form's first child
                    // panel.
                    status = (Label)panel.Controls[panel.Controls.Count - 1];
                    Assert.True(form.Visible);
                    form.Close();
                }
            });

            Assert.NotNull(status);
            Assert.Equal(Color.FromArgb(157, 45, 38), status!.ForeColor);
            Assert.Contains(Path.GetFullPath("Access"), status.Text);
        }

        [Theory]
        [InlineData(DialogResult.Yes)]
        [InlineData(DialogResult.No)]
        public void UninstallRemovesEverythingOnlyOnYes(DialogResult answer) {
            // This installs directly, without the window, and the Progress has no handler.
            InstallerOperations.Install(new Progress<int>());
            Directory.CreateDirectory(LocalData);
            File.WriteAllText(Path.Combine(LocalData, "binding.json"), "{}");
            // ComSpec is set for this process and the processes it starts, to a path resolved five
            // folders above the test binaries.
            Environment.SetEnvironmentVariable("ComSpec",
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/cmd")));

            bool asked = false;
            // Despite --quiet and the mixed-case switch, the question is still expected to appear,
            // which the asked flag checks.
            RunMain(new[] { "--quiet", "--UnInstall" }, form => {
                asked = true;
                // Single throws unless exactly one button's text matches the answer's name, which
                // is Yes or No.
                form.Controls.OfType<Button>().Single(button => button.Text == answer.ToString()).PerformClick();
            });

            bool removed = answer == DialogResult.Yes;
            Assert.True(asked);
            Assert.Equal(removed, Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue("Access") == null);
            Assert.Equal(removed, Registry.CurrentUser.OpenSubKey(UninstallKey) == null);
            Assert.Equal(removed, !Directory.Exists(LocalData));
            // On No, Eventually polls for the full 10 seconds and returns false, which matches the
            // expected result.
            Assert.Equal(removed, Eventually(() => !Directory.Exists(InstallerOperations.InstallDirectory)));
        }
    }
}
