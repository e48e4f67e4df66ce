/*
 * Installs and removes a per-user Windows app named Access through a small WinForms setup window,
 * or removes it when started with --uninstall. Main either runs the uninstall confirmation
 * straight away or shows SetupForm. The form's button runs InstallerOperations.Install on a worker
 * thread and shows its progress. Install extracts the embedded Access.exe into Program Files,
 * copies the setup executable beside it as the uninstaller, and registers autostart and an
 * Apps-list entry under HKCU. That entry points back to the copy with --uninstall, and Uninstall
 * undoes each of these steps.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AccessInstaller {
    internal static class InstallerOperations {
        private const string Version = "0.2.0";
        /// <summary>
        /// In a 32-bit process on 64-bit Windows, SpecialFolder.ProgramFiles resolves to the x86
        /// Program Files folder.
        /// </summary>
        public static readonly string InstallDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Access");
        public static readonly string AppPath = Path.Combine(InstallDirectory, "Access.exe");
        /// <summary>
        /// The setup executable copies itself here, so the same program later acts as the
        /// uninstaller.
        /// </summary>
        private static readonly string UninstallerPath = Path.Combine(InstallDirectory, "Access-Uninstall.exe");
        public static void Uninstall() {
            if (MessageBox.Show("Удалить Access с этого компьютера? Локальная привязка также будет удалена.", "Удаление Access",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Running copies of Access.exe are stopped first so their files are not locked when
            // the folder is removed.
            foreach (var process in Process.GetProcessesByName("Access"))
                try { process.Kill(); } catch { /* уже закрывается */ }
            // OpenSubKey returns null when the Run key is missing, hence the null-conditional.
            // Passing false to DeleteValue means an absent value does not throw.
            Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)
                ?.DeleteValue("Access", false);
            // Passing false means a missing uninstall key is ignored rather than raising an
            // exception.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Access", false);
            try {
                // Failures while deleting local data are swallowed so that the folder removal
                // below is still scheduled.
                string localData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Access");
                if (Directory.Exists(localData)) Directory.Delete(localData, true);
            } catch { }
            // The uninstaller runs as Access-Uninstall.exe from inside the install folder and
            // cannot delete itself. So cmd waits about 2 seconds, letting this process exit after
            // the method returns, and then removes the folder. The wait is ping's, as timeout
            // fails at once in a shell with no console window.
            string cleanup = $"/C ping -n 3 localhost >NUL & rmdir /S /Q \"{InstallDirectory}\"";
            // If ComSpec is unset, cmd.exe is found through the normal executable search.
            Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe", cleanup)
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
        /// <summary>
        /// Runs on a worker thread, and any exception propagates to InstallAsync. Progress goes 10,
        /// 25, 65, 90 and then 100.
        /// </summary>
        public static void Install(IProgress<int> progress) {
            progress.Report(10);
            Directory.CreateDirectory(InstallDirectory);
            // A running Access.exe is locked, so it is stopped and given up to 3000 ms to exit
            // before FileMode.Create truncates it.
            foreach (var process in Process.GetProcessesByName("Access"))
                try { process.Kill(); process.WaitForExit(3_000); } catch { /* пользователь мог закрыть приложение сам */ }
            progress.Report(25);
            // If the resource is absent, the exception message ends up in the form's status label.
            using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Access.Payload.exe")
                   ?? throw new InvalidOperationException("Установочный пакет повреждён"))
            using (var target = new FileStream(AppPath, FileMode.Create, FileAccess.Write, FileShare.None))
                payload.CopyTo(target);
            progress.Report(65);
            // Overwrite is true, so a reinstall replaces an earlier uninstaller.
            File.Copy(Application.ExecutablePath, UninstallerPath, true);
            using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                run.SetValue("Access", $"\"{AppPath}\" --background");
            using (var uninstall = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Access")) {
                uninstall.SetValue("DisplayName", "Access — контроль устройства");
                uninstall.SetValue("DisplayVersion", Version);
                uninstall.SetValue("Publisher", "Access");
                uninstall.SetValue("InstallLocation", InstallDirectory);
                uninstall.SetValue("DisplayIcon", AppPath);
                // Windows runs this command from Apps and Features, and Main routes --uninstall to
                // Uninstall.
                uninstall.SetValue("UninstallString", $"\"{UninstallerPath}\" --uninstall");
                // These DWORD flags hide the Modify and Repair options for the entry.
                uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
                uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            progress.Report(90);
            // Launches the installed app in --setup mode after every file and registry step has
            // succeeded.
            Process.Start(new ProcessStartInfo(AppPath, "--setup") { UseShellExecute = true });
            progress.Report(100);
        }
    }
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            ApplicationConfiguration.Initialize();
            // The flag may appear at any position and in any case. Uninstall shows only message
            // boxes, never the setup form.
            if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase)) {
                InstallerOperations.Uninstall();
                return;
            }
            Application.Run(new SetupForm());
        }
    }
    internal sealed class SetupForm : Form {
        private readonly Button _install = new() { Text = "Установить и подключить", Height = 48 };
        private readonly ProgressBar _progress = new() { Height = 7, Visible = false };
        private readonly Label _status = new() { AutoSize = true, ForeColor = Color.FromArgb(91, 108, 99) };

        public SetupForm() {
            Text = "Установка Access";
            ClientSize = new Size(590, 520);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.FromArgb(246, 248, 245);
            Font = new Font("Segoe UI", 10F);

            var panel = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                Padding = new Padding(50, 42, 50, 42),
                ColumnCount = 1,
                RowCount = 9
            };
            panel.Controls.Add(new Label {
                Text = "A  ACCESS",
                AutoSize = true,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(27, 86, 59)
            });
            panel.Controls.Add(new Label {
                Text = "Контроль устройства\nбез лишних настроек",
                AutoSize = true,
                Font = new Font("Segoe UI", 28F, FontStyle.Bold),
                Margin = new Padding(0, 18, 0, 12)
            });
            panel.Controls.Add(new Label {
                Text = "Установщик разместит приложение, добавит автоматический запуск и сразу откроет привязку к вашему аккаунту.",
                AutoSize = true,
                MaximumSize = new Size(475, 0),
                ForeColor = Color.FromArgb(91, 108, 99),
                Margin = new Padding(0, 0, 0, 22)
            });
            panel.Controls.Add(Feature("✓", "Один файл — PowerShell и ручные команды не нужны"));
            panel.Controls.Add(Feature("✓", "Правила применяются при входе в Windows"));
            panel.Controls.Add(Feature("✓", "Мастер-разблокировка и экран с таймером"));
            _install.Dock = DockStyle.Top;
            _install.Margin = new Padding(0, 28, 0, 10);
            _install.FlatStyle = FlatStyle.Flat;
            _install.FlatAppearance.BorderSize = 0;
            _install.BackColor = Color.FromArgb(22, 50, 38);
            _install.ForeColor = Color.White;
            _install.Cursor = Cursors.Hand;
            // The async lambda is an async void handler, which is why InstallAsync catches every
            // exception itself.
            _install.Click += async (_, _) => await InstallAsync();
            panel.Controls.Add(_install);
            _progress.Dock = DockStyle.Top;
            panel.Controls.Add(_progress);
            panel.Controls.Add(_status);
            Controls.Add(panel);
            // Pressing Enter triggers the install button.
            AcceptButton = _install;
        }

        /// <summary>
        /// Builds one non-wrapping row holding a check mark and its caption.
        /// </summary>
        private static Control Feature(string mark, string text) => new FlowLayoutPanel {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 7, 0, 0),
            Controls = {
                new Label { Text = mark, AutoSize = true, ForeColor = Color.FromArgb(34, 137, 85), Font = new Font("Segoe UI", 10F, FontStyle.Bold) },
                new Label { Text = text, AutoSize = true, ForeColor = Color.FromArgb(55, 70, 62) }
            }
        };

        /// <summary>
        /// Disables the button first so a second click cannot start a parallel install.
        /// </summary>
        private async Task InstallAsync() {
            _install.Enabled = false;
            _progress.Visible = true;
            _status.Text = "Подготавливаю приложение…";
            try {
                // Progress is created on the UI thread and captures its synchronization context,
                // so this callback runs there and can update the controls. Values below 90 show
                // the installing text. For example, 65 shows the installing text, while 90 and 100
                // show the binding text.
                var progress = new Progress<int>(value => {
                    _progress.Value = value;
                    _status.Text = value < 90 ? "Устанавливаю компоненты…" : "Открываю привязку аккаунта…";
                });
                await Task.Run(() => InstallerOperations.Install(progress));
                _status.Text = "Готово. Завершите привязку в открывшемся окне Access.";
                _install.Text = "Готово";
                // Leaves the finished message visible for 1.2 seconds before the window closes.
                await Task.Delay(1_200);
                Close();
            } catch (Exception error) {
                _status.ForeColor = Color.FromArgb(157, 45, 38);
                _status.Text = error.Message;
                _install.Enabled = true;
            }
        }
    }
}
