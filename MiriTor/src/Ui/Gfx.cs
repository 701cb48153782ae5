using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MiriTor.Ui
{
    /// <summary>Rounded rectangle, background fill and border – shared by every control so they match.</summary>
    internal static class Gfx
    {
        public static GraphicsPath Round(RectangleF r, float radius)
        {
            var p = new GraphicsPath();
            // The radius is capped at half the shorter side, so a small rectangle becomes a pill
            // instead of a broken path.
            Icons.AddRoundRect(p, r.X, r.Y, r.Width, r.Height, Math.Min(radius, Math.Min(r.Width, r.Height) / 2f));
            return p;
        }

        public static void Fill(Graphics g, RectangleF r, float radius, Color fill, Color border, float borderWidth = 1f)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = Round(r, radius))
            {
                // Fully transparent colours are skipped, so Color.Transparent means no fill or no
                // border.
                if (fill.A > 0) using (var b = new SolidBrush(fill)) g.FillPath(b, p);
                if (border.A > 0 && borderWidth > 0) using (var pen = new Pen(border, borderWidth)) g.DrawPath(pen, p);
            }
        }

        /// <summary>Nearest parent's background colour, so transparent corners blend with whatever is behind.</summary>
        public static Color ParentBack(Control c)
        {
            for (var p = c.Parent; p != null; p = p.Parent)
                if (p.BackColor.A == 255) return p.BackColor;
            return Theme.Bg;
        }
    }
}
