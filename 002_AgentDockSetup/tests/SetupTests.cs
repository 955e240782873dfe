/*
 * End-to-end tests run AgentDockSetup.exe, and the Uninstall.exe that it installs, under Mono
 * inside a throwaway Home. They then check the installed files, the uninstall list, the shortcuts
 * and the registration. They also run Installer and Util's path helpers in-process. /selftest
 * writes a report that the tests search for expected lines, /S runs setup without its window, and
 * /D picks the folder. The install writes uninstall.dat: a header line, then an owned flag saying
 * whether setup created the folder, then one line per entry. The owned flag decides whether
 * uninstalling removes the folder itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// One at a time: the wizard test types into the window titled "AgentDock Setup".
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentDockSetup.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// args must begin with a space, since they are appended straight after the output folder.
        /// Setup must exit with 0, and the text of selftest-setup.txt is returned.
        /// </summary>
        static string SelfTestReport(Home home, string args)
        {
            string outDir = Path.Combine(home.Root, "selftest");
            Assert.Equal(0, home.Run(Home.SetupExe, "/selftest=" + outDir + args));
            return File.ReadAllText(Path.Combine(outDir, "selftest-setup.txt"));
        }

        static string[] AssertInstalled(string dir, string owned)
        {
            Assert.True(File.Exists(Path.Combine(dir, "AgentDock.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
            string[] list = File.ReadAllLines(Path.Combine(dir, "uninstall.dat"));
            Assert.Equal("AgentDock uninstall list v1", list[0]);
            Assert.Equal(owned, list[1]);
            Assert.Single(list, "AgentDock.exe");
            return list;
        }

        [Fact]
        public void SelfTestReportsTheShortcutRoundTripAndThePayload()
        {
            using (Home home = new Home())
            {
                string report = SelfTestReport(home, "");
                Assert.Contains("shortcut round trip: ok", report);
                // Multiline lets ^ match at the start of any line. A first digit of 1 to 9 rules
                // out a count of 0, so the payload must not be empty.
                Assert.Matches(new Regex("^payload bytes: [1-9]", RegexOptions.Multiline), report);
                Assert.Contains("uninstaller embedded: True", report);
            }
        }

        [Fact]
        public void WizardInstallsIntoAChosenFolder()
        {
            using (Home home = new Home())
            {
                string dir = Path.Combine(home.Root, "Apps", "AgentDock");
                // With /D the self-test runs a wizard install into that folder and reports the
                // result on a line of its own.
                Assert.Contains("wizard install into " + dir + ": ok", SelfTestReport(home, " /D=" + dir));
                AssertInstalled(dir, "owned=1");
            }
        }

        [Fact]
        public void SilentInstallIntoAChosenFolderIsAPlainCopy()
        {
            using (Home home = new Home())
            {
                string dir = Path.Combine(home.Root, "Apps", "AgentDock");
                Assert.Equal(0, home.Run(Home.SetupExe, "/S /D=" + dir));
                AssertInstalled(dir, "owned=1");
                // A silent install into a chosen folder makes no shortcuts and no registration;
                // the next test shows that only the default /S install adds them.
                Assert.False(File.Exists(home.DesktopLink) || File.Exists(home.MenuLink) || File.Exists(home.Registration));
            }
        }

        [Fact]
        public void DefaultSilentInstallAddsShortcutsAndRegistration()
        {
            using (Home home = new Home())
            {
                Assert.Equal(0, home.Run(Home.SetupExe, "/S"));
                AssertInstalled(home.DefaultDir, "owned=1");
                string exe = Path.Combine(home.DefaultDir, "AgentDock.exe");
                Assert.Equal(exe, Util.ReadShortcutTarget(home.DesktopLink));
                Assert.Equal(exe, Util.ReadShortcutTarget(home.MenuLink));
                // Mono keeps registry values as XML, and the install folder appears there as an
                // element's text.
                Assert.Contains(">" + home.DefaultDir + "</value>", File.ReadAllText(home.Registration));
            }
        }

        [Fact]
        public void ReinstallKeepsTheEarlierListAndClosesTheRunningApp()
        {
            using (Home home = new Home())
            {
                // The folder already exists and holds a user's file, so setup did not create it
                // and the list records owned=0.
                string dir = home.NewFolder("Tools", "notes.txt");
                Assert.Equal(0, home.Run(Home.SetupExe, "/S /D=" + dir));
                string listPath = Path.Combine(dir, "uninstall.dat");
                // The appended line stands for an entry from an earlier install, and the reinstall
                // must keep it.
                File.AppendAllText(listPath, "plugins/old.dll\n");
                // A program named like the app, running from the folder.
                File.Copy("/bin/sleep", Path.Combine(dir, "AgentDock"));
                using (Process app = Process.Start(Path.Combine(dir, "AgentDock"), "600"))
                {
                    Assert.Equal(0, home.Run(Home.SetupExe, "/S /D=" + dir));
                    Assert.True(app.WaitForExit(5000));
                }
                // owned=0 still holds after the reinstall, because the first install found the
                // folder already there.
                Assert.Contains("plugins/old.dll", AssertInstalled(dir, "owned=0"));
            }
        }

        [Fact]
        public void WizardOpensOnTheRegisteredFolder()
        {
            using (Home home = new Home())
            {
                // Registered while the user's data folder was elsewhere, so it isn't the default folder.
                string registered = Path.Combine(home.Root, "elsewhere", "Programs", "AgentDock");
                // With XDG_DATA_HOME set to Root/elsewhere, the install goes into
                // elsewhere/Programs/AgentDock, which differs from home.DefaultDir.
                Assert.Equal(0, home.Run(Home.SetupExe, "/S", Path.Combine(home.Root, "elsewhere")));
                string exe = Path.Combine(registered, "AgentDock.exe");
                // The exe is deleted so that its reappearance shows that the wizard installed into
                // the registered folder.
                File.Delete(exe);
                using (Process wizard = home.Start(Home.SetupExe, ""))
                {
                    // Enter on Welcome (Next), then on Options (Install).
                    Process.Start("xdotool", "search --sync --name \"AgentDock Setup\" sleep 1 windowfocus --sync key Return sleep 1 key Return").WaitForExit();
                    // Polls up to 600 times, 100 ms apart, which is at most about 60 seconds.
                    for (int i = 0; i < 600 && !File.Exists(exe); i++) Thread.Sleep(100);
                    // The wizard is killed whether or not the file appeared; the asserts below
                    // decide the result.
                    wizard.Kill();
                }
                Assert.True(File.Exists(exe));
                Assert.False(Directory.Exists(home.DefaultDir));
            }
        }

        [Fact]
        public void UninstallRemovesAnOwnedInstallWithItsShortcutsAndRegistration()
        {
            using (Home home = new Home())
            {
                Assert.Equal(0, home.Run(Home.SetupExe, "/S"));
                // The data folder is created after the install and lies outside the install
                // folder, so uninstalling must leave settings.json in place.
                string data = Path.Combine(home.NewFolder(".local/share/AgentDock", "settings.json"), "settings.json");
                Assert.Equal(0, home.Run(Path.Combine(home.DefaultDir, "Uninstall.exe"), "/uninstall /S"));
                Assert.False(Directory.Exists(home.DefaultDir));
                Assert.False(File.Exists(home.DesktopLink) || File.Exists(home.MenuLink) || File.Exists(home.Registration));
                Assert.True(File.Exists(data));
            }
        }

        [Fact]
        public void UninstallOfAFolderItDidNotMakeLeavesTheOtherFiles()
        {
            using (Home home = new Home())
            {
                string dir = home.NewFolder("Tools", "notes.txt");
                Assert.Equal(0, home.Run(Home.SetupExe, "/S /D=" + dir));
                Assert.Equal(0, home.Run(Path.Combine(dir, "Uninstall.exe"), "/uninstall /S"));
                // Because owned=0, only the listed files go, and the folder stays with just the
                // user's notes.txt.
                Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
            }
        }
    }

    // The rules that the installs rest on, run in this process.
    public class InstallerRuleTests
    {
        [Fact]
        public void AStoppedInstallRemovesTheFolderOnlyWhenItMadeIt()
        {
            using (Home home = new Home())
            {
                string fresh = Path.Combine(home.Root, "AgentDock");
                string existing = home.NewFolder("Tools");
                foreach (string dir in new[] { fresh, existing })
                {
                    int asked = 0;
                    // The callback returns true on its third call (1 > 2 and 2 > 2 are false, 3 >
                    // 2 is true), so the install is stopped partway through and must throw
                    // OperationCanceledException.
                    Assert.Throws<OperationCanceledException>(() => Installer.Run(new InstallOptions { Dir = dir }, null, () => ++asked > 2));
                }
                // Only the folder that the install itself created is removed; the one that already
                // existed stays.
                Assert.False(Directory.Exists(fresh));
                Assert.True(Directory.Exists(existing));
            }
        }

        [Fact]
        public void PathRules()
        {
            string dir = Path.Combine(Path.GetTempPath(), "AgentDock");
            Assert.True(Util.IsUnder(Path.Combine(dir, "AgentDock.exe"), dir));
            // The check works on whole path components: dir + "2" shares the text prefix but is
            // not under dir.
            Assert.False(Util.IsUnder(Path.Combine(dir + "2", "AgentDock.exe"), dir));
            // NormDir drops a trailing separator, so both spellings of a folder compare equal.
            Assert.Equal(dir, Util.NormDir(dir + Path.DirectorySeparatorChar));
            Assert.True(Util.SameDir(dir + Path.DirectorySeparatorChar, dir));
            // On Linux Path.GetPathRoot gives "/", which counts as a drive root.
            Assert.True(Util.IsDriveRoot(Path.GetPathRoot(dir)));
            Assert.False(Util.IsDriveRoot(dir));
        }
    }
}
