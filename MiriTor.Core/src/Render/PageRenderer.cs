/*
 * Draws a page into a Graphics, optionally on a filled page rectangle: background pages first,
 * farthest one lowest, then the page's own shapes, each followed by its children and then its
 * text, and last the mark and selection frames. Each shape's geometry goes through one transform
 * chain, from its own frame to its parent, the page and then the device. Render clears Hits and
 * ShapesDrawn and refills them, and the overlays and HitTest both read Hits, so HitTest answers
 * only for the last Render run with RecordHits on. A failure while drawing one shape or its text
 * is logged and drawing goes on with the rest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using MiriTor.Core;

namespace MiriTor.Core.Render
{
    /// <summary>
    /// Draws one page: background pages, the page's shapes through their masters, with the
    /// formatting StyleResolver gives, text through TextLayout and pictures through ImageDecoder.
    /// Records what it drew for hit-testing.
    /// </summary>
    public sealed class PageRenderer
    {
        /// <summary>
        /// _doc supplies the palette and styles and _page is the page this renderer draws;
        /// background pages are reached through _page.BackPage.
        /// </summary>
        readonly VisioDocument _doc;
        readonly Page _page;

        /// <summary>Every shape drawn in the last Render, in drawing order, when RecordHits is on.</summary>
        public readonly List<HitInfo> Hits = new List<HitInfo>();
        /// <summary>
        /// Counts every shape visited in the last Render, including background-page shapes,
        /// children and shapes whose drawing failed; guides skipped by the Guides option are not
        /// counted.
        /// </summary>
        public int ShapesDrawn { get; private set; }

        public PageRenderer(VisioDocument doc, Page page) { _doc = doc; _page = page; }

        /// <summary>Maps the page's top-left corner (0, PageHeight) to (ox, oy) and one page unit to
        /// scale device units, y downward.</summary>
        public static Affine ViewTransform(Page page, double scale, double ox, double oy) =>
            new Affine { A = scale, D = -scale, E = ox, F = oy + page.Height * scale };

        /// <summary>How many page units one paper unit makes: DrawingScale / PageScale, 1 where absent.</summary>
        public static double PaperFactor(Page page)
        {
            // Either cell missing gives 1; for example PageScale 1 and DrawingScale 4 make 4 page
            // units per paper unit.
            double ps = page.Num("PageScale", 1), ds = page.Num("DrawingScale", 1);
            // A zero or negative scale would give a zero, negative or infinite factor, so it falls
            // back to 1.
            return ps > 0 && ds > 0 ? ds / ps : 1;
        }

        public void Render(Graphics g, Affine view, RenderOptions o)
        {
            Hits.Clear();
            ShapesDrawn = 0;
            // All the quality modes below are set inside a saved state, and the Restore at the end
            // gives the caller back its own modes.
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (o.PageFill)
                using (var b = new SolidBrush(o.PageColor))
                using (var p = Rect(0, 0, _page.Width, _page.Height).ToGraphicsPath(view))
                    g.FillPath(b, p);
            if (o.BackgroundPages)
            {
                // Collected nearest first and drawn in reverse, so for page → A → B the order is
                // B, A, then the page itself, and each nearer page covers the farther ones.
                var backs = new List<Page>();
                // Link has already broken background loops, so the chain ends.
                for (var b = _page.BackPage; b != null; b = b.BackPage) backs.Add(b);
                for (int i = backs.Count - 1; i >= 0; i--) DrawPage(g, view, backs[i], o, false);
            }
            // Only the page itself records hits; shapes on background pages are drawn but are
            // never hit-tested or marked.
            DrawPage(g, view, _page, o, o.RecordHits);
            // Overlays come after all shapes so they sit on top; they are found through Hits, so
            // with RecordHits off no mark or selection is drawn.
            foreach (var h in Hits)
            {
                bool marked = o.Marked != null && o.Marked.Contains(h.Shape), selected = ReferenceEquals(h.Shape, o.Selected);
                if (!marked && !selected) continue;
                // The frame is the shape's W × H rectangle, taken through its recorded ToPage and
                // then the view.
                using (var frame = Rect(0, 0, h.W, h.H).ToGraphicsPath(h.ToPage.Then(view)))
                {
                    // A marked shape gets a fill and a 3-pixel outline in MarkColor; a selection
                    // outline of 2 pixels is drawn after it, so a shape can show both.
                    if (marked)
                        using (var b = new SolidBrush(o.MarkColor)) using (var pen = new Pen(o.MarkColor, 3f)) { g.FillPath(b, frame); g.DrawPath(pen, frame); }
                    if (selected)
                        using (var pen = new Pen(o.SelectColor, 2f)) g.DrawPath(pen, frame);
                }
            }
            g.Restore(state);
        }

        /// <summary>
        /// Each page gets its own StyleResolver and its own paper factor; top-level shapes start
        /// from the identity parent transform and are their own top shape.
        /// </summary>
        void DrawPage(Graphics g, Affine view, Page page, RenderOptions o, bool record)
        {
            var sr = new StyleResolver(_doc, page);
            double k = PaperFactor(page);
            foreach (var s in page.Shapes) DrawShape(g, view, page, s, s, Affine.Identity, sr, o, k, record);
        }

        /// <summary>
        /// A closed rectangle with corners at (x, y) and (x + w, y + h), in whatever frame the
        /// caller later transforms it with.
        /// </summary>
        static VPath Rect(double x, double y, double w, double h)
        {
            var p = new VPath();
            p.MoveTo(new Pt(x, y)); p.LineTo(new Pt(x + w, y)); p.LineTo(new Pt(x + w, y + h)); p.LineTo(new Pt(x, y + h)); p.Close();
            return p;
        }

        /// <summary>The shape's own frame into its parent's: loc pin, flips, angle, pin.</summary>
        static Affine LocalToParent(Shape s, double w, double h)
        {
            // Without LocPin cells the pin is the centre: a 2 × 1 shape moves by (−1, −0.5), so
            // the flips and the rotation below turn about that point.
            var m = Affine.Translate(-s.Num("LocPinX", w / 2), -s.Num("LocPinY", h / 2));
            if (s.Bool("FlipX") || s.Bool("FlipY")) m = m.Then(Affine.Scale(s.Bool("FlipX") ? -1 : 1, s.Bool("FlipY") ? -1 : 1));
            return m.Then(Affine.Rotate(s.Num("Angle"))).Then(Affine.Translate(s.Num("PinX"), s.Num("PinY")));
        }

        /// <summary>
        /// Draws one shape and, recursively, its children; top is kept for every child so a hit on
        /// a nested shape also reports its top-level shape.
        /// </summary>
        void DrawShape(Graphics g, Affine view, Page page, Shape s, Shape top, Affine parentToPage, StyleResolver sr, RenderOptions o, double k, bool record)
        {
            // A skipped guide returns before its children too, so nothing inside it is drawn or
            // recorded.
            if (s.Type == "Guide" && !o.Guides) return;
            double w = s.Num("Width"), h = s.Num("Height");
            var toPage = LocalToParent(s, w, h).Then(parentToPage);
            var toDev = toPage.Then(view);
            var paths = new List<VPath>();
            foreach (var sec in s.Geometry())
            {
                // A section whose NoShow cell is a nonzero number is left out of both drawing and
                // hit-testing.
                if (sec.Cells.TryGetValue("NoShow", out var ns) && ns.TryNum(out var nsv) && nsv != 0) continue;
                var path = GeometryBuilder.Build(sec, w, h);
                foreach (var r in sec.Rows.Where(r => r.T == "InfiniteLine")) InfiniteLine(path, r, toPage, page);
                // Sections that yield no segments are dropped; a shape left with no paths still
                // gets recorded, and HitTest then uses its frame.
                if (!path.Empty) paths.Add(path);
            }
            ShapesDrawn++;
            // Recorded before any drawing, so a shape whose formatting or drawing throws can still
            // be hit; OneD is true when the shape has a BeginX cell.
            if (record) Hits.Add(new HitInfo { Shape = s, Top = top, ToPage = toPage, W = w, H = h, OneD = s.Find("BeginX") != null, Paths = paths });
            try
            {
                var line = sr.Line(s);
                var fill = sr.Fill(s);
                var shadow = sr.Shadow(s);
                // The shadow comes first, underneath: the same paths shifted by the shadow offsets
                // in page units, filled solid in the shadow colour and never stroked.
                if (shadow.Visible)
                    DrawGeometry(g, paths, toPage.Then(Affine.Translate(shadow.OffX, shadow.OffY)).Then(view), new FillFmt { Fore = shadow.Color }, new LineFmt { Visible = false }, k, view.ScaleFactor);
                DrawGeometry(g, paths, toDev, fill, line, k, view.ScaleFactor);
                DrawImage(g, s, toDev, w, h);
            }
            catch (Exception e) { Log.D("render", "shape " + s.ID + ": " + e.Message); }
            // Children sit outside the try, so they are still drawn when their parent's drawing
            // fails; they come after the parent's geometry and picture but before its text.
            foreach (var c in s.Children) DrawShape(g, view, page, c, top, toPage, sr, o, k, record);
            // Text comes last, so a shape's text lies above its children.
            try { DrawText(g, s, toDev, w, h, sr, k); }
            catch (Exception e) { Log.D("render", "text of shape " + s.ID + ": " + e.Message); }
        }

        /// <summary>A guide's line through (X, Y) and (A, B), long enough to cross the page.</summary>
        static void InfiniteLine(VPath path, Row r, Affine toPage, Page page)
        {
            var a = new Pt(r.Num("X"), r.Num("Y"));
            var d = new Pt(r.Num("A"), r.Num("B")) - a;
            // Two coincident points give no direction, and then the row adds nothing.
            if (d.Len < 1e-12) return;
            // Each half of the line is 2 × (page width + page height + distance of the point's
            // page image from the origin) long; on an 8.5 × 11 page, with the point 5 units from
            // the origin, that is 49 units each way.
            var reach = d * (2 * (page.Width + page.Height + toPage.Apply(a).Len) / d.Len);
            path.MoveTo(a - reach);
            path.LineTo(a + reach);
        }

        // ------------------------------------------------------------------ geometry

        /// <summary>Only closed contours are filled: ended by Close, or back at their start.</summary>
        static VPath Closed(VPath p)
        {
            // Walks the path one contour at a time, a contour running from one Move to the next. A
            // contour is kept only if it has more than one segment and ends with Close or comes
            // back within 1e-9 of its Move point. Any segments before the first Move are dropped.
            var result = new VPath();
            int s = -1;
            // The extra pass at i == Count flushes the last contour, which has no following Move.
            for (int i = 0; i <= p.Segs.Count; i++)
            {
                if (i == p.Segs.Count || p.Segs[i].Kind == SegKind.Move)
                {
                    if (s >= 0 && i - 1 > s)
                    {
                        var last = p.Segs[i - 1];
                        if (last.Kind == SegKind.Close || (last.P - p.Segs[s].P).Len < 1e-9)
                            for (int j = s; j < i; j++) result.Segs.Add(p.Segs[j]);
                    }
                    s = i;
                }
            }
            return result;
        }

        /// <summary>
        /// Fills the closed contours of every path not marked NoFill as one merged path, then
        /// strokes each path not marked NoLine, adding arrowheads at its ends.
        /// </summary>
        static void DrawGeometry(Graphics g, List<VPath> paths, Affine toDev, FillFmt fill, LineFmt line, double k, double viewScale)
        {
            if (fill.Visible)
            {
                var area = new VPath();
                foreach (var p in paths) if (!p.NoFill) area.Segs.AddRange(Closed(p).Segs);
                if (!area.Empty)
                    using (var gp = area.ToGraphicsPath(toDev))
                    {
                        var bounds = gp.GetBounds();
                        // A fill that is flat in either direction is skipped, since its bounds
                        // give a gradient brush no area to span.
                        if (bounds.Width > 0 && bounds.Height > 0)
                            using (var brush = FillBrush(fill, bounds)) g.FillPath(brush, gp);
                    }
            }
            if (!line.Visible) return;
            // Weight is in paper inches: times k it becomes page units and times the view scale
            // device units. A 1/96-inch line exported at 96 dpi is therefore 1 pixel, and no line
            // is thinner than 0.5.
            float width = (float)Math.Max(0.5, line.Weight * k * viewScale);
            using (var pen = new Pen(line.Color, width))
            {
                pen.LineJoin = LineJoin.Round;
                // Cap 1 is flat, 2 is square and any other value is round.
                pen.StartCap = pen.EndCap = line.Cap == 1 ? LineCap.Flat : line.Cap == 2 ? LineCap.Square : LineCap.Round;
                var dash = Dashes(line.Pattern);
                if (dash != null)
                {
                    // Dash lengths count in pen widths; a hairline still gets dashes a few pixels long.
                    float unit = Math.Max(width, 1.5f) / width;
                    pen.DashPattern = dash.Select(d => d * unit).ToArray();
                }
                foreach (var p in paths)
                {
                    if (p.NoLine) continue;
                    using (var gp = p.ToGraphicsPath(toDev)) g.DrawPath(pen, gp);
                    // Ends reports null where a path has no start or end; each arrowhead is sized
                    // by paper inches times the same k × view scale as the line.
                    p.Ends(out var start, out var startDir, out var end, out var endDir);
                    if (line.BeginArrow > 0 && start != null) Arrow(g, line, line.BeginArrow, line.BeginSize, toDev.Apply(start.Value), toDev.ApplyVector(startDir.Value), k * viewScale, width);
                    if (line.EndArrow > 0 && end != null) Arrow(g, line, line.EndArrow, line.EndSize, toDev.Apply(end.Value), toDev.ApplyVector(endDir.Value), k * viewScale, width);
                }
            }
        }

        /// <summary>Dash patterns in pen widths: 2 dash, 3 dot, 4 dash-dot, 5 dash-dot-dot; higher ones
        /// repeat these, longer.</summary>
        static float[] Dashes(int pattern)
        {
            // Pattern 0 and pattern 1 give null, which leaves the pen solid.
            if (pattern <= 1) return null;
            float[][] basic = { new[] { 6f, 3f }, new[] { 1f, 3f }, new[] { 6f, 3f, 1f, 3f }, new[] { 6f, 3f, 1f, 3f, 1f, 3f } };
            // Higher patterns cycle through the four basic patterns, and every full cycle
            // lengthens the dashes by one: pattern 6 is the dash at {12, 3}, while pattern 7 stays
            // the dot {1, 3}, because only dashes longer than 1 are stretched and gaps never are.
            int i = (pattern - 2) % 4;
            float longer = 1 + (pattern - 2) / 4;
            return basic[i].Select((d, j) => j % 2 == 0 && d > 1 ? d * longer : d).ToArray();
        }

        /// <summary>Arrow sizes 0…6, very small to colossal, as head lengths in paper inches.</summary>
        static readonly double[] ArrowLengths = { 0.05, 0.07, 0.1, 0.14, 0.2, 0.3, 0.45 };

        /// <summary>A head at tip pointing along dir: type 1 an open V, every other type a filled triangle.</summary>
        static void Arrow(Graphics g, LineFmt line, int type, int size, Pt tip, Pt dir, double paperToDev, float penWidth)
        {
            // A zero-length direction has no heading, so no head is drawn.
            if (dir.Len < 1e-12) return;
            var u = dir * (1 / dir.Len);
            var n = new Pt(-u.Y, u.X);
            // Size is clamped to 0…6. Two pen widths are added so the head stays larger than a
            // thick line: size 2 at 96 pixels per inch with a 1-pixel pen gives 9.6 + 2 = 11.6
            // pixels.
            double len = ArrowLengths[Math.Max(0, Math.Min(6, size))] * paperToDev + penWidth * 2;
            var b = tip - u * len;
            // Two wing points sit len behind the tip, each 0.35 × len off the axis, with the tip
            // between them.
            var pts = new[] { (b + n * (len * 0.35)).F, tip.F, (b - n * (len * 0.35)).F };
            if (type == 1)
                using (var pen = new Pen(line.Color, penWidth) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(pen, pts);
            else
                using (var brush = new SolidBrush(line.Color))
                using (var pen = new Pen(line.Color, penWidth) { LineJoin = LineJoin.Round })
                { g.FillPolygon(brush, pts); g.DrawPolygon(pen, pts); }
        }

        /// <summary>
        /// Patterns 2 to 24 index this table at pattern − 2; the table holds 23 entries, one for
        /// each of those patterns.
        /// </summary>
        static readonly HatchStyle[] Hatches =
        {
            HatchStyle.Percent50, HatchStyle.Horizontal, HatchStyle.Vertical, HatchStyle.BackwardDiagonal, HatchStyle.ForwardDiagonal,
            HatchStyle.Cross, HatchStyle.DiagonalCross, HatchStyle.Percent75, HatchStyle.Percent25, HatchStyle.Percent10,
            HatchStyle.LightHorizontal, HatchStyle.LightVertical, HatchStyle.LightDownwardDiagonal, HatchStyle.LightUpwardDiagonal,
            HatchStyle.SmallGrid, HatchStyle.SmallCheckerBoard, HatchStyle.Percent05, HatchStyle.DarkHorizontal, HatchStyle.DarkVertical,
            HatchStyle.DarkDownwardDiagonal, HatchStyle.DarkUpwardDiagonal, HatchStyle.LargeGrid, HatchStyle.Percent90,
        };

        /// <summary>Solid, two-colour pattern, or gradient (stops at their angle, or radial).</summary>
        static Brush FillBrush(FillFmt f, RectangleF bounds)
        {
            var stops = f.Stops;
            bool radial = f.Radial;
            float angle = (float)f.AngleDeg;
            // Patterns 25 to 40 without stops become a two-stop Fore → Back gradient, radial from
            // 35 up. The angle steps through 0, 90, 180 and 270; pattern 27 is linear at 180°.
            if (stops == null && f.Pattern >= 25 && f.Pattern <= 40)
            {
                stops = new List<KeyValuePair<double, Color>> { new KeyValuePair<double, Color>(0, f.Fore), new KeyValuePair<double, Color>(1, f.Back) };
                radial = f.Pattern >= 35;
                angle = (f.Pattern - 25) % 4 * 90;
            }
            // No stops or a single stop falls through to the hatch or solid brush.
            if (stops != null && stops.Count > 1)
            {
                var blend = Blend(stops);
                if (radial)
                {
                    var ellipse = new GraphicsPath();
                    // The ellipse reaches 20% beyond the bounds on each side.
                    ellipse.AddEllipse(bounds.X - bounds.Width * 0.2f, bounds.Y - bounds.Height * 0.2f, bounds.Width * 1.4f, bounds.Height * 1.4f);
                    // A path gradient runs from the rim (position 0) to the centre (1): the first stop is the centre.
                    var inward = new ColorBlend { Colors = blend.Colors.Reverse().ToArray(), Positions = blend.Positions.Reverse().Select(p => 1 - p).ToArray() };
                    return new PathGradientBrush(ellipse) { InterpolationColors = inward };
                }
                // The rectangle is widened by one device unit on every side, so the path's edges
                // lie inside the gradient's span.
                var rect = RectangleF.Inflate(bounds, 1, 1);
                return new LinearGradientBrush(rect, blend.Colors[0], blend.Colors[blend.Colors.Length - 1], angle) { InterpolationColors = blend };
            }
            if (f.Pattern >= 2 && f.Pattern <= 24) return new HatchBrush(Hatches[f.Pattern - 2], f.Fore, f.Back);
            return new SolidBrush(f.Fore);
        }

        static ColorBlend Blend(List<KeyValuePair<double, Color>> stops)
        {
            // Positions are clamped to 0…1 and sorted, then padded with copies of the end colours,
            // because ColorBlend needs positions from exactly 0 to 1: {0.2 red, 0.8 blue} becomes
            // {0 red, 0.2 red, 0.8 blue, 1 blue}.
            var list = stops.Select(s => new KeyValuePair<float, Color>((float)Math.Max(0, Math.Min(1, s.Key)), s.Value)).OrderBy(s => s.Key).ToList();
            if (list[0].Key > 0) list.Insert(0, new KeyValuePair<float, Color>(0, list[0].Value));
            if (list[list.Count - 1].Key < 1) list.Add(new KeyValuePair<float, Color>(1, list[list.Count - 1].Value));
            return new ColorBlend { Colors = list.Select(s => s.Value).ToArray(), Positions = list.Select(s => s.Key).ToArray() };
        }

        // ------------------------------------------------------------------ pictures

        static void DrawImage(Graphics g, Shape s, Affine toDev, double w, double h)
        {
            // A shape with no decodable foreign data draws no picture.
            var img = ImageDecoder.Get(s.EffectiveForeign);
            if (img == null) return;
            // Without Img cells the picture fills the whole shape from its local origin.
            double x = s.Num("ImgOffsetX"), y = s.Num("ImgOffsetY"), iw = s.Num("ImgWidth", w), ih = s.Num("ImgHeight", h);
            // The picture's upper-left, upper-right and lower-left corners in device space, the
            // three points DrawImage takes; y + ih is the top because local y points up.
            var pts = new[] { toDev.Apply(new Pt(x, y + ih)).F, toDev.Apply(new Pt(x + iw, y + ih)).F, toDev.Apply(new Pt(x, y)).F };
            // Drawing holds the image object's lock, so it never overlaps other code that locks
            // the same object.
            lock (img) g.DrawImage(img, pts);
        }

        // ------------------------------------------------------------------ text

        void DrawText(Graphics g, Shape s, Affine toDev, double w, double h, StyleResolver sr, double k)
        {
            var body = s.EffectiveText;
            // Missing text, or text that is only whitespace, draws nothing.
            if (body == null || body.Plain.Trim().Length == 0) return;
            double tw = s.Num("TxtWidth", w), th = s.Num("TxtHeight", h);
            var blockToLocal = Affine.Translate(-s.Num("TxtLocPinX", tw / 2), -s.Num("TxtLocPinY", th / 2))
                .Then(Affine.Rotate(s.Num("TxtAngle"))).Then(Affine.Translate(s.Num("TxtPinX", w / 2), s.Num("TxtPinY", h / 2)));
            // Margins are paper sizes: 4 pt each unless the shape says otherwise.
            double lm = s.Num("LeftMargin", 4 / 72.0) * k, rm = s.Num("RightMargin", 4 / 72.0) * k;
            double tm = s.Num("TopMargin", 4 / 72.0) * k, bm = s.Num("BottomMargin", 4 / 72.0) * k;
            // With k = 1 one point is 1/72 of a page unit. The layout works in points, so a 2-inch
            // block with 4-pt margins gets (2 − 8/72) / (1/72) = 136 pt of width.
            double u = k / 72;   // page units per paper point
            var layout = TextLayout.Build(Paragraphs(s, body, sr), (float)((Math.Abs(tw) - lm - rm) / u));
            float avail = (float)((Math.Abs(th) - tm - bm) / u);
            int valign = (int)s.Num("VerticalAlign", 1);
            // VerticalAlign 0 is top, 2 is bottom and anything else centres. dy is in points
            // downward, and it goes negative when the text is taller than the space it has.
            float dy = valign == 0 ? 0 : valign == 2 ? avail - layout.Height : (avail - layout.Height) / 2;
            // The layout is y-down in points from the top-left inside the margins. It is scaled by
            // u with y flipped, moved to (lm, th − tm) in the text block, and then taken through
            // the block, the shape and the view.
            var toDevice = Affine.Scale(u, -u).Then(Affine.Translate(lm, th - tm)).Then(blockToLocal).Then(toDev);
            var state = g.Save();
            using (var m = toDevice.ToMatrix()) g.MultiplyTransform(m);
            var back = TextBackground(s, sr);
            if (back != null)
            {
                var r = layout.Bounds(dy);
                // The background covers only the laid-out text, widened by 2 points across and 1
                // point up and down, and is drawn under the glyphs.
                if (!r.IsEmpty) using (var b = new SolidBrush(back.Value)) g.FillRectangle(b, RectangleF.Inflate(r, 2, 1));
            }
            layout.Draw(g, dy);
            g.Restore(state);
        }

        /// <summary>TextBkgnd: "0" or absent is transparent, "#rrggbb" a colour, n the palette's entry n − 1.</summary>
        Color? TextBackground(Shape s, StyleResolver sr)
        {
            var c = s.Find("TextBkgnd");
            // A themed TextBkgnd counts as no background here.
            if (c == null || c.IsThemed) return null;
            Color? col;
            if (c.TryNum(out var n))
            {
                // An index past the palette names no colour.
                if (n <= 0 || n > 24 && !_doc.Colors.ContainsKey((int)n - 1)) return null;
                // Indices 1 to 24 always go to the palette, one lower: 3 reads entry 2.
                col = _doc.PaletteColor((int)n - 1);
            }
            else col = sr.ParseColor(c);
            // TextBkgndTrans is applied to whichever colour was found.
            return col == null ? col : StyleResolver.WithTrans(col.Value, s.Num("TextBkgndTrans"));
        }

        /// <summary>The text as paragraphs of formatted runs: .vsdx/.vdx runs by their Cp/Pp rows, .vsd text
        /// split by the rows' Count with each U+FFFC showing the next field value.</summary>
        static List<TextLayout.Para> Paragraphs(Shape s, TextBody body, StyleResolver sr)
        {
            var charRows = s.MergedRows("Character");
            var paraRows = s.MergedRows("Paragraph");
            var runs = new List<TextRun>();
            if (body.ByCounts)
            {
                string text = body.Plain;
                var cp = ByCount(charRows, text.Length);
                var pp = ByCount(paraRows, text.Length);
                int field = 0;
                for (int i = 0; i < text.Length;)
                {
                    int j = i;
                    var sb = new System.Text.StringBuilder();
                    // A run ends wherever the character row or the paragraph row changes.
                    while (j < text.Length && cp[j] == cp[i] && pp[j] == pp[i])
                    {
                        // The field counter moves on even when no value is left, so the later
                        // placeholders keep their own values.
                        if (text[j] == '\uFFFC') { if (body.FieldValues != null && field < body.FieldValues.Count) sb.Append(body.FieldValues[field]); field++; }
                        else sb.Append(text[j]);
                        j++;
                    }
                    runs.Add(new TextRun { Text = sb.ToString(), Cp = cp[i], Pp = pp[i] });
                    i = j;
                }
            }
            else runs.AddRange(body.Runs);

            var paras = new List<TextLayout.Para>();
            TextLayout.Para cur = null;
            var charCache = new Dictionary<int, CharFmt>();
            foreach (var r in runs)
            {
                // Character formats are resolved once per Cp index and shared by every run that
                // uses it.
                if (!charCache.TryGetValue(r.Cp, out var cf)) charCache[r.Cp] = cf = sr.Char(s, charRows, r.Cp);
                // CRLF, CR and U+2029 all become line feeds. Each line feed starts a new
                // paragraph, so "a\nb" puts "a" in the current paragraph and "b" in a new one.
                var pieces = r.Text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u2029', '\n').Split('\n');
                for (int i = 0; i < pieces.Length; i++)
                {
                    if (i > 0) cur = null;
                    // A paragraph takes the format of the run that opens it.
                    if (cur == null) { cur = new TextLayout.Para { Fmt = sr.Para(paraRows, r.Pp) }; paras.Add(cur); }
                    // Empty pieces add no run, but their paragraph stays and keeps a blank line.
                    if (pieces[i].Length > 0) cur.Runs.Add(new KeyValuePair<string, CharFmt>(pieces[i], cf));
                }
            }
            // A final line feed ends the last paragraph; it does not start an empty one.
            if (paras.Count > 1 && paras[paras.Count - 1].Runs.Count == 0) paras.RemoveAt(paras.Count - 1);
            return paras;
        }

        /// <summary>For each character, the IX of the row that covers it: rows in IX order, each Count characters.</summary>
        static int[] ByCount(List<Row> rows, int length)
        {
            var ix = new int[length];
            int pos = 0, last = 0;
            foreach (var r in rows.OrderBy(r => r.IX))
            {
                // Rows past the end of the text are ignored; characters beyond the total of the
                // counts take the last row's IX. For counts IX0 = 3 and IX1 = 2 and 7 characters,
                // the result is 0,0,0,1,1,1,1; with no rows at all every character is 0.
                int n = (int)r.Num("Count");
                last = r.IX;
                for (int i = 0; i < n && pos < length; i++) ix[pos++] = r.IX;
            }
            while (pos < length) ix[pos++] = last;
            return ix;
        }

        // ------------------------------------------------------------------ hit-testing

        /// <summary>The topmost shape whose geometry holds the page point: its filled area, its stroke within
        /// the tolerance, or its frame where it has no geometry; null in empty space.</summary>
        public HitInfo HitTest(Pt pagePoint, double tolerance)
        {
            // Goes from the last hit back to the first, so the shape drawn last, which is topmost,
            // wins.
            for (int i = Hits.Count - 1; i >= 0; i--)
            {
                var hi = Hits[i];
                var toLocal = hi.GeomXf.Then(hi.ToPage);
                var p = toLocal.Inverse().Apply(pagePoint);
                // The pick point and the tolerance go into the geometry's own units; dividing by
                // the transform's scale keeps the tolerance the same size on screen.
                double tol = tolerance / Math.Max(1e-12, toLocal.ScaleFactor);
                if (hi.Paths == null || hi.Paths.Count == 0)
                {
                    double w = Math.Abs(hi.W), h = Math.Abs(hi.H);
                    if (p.X >= -tol && p.X <= w + tol && p.Y >= -tol && p.Y <= h + tol) return hi;
                    continue;
                }
                foreach (var path in hi.Paths)
                {
                    // Curves are cut into pieces of about a quarter of the tolerance, with 4 to 64
                    // pieces per curve.
                    var figures = Figures(path, tol / 4);
                    // Inside tests use only the closed contours of paths that can be filled; the
                    // stroke test below also covers open contours.
                    if (!path.NoFill && Inside(Figures(Closed(path), tol / 4), p)) return hi;
                    foreach (var f in figures)
                        for (int j = 1; j < f.Count; j++)
                            if (SegDist(p, f[j - 1], f[j]) <= tol) return hi;
                }
            }
            return null;
        }

        /// <summary>The path as polylines, one a contour, cubics flattened; a closed contour ends at its start.</summary>
        static List<List<Pt>> Figures(VPath path, double step)
        {
            var result = new List<List<Pt>>();
            List<Pt> cur = null;
            foreach (var sg in path.Segs)
            {
                // Each Move starts a new polyline, and every other segment adds to the current
                // one.
                if (sg.Kind == SegKind.Move) { cur = new List<Pt> { sg.P }; result.Add(cur); continue; }
                var a = cur[cur.Count - 1];
                if (sg.Kind == SegKind.Cubic)
                {
                    // The piece count is the control polygon's length divided by step, clamped to
                    // 4…64: a polygon 1 unit long with a step of 0.01 gives 100, so 64.
                    int n = (int)Math.Max(4, Math.Min(64, ((sg.C1 - a).Len + (sg.C2 - sg.C1).Len + (sg.P - sg.C2).Len) / Math.Max(step, 1e-6)));
                    for (int i = 1; i <= n; i++)
                    {
                        double t = (double)i / n, m = 1 - t;
                        // The cubic Bézier at t, in Bernstein form, from the current point a
                        // through C1 and C2 to P.
                        cur.Add(a * (m * m * m) + sg.C1 * (3 * m * m * t) + sg.C2 * (3 * m * t * t) + sg.P * (t * t * t));
                    }
                }
                else cur.Add(sg.P);
            }
            return result;
        }

        /// <summary>Even-odd rule over all contours, as the fill is drawn.</summary>
        static bool Inside(List<List<Pt>> figures, Pt p)
        {
            // Casts a ray toward +x and flips at every edge it crosses, across all contours
            // together, so a contour inside another counts as a hole; each polyline is joined last
            // point to first.
            bool inside = false;
            foreach (var f in figures)
                for (int i = 0, j = f.Count - 1; i < f.Count; j = i++)
                    if ((f[i].Y > p.Y) != (f[j].Y > p.Y) && p.X < (f[j].X - f[i].X) * (p.Y - f[i].Y) / (f[j].Y - f[i].Y) + f[i].X)
                        inside = !inside;
            return inside;
        }

        static double SegDist(Pt p, Pt a, Pt b)
        {
            var d = b - a;
            double len2 = d.X * d.X + d.Y * d.Y;
            // Projects p onto the segment, with the projection clamped to its ends; a segment
            // shorter than 1e-9 is measured from a.
            double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / len2));
            return (p - (a + d * t)).Len;
        }
    }
}
