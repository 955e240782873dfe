namespace AgentDockSetup {
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    // The installer's fixed look. Sizes go through BaseWindow.S(), which applies the screen's
    // DPI scale - so the pixel layout holds at 100%, 125%, and 150% alike.
    static class Ui {
        public const string FontName = "Segoe UI";
        public const string FontNameBold = "Segoe UI Semibold";

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandle(string name);

        [DllImport("user32.dll", EntryPoint = "LoadImage", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadImage(IntPtr hinst, IntPtr name, uint type, int cx, int cy, uint flags);

        public static Color TextColor { get { return SystemColors.WindowText; } }
        public static Color PageColor { get { return SystemColors.Window; } }
        public static Color BarColor { get { return SystemColors.Control; } }
        public static Color MutedColor {
            // In high contrast, the gray tones give way to the system text color so text and rules
            // stay visible.
            get { return SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(96, 96, 96); }
        }
        public static Color LineColor {
            get { return SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(223, 223, 223); }
        }

        // The program's own icon at size pixels: the icon group that the compiler embeds as resource
        // 32512. Null when there is none, and under Mono, where these Windows DLLs don't exist.
        public static Icon LoadAppIcon(int size) {
            try {
                IntPtr h = LoadImage(GetModuleHandle(null), new IntPtr(32512), 1 /* IMAGE_ICON */, size, size, 0);
                return h == IntPtr.Zero ? null : Icon.FromHandle(h);
            } catch { return null; }
        }

        /// <summary>
        /// 96 dpi is 100%. For example, 120 dpi gives 1.25 and 144 dpi gives 1.5.
        /// </summary>
        public static float ScaleOf(Control c) { using (Graphics g = c.CreateGraphics()) return g.DpiX / 96f; }

        // Saves the form's client area as a PNG. DoEvents + an explicit refresh first, so a
        // freshly shown page paints before the capture reads it.
        public static void Snap(Form f, string path) {
            Application.DoEvents();
            f.Refresh();
            Application.DoEvents();
            // The bitmap spans the whole window including its frame. The client part is cropped
            // out below.
            using (Bitmap all = new Bitmap(f.Width, f.Height)) {
                f.DrawToBitmap(all, new Rectangle(0, 0, f.Width, f.Height));
                Point origin = f.PointToScreen(Point.Empty);
                // This is the client offset inside the window. For example, a client origin at
                // 108,131 on screen with the window at 100,100 gives 8,31.
                Rectangle client = new Rectangle(origin.X - f.Left, origin.Y - f.Top,
                    f.ClientSize.Width, f.ClientSize.Height);
                using (Bitmap cropped = all.Clone(client, all.PixelFormat))
                    cropped.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    // Text drawn through TextRenderer with NoPrefix and NoPadding ('&' shows as itself).
    // Fit() measures the same WordBreak layout that painting uses, at the control's own Width.
    sealed class Txt : Label {
        /// <summary>
        /// OnPaint draws multiline text with these flags, so Fit measures the wrap that is drawn.
        /// Fit ignores SingleLine.
        /// </summary>
        const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        public bool SingleLine;

        public Txt() {
            AutoSize = false;
            UseMnemonic = false;
        }

        // Sets Height to the wrapped height of the current text at the current Width.
        public void Fit() {
            // Empty text is measured as a space so the label keeps one line's height. The 100000
            // bound leaves only the width to wrap.
            Size preferred = TextRenderer.MeasureText(
                Text.Length == 0 ? " " : Text,
                Font,
                new Size(Width, 100000),
                Flags);
            Height = preferred.Height;
        }

        protected override void OnPaint(PaintEventArgs e) {
            TextFormatFlags flags = Flags;
            // PathEllipsis shortens a long path in the middle so it stays on one line.
            if (SingleLine) flags = TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, flags);
        }
    }

    // An icon drawn into the control's bounds.
    sealed partial class IconBox : Control {
        readonly Icon _icon;

        public IconBox(Icon icon) {
            _icon = icon;
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e) {
            // AllPaintingInWmPaint skips the background erase, so the background is cleared here.
            e.Graphics.Clear(BackColor);
            if (_icon != null) e.Graphics.DrawIcon(_icon, ClientRectangle);
        }
    }

    // The wizard's button bar: the bar color with a 1-px top rule.
    sealed class ButtonBar : Panel {
        public ButtonBar() {
            BackColor = Ui.BarColor;
            // Without ResizeRedraw, a widened bar would leave the rule short.
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (Pen line = new Pen(Ui.LineColor))
                e.Graphics.DrawLine(line, 0, 0, Width, 0);
        }
    }

    // Shared window plumbing for the installer's windows.
    // They lay out in 96-dpi design pixels and scale at placement time via S().
    partial class BaseWindow : Form {
        protected float DpiScale = 1f;
        protected Panel Bar;
        protected Font BodyFont;

        /// <summary>
        /// Math.Round rounds halves to even. At 1.25, S(88) is 110 but S(26) is 32, since 32.5
        /// rounds down.
        /// </summary>
        protected int S(int v) { return (int)Math.Round(v * DpiScale); }

        protected void InitWindow(string caption, int width, int height, int barHeight) {
            // Turned off so WinForms does not scale a second time on top of S().
            AutoScaleMode = AutoScaleMode.None;
            BodyFont = new Font(Ui.FontName, 9F);
            Font = BodyFont;
            // Must be set before ClientSize, the bar or any button, since S() reads it.
            DpiScale = Ui.ScaleOf(this);
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.PageColor;
            ForeColor = Ui.TextColor;
            ClientSize = new Size(S(width), S(height));
            Icon = Ui.LoadAppIcon(SystemInformation.IconSize.Width);
            Bar = new ButtonBar();
            // The bar sits flush with the bottom edge, and its height is in design pixels as well.
            Bar.Bounds = new Rectangle(0, S(height - barHeight), S(width), S(barHeight));
            Controls.Add(Bar);
        }

        protected Button NewButton(string text, int x, int y) {
            Button b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.System;
            // Coordinates are relative to Bar, not to the form.
            b.Bounds = new Rectangle(S(x), S(y), S(88), S(26));
            Bar.Controls.Add(b);
            return b;
        }

        protected Txt NewText(Control parent, string text, Font font, Color color, int x, int y, int w) {
            Txt t = new Txt();
            t.Text = text;
            t.Font = font;
            t.ForeColor = color;
            t.Location = new Point(S(x), S(y));
            t.Width = S(w);
            // Called after Font and Width are set, since the measurement depends on both.
            t.Fit();
            parent.Controls.Add(t);
            return t;
        }

        // Below c: its design-pixel bottom edge plus a gap.
        protected int Below(Control c, int gap) {
            // Converts back to design pixels and rounds up, so the gap never shrinks. For example,
            // Bottom 101 at 1.25 gives 80.8, then 81.
            return (int)Math.Ceiling(c.Bottom / DpiScale) + gap;
        }
    }
}
