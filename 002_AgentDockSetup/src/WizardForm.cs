/*
 * Implements the per-user setup wizard as five panels of one window: Welcome, Options, Installing,
 * Finished and Failed. Only one panel is visible at a time. ShowPage sets the current page and
 * rearranges the shared Back, Next and Cancel buttons, and OnNext moves the flow forward.
 * TryStartInstall validates the chosen folder and free space, then runs Installer.Run on a worker
 * thread. The worker posts progress and the final result back to the UI thread with BeginInvoke,
 * and OnInstallEnded picks the next page. The fields _installing and _cancelRequested are shared
 * by that thread, the close handler and the test driver; they decide whether closing the window is
 * allowed or turns into a cancel request.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace AgentDockSetup
{
    /// <summary>The wizard: welcome, choose options, install, finish.</summary>
    sealed class WizardForm : BaseWindow
    {
        /// <summary>
        /// Page numbers double as indexes into _pages, so they must stay 0 to 4 and match the five
        /// Build methods.
        /// </summary>
        public const int PageWelcome = 0;
        public const int PageOptions = 1;
        public const int PageInstalling = 2;
        public const int PageFinished = 3;
        public const int PageFailed = 4;

        /// <summary>
        /// Layout values are in unscaled units and are passed through S wherever a control is
        /// placed. With W 560 and M 36, Inner is 560 - 72 = 488.
        /// </summary>
        const int W = 560, H = 400, BarH = 54, M = 36;
        const int Inner = W - 2 * M;

        readonly Panel[] _pages = new Panel[5];

        readonly Font _titleFont, _bigTitleFont;
        Button _back, _next, _cancel;
        TextBox _dirBox;
        Txt _spaceText;
        Txt _statusText, _failText;
        CheckBox _desktopBox, _startMenuBox, _launchBox;
        ProgressBar _progress;

        /// <summary>
        /// The page currently shown; OnNext, OnBack and TestInstall branch on it.
        /// </summary>
        int _page;
        string _installedDir;
        /// <summary>
        /// True from the moment the worker thread is started until OnInstallEnded runs; while it is
        /// set, OnFormClosing refuses to close the window.
        /// </summary>
        bool _installing;
        bool _testMode;
        readonly long _needBytes;
        /// <summary>
        /// Written on the UI thread and read by the worker through the cancel delegate; volatile
        /// makes the worker see the change promptly.
        /// </summary>
        volatile bool _cancelRequested;

        /// <summary>
        /// Builds every page up front and then shows Welcome; later calls only toggle visibility
        /// and button state.
        /// </summary>
        public WizardForm(string installDir)
        {
            InitWindow("AgentDock Setup", W, H, BarH);
            _titleFont = new Font(Ui.FontNameBold, 15f);
            _bigTitleFont = new Font(Ui.FontNameBold, 20f);

            _needBytes = Installer.PayloadBytes();

            // Bar buttons (DPI-scaled positions): Cancel | Next | Back.
            int barY = (BarH - 28) / 2;
            // barY is (54 - 28) / 2 = 13, which centres the buttons vertically in the bar; the x
            // positions 452, 356 and 260 are 96 units apart.
            _cancel = NewButton("Cancel", 452, barY);
            _next = NewButton("&Next", 356, barY);
            _back = NewButton("&Back", 260, barY);
            _back.TabIndex = 0; _next.TabIndex = 1; _cancel.TabIndex = 2;
            _back.Click += delegate { OnBack(); };
            _next.Click += delegate { OnNext(); };
            _cancel.Click += delegate { Close(); };
            // Enter presses Next and Esc presses Cancel, which calls Close and so goes through
            // OnFormClosing.
            AcceptButton = _next;
            CancelButton = _cancel;

            BuildWelcome();
            BuildOptions(installDir);
            BuildInstalling();
            BuildFinished();
            BuildFailed();
            ShowPage(PageWelcome);
        }

        /// <summary>
        /// Registers the panel at its page index and adds it hidden; ShowPage later makes exactly
        /// one panel visible.
        /// </summary>
        Panel NewPage(int index)
        {
            Panel p = new Panel();
            // A page fills the window above the bar.
            p.Bounds = new Rectangle(0, 0, S(W), S(H - BarH));
            p.BackColor = Ui.PageColor;
            p.Visible = false;
            Controls.Add(p);
            _pages[index] = p;
            return p;
        }

        // --- pages ------------------------------------------------------------

        void BuildWelcome()
        {
            Panel p = NewPage(PageWelcome);
            // The icon may fail to load, in which case the page simply has no icon; the title's y
            // of 124 clears the icon area, which ends at 36 + 72 = 108.
            Icon big = Ui.LoadAppIcon(S(72));
            if (big != null) p.Controls.Add(new IconBox(big) { Bounds = new Rectangle(S(M), S(M), S(72), S(72)), BackColor = Ui.PageColor });
            Txt title = NewText(p, "AgentDock", _bigTitleFont, Ui.TextColor, M, 124, Inner);
            Txt ver = NewText(p, "Version " + BuildInfo.Version + "\r\n" + BuildInfo.Publisher, BodyFont, Ui.MutedColor, M, Below(title, 4), Inner);
            Txt about = NewText(p, "Setup will install AgentDock for your Windows account only: the app, an uninstaller and the shortcuts you choose. No administrator rights are needed.", BodyFont, Ui.TextColor, M, Below(ver, 20), Inner);
            NewText(p, "Select Next to continue.", BodyFont, Ui.TextColor, M, Below(about, 12), Inner);
        }

        void BuildOptions(string installDir)
        {
            Panel p = NewPage(PageOptions);
            Txt title = NewText(p, "Choose where to install", _titleFont, Ui.TextColor, M, 30, Inner);
            Txt label = NewText(p, "Install folder", BodyFont, Ui.TextColor, M, Below(title, 22), Inner);

            _dirBox = new TextBox();
            _dirBox.Font = BodyFont;
            _dirBox.Text = installDir;
            _dirBox.Location = new Point(S(M), S(Below(label, 6)));
            // The text box is 488 - 96 = 392 wide, which leaves an 8-unit gap before the 88-wide
            // Browse button at x 36 + 488 - 88 = 436.
            _dirBox.Width = S(Inner - 96);
            _dirBox.TabIndex = 0;
            _dirBox.TextChanged += delegate { UpdateSpaceText(); };
            p.Controls.Add(_dirBox);

            Button browse = new Button();
            browse.Text = "B&rowse...";
            browse.FlatStyle = FlatStyle.System;
            // The top and height come from the text box, which is already placed, so those two
            // values are not passed through S again.
            browse.Bounds = new Rectangle(S(M + Inner - 88), _dirBox.Top - 1, S(88), _dirBox.Height + 2);
            browse.TabIndex = 1;
            browse.Click += delegate { OnBrowse(); };
            p.Controls.Add(browse);

            // The text starts as a single space, matching what UpdateSpaceText writes when there
            // is nothing to show.
            _spaceText = NewText(p, " ", BodyFont, Ui.MutedColor, M, Below(_dirBox, 8), Inner);

            Txt sc = NewText(p, "Shortcuts", BodyFont, Ui.TextColor, M, Below(_spaceText, 26), Inner);
            _desktopBox = NewCheck(p, "Create a &desktop shortcut", Below(sc, 8), 2);
            _startMenuBox = NewCheck(p, "Add AgentDock to the &Start menu", Below(_desktopBox, 4), 3);

            // Fills in the space line for the initial folder; after this, TextChanged keeps it
            // current.
            UpdateSpaceText();
        }

        /// <summary>
        /// Every check box made here starts out checked, so both shortcuts and the launch option
        /// default to on.
        /// </summary>
        CheckBox NewCheck(Panel p, string text, int y, int tabIndex)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Font = BodyFont;
            c.FlatStyle = FlatStyle.System;
            c.Checked = true;
            c.Bounds = new Rectangle(S(M), S(y), S(Inner), S(22));
            c.TabIndex = tabIndex;
            p.Controls.Add(c);
            return c;
        }

        void BuildInstalling()
        {
            Panel p = NewPage(PageInstalling);
            Txt title = NewText(p, "Installing AgentDock", _titleFont, Ui.TextColor, M, 30, Inner);
            _statusText = NewText(p, "Preparing...", BodyFont, Ui.TextColor, M, Below(title, 22), Inner);
            _statusText.SingleLine = true;

            _progress = new ProgressBar();
            _progress.Minimum = 0;
            _progress.Maximum = 100;
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Bounds = new Rectangle(S(M), S(Below(_statusText, 10)), S(Inner), S(8));
            p.Controls.Add(_progress);
        }

        void BuildFinished()
        {
            Panel p = NewPage(PageFinished);
            Txt title = NewText(p, "AgentDock is installed", _titleFont, Ui.TextColor, M, 30, Inner);
            Txt info = NewText(p, "AgentDock " + BuildInfo.Version + " is ready to use.\r\n\r\nTo remove it later, go to Settings > Apps > Installed apps.", BodyFont, Ui.TextColor, M, Below(title, 22), Inner);
            // Its tab index is 0 because it is the only focusable control on the Finished page.
            _launchBox = NewCheck(p, "&Open AgentDock now", Below(info, 22), 0);
        }

        void BuildFailed()
        {
            Panel p = NewPage(PageFailed);
            Txt title = NewText(p, "Setup did not finish", _titleFont, Ui.TextColor, M, 30, Inner);
            _failText = NewText(p, " ", BodyFont, Ui.TextColor, M, Below(title, 22), Inner);
        }

        // --- flow -------------------------------------------------------------

        public void ShowPage(int page)
        {
            _page = page;
            // Exactly one panel ends up visible; any page number outside 0 to 4 hides all of them.
            for (int i = 0; i < _pages.Length; i++) _pages[i].Visible = (i == page);

            int barY = (BarH - 28) / 2;
            const int barNextRight = 452, barGap = 8;
            // On Finished, Back and Cancel are hidden and Next moves into Cancel's slot at 452.
            // Otherwise Next sits at 452 - 8 - 88 = 356, the same spot the constructor used.
            bool final = (page == PageFinished);
            _back.Visible = !final;
            _cancel.Visible = !final;
            // Back only makes sense from Options (to Welcome) and from Failed (to Options); OnBack
            // handles only those two pages.
            _back.Enabled = (page == PageOptions || page == PageFailed);
            // Next is disabled while installing, so the only way out during a copy is Cancel,
            // which leads to the stop prompt.
            _next.Enabled = (page != PageInstalling);
            _cancel.Enabled = true;
            _next.Left = S(final ? barNextRight : barNextRight - barGap - 88);
            _next.Top = S(barY);

            if (page == PageWelcome) _next.Text = "&Next";
            else if (page == PageOptions) _next.Text = "&Install";
            else if (page == PageInstalling) _next.Text = "&Install";
            else if (page == PageFinished) _next.Text = "&Finish";
            else _next.Text = "&Try again";

            // On the Failed page, Cancel reads Close because no install is running and closing
            // needs no confirmation.
            _cancel.Text = (page == PageFailed) ? "Close" : "Cancel";

            if (page == PageOptions) ActiveControl = _next;
            else if (page == PageInstalling) ActiveControl = _cancel;
            else ActiveControl = _next;
        }

        public void SetProgress(int pct, string message)
        {
            // The value is clamped to 0 to 100, so a pct of 150 shows 100 and a pct of -5 shows 0.
            // For 45, the bar is set to 46 and then 45.
            int v = Math.Max(0, Math.Min(100, pct));
            if (v < 100) _progress.Value = v + 1;   // make the jump animate
            _progress.Value = v;
            _statusText.Text = message;
        }

        /// <summary>Used by /selftest: drives the wizard with a removable dir.</summary>
        public int TestInstall(string dir)
        {
            // With _testMode set, TryStartInstall sets Register to false. The flag is never
            // cleared, so the form must not be used for a real install afterwards.
            _testMode = true;              // keep the registry untouched
            ShowPage(PageOptions);
            _dirBox.Text = dir;
            _desktopBox.Checked = false;   // keep the test light
            _startMenuBox.Checked = false;
            // On the Options page, OnNext calls TryStartInstall, which starts the worker thread
            // and returns at once.
            OnNext();
            // Wait for the install thread to post its result back (up to 2 min).
            DateTime deadline = DateTime.Now.AddSeconds(120);
            // DoEvents pumps the messages so that the BeginInvoke callbacks posted by the worker
            // can run. The loop ends on Finished or Failed, or it returns PageInstalling if the
            // two minutes run out.
            while ((_installing || _page == PageInstalling) && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return _page;
        }

        /// <summary>Used by /selftest to show the failure page.</summary>
        public void ShowFailure(string message)
        {
            _failText.Text = message;
            // Fit runs after the text is set so that the label sizes itself to the new message.
            _failText.Fit();
            ShowPage(PageFailed);
        }

        // --- options helpers --------------------------------------------------

        void UpdateSpaceText()
        {
            // An example result is "Space needed: about 85 MB. Free on drive C: 12.3 GB."; the
            // drive name "C:\" loses its trailing backslash first.
            string text = (_needBytes > 0)
                ? "Space needed: about " + Megabytes(_needBytes) + "."
                : "";
            // While the box holds a partial or invalid path, the drive lookup throws; the catch
            // then leaves only the space-needed part.
            try
            {
                string dir = Util.NormDir(_dirBox.Text.Trim());
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(dir));
                if (drive.IsReady)
                    text = (text + " Free on drive " + drive.Name.TrimEnd('\\') + " " + Megabytes(drive.AvailableFreeSpace) + ".").Trim();
            }
            catch { }
            // When there is no payload size and no drive, the text is empty and a single space is
            // shown instead.
            _spaceText.Text = text.Length == 0 ? " " : text;
        }

        static string Megabytes(long bytes)
        {
            // Sizes of 1024 MB and up show in GB with one decimal, so 2048 MB gives "2.0 GB".
            // Smaller sizes round up to whole MB with a floor of 1, so 1.5 MB gives "2 MB" and 0
            // bytes gives "1 MB".
            double mb = bytes / (1024.0 * 1024.0);
            if (mb >= 1024) return (mb / 1024).ToString("0.0") + " GB";
            return Math.Max(1, (long)Math.Ceiling(mb)) + " MB";
        }

        // --- nav handlers -----------------------------------------------------

        void OnBrowse()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Choose the folder to install AgentDock in.";
                dlg.ShowNewFolderButton = true;
                try
                {
                    // Walks up to the nearest folder that exists so the dialog can open there;
                    // GetDirectoryName returns null after a root, which ends the loop.
                    string cur = Util.NormDir(_dirBox.Text.Trim());
                    while (cur != null && !Directory.Exists(cur)) cur = Path.GetDirectoryName(cur);
                    if (cur != null) dlg.SelectedPath = cur;
                }
                catch { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string chosen = dlg.SelectedPath;
                // Appends the app name unless the chosen folder already ends with it, so D:\Tools
                // becomes D:\Tools\AgentDock while D:\Tools\AgentDock stays as it is.
                bool leaf = Path.GetFileName(chosen.TrimEnd('\\')).Equals(BuildInfo.AppName, StringComparison.OrdinalIgnoreCase);
                _dirBox.Text = leaf ? chosen : Path.Combine(chosen, BuildInfo.AppName);
            }
        }

        void OnBack()
        {
            if (_page == PageOptions) ShowPage(PageWelcome);
            else if (_page == PageFailed) ShowPage(PageOptions);
        }

        /// <summary>
        /// From Failed, Next means Try again and runs the same validation as Install on the Options
        /// page.
        /// </summary>
        void OnNext()
        {
            if (_page == PageWelcome) { ShowPage(PageOptions); return; }

            if (_page == PageOptions || _page == PageFailed)
            {
                TryStartInstall();
                return;
            }

            if (_page == PageFinished)
            {
                // _installedDir is set only once an install has started, so the launch is skipped
                // if no install ever ran. A failed launch is ignored and the wizard still closes.
                if (_launchBox.Checked && _installedDir != null)
                {
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(_installedDir, BuildInfo.ExeName));
                        psi.WorkingDirectory = _installedDir;
                        psi.UseShellExecute = true;
                        Process.Start(psi);
                    }
                    catch { }
                }
                // _installing is false on this page, so OnFormClosing lets the close go ahead.
                Close();
            }
        }

        void Warn(string message)
        {
            MessageBox.Show(this, message, "AgentDock Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>Validate the folder and free space, then switch to the Installing page.</summary>
        void TryStartInstall()
        {
            string dir;
            try
            {
                // Environment variables are expanded and surrounding quotes removed, so
                // "%LOCALAPPDATA%\AgentDock" in quotes is accepted.
                string raw = Environment.ExpandEnvironmentVariables(_dirBox.Text.Trim().Trim('"'));
                // Relative paths and paths like \foo are rejected by throwing into the catch
                // below; UNC paths such as \\server\share still pass the check.
                if (raw.Length == 0 || !Path.IsPathRooted(raw)
                    || (raw.StartsWith(@"\", StringComparison.Ordinal) && !raw.StartsWith(@"\\", StringComparison.Ordinal)))   // current-drive-relative: \foo
                    throw new ArgumentException();
                dir = Util.NormDir(raw);
            }
            catch
            {
                // When a retry from Failed hits a bad path, the wizard first returns to Options so
                // that the user can edit the folder.
                if (_page != PageOptions) ShowPage(PageOptions);
                Warn("Enter a full folder path, for example C:\\Apps\\AgentDock.");
                return;
            }

            // A drive root, or an existing folder with other files in it that is
            // not an earlier AgentDock install, gets a sub-folder of its own.
            bool occupied = false;
            try
            {
                // A drive root such as C:\ becomes C:\AgentDock. A non-empty existing folder gets
                // the same sub-folder unless it already holds the app executable or the install
                // list.
                if (Util.IsDriveRoot(dir))
                    occupied = true;
                else if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length > 0
                         && !File.Exists(Path.Combine(dir, BuildInfo.ExeName))
                         && !File.Exists(Path.Combine(dir, BuildInfo.FileListName)))
                    occupied = true;
            }
            catch { }
            if (occupied)
            {
                dir = Path.Combine(dir, BuildInfo.AppName);
                if (_page != PageOptions) ShowPage(PageOptions);
                DialogResult r = MessageBox.Show(this,
                    "That folder already has other files in it, so AgentDock will go in a folder of its own:\r\n\r\n" + dir,
                    "AgentDock Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                // Cancelling the notice stops the install before anything has changed, including
                // the text in the folder box.
                if (r != DialogResult.OK) return;
            }
            _dirBox.Text = dir;

            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(dir));
                // The check requires the payload size plus a 20 MB margin. With 85 MB needed and
                // 100 MB free, 100 < 105, so the user is warned and the install does not start.
                if (drive.IsReady && _needBytes > 0 && drive.AvailableFreeSpace < _needBytes + 20L * 1024 * 1024)
                {
                    if (_page != PageOptions) ShowPage(PageOptions);
                    Warn("There is not enough free space on drive " + drive.Name.TrimEnd('\\') +
                         ". AgentDock needs about " + Megabytes(_needBytes) + ".");
                    return;
                }
            }
            catch { }   // unusual paths: let the install itself report problems

            InstallOptions opt = new InstallOptions();
            opt.Dir = dir;
            opt.DesktopShortcut = _desktopBox.Checked;
            opt.StartMenuShortcut = _startMenuBox.Checked;
            opt.Register = !_testMode;
            // The folder is recorded before the thread starts, so the Finished page can launch the
            // app from it.
            _installedDir = dir;

            _installing = true;
            // The flag is reset here so that a Try again after an earlier stop request does not
            // cancel at once.
            _cancelRequested = false;
            SetProgress(0, "Preparing...");
            ShowPage(PageInstalling);

            // Copying takes a while, so it runs off the UI thread and reports
            // back with BeginInvoke, which keeps the progress updates and the
            // end-of-install handler in order.
            Thread t = new Thread(delegate()
            {
                Exception error = null;
                try
                {
                    Installer.Run(opt,
                        delegate(int pct, string msg)
                        {
                            try
                            {
                                BeginInvoke(new MethodInvoker(delegate()
                                {
                                    // The guard drops progress updates that arrive after the
                                    // install has ended or a stop has been requested, so
                                    // "Stopping..." is not overwritten.
                                    if (_installing && !_cancelRequested) SetProgress(pct, msg);
                                }));
                            }
                            catch { }
                        },
                        delegate() { return _cancelRequested; });
                }
                catch (Exception ex) { error = ex; }

                // The end handler is queued after every progress update posted before it, so it
                // runs last on the UI thread.
                try { BeginInvoke(new MethodInvoker(delegate() { OnInstallEnded(error); })); }
                catch { }
            });
            // The worker thread gets a single-threaded apartment for any COM work the install
            // does. As a background thread, it does not keep the process alive once the UI exits.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        void OnInstallEnded(Exception error)
        {
            // _installing is cleared before any page change or Close, so the Close below passes
            // OnFormClosing.
            _installing = false;
            if (error == null)
            {
                SetProgress(100, "Done.");
                ShowPage(PageFinished);
                return;
            }
            // A cancelled install closes Setup without a failure page, because the user has
            // already confirmed leaving.
            if (error is OperationCanceledException)
            {
                Close();
                return;
            }
            ShowFailure("AgentDock could not be installed.\r\n\r\n" + error.Message +
                        "\r\n\r\nClose AgentDock if it is open, check that the folder can be written to, then try again.");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While an install is running, every close attempt is cancelled; a confirmed stop only
            // asks the worker to stop, and the window closes later from OnInstallEnded.
            if (_installing)
            {
                e.Cancel = true;
                // Once a stop has been requested, further close attempts are ignored without
                // asking again.
                if (_cancelRequested) return;
                DialogResult r = MessageBox.Show(this, "AgentDock is still being installed. Stop and leave Setup?",
                    "AgentDock Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                // _installing is checked again because the install can finish while the dialog is
                // open, as posted callbacks still run during the modal loop; the No button is the
                // default.
                if (r == DialogResult.Yes && _installing)
                {
                    _cancelRequested = true;
                    _cancel.Enabled = false;
                    _statusText.Text = "Stopping...";
                }
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
