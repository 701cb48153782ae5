/*
 * Draws a filter chip that sizes itself to its icon or swatch, its text and an optional modified
 * dot. Fit computes the width from the same paddings OnPaint draws with. It reruns when On,
 * Modified or Text change, and On also switches to a bold font. Hover, focus and enabled changes
 * only repaint. Space and Return raise Click just like a mouse click, but a click does not change
 * On, so the owner decides what selecting means.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace MiriTor.Ui
{
    /// <summary>A selectable filter chip: accent fill when on.</summary>
    internal class Chip : Control
    {
        public string Icon { get; set; }
        public Action<Graphics, Rectangle> Swatch { get; set; }
        /// <summary>Owner-set state (a page chip's page index).</summary>
        public object Key { get; set; }
        /// <summary>Icon-only square (Outline gutter); the tooltip carries the words.</summary>
        public bool IconOnly { get; set; }
        private bool _on, _hover, _modified;

        public Chip(string text, string icon = null)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
                     | ControlStyles.Selectable | ControlStyles.StandardDoubleClick | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            Text = text; Icon = icon; Font = Theme.Font; Cursor = Cursors.Hand;
            TabStop = true;
            Margin = new Padding(3, 3, 3, 3);
            Height = Theme.S(30);
            Theme.Changed += Invalidate;
            Disposed += delegate { Theme.Changed -= Invalidate; };
            Fit();
        }

        /// <summary>
        /// The bold font is wider, so the width is refitted whenever On changes.
        /// </summary>
        public bool On { get { return _on; } set { _on = value; Font = value ? Theme.FontBold : Theme.Font; Fit(); Invalidate(); } }
        public bool Modified { get { return _modified; } set { if (_modified == value) return; _modified = value; Fit(); Invalidate(); } }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); Invalidate(); }

        /// <summary>
        /// Setting Icon, Swatch or IconOnly does not resize the chip, so call Fit after changing
        /// them.
        /// </summary>
        public void Fit()
        {
            bool hasIcon = Icon != null || Swatch != null;
            if (IconOnly) { Width = Theme.S(40); return; }
            int tw = string.IsNullOrEmpty(Text) ? 0 : TextRenderer.MeasureText(Text, Font).Width;
            // Adds the left pad, the icon with a gap only when text follows, the text, the right
            // pad and room for the modified dot. Taking each S(n) as n, an icon with text 40 wide
            // and Modified set gives 14 + 16 + 6 + 40 + 14 + 12 = 102.
            Width = Theme.S(14) + (hasIcon ? Theme.S(16) + (tw > 0 ? Theme.S(6) : 0) : 0) + tw + Theme.S(14) + (_modified ? Theme.S(12) : 0);
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        /// <summary>
        /// Reporting Space and Return as input keys lets them reach OnKeyDown instead of being
        /// treated as dialog keys.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        { return k == Keys.Space || k == Keys.Return || base.IsInputKey(k); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { OnClick(EventArgs.Empty); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Gfx.ParentBack(this));
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Color back = _on ? Theme.AccentWash : (_hover ? Theme.SurfaceHover : Color.Transparent);
            Color edge = _on ? Theme.Accent : Theme.BorderStrong;
            Color fore = (_on || _hover) ? Theme.Text : Theme.TextMuted;
            // When the chip is on in a dark theme, the icon takes the accent colour; otherwise it
            // uses the text or ink colour.
            Color icon = _on ? (Theme.Dark ? Theme.Accent : Theme.Text) : fore;
            if (!Enabled) { edge = Theme.Faded(edge, 0.5f); fore = Theme.Faded(fore, 0.5f); }
            Gfx.Fill(g, r, 3f, back, edge, _on ? 1.5f : 1f);
            // The focus ring is a second outline, inset one pixel inside the border.
            if (Focused && ShowFocusCues)
                Gfx.Fill(g, new RectangleF(1.5f, 1.5f, Width - 3.5f, Height - 3.5f), 3f, Color.Transparent, Theme.Accent, 2f);
            int sz = Theme.S(16);
            int x = IconOnly ? (Width - sz) / 2 : Theme.S(14);
            int iy = (Height - sz) / 2;
            // A swatch takes precedence over an icon. Either one advances x past the 16-unit glyph
            // and its gap, so the text starts after it.
            if (Swatch != null) { Swatch(g, new Rectangle(x, iy, sz, sz)); x += sz + Theme.S(6); }
            else if (Icon != null) { Icons.Draw(g, Icon, new RectangleF(x, iy, sz, sz), icon, 1.75f); x += sz + Theme.S(6); }
            if (!IconOnly && !string.IsNullOrEmpty(Text))
                TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, Height), fore, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The dot sits in the space Fit reserves on the right: its 7-unit circle spans from
            // Width - 17 to Width - 10.
            if (_modified) using (SolidBrush b = new SolidBrush(Theme.Review)) g.FillEllipse(b, Width - Theme.S(17), Height / 2f - Theme.S(3), Theme.S(7), Theme.S(7));
        }
    }
}
