using System.Windows.Forms;

namespace AccessInstaller {
    // Newer .NET generates this class; net48 does not, so Main's call is written out here.
    internal static class ApplicationConfiguration {
        public static void Initialize() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
