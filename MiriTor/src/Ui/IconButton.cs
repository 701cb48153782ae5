/*
 * Draws a flat button with an icon and optional words, sized by Fit. It is a square at
 * ButtonHeight when there are no words, and otherwise wide enough for padding, icon, gap and
 * measured text. OnPaint picks colours in priority order: Primary, then a checked Toggle, then the
 * plain raised look shaded by hover and press, and fades them when disabled. Mouse clicks, Space,
 * Return and PerformClick all go through OnClick, which flips Checked for toggle buttons before
 * raising Click. Each state setter and input event repaints, as does a theme change until dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace MiriTor.Ui
{
    /// <summary>A crisp in-app button: flat surface, hairline border, per-theme
    /// colours, a Lucide icon and optional text — icon+words for the in-document
    /// panes, icon-only for the office title bar.
    ///
    /// Accessibility: a real focus target. FlatStyle.Flat never draws the focus
    /// rectangle, and AccessibleDescription is not spoken — so the control advertises
    /// its name, accepts keyboard commands, and paints its own focus cue.</summary>
    internal class IconButton : Control
    {
        private string _icon;
        private string _words;
        private bool _primary;
        private bool _toggle;
        private bool _checked;
        private bool _hover;
        private bool _down;
        /// <summary>
        /// Both sizes are in scaled units; changing either one through its property refits the
        /// button.
        /// </summary>
        private int _iconSize = Theme.S(18);
        private int _buttonHeight = Theme.S(32);
        public IconButton(string icon, string words = null)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
                     | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            _icon = icon; _words = words;
            Cursor = Cursors.Hand; TabStop = true;
            Font = Theme.Font; Margin = new Padding(3);
            Fit();
            Theme.Changed += Invalidate;
            Disposed += delegate { Theme.Changed -= Invalidate; };
        }

        public string Icon { get { return _icon; } set { _icon = value; Invalidate(); } }
        public string Words { get { return _words; } set { _words = value; Fit(); Invalidate(); } }
        /// <summary>
        /// Primary switches to the bold font, which changes the measured text width, so the button
        /// refits.
        /// </summary>
        public bool Primary { get { return _primary; } set { _primary = value; Font = value ? Theme.FontBold : Theme.Font; Fit(); Invalidate(); } }
        /// <summary>Toggle button: shows pressed-in (accent wash + outline) while Checked.
        /// Used by Outline's Text/Names filter.</summary>
        public bool Toggle { get { return _toggle; } set { _toggle = value; Invalidate(); } }
        /// <summary>
        /// Setting Checked directly repaints but does not raise Click.
        /// </summary>
        public bool Checked { get { return _checked; } set { _checked = value; Invalidate(); } }
        public int IconSize { get { return _iconSize; } set { _iconSize = value; Fit(); Invalidate(); } }
        /// <summary>Template matches the office title-bar height; the in-document panes stay 32.</summary>
        public int ButtonHeight { get { return _buttonHeight; } set { _buttonHeight = value; Fit(); Invalidate(); } }

        private void Fit()
        {
            // Without words the button is a square of ButtonHeight, and IconSize only affects the
            // drawn glyph.
            if (string.IsNullOrEmpty(_words)) { Size = new Size(_buttonHeight, _buttonHeight); return; }
            int tw = TextRenderer.MeasureText(_words, Font).Width;
            // Taking each S(n) as n, an 18 icon and words 50 wide give a width of 12 + 18 + 7 + 50
            // + 12 = 99, at ButtonHeight tall.
            Size = new Size(Theme.S(12) + _iconSize + Theme.S(7) + tw + Theme.S(12), _buttonHeight);
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Clearing _down here stops the pressed look from sticking when the pointer is dragged off
        /// before release.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        { if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        /// <summary>
        /// Checked flips before base.OnClick raises Click, so Click handlers read the new state.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            if (_toggle) _checked = !_checked;       // rendered regardless of subscribers
            Invalidate();
            base.OnClick(e);
        }

        protected override bool IsInputKey(Keys k)
        { return k == Keys.Space || k == Keys.Return || base.IsInputKey(k); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Keyboard activation calls OnClick directly, so toggles flip and Click fires just as
            // for a mouse click.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { OnClick(EventArgs.Empty); e.Handled = true; }
            base.OnKeyDown(e);
        }

        /// <summary>Programmatic invocation — the same command a click runs.</summary>
        public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Gfx.ParentBack(this));
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);

            Color back, edge, fore;
            if (_primary)
            {
                // This branch comes first, so a primary toggle still flips Checked but never shows
                // the checked wash.
                back = (_hover || _down) ? Theme.AccentStrong : Theme.Accent;
                edge = Theme.AccentStrong;
                fore = Theme.AccentInk;
            }
            else if (_toggle && _checked)
            {
                back = Theme.AccentWash; edge = Theme.Accent; fore = Theme.Text;
            }
            else
            {
                // Pressed and hover share the same fill; only the resting state uses the raised
                // surface.
                back = _down ? Theme.SurfaceHover : (_hover ? Theme.SurfaceHover : Theme.SurfaceRaised);
                edge = Theme.BorderStrong;
                fore = Theme.Text;
            }
            // Text uses a fade amount of 0.45, while fill and border use 0.5.
            if (!Enabled) { back = Theme.Faded(back, 0.5f); edge = Theme.Faded(edge, 0.5f); fore = Theme.Faded(fore, 0.45f); }
            Gfx.Fill(g, r, 3f, back, edge, 1f);
            if (Focused && ShowFocusCues)
                Gfx.Fill(g, new RectangleF(1.5f, 1.5f, Width - 3.5f, Height - 3.5f), 2f, Color.Transparent, Theme.Accent, 2f);

            int iy = (Height - _iconSize) / 2;
            // Icon-only buttons centre the glyph. A checked toggle in a dark theme draws the glyph
            // in the accent colour instead of the text colour.
            if (string.IsNullOrEmpty(_words))
            { Icons.Draw(g, _icon, new RectangleF((Width - _iconSize) / 2f, iy, _iconSize, _iconSize), _toggle && _checked && Theme.Dark ? Theme.Accent : fore, 1.75f); return; }
            int ix = Theme.S(12);
            Icons.Draw(g, _icon, new RectangleF(ix, iy, _iconSize, _iconSize), fore, 1.75f);
            // Text starts after the left pad, icon and gap that Fit reserved, and takes the rest
            // of the width.
            Rectangle text = new Rectangle(ix + _iconSize + Theme.S(7), 0, Width - (ix + _iconSize + Theme.S(7)), Height);
            TextRenderer.DrawText(g, _words, Font, text, fore, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
