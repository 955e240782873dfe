/*
 * Reads the command line, picks the install folder and runs one of three paths: the self-test, a
 * silent install through Installer.Run, or the wizard. The self-test is checked first, so it wins
 * over /S when both are given. A /D= folder counts as custom: a silent install into it skips
 * shortcuts and registration. Without one, the default folder is used, and the wizard also prefers
 * a still-existing registered install folder.
 */
namespace AgentDockSetup {
    using System;
    using System.IO;
    using System.Windows.Forms;

    // Command line: /S or --silent installs without the wizard, /D=<dir> picks the folder,
    // /selftest=<path> runs the self-test instead of installing.
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            bool silent = false;
            string dirArg = null;
            string selfTestPath = null;
            foreach (string arg in args) {
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase) || arg.Equals("--silent", StringComparison.OrdinalIgnoreCase)) {
                    silent = true;
                } else if (arg.StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) {
                    // Substring(3) drops "/D=" and Trim removes surrounding quotes, so
                    // /D="C:\Apps\AD" becomes C:\Apps\AD; if /D= appears twice, the last one wins.
                    dirArg = arg.Substring(3).Trim('"');
                } else if (arg.StartsWith("/selftest=", StringComparison.OrdinalIgnoreCase)) {
                    selfTestPath = arg.Substring(10).Trim('"');
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A blank or whitespace-only /D= counts as no folder and falls back to
            // LocalApplicationData\Programs\<AppName>.
            bool customDir = !string.IsNullOrWhiteSpace(dirArg);
            string defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", BuildInfo.AppName);
            string dir = customDir ? dirArg : defaultDir;

            if (selfTestPath != null) return SelfTest.Run(selfTestPath, dir, customDir);

            if (silent) {
                // A silent install into a chosen folder is a plain copy: no shortcuts, no registration.
                try {
                    // Null callbacks mean no progress is reported and the install cannot be
                    // cancelled; exit code 0 means success and 1 means failure.
                    Installer.Run(new InstallOptions {
                        Dir = dir,
                        DesktopShortcut = !customDir,
                        StartMenuShortcut = !customDir,
                        Register = !customDir
                    }, null, null);
                    return 0;
                } catch (Exception ex) {
                    Console.Error.WriteLine("Install failed: " + ex.Message);
                    return 1;
                }
            }

            if (!customDir) {
                // Only the wizard path consults the registry, so reinstalling from the wizard
                // lands in the earlier folder; a silent install always uses the default or /D=
                // folder.
                string registered = Util.RegisteredInstallDir();
                if (registered != null && Directory.Exists(registered)) dir = registered;
            }
            using (WizardForm wizard = new WizardForm(dir))
                Application.Run(wizard);
            // The wizard path returns 0 whatever the user did in the wizard.
            return 0;
        }
    }
}
