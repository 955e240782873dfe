namespace AgentDockSetup {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;
    using Microsoft.Win32;

    // Uninstall.exe, which Setup puts in the install folder and registers: "/uninstall" asks
    // first and tells the end, "/uninstall /S" does the same silently and exits 1 on a failure.
    // It removes what uninstall.dat lists for the folder it stands in, and nothing of the user's
    // data.
    static class Uninstaller {
        const string Caption = "AgentDock Uninstall";

        [STAThread]
        static int Main(string[] args) {
            bool silent = false;
            foreach (string arg in args) {
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase)) silent = true;
            }
            Application.EnableVisualStyles();
            string dir = Path.GetDirectoryName(Application.ExecutablePath);

            if (!silent && MessageBox.Show("Remove AgentDock from this computer?\r\n\r\n" + dir, Caption,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return 0;
            try {
                bool owned = RemoveInstall(dir);
                if (!silent)
                    MessageBox.Show("AgentDock was removed. Your data in " + BuildInfo.DataFolderHint + " was kept.",
                        Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                RemoveSelf(dir, owned);
                return 0;
            } catch (Exception ex) {
                if (silent) Console.Error.WriteLine("Uninstall failed: " + ex.Message);
                else MessageBox.Show("AgentDock could not be removed.\r\n\r\n" + ex.Message, Caption,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        // Removes the listed files, the list, the shortcuts into dir and the registration of dir.
        // Returns whether the list says the folder itself is owned.
        static bool RemoveInstall(string dir) {
            Util.StopRunning(dir);
            string listPath = Path.Combine(dir, BuildInfo.FileListName);
            string[] lines = File.Exists(listPath) ? File.ReadAllLines(listPath) : new string[0];
            if (lines.Length < 2 || lines[0] != BuildInfo.FileListHeader)
                throw new Exception("There is no AgentDock uninstall list in " + dir + ".");

            for (int i = 2; i < lines.Length; i++) {
                string file = Path.Combine(dir, lines[i]);
                if (lines[i].Length > 0 && File.Exists(file)) File.Delete(file);
            }
            File.Delete(listPath);

            foreach (string lnk in new string[] { Util.StartMenuShortcut(), Util.DesktopShortcut() }) {
                string target = Util.ReadShortcutTarget(lnk);
                if (target != null && Util.IsUnder(target, dir)) File.Delete(lnk);
            }
            // Only the registration of this folder: another install may have registered since.
            if (Util.SameDir(Util.RegisteredInstallDir(), dir))
                Registry.CurrentUser.DeleteSubKeyTree(BuildInfo.UninstallKey, false);
            return lines[1] == "owned=1";
        }

        // This exe, and the folder when it is owned. Windows keeps a running exe's file locked,
        // so there a hidden cmd retries for a minute until this process has exited.
        static void RemoveSelf(string dir, bool owned) {
            string self = Application.ExecutablePath;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
                File.Delete(self);
                if (owned) Directory.Delete(dir, true);
                return;
            }
            string target = owned ? dir : self;
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c for /l %i in (1,1,60) do @(timeout /t 1 /nobreak >nul & "
                + (owned ? "rd /s /q" : "del /f /q") + " \"" + target + "\" 2>nul & if not exist \"" + target + "\" exit)");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // Not the folder being removed, which the cmd would otherwise hold open.
            psi.WorkingDirectory = Path.GetTempPath();
            Process.Start(psi);
        }
    }
}
