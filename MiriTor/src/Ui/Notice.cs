/*
 * Shows a dismissible, tone-coloured message strip docked at the top of its parent, hidden until
 * Show is called. Show sets the tone, icon and text, and resizes the height to the wrapped text.
 * It replaces any earlier extra action controls and keeps the close button last. It then restyles
 * and makes the strip visible, optionally starting a one-shot timer that hides it again. The icon
 * is painted onto the text label's left padding, and OnPaint draws the strip's fill and border
 * from the tone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace MiriTor.Ui
{
    /// <summary>Tinted notice strip: hairline border, tone icon
    /// at left pad 12px, text padded past it, optional action flow at right, close button.
    /// The panel itself is the feedback — no modal dialogs.</summary>
    internal class Notice : Panel
    {
        /// <summary>
        /// The 38-unit left padding clears the icon painted at 12 with size 18: 12 + 18 = 30,
        /// leaving an 8-unit gap before the text.
        /// </summary>
        private readonly Label _text = new Label { AutoSize = false, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Font, Padding = new Padding(Theme.S(38), 0, Theme.S(8), 0) };
        private readonly FlowLayoutPanel _actions = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false,
            Padding = new Padding(0, Theme.S(5), Theme.S(6), 0) };
        private readonly IconButton _close = new IconButton("x", null) { ButtonHeight = Theme.S(28) };
        private string _tone = "info", _icon = "dot";
        private readonly Timer _auto = new Timer();
        private readonly List<Control> _extra = new List<Control>();

        public Notice()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(40); Dock = DockStyle.Top; Visible = false;
            Margin = new Padding(0, 0, 0, Theme.S(12));
            Padding = new Padding(2);
            _close.Click += delegate { Visible = false; };
            _actions.Controls.Add(_close);
            Controls.Add(_text);
            // Actions is added after the label, so it docks to the right first and the label fills
            // the rest.
            Controls.Add(_actions);
            _text.Paint += delegate(object s, PaintEventArgs e)
            {
                Icons.Draw(e.Graphics, _icon, new RectangleF(Theme.S(12), (_text.Height - Theme.S(18)) / 2f, Theme.S(18), Theme.S(18)), Fore(), 2f);
            };
            // The timer fires once: it stops itself before hiding the strip.
            _auto.Tick += delegate { _auto.Stop(); Visible = false; };
            Theme.Changed += Restyle;
            Disposed += delegate { Theme.Changed -= Restyle; };
        }

        /// <summary>Sets the tooltip shown on the close button.</summary>
        public void CloseTip(string title) { Tips.Set(_close, title, null); }

        private Color Back() { return _tone == "ok" ? Theme.OkBg : (_tone == "review" ? Theme.ReviewBg : (_tone == "blocking" ? Theme.BlockingBg : Theme.InfoBg)); }
        private Color Fore() { return _tone == "ok" ? Theme.Ok : (_tone == "review" ? Theme.Review : (_tone == "blocking" ? Theme.Blocking : Theme.TextMuted)); }
        private Color Edge() { return _tone == "ok" ? Theme.OkBorder : (_tone == "review" ? Theme.ReviewBorder : (_tone == "blocking" ? Theme.BlockingBorder : Theme.BorderStrong)); }

        private void Restyle()
        {
            _text.BackColor = _actions.BackColor = Back();
            _text.ForeColor = Theme.Text;
            Invalidate(true);
        }

        public void Show(string tone, string icon, string text, int autoHideSec = 0, params Control[] extra)
        {
            _tone = tone;
            _icon = icon;
            _text.Text = text;
            // Size for the text actually shown, and re-fit on every Show so the strip tracks the text.
            int tw = Math.Max(Theme.S(200), Width - Theme.S(38) - Theme.S(8) - Theme.S(40) * (1 + extra.Length));
            int fit = TextRenderer.MeasureText(text, _text.Font, new Size(tw, 0), TextFormatFlags.WordBreak).Height;
            // Adds 18 units of vertical padding to the wrapped text height and never goes below
            // 40; a measured height of 34 gives 52.
            Height = Math.Max(Theme.S(40), fit + Theme.S(18));
            // Controls passed to an earlier Show are removed and disposed here, so the Notice owns
            // them and callers must not reuse them.
            foreach (Control c in _extra) { _actions.Controls.Remove(c); c.Dispose(); }
            _extra.Clear();
            foreach (Control c in extra) { _actions.Controls.Add(c); _extra.Add(c); }
            // Moving close to the last index puts it at the right end of the left-to-right flow.
            _actions.Controls.SetChildIndex(_close, _actions.Controls.Count - 1);
            Restyle();
            Visible = true;
            // Stopping first keeps a previous message's timer from hiding this one. An autoHideSec
            // of 0 or less leaves the strip up until it is closed.
            _auto.Stop();
            if (autoHideSec > 0) { _auto.Interval = autoHideSec * 1000; _auto.Start(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Gfx.ParentBack(this));
            Gfx.Fill(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 3f, Back(), Edge(), 1f);
        }
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); _text.Margin = Padding.Empty; }
    }
}
