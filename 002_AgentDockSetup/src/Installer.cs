namespace AgentDockSetup {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using Microsoft.Win32;

    // Unpack, shortcuts, registration. `uninstall.dat` records what this install owns, so the
    // uninstaller removes exactly that.
    sealed class InstallOptions {
        public string Dir;
        public bool DesktopShortcut, StartMenuShortcut, Register;
    }

    static class Installer {
        public static long PayloadBytes() {
            // Total uncompressed size of the bundled app files.
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
                    if (s == null) return 0;
                    using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read)) {
                        long total = 0;
                        foreach (ZipArchiveEntry e in z.Entries) total += e.Length;
                        return total;
                    }
                }
            } catch { return 0; }
        }

        // onProgress: (percent 0-100, status line). cancelled(): whether the user asked to stop.
        public static void Run(InstallOptions opt, Action<int, string> onProgress, Func<bool> cancelled) {
            // NormDir throws on an empty or malformed folder, so a bad /D= value fails before
            // anything is touched or stopped.
            string dir = Util.NormDir(opt.Dir);
            // The root carries a trailing slash so prefix tests treat "AgentDock" and "AgentDockX"
            // as different folders.
            string root = Util.WithSlash(dir);
            // Captured before RunCore creates the folder; this decides whether a failure may
            // delete it.
            bool existed = Directory.Exists(dir);
            try {
                RunCore(opt, dir, root, onProgress, cancelled);
            } catch {
                // When the folder did not exist before, remove what this run created, so a
                // failed or cancelled install leaves nothing behind.
                if (!existed) { try { Directory.Delete(dir, true); } catch { } }
                // Rethrown unchanged, so callers see the original cancel or I/O error.
                throw;
            }
        }

        static void RunCore(InstallOptions opt, string dir, string root, Action<int, string> onProgress, Func<bool> cancelled) {
            // Starts at -1 so the first computed percent is always reported.
            int lastPct = -1;
            // Silent mode passes null progress and cancel callbacks; both are checked before use.
            Action<int, string> prog = (pct, msg) => { if (onProgress != null) onProgress(pct, msg); };
            prog(2, "Preparing the install folder...");

            // Closing the running app first keeps Windows from locking its files.
            Util.StopRunning(dir);

            // The uninstall list, read before the folder is touched. A fresh folder is owned
            // whole - uninstall removes the folder itself too. An earlier list keeps its
            // entries, so installing again never loses what the original install put down.
            bool freshFolder = true;
            HashSet<string> owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string listPath = Path.Combine(dir, BuildInfo.FileListName);
            if (Directory.Exists(dir)) {
                if (File.Exists(listPath)) {
                    string[] lines = File.ReadAllLines(listPath);
                    for (int i = 0; i < lines.Length; i++) {
                        if (i == 1) freshFolder = lines[i] != "owned=0";
                        else if (i > 1 && lines[i].Length > 0) owned.Add(lines[i]);
                    }
                } else if (!File.Exists(Path.Combine(dir, BuildInfo.ExeName))) {
                    // With no list, a folder counts as owned only when empty, unless it already
                    // holds AgentDock.exe.
                    freshFolder = Directory.GetFileSystemEntries(dir).Length == 0;
                }
            }
            Directory.CreateDirectory(dir);

            Assembly asm = Assembly.GetExecutingAssembly();
            long copied = 0;

            using (Stream res = asm.GetManifestResourceStream("payload.zip"))
            {
                if (res == null) throw new Exception("The installer is incomplete: its app files are missing.");
                using (ZipArchive zip = new ZipArchive(res, ZipArchiveMode.Read))
                {
                long total = 0;
                foreach (ZipArchiveEntry e in zip.Entries) total += e.Length;
                // Clamped to 1 so an archive of only empty entries cannot divide by zero below.
                if (total < 1) total = 1;
                byte[] buf = new byte[81920];
                foreach (ZipArchiveEntry e in zip.Entries) {
                    if (cancelled != null && cancelled()) throw new OperationCanceledException();
                    // Guard against zip-slip: an archive entry whose name walks out of the
                    // install folder ("..", a rooted path) must never land outside it.
                    string target = Path.GetFullPath(Path.Combine(root, e.FullName));
                    // Because root ends with a slash, a sibling such as "AgentDock2\x" fails this
                    // test too.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Invalid archive entry path.");
                    // An empty Name marks a directory entry. It is created but never added to the
                    // uninstall list.
                    if (e.Name.Length == 0) {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream src = e.Open())
                    using (FileStream dst = OpenForWrite(target)) {
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                            dst.Write(buf, 0, n);
                            copied += n;
                            // Copying fills 5-90%. For example, 50 MB copied of 100 MB gives 5 +
                            // 42 = 47.
                            int pct = 5 + (int)(85.0 * copied / total);
                            // Reports only on a change of percent, so there are at most about 86
                            // callbacks during the copy.
                            if (pct != lastPct) { lastPct = pct; prog(pct, "Copying files..."); }
                            if (cancelled != null && cancelled()) throw new OperationCanceledException();
                        }
                    }
                    // A failed timestamp does not fail the install.
                    try { File.SetLastWriteTime(target, e.LastWriteTime.DateTime); } catch { }
                    // Stored relative to the folder, such as "bin\x.dll". The case-insensitive set
                    // keeps a reinstall from duplicating lines.
                    owned.Add(target.Substring(root.Length));
                }
                }
            }

            prog(92, "Adding the uninstaller...");

            string appExe = Path.Combine(dir, BuildInfo.ExeName);
            string uninstExe = Path.Combine(dir, BuildInfo.UninstallerName);
            using (Stream src = asm.GetManifestResourceStream("Uninstall.exe")) {
                if (src == null) throw new Exception("The installer is incomplete: its uninstaller is missing.");
                // The uninstaller's size counts toward EstimatedSize.
                using (FileStream dst = OpenForWrite(uninstExe)) { src.CopyTo(dst); copied += dst.Length; }
            }
            // An older install shipped Uninstall.cmd; this one uses Uninstall.exe.
            try { File.Delete(Path.Combine(dir, "Uninstall.cmd")); } catch { }

            // Written only after every file is in place, so an earlier failure leaves any previous
            // list as it was. Only archive entries are listed.
            var written = new List<string>();
            written.Add(BuildInfo.FileListHeader);
            written.Add(freshFolder ? "owned=1" : "owned=0");
            written.AddRange(owned);
            File.WriteAllLines(listPath, written.ToArray(), System.Text.Encoding.UTF8);

            if (opt.StartMenuShortcut || opt.DesktopShortcut) prog(95, "Creating shortcuts...");
            if (opt.StartMenuShortcut)
                Util.CreateShortcut(Util.StartMenuShortcut(), appExe, dir, BuildInfo.Description);
            if (opt.DesktopShortcut)
                Util.CreateShortcut(Util.DesktopShortcut(), appExe, dir, BuildInfo.Description);

            if (opt.Register) {
                prog(98, "Finishing...");
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(BuildInfo.UninstallKey)) {
                    if (key != null) {
                        key.SetValue("DisplayName", BuildInfo.AppName);
                        key.SetValue("DisplayVersion", BuildInfo.Version);
                        key.SetValue("Publisher", BuildInfo.Publisher);
                        key.SetValue("DisplayIcon", appExe);
                        key.SetValue("InstallLocation", dir);
                        key.SetValue("UninstallString", "\"" + uninstExe + "\" /uninstall");
                        key.SetValue("QuietUninstallString", "\"" + uninstExe + "\" /uninstall /S");
                        key.SetValue("URLInfoAbout", "https://cysabexlabs.example/apps/agentdock/");
                        // The installed-programs entry expects yyyyMMdd.
                        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                        // The value is in KB and clamped to fit a DWORD. For example, 150 MB
                        // copied gives 153600.
                        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, copied / 1024), RegistryValueKind.DWord);
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                }
            }
            prog(100, "Done.");
        }

        // An in-place overwrite meets the previous copy head-on: errors map to wait-and-retry,
        // and on access errors the read-only attribute is cleared. Copying over a file that
        // another process still holds fails after the retries.
        static FileStream OpenForWrite(string path) {
            // Six attempts with five 400 ms waits, about 2 s, before the last error is thrown.
            for (int attempt = 0; ; attempt++) {
                try {
                    // FileMode.Create truncates an existing file, and FileShare.None keeps others
                    // out while writing.
                    return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920);
                } catch (IOException) {
                    if (attempt >= 5) throw;
                } catch (UnauthorizedAccessException) {
                    if (attempt >= 5) throw;
                    try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
                }
                System.Threading.Thread.Sleep(400);
            }
        }
    }
}
