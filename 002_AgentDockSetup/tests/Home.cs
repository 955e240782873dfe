/*
 * Gives each test a throwaway folder under the system temp folder and runs programs under Mono
 * with HOME pointed at it, so every path that is derived from HOME lands inside it. The path
 * properties name where the tests expect to find the default install folder, the two shortcuts and
 * the file in Mono's registry that holds the uninstall entry. Dispose deletes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AgentDockSetup.Tests
{
    // A temporary HOME for the programs that a test runs, so that their shortcuts and their
    // registration (Mono keeps the registry under ~/.mono) never land in the machine's own.
    sealed class Home : IDisposable
    {
        public static readonly string SetupExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentDockSetup.exe");
        /// <summary>
        /// A fresh GUID gives each instance its own folder, so tests never see one another's files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "agentdock-test-" + Guid.NewGuid().ToString("N"));

        public Home() { Directory.CreateDirectory(Root); }

        public string DefaultDir { get { return Path.Combine(Root, ".local/share/Programs/AgentDock"); } }
        public string DesktopLink { get { return Path.Combine(Root, "Desktop/AgentDock.lnk"); } }
        public string MenuLink { get { return Path.Combine(Root, ".local/share/applications/AgentDock.lnk"); } }
        public string Registration { get { return Path.Combine(Root, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/agentdock/values.xml"); } }

        // `mono exe args`, as its user starts it here, with this HOME.
        public Process Start(string exe, string args, string xdgDataHome = null)
        {
            // Only the exe path is quoted here; args go through as given, so callers must quote
            // any path in them that has spaces.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["HOME"] = Root;
            // Inherited XDG variables from the test runner are removed so that they cannot send
            // the installer's folders outside Root; XDG_DATA_HOME is set only when a test asks for
            // it.
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            if (xdgDataHome != null) psi.EnvironmentVariables["XDG_DATA_HOME"] = xdgDataHome;
            return Process.Start(psi);
        }

        public int Run(string exe, string args, string xdgDataHome = null)
        {
            using (Process p = Start(exe, args, xdgDataHome))
            {
                // Stderr is read to the end before waiting for exit, because a child that fills
                // the pipe while nobody reads it would block and WaitForExit would never return.
                string stderr = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // The child's stderr is echoed into the test output to help when an exit code
                // assert fails.
                Console.Error.Write(stderr);
                return p.ExitCode;
            }
        }

        public string NewFolder(string name, string otherFile = null)
        {
            string dir = Path.Combine(Root, name);
            Directory.CreateDirectory(dir);
            // The marker file lets a test see whether the installer left files it did not make.
            if (otherFile != null) File.WriteAllText(Path.Combine(dir, otherFile), "the user's own");
            return dir;
        }

        public void Dispose()
        {
            // Failures to delete are ignored so that cleanup never fails a test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
