/*
 * Draws a named icon from two paths built on a 24-unit grid, one stroked and one filled, both
 * moved and scaled into the target rectangle. The stroked outlines are drawn first and the filled
 * dots over them. The small helpers start a new figure for each call, so separate strokes are
 * never joined. A name Build does not know adds nothing, and nothing is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MiriTor.Ui
{
    /// <summary>The line icons the UI names, drawn on a 24-unit grid scaled into the rectangle, with round caps
    /// and joins in the colour and stroke width given.</summary>
    internal static class Icons
    {
        public static void Draw(Graphics g, string name, RectangleF r, Color color, float stroke)
        {
            // The caller's smoothing mode is saved here and set back at the end.
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var line = new GraphicsPath())
            using (var fill = new GraphicsPath())
            {
                Build(name, line, fill);
                using (var m = new Matrix())
                {
                    // The grid maps onto the rectangle's shorter side, centred.
                    float s = Math.Min(r.Width, r.Height) / 24f;
                    // Translate first and then Scale, which the Matrix prepends, means each point
                    // is scaled before it is moved. In a 48 × 32 rectangle the scale is 32/24 and
                    // the 32-unit square is moved 8 units right.
                    m.Translate(r.X + (r.Width - 24 * s) / 2, r.Y + (r.Height - 24 * s) / 2);
                    m.Scale(s, s);
                    line.Transform(m);
                    fill.Transform(m);
                }
                using (var pen = new Pen(color, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    if (line.PointCount > 0) g.DrawPath(pen, line);
                using (var b = new SolidBrush(color))
                    if (fill.PointCount > 0) g.FillPath(b, fill);
            }
            g.SmoothingMode = old;
        }

        /// <summary>A rounded rectangle; the radius 0 gives a plain one.</summary>
        public static void AddRoundRect(GraphicsPath p, float x, float y, float w, float h, float r)
        {
            // Zero or negative sizes are clamped to 0, and a radius of 0 or less draws sharp
            // corners.
            if (r <= 0 || w <= 0 || h <= 0) { p.AddRectangle(new RectangleF(x, y, Math.Max(w, 0), Math.Max(h, 0))); return; }
            // Four quarter arcs of diameter 2r go clockwise from the top-left corner; CloseFigure
            // adds the last edge, and AddArc joins the others.
            float d = r * 2;
            p.StartFigure();
            p.AddArc(x, y, d, d, 180, 90);
            p.AddArc(x + w - d, y, d, d, 270, 90);
            p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            p.AddArc(x, y + h - d, d, d, 90, 90);
            p.CloseFigure();
        }

        static void Lines(GraphicsPath p, params float[] xy)
        {
            p.StartFigure();
            // Arguments are x, y pairs, and each pair after the first draws a line from the one
            // before it; an odd last value is ignored.
            for (int i = 2; i + 1 < xy.Length; i += 2) p.AddLine(xy[i - 2], xy[i - 1], xy[i], xy[i + 1]);
        }

        /// <summary>
        /// Closing draws the edge from the last point back to the first.
        /// </summary>
        static void Polygon(GraphicsPath p, params float[] xy) { Lines(p, xy); p.CloseFigure(); }

        /// <summary>
        /// The circle is an ellipse in the square of side 2 × radius centred on (cx, cy).
        /// </summary>
        static void Circle(GraphicsPath p, float cx, float cy, float radius) { p.StartFigure(); p.AddEllipse(cx - radius, cy - radius, 2 * radius, 2 * radius); }

        /// <summary>
        /// l collects the strokes and f the filled parts, both in grid units from 0 to 24.
        /// </summary>
        static void Build(string name, GraphicsPath l, GraphicsPath f)
        {
            switch (name)
            {
                case "folder": Polygon(l, 2, 5, 2, 19, 22, 19, 22, 8, 12, 8, 10, 5); break;
                case "export": Lines(l, 4, 14, 4, 20, 20, 20, 20, 14); Lines(l, 12, 15, 12, 3); Lines(l, 7, 8, 12, 3, 17, 8); break;
                case "download": Lines(l, 4, 14, 4, 20, 20, 20, 20, 14); Lines(l, 12, 3, 12, 15); Lines(l, 7, 10, 12, 15, 17, 10); break;
                case "printer": Lines(l, 6, 9, 6, 2, 18, 2, 18, 9); Lines(l, 6, 18, 2, 18, 2, 9, 22, 9, 22, 18, 18, 18); Polygon(l, 6, 14, 18, 14, 18, 22, 6, 22); break;
                case "zoom-in": Circle(l, 11, 11, 8); Lines(l, 21, 21, 16.65f, 16.65f); Lines(l, 11, 8, 11, 14); Lines(l, 8, 11, 14, 11); break;
                case "zoom-out": Circle(l, 11, 11, 8); Lines(l, 21, 21, 16.65f, 16.65f); Lines(l, 8, 11, 14, 11); break;
                case "search": Circle(l, 11, 11, 8); Lines(l, 21, 21, 16.65f, 16.65f); break;
                case "fit": Lines(l, 3, 8, 3, 3, 8, 3); Lines(l, 16, 3, 21, 3, 21, 8); Lines(l, 21, 16, 21, 21, 16, 21); Lines(l, 8, 21, 3, 21, 3, 16); break;
                case "info": Circle(l, 12, 12, 10); Lines(l, 12, 16, 12, 11); Circle(f, 12, 8, 1.2f); break;
                case "sun":
                    Circle(l, 12, 12, 4);
                    // Eight rays at 45° steps, each running from radius 7 to radius 10 around the
                    // disc of radius 4.
                    for (int i = 0; i < 8; i++)
                    {
                        double a = i * Math.PI / 4;
                        Lines(l, 12 + 7 * (float)Math.Cos(a), 12 + 7 * (float)Math.Sin(a), 12 + 10 * (float)Math.Cos(a), 12 + 10 * (float)Math.Sin(a));
                    }
                    break;
                // Two arcs joined and then closed give a single crescent outline.
                case "moon": l.StartFigure(); l.AddArc(3, 3, 18, 18, 0, 270); l.AddArc(12, -6, 18, 18, 180, -90); l.CloseFigure(); break;
                case "more": Circle(f, 5, 12, 1.6f); Circle(f, 12, 12, 1.6f); Circle(f, 19, 12, 1.6f); break;
                case "x": Lines(l, 18, 6, 6, 18); Lines(l, 6, 6, 18, 18); break;
                case "chevron-left": Lines(l, 15, 18, 9, 12, 15, 6); break;
                case "chevron-right": Lines(l, 9, 18, 15, 12, 9, 6); break;
                case "layers": Polygon(l, 12, 2, 22, 7, 12, 12, 2, 7); Lines(l, 2, 12, 12, 17, 22, 12); Lines(l, 2, 17, 12, 22, 22, 17); break;
                case "file": Polygon(l, 4, 2, 15, 2, 20, 7, 20, 22, 4, 22); Lines(l, 14, 2, 14, 8, 20, 8); break;
                case "check-circle": Circle(l, 12, 12, 10); Lines(l, 9, 12, 11, 14, 15, 10); break;
                case "check": Lines(l, 20, 6, 9, 17, 4, 12); break;
                case "alert": Polygon(l, 12, 3, 22, 20, 2, 20); Lines(l, 12, 9, 12, 13); Circle(f, 12, 16.5f, 1.2f); break;
                case "copy": AddRoundRect(l, 8, 8, 14, 14, 2); Lines(l, 4, 16, 2, 14, 2, 4, 4, 2, 14, 2, 16, 4); break;
                // A 300° arc from the right-hand side with an added line toward the arrowhead,
                // then a separate two-line arrowhead at the top right.
                case "refresh": l.StartFigure(); l.AddArc(3, 3, 18, 18, 0, 300); l.AddLine(16.5f, 4.2f, 21, 8); Lines(l, 21, 3, 21, 8, 16, 8); break;
                case "diagram":
                    AddRoundRect(l, 3, 3, 7, 7, 1.5f); AddRoundRect(l, 14, 3, 7, 7, 1.5f); AddRoundRect(l, 8.5f, 14, 7, 7, 1.5f);
                    Lines(l, 10, 6.5f, 14, 6.5f); Lines(l, 6.5f, 10, 6.5f, 17.5f, 8.5f, 17.5f); Lines(l, 17.5f, 10, 17.5f, 17.5f, 15.5f, 17.5f);
                    break;
                case "dot": Circle(f, 12, 12, 4); break;
            }
        }
    }
}
