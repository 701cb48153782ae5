/*
 * Animation helpers, a themed menu renderer, themed modal dialogs and an image preview window for
 * the Windows Forms UI, all reading colours and sizes from Theme when they build or paint.
 * ScanBeam shares one timer and one stopwatch across every subscribed control: the timer only
 * invalidates, and each paint works out the beam or spinner position from elapsed seconds, so the
 * motion follows wall time and not the tick count. Dialogs builds each box from Shell and Buttons,
 * shows it modally and turns the DialogResult into the return value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MiriTor.Ui
{
    internal static class ScanBeam
    {
        /// <summary>
        /// 33 ms gives about 30 repaints a second; a Windows Forms Timer raises Tick on the UI
        /// thread, so the handler may touch controls directly.
        /// </summary>
        private static readonly Timer Ticker = new Timer { Interval = 33 };
        /// <summary>
        /// A set, so subscribing a control twice still needs only one Unsubscribe to remove it.
        /// </summary>
        private static readonly HashSet<Control> Subs = new HashSet<Control>();
        /// <summary>
        /// Started at type initialisation; Draw and Spinner both read this one clock, so every
        /// animated control stays in phase.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// One pass top to bottom takes 1.4 s, so a full down-and-up cycle takes 2.8 s.
        /// </summary>
        private const double SweepSec = 1.4;

        static ScanBeam()
        {
            Ticker.Tick += (s, e) =>
            {
                // Iterates a copy because removing from Subs while enumerating it directly would
                // throw.
                foreach (Control c in new List<Control>(Subs))
                {
                    // Disposed controls drop out here without an explicit Unsubscribe.
                    if (c.IsDisposed) Subs.Remove(c); else c.Invalidate();
                }
                // The timer stops itself once nothing is left; Subscribe starts it again.
                if (Subs.Count == 0) Ticker.Stop();
            };
        }

        public static double Seconds { get { return Clock.Elapsed.TotalSeconds; } }

        public static void Subscribe(Control c) { Subs.Add(c); if (!Ticker.Enabled) Ticker.Start(); }
        public static void Unsubscribe(Control c) { Subs.Remove(c); if (Subs.Count == 0) Ticker.Stop(); }

        /// <summary>A soft triangle-wave gradient band sweeping a page top to bottom.</summary>
        public static void Draw(Graphics g, RectangleF page)
        {
            // Phase runs over [0, 2): the first half moves down, the second moves back up.
            // Example: Seconds 2.1 gives 2.1 / 1.4 = 1.5, so down is false and t = 2 - 1.5 = 0.5.
            double phase = (Seconds / SweepSec) % 2.0;
            bool down = phase <= 1.0;
            float t = (float)(down ? phase : 2.0 - phase);
            // Smoothstep 3t² - 2t³ keeps 0, 0.5 and 1 fixed; t = 0.25 becomes 0.15625, so the line
            // lingers near the edges.
            t = t * t * (3f - 2f * t); // ease in/out: slower near the page edges
            float y = page.Top + t * page.Height;
            // Save and Restore bracket the clip and smoothing changes, so the caller's Graphics is
            // left as it was.
            GraphicsState st = g.Save();
            g.SetClip(page);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The band is 30% of the page height, clamped between Theme.S(16) and Theme.S(48). A
            // page 100 high gives 30, and that value is kept only if it lies inside the clamp.
            float bandH = Math.Max(Theme.S(16), Math.Min(Theme.S(48), page.Height * 0.30f));
            // The band trails the line: above it on the way down, below it on the way up.
            RectangleF band = down ? new RectangleF(page.X, y - bandH, page.Width, bandH) : new RectangleF(page.X, y, page.Width, bandH);
            if (band.Height > 1)
            {
                // The gradient rectangle reaches one pixel past the filled band on each side, so
                // the filled rows lie inside the gradient's range rather than on its edges.
                RectangleF b = new RectangleF(band.X, band.Y - 1, band.Width, band.Height + 2);
                // The core alpha is 70 in dark mode and 55 in light. At 90° the brush runs top to
                // bottom from its first colour to its second, so the transparent end always sits
                // away from the line.
                Color core = Color.FromArgb(Theme.Dark ? 70 : 55, Theme.Accent);
                Color hi = Color.FromArgb(0, Theme.Accent);
                using (LinearGradientBrush lb = new LinearGradientBrush(b, down ? hi : core, down ? core : hi, 90f))
                    g.FillRectangle(lb, band);
            }
            // A 6-unit translucent wash centred on the line, with the solid line drawn over it
            // next.
            using (SolidBrush wash = new SolidBrush(Color.FromArgb(80, Theme.Accent)))
                g.FillRectangle(wash, page.X, y - Theme.S(3), page.Width, Theme.S(6));
            // Nearly opaque, and never thinner than 2 px.
            using (Pen line = new Pen(Color.FromArgb(245, Theme.Dark ? Theme.AccentStrong : Theme.Accent), Math.Max(2f, Theme.S(2))))
                g.DrawLine(line, page.X, y, page.Right, y);
            g.Restore(st);
        }

        /// <summary>Calm rotating arc for small "working" states.</summary>
        public static void Spinner(Graphics g, RectangleF box, Color color)
        {
            // Unlike Draw, this does not save state, so AntiAlias stays set on the caller's
            // Graphics.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One revolution every 1.1 s; for example, Seconds 0.55 gives a start angle of 180°.
            float start = (float)((Seconds * 360.0 / 1.1) % 360.0);
            // A faint full ring serves as the track, with a 100° arc drawn over it.
            using (Pen ring = new Pen(Color.FromArgb(50, color), 2f)) g.DrawEllipse(ring, box);
            using (Pen arc = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(arc, box, start, 100f);
        }
    }

    /// <summary>Menu colors that follow the app theme (the renderer reads Theme at draw
    /// time, so menus opened later pick up the current tones, including in Dark).</summary>
    internal class ThemedMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Colors supplies every surface colour to the base renderer.
        /// </summary>
        public ThemedMenuRenderer() : base(new Colors()) { RoundedEdges = false; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The text colour is chosen per item at paint time; disabled items get the faint tone.
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.TextFaint;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Theme.TextMuted;
            base.OnRenderArrow(e);
        }

        private sealed class Colors : ProfessionalColorTable
        {
            /// <summary>
            /// Each property read calls Theme.Over again, so a theme change shows up without
            /// rebuilding the table.
            /// </summary>
            private Color Surface { get { return Theme.Over(Theme.SurfaceRaised, Theme.Surface); } }
            private Color Hover { get { return Theme.Over(Theme.SurfaceHover, Theme.Surface); } }
            public override Color ToolStripDropDownBackground { get { return Surface; } }
            public override Color ImageMarginGradientBegin { get { return Surface; } }
            public override Color ImageMarginGradientMiddle { get { return Surface; } }
            public override Color ImageMarginGradientEnd { get { return Surface; } }
            public override Color MenuBorder { get { return Theme.Over(Theme.BorderStrong, Theme.Surface); } }
            /// <summary>
            /// The item border matches the hover fill, so a selected item shows no separate
            /// outline.
            /// </summary>
            public override Color MenuItemBorder { get { return Hover; } }
            public override Color MenuItemSelected { get { return Hover; } }
            public override Color MenuItemSelectedGradientBegin { get { return Hover; } }
            public override Color MenuItemSelectedGradientEnd { get { return Hover; } }
            /// <summary>
            /// Both separator tones are the same, so separators draw as a single line colour.
            /// </summary>
            public override Color SeparatorDark { get { return Theme.Over(Theme.Border, Theme.Surface); } }
            public override Color SeparatorLight { get { return Theme.Over(Theme.Border, Theme.Surface); } }
        }
    }

    internal static class Dialogs
    {
        // Themed replacements for InputBox and MessageBox that match the app's light/dark
        // theme and icon buttons.

        private static Form Shell(string title)
        {
            // GrowAndShrink lets the fixed dialog size itself to whatever the caller adds.
            Form f = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = Theme.Font, Padding = new Padding(18, 16, 18, 14), BackColor = Theme.Surface, ForeColor = Theme.Text
            };
            // Title-bar theming runs once the window handle exists.
            f.HandleCreated += delegate { Theme.TitleBar(f); };
            return f;
        }

        /// <summary>
        /// OK and Cancel both set DialogResult and then Close; the caller reads the result after
        /// ShowDialog returns.
        /// </summary>
        private static FlowLayoutPanel Buttons(Form f, IconButton ok, IconButton cancel)
        {
            FlowLayoutPanel p = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill,
                Margin = new Padding(0, 14, 0, 0), BackColor = Theme.Surface
            };
            // RightToLeft flow: first added sits rightmost, so OK goes first to land on the right.
            p.Controls.Add(ok);
            // A null cancel gives a single-button dialog, as Info uses.
            if (cancel != null) p.Controls.Add(cancel);
            ok.Click += delegate { f.DialogResult = DialogResult.OK; f.Close(); };
            if (cancel != null) cancel.Click += delegate { f.DialogResult = DialogResult.Cancel; f.Close(); };
            // KeyPreview lets the form see Escape before the focused control does; Escape yields
            // Cancel even when no Cancel button exists.
            f.KeyPreview = true;
            f.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { f.DialogResult = DialogResult.Cancel; f.Close(); }
            };
            return p;
        }

        /// <summary>
        /// Returns the trimmed text on OK. Cancel, Escape or closing from the title bar returns
        /// null. A null initial shows an empty box.
        /// </summary>
        public static string Ask(IWin32Window owner, string title, string prompt, string initial,
                                 string okWords, string okIcon, string cancelWords)
        {
            using (Form f = Shell(title))
            {
                TableLayoutPanel col = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill, BackColor = Theme.Surface };
                // A maximum height of 0 means no height limit, so long prompts wrap at 420 px.
                Label lbl = new Label { Text = prompt, AutoSize = true, Margin = new Padding(0, 0, 0, 8), ForeColor = Theme.TextMuted, MaximumSize = new Size(420, 0) };
                TextBox box = new TextBox { Width = 420, Text = initial ?? "", BorderStyle = BorderStyle.FixedSingle,
                    Font = new Font(Theme.Font.FontFamily, 10.5f), BackColor = Theme.Over(Theme.SurfaceRaised, Theme.Surface), ForeColor = Theme.Text };
                IconButton ok = new IconButton(okIcon, okWords) { Primary = true };
                IconButton cancel = new IconButton("x", cancelWords);
                col.Controls.Add(lbl);
                col.Controls.Add(box);
                col.Controls.Add(Buttons(f, ok, cancel));
                f.Controls.Add(col);
                box.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    // Enter in the box acts as OK; SuppressKeyPress keeps the key from reaching
                    // the TextBox.
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ok.PerformClick(); }
                };
                // Focus and SelectAll wait for Shown, so typing replaces the initial text.
                f.Shown += delegate { box.Focus(); box.SelectAll(); };
                DialogResult r = f.ShowDialog(owner);
                // The text box's own font is not released with the form.
                box.Font.Dispose();
                // The text is read after the modal loop ends but before the using block disposes
                // the form.
                return r == DialogResult.OK ? box.Text.Trim() : null;
            }
        }

        public static void Info(IWin32Window owner, string title, string text, string okWords)
        {
            using (Form f = Shell(title))
            {
                TableLayoutPanel col = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill, BackColor = Theme.Surface };
                col.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 4) });
                IconButton ok = new IconButton("check", okWords) { Primary = true };
                col.Controls.Add(Buttons(f, ok, null));
                f.Controls.Add(col);
                // Focusing OK lets Enter dismiss the box.
                f.Shown += delegate { ok.Focus(); };
                f.ShowDialog(owner);
            }
        }

        public static bool Confirm(IWin32Window owner, string title, string text, string yesWords, string yesIcon, string noWords)
        {
            using (Form f = Shell(title))
            {
                TableLayoutPanel col = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill, BackColor = Theme.Surface };
                col.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 4) });
                IconButton yes = new IconButton(yesIcon, yesWords) { Primary = true };
                IconButton no = new IconButton("x", noWords);
                col.Controls.Add(Buttons(f, yes, no));
                f.Controls.Add(col);
                // Focus starts on the refusing button, so a stray Enter declines. Only OK counts
                // as yes; Escape or closing the window returns false.
                f.Shown += delegate { no.Focus(); };
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }

    /// <summary>Themed, non-modal preview window showing a rendered image. Escape or a
    /// click closes it; the mouse wheel zooms.</summary>
    internal class PreviewForm : Form
    {
        /// <summary>
        /// The form only draws this image and never disposes it.
        /// </summary>
        private readonly Image _img;
        /// <summary>
        /// Extra zoom over the fitted size: 0 means fit, and each wheel notch adds or removes 0.25.
        /// </summary>
        private float _zoom;

        public PreviewForm(Image img, string title)
        {
            _img = img;
            Text = title;
            BackColor = Theme.Bg;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 1000);
            KeyPreview = true;
            DoubleBuffered = true;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
            MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Close(); };
            MouseWheel += delegate(object s, MouseEventArgs e)
            {
                // Clamped at 0, so the image never shrinks below fit. Two notches up give 0.5,
                // which draws at 1.5× the fitted size.
                _zoom = Math.Max(0f, _zoom + (e.Delta > 0 ? 0.25f : -0.25f));
                Invalidate();
            };
            HandleCreated += delegate { Theme.TitleBar(this); };
            // Repaints the whole client area on resize, so the fit is recomputed.
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            // Fits the image inside the client area less 24 px (12 px per side), then applies the
            // zoom. Example: client 876×976 and image 800×1000 give min(1.065, 0.952) = 0.952;
            // with zoom 0.25 that becomes 1.19.
            float scale = Math.Min((float)(ClientSize.Width - 24) / _img.Width, (float)(ClientSize.Height - 24) / _img.Height) * (1f + _zoom);
            int w = (int)(_img.Width * scale), h = (int)(_img.Height * scale);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Centred; when zoomed past the client size the offsets go negative, and the image is
            // cropped evenly with no scrolling.
            g.DrawImage(_img, (ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
        }
    }
}
