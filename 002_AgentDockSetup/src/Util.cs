/*
 * Normalizes and compares folder paths, stops running copies of the app and reads or writes Shell
 * shortcut files. The installer trims its target with NormDir, then uses WithSlash to build the
 * prefix that every unpacked path must start with. IsUnder uses that same slash-terminated prefix,
 * and StopRunning relies on it to pick processes. All path comparisons ignore case. The shortcut
 * helpers release their COM object in a finally block.
 */
namespace AgentDockSetup {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Text;
    using Microsoft.Win32;

    // Paths, the running app, shortcuts and the registered install folder.
    static class Util {
        // Full path without a trailing slash (a drive root keeps its slash).
        public static string NormDir(string path) {
            // GetFullPath resolves relative and ".." parts, so "C:\Apps\AD\" becomes "C:\Apps\AD".
            // For "C:\" the root length equals the full length, so the slash stays and the result
            // never turns into "C:".
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            if (full.Length > root.Length) full = full.TrimEnd('\\', '/');
            return full;
        }

        public static string WithSlash(string dir) {
            // The platform's separator: '\\' on Windows, '/' under Mono on Linux.
            string slash = Path.DirectorySeparatorChar.ToString();
            // A slash is added only when missing, so "C:\" stays "C:\" and is not turned into
            // "C:\\".
            return dir.EndsWith(slash, StringComparison.Ordinal) ? dir : dir + slash;
        }

        public static bool IsUnder(string path, string dir) {
            // The trailing separator keeps "C:\Apps\AgentDock2\a.exe" from counting as under
            // "C:\Apps\AgentDock".
            return path.StartsWith(WithSlash(dir), StringComparison.OrdinalIgnoreCase);
        }

        public static bool SameDir(string a, string b) {
            try {
                // Any exception from GetFullPath, such as an empty path or invalid characters,
                // yields false instead of propagating.
                return string.Equals(NormDir(a), NormDir(b), StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        public static bool IsDriveRoot(string dir) {
            string root = Path.GetPathRoot(WithSlash(dir));
            // Both sides end in a slash, so "D:\" is a root and "D:\Games" is not.
            return string.Equals(WithSlash(dir), WithSlash(root), StringComparison.OrdinalIgnoreCase);
        }

        public static string RegisteredInstallDir() {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(BuildInfo.UninstallKey)) {
                    if (key == null) return null;
                    // Using "as string" makes a non-string value read as null. A blank value or
                    // any registry error also gives null.
                    string location = key.GetValue("InstallLocation") as string;
                    return string.IsNullOrWhiteSpace(location) ? null : location;
                }
            } catch { return null; }
        }

        // Closes copies of the app that run from dir.
        public static void StopRunning(string dir) {
            // The first filter is only by process name. Reading MainModule can throw for processes
            // the user cannot inspect, and the empty catch lets the loop go on to the next
            // process. Each kill waits up to 3 seconds.
            foreach (Process p in Process.GetProcessesByName("AgentDock")) {
                try {
                    if (p.MainModule != null && IsUnder(p.MainModule.FileName, dir)) {
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                } catch {
                } finally {
                    p.Dispose();
                }
            }
        }

        public static void CreateShortcut(string lnkPath, string targetPath, string workDir, string description) {
            IShellLinkW link = (IShellLinkW)new ShellLink();
            try {
                link.SetPath(targetPath);
                link.SetWorkingDirectory(workDir);
                link.SetDescription(description);
                link.SetIconLocation(targetPath, 0);
                // The link's folder is created first because the target shortcut folder may not
                // exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(lnkPath));
                ((IPersistFile)link).Save(lnkPath, false);
            } finally {
                // The stand-in of stubs/ShellLink.cs, built off Windows, is no COM object.
                if (Marshal.IsComObject(link)) Marshal.ReleaseComObject(link);
            }
        }

        public static string ReadShortcutTarget(string lnkPath) {
            IShellLinkW link = (IShellLinkW)new ShellLink();
            try {
                ((IPersistFile)link).Load(lnkPath, 0);
                // The target is read into a 1024-character buffer. A missing or unreadable .lnk
                // file returns null instead of throwing.
                StringBuilder target = new StringBuilder(1024);
                link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
                return target.ToString();
            } catch {
                return null;
            } finally {
                // The stand-in of stubs/ShellLink.cs, built off Windows, is no COM object.
                if (Marshal.IsComObject(link)) Marshal.ReleaseComObject(link);
            }
        }

        public static string StartMenuShortcut() {
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // Mono on Linux has no Start menu ("" here): the desktop's menu folder stands in.
            if (programs.Length == 0) programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications");
            // The shortcut goes straight into the Programs folder, not into a subfolder.
            return Path.Combine(programs, "AgentDock.lnk");
        }

        public static string DesktopShortcut() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AgentDock.lnk");
        }
    }
}
