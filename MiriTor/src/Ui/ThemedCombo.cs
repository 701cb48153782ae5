/*
 * Wraps a drop-down-list combo box so that both its closed face and its popup rows use Theme
 * colours. After the native control paints, WndProc paints over the arrow area and draws a chevron
 * and a two-pixel border. Focus changes trigger a repaint so the border colour follows focus.
 * OnDrawItem fills each row, then either hands it to ItemPainter or draws the text from Describe
 * or Convert.ToString.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace MiriTor.Ui
{
    /// <summary>Dropdown drawn to the design system: host colours, themed popup rows, custom flat border.</summary>
    internal class ThemedCombo : ComboBox
    {
        /// <summary>Required when Items holds something other than strings.</summary>
        public Func<object, string> Describe { get; set; }
        /// <summary>Optional item painter. When null, OnDrawItem renders a single text row
        /// using <see cref="Describe"/>. When set, the supplied delegate paints the
        /// row directly.
        /// Contract: paint into the given bounds; the row background (selected/not) is
        /// already filled before this delegate is called.</summary>
        public Action<Graphics, Rectangle, object, bool> ItemPainter { get; set; }

        public ThemedCombo()
        {
            // Owner drawing with a fixed row height routes every row through OnDrawItem at
            // ItemHeight.
            DrawMode = DrawMode.OwnerDrawFixed;
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            ItemHeight = Theme.S(24);
            Font = Theme.Font;
            Margin = new Padding(3, 4, 3, 3);
            Theme.Changed += Restyle;
            Disposed += delegate { Theme.Changed -= Restyle; };
            Restyle();
        }

        private void Restyle()
        {
            BackColor = Theme.Over(Theme.SurfaceRaised, Theme.Surface);
            ForeColor = Theme.Text;
            Invalidate();
        }

        protected override void WndProc(ref Message m)
        {
            // Native painting runs first, and the custom chrome is then drawn on top of it.
            base.WndProc(ref m);
            if (m.Msg != 0x000F && m.Msg != 0x0085) return;                    // WM_PAINT, WM_NCPAINT
            using (Graphics g = Graphics.FromHwnd(Handle))
            {
                Color chrome = Theme.Over(Theme.SurfaceRaised, Theme.Surface);
                int caW = Theme.S(22);
                // The arrow area is 22 units wide at the right edge, inset one pixel inside the
                // border.
                Rectangle ca = new Rectangle(Width - caW - 1, 1, caW, Height - 2);
                using (SolidBrush b = new SolidBrush(chrome)) g.FillRectangle(b, ca);

                g.SmoothingMode = SmoothingMode.AntiAlias;                     // line chevron
                // q is a float, so q / 2 keeps its fraction. With q at 4, the chevron runs from
                // (cx - 4, cy - 2) down to (cx, cy + 2) and back up to (cx + 4, cy - 2).
                float cx = ca.X + ca.Width / 2f, cy = Height / 2f, q = Theme.S(4);
                using (Pen p = new Pen(Enabled ? Theme.TextMuted : Theme.TextFaint, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(p, new[] { new PointF(cx - q, cy - q / 2), new PointF(cx, cy + q / 2), new PointF(cx + q, cy - q / 2) });
                g.SmoothingMode = SmoothingMode.None;

                // The outer edge shows the accent colour while the box is focused or open, and the
                // strong border colour otherwise.
                Color edge = (Focused || DroppedDown) ? Theme.Over(Theme.Accent, Theme.Surface) : Theme.Over(Theme.BorderStrong, Theme.Surface);
                using (Pen p = new Pen(edge)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
                using (Pen p = new Pen(chrome)) g.DrawRectangle(p, 1, 1, Width - 3, Height - 3);   // drawn flush: no native squared border
            }
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            // The ComboBoxEdit check keeps the closed face from showing the selection wash, so
            // only popup rows get it.
            bool sel = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
            using (SolidBrush b = new SolidBrush(sel ? Theme.Over(Theme.AccentWash, Theme.SurfaceRaised) : Theme.Over(Theme.SurfaceRaised, Theme.Surface))) g.FillRectangle(b, e.Bounds);
            // An index below zero, as with no selection, leaves only the filled background.
            if (e.Index < 0) return;
            object item = Items[e.Index];
            if (ItemPainter != null) { ItemPainter(g, e.Bounds, item, sel); return; }
            string text = Describe != null ? Describe(item) : Convert.ToString(item);
            // Text is inset 6 pixels and cut off with an ellipsis when it runs past the row.
            TextRenderer.DrawText(g, text, Font, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
