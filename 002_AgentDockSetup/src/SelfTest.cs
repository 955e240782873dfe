/*
 * Runs a non-interactive check of the setup program. It renders each wizard page into PNG files
 * and, on request, drives a real install through the wizard. It then round-trips a shortcut,
 * records the payload size and whether the uninstaller resource is embedded, and writes all
 * results to a text report in the output folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace AgentDockSetup
{
    /// <summary>Screenshots each wizard page and, optionally, a wizard-driven install, then writes a report.</summary>
    static class SelfTest
    {
        /// <summary>
        /// Returns 0 once the report is written; individual failures appear as text in the report
        /// rather than in the return value. Exceptions raised while building or rendering the form
        /// are not caught here.
        /// </summary>
        public static int Run(string outDir, string installDir, bool installForReal)
        {
            Directory.CreateDirectory(outDir);
            StringBuilder report = new StringBuilder();

            using (WizardForm form = new WizardForm(installDir))
            {
                // Off screen: show it so it lays out and renders, but stay invisible.
                form.StartPosition = FormStartPosition.Manual;
                // Coordinates far outside any monitor keep the shown window out of sight while it
                // still gets a handle and lays out its controls.
                form.Location = new Point(-30000, -30000);
                form.ShowInTaskbar = false;
                form.Show();
                report.AppendLine("dpi scale: " + Ui.ScaleOf(form) + ", client: " + form.ClientSize);

                Ui.Snap(form, Path.Combine(outDir, "1-welcome.png"));
                form.ShowPage(WizardForm.PageOptions);
                Ui.Snap(form, Path.Combine(outDir, "2-options.png"));
                form.ShowPage(WizardForm.PageInstalling);
                // A fixed 45% with a sample message gives the installing page something to draw;
                // no install runs at this point.
                form.SetProgress(45, "Copying files...");
                Ui.Snap(form, Path.Combine(outDir, "3-installing.png"));
                form.ShowPage(WizardForm.PageFinished);
                Ui.Snap(form, Path.Combine(outDir, "4-finished.png"));
                // A sample failure text, so that the failed page is rendered with a
                // multi-paragraph message at a realistic wrapping length.
                form.ShowFailure("AgentDock could not be installed.\r\n\r\nAccess to the path 'D:\\Example\\AgentDock\\AgentDock.exe' is denied.\r\n\r\nClose AgentDock if it is open, check that the folder can be written to, then try again.");
                Ui.Snap(form, Path.Combine(outDir, "5-failed.png"));

                if (installForReal)
                {
                    // Blocks until the wizard reports its result or times out; the returned page
                    // number equals PageFinished only on success.
                    int endedOn = form.TestInstall(installDir);
                    report.AppendLine("wizard install into " + installDir + ": " + (endedOn == WizardForm.PageFinished ? "ok" : "ENDED ON PAGE " + endedOn));
                    Ui.Snap(form, Path.Combine(outDir, "8-after-wizard-install.png"));
                }

                form.Hide();
            }

            // Shortcut round trip.
            try
            {
                // The temporary shortcut goes in the output folder and is deleted right after it
                // is read back, so only the report line remains.
                string lnk = Path.Combine(outDir, "selftest.lnk");
                string target = Application.ExecutablePath;
                Util.CreateShortcut(lnk, target, Path.GetDirectoryName(target), BuildInfo.Description);
                string back = Util.ReadShortcutTarget(lnk);
                File.Delete(lnk);
                // The comparison ignores case because Windows paths are case-insensitive and the
                // target read back may differ in case from the path written.
                report.AppendLine("shortcut round trip: " + (string.Equals(back, target, StringComparison.OrdinalIgnoreCase) ? "ok" : "MISMATCH (" + back + ")"));
            }
            catch (Exception ex)
            {
                report.AppendLine("shortcut round trip: FAILED " + ex.Message);
            }

            report.AppendLine("payload bytes: " + Installer.PayloadBytes());
            // The resource name must match the name used when Uninstall.exe is embedded; a null
            // info means the resource is missing.
            report.AppendLine("uninstaller embedded: " + (Assembly.GetExecutingAssembly().GetManifestResourceInfo("Uninstall.exe") != null));

            File.WriteAllText(Path.Combine(outDir, "selftest-setup.txt"), report.ToString());
            return 0;
        }
    }
}
