using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Mamluk.Launcher {
    static class Program {
        public const string DefaultSite = "https://game.example/";

        // Without this the whole window is bitmap-stretched on a scaled display, no
        // matter what size it is drawn at.
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args) {
            // The named mutex is owned from creation. If another launcher already holds it, first
            // is false and this one exits. It is held until the using block ends.
            using (var once = new Mutex(true, "Mamluk.Launcher", out bool first)) {
                if (!first) {
                    return;
                }
                SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The first argument wins, then launcher.txt, then the built-in site.
                string site = args.Length > 0 ? args[0] : (SiteFromFile() ?? DefaultSite);
                // A second argument replaces the folder the game and the saved login live in.
                string home = args.Length > 1
                    ? args[1]
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mamluk");

                // Before anything loads the WebView libraries.
                Bootstrap.HookLibraries();
                Run(site, home);
            }
        }

        static void Run(string site, string home) {
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(home);

            // The engine shows the launcher's page, so it is installed first if it is missing.
            if (!EngineSetup.EngineInstalled(home) && !EngineSetup.RunWithWindow(home)) {
                return;             // Declined or failed
            }

            var updater = new Updater(site, home);
            string exe = Assembly.GetEntryAssembly().Location;
            Version running = Assembly.GetEntryAssembly().GetName().Version;
            Updater.RemoveOldLauncher(exe);

            // The window is built around the model, which it shows and passes clicks to.
            var model = new LauncherModel(updater, new AccountClient(site), new AccountStore(home),
                                          (wanted, cancel) => Updater.UpdateLauncher(updater.Site, wanted, exe, running, cancel));
            var form = new LauncherForm(model, site, home);
            model.Start();
            Application.Run(form);
        }

        /// <summary>A plain text file of lines next to the exe; the first line that is not
        /// empty or a # comment is the site.</summary>
        static string SiteFromFile() {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.txt");
            if (!File.Exists(file)) {
                return null;
            }
            foreach (string line in File.ReadAllLines(file)) {
                string trimmed = line.Trim();
                // Blank lines and lines starting with # are skipped. A file with neither gives
                // null, and the default site is used.
                if (trimmed.Length > 0 && !trimmed.StartsWith("#")) {
                    return trimmed;
                }
            }
            return null;
        }
    }
}
