/*
 * Turns a shape's cells and its page's variation settings into plain line, fill, shadow, character
 * and paragraph format objects for drawing. Each resolver method reads explicit cells first. When
 * a cell is missing, unparsable or marked as themed, it falls back to the document theme:
 * QuickStyle colour entries through Quick and matrix-indexed line and fill styles, picked with the
 * page's style variation. Color parsing and transparency handling in ParseColor and WithTrans are
 * shared by every method. The constructor captures the page's variation indices once, so one
 * resolver serves a single page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MiriTor.Core.Formats;

namespace MiriTor.Core.Render
{
    /// <summary>
    /// Materialises one shape's effective formatting – explicit cells first, then
    /// the theme (QuickStyle matrix entries and the theme's fills and lines), so that
    /// shapes carrying no formatting of their own still draw as themed.
    /// </summary>
    public sealed class StyleResolver
    {
        readonly VisioDocument _doc;
        readonly int _variation;
        readonly int _styleVariation;
        readonly Page _page;

        public StyleResolver(VisioDocument doc, Page page)
        {
            _doc = doc;
            _page = page;
            // A missing page gives 0, and so does any index outside 0..99, NaN included, since
            // every comparison on NaN is false.
            var vci = page?.Num("VariationColorIndex", 0) ?? 0;
            _variation = vci >= 0 && vci < 100 ? (int)vci : 0;
            var vsi = page?.Num("VariationStyleIndex", 0) ?? 0;
            _styleVariation = vsi >= 0 && vsi < 100 ? (int)vsi : 0;
        }

        public Color? ParseColor(Cell c)
        {
            // A themed cell yields null on purpose, so each caller moves on to its theme fallback
            // instead of reading the cell's value.
            if (c == null || string.IsNullOrEmpty(c.V) || c.IsThemed) return null;
            var v = c.V.Trim();
            if (v[0] == '#') return VsdxReader.ParseHex(v);
            if (v.StartsWith("RGB(", StringComparison.OrdinalIgnoreCase))
            {
                var a = GeometryBuilder.FormulaArgs(v, "RGB");
                if (a != null && a.Count >= 3) return Color.FromArgb(255, Clamp255(a[0]), Clamp255(a[1]), Clamp255(a[2]));
            }
            // A plain number is an index into the document's colour palette.
            if (c.TryNum(out var palette)) return _doc.PaletteColor((int)palette);
            // Any other text, such as an unparsed formula, gives null, and the caller's default
            // applies.
            return null;
        }

        /// <summary>Rounds and clamps a colour component to 0..255.</summary>
        static int Clamp255(double v) => (int)Math.Max(0, Math.Min(255, Math.Round(v)));

        /// <summary>
        /// Scales the existing alpha by (1 - trans), with trans capped at 1. For example, alpha 255
        /// and trans 0.5 give round(127.5) = 128, and trans 2 gives 0. Zero or negative trans
        /// returns the colour unchanged.
        /// </summary>
        internal static Color WithTrans(Color c, double trans)
        {
            if (trans <= 0) return c;
            return Color.FromArgb((int)Math.Round(c.A * (1 - Math.Min(1, trans))), c.R, c.G, c.B);
        }

        Color? Quick(Shape s, string cell, int def)
        {
            if (_doc.Theme == null) return null;
            // When the shape lacks the cell, the caller's default entry is used, for example 100
            // for line and fill colour or 0 for font colour.
            var entry = (int)s.Num(cell, def);
            return _doc.Theme.QuickColor(entry, _variation);
        }

        public LineFmt Line(Shape s)
        {
            var f = new LineFmt();
            var themed = ThemeLine(s);
            var lp = s.Find("LinePattern");
            // With no readable LinePattern the line counts as pattern 1 and visible; only pattern
            // 0 hides it.
            f.Pattern = lp != null && lp.TryNum(out var pat) ? (int)pat : 1;
            f.Visible = f.Pattern != 0;
            // Fallback chain: explicit cell -> the theme line resolved against the
            // QuickStyleLineColor entry -> the QuickStyleLineColor entry for a themed
            // cell -> solid black.
            var col = ParseColor(s.Find("LineColor"));
            // The theme line's colour is resolved against the QuickStyle line colour, or against
            // black when that is unavailable.
            if (col == null && themed != null) col = _doc.Theme.Resolve(themed.Color, Quick(s, "QuickStyleLineColor", 100) ?? Color.Black);
            if (col == null && s.IsThemed("LineColor")) col = Quick(s, "QuickStyleLineColor", 100);
            f.Color = WithTrans(col ?? Color.Black, s.Num("LineColorTrans", 0));
            var lw = s.Find("LineWeight");
            // Negative weights clamp to 0. With no explicit weight the theme width applies, and
            // otherwise Weight keeps LineFmt's own default.
            if (lw != null && lw.TryNum(out var w)) f.Weight = Math.Max(0, w);
            else if (themed != null) f.Weight = themed.Width;
            f.BeginArrow = (int)s.Num("BeginArrow", 0);
            f.EndArrow = (int)s.Num("EndArrow", 0);
            // Arrow sizes default to 2 when the shape has no size cells.
            f.BeginSize = (int)s.Num("BeginArrowSize", 2);
            f.EndSize = (int)s.Num("EndArrowSize", 2);
            f.Cap = (int)s.Num("LineCap", 0);
            return f;
        }

        /// <summary>The theme's line style for an un-stated border – only drawn when the
        /// shape actually leans on its theme there.</summary>
        ThemeLine ThemeLine(Shape s)
        {
            if (_doc.Theme == null || _doc.Theme.Lines.Count == 0) return null;
            // Only a shape whose LineColor or LineWeight is themed takes a theme line; one with
            // both stated explicitly gets null here.
            if (!s.IsThemed("LineColor") && !s.IsThemed("LineWeight")) return null;
            var ix = _doc.Theme.StyleIndex((int)s.Num("QuickStyleLineMatrix", 1), _styleVariation, 1);
            // A shape carrying a BeginX cell uses the connector line list when the theme defines
            // one.
            var lines = s.Find("BeginX") != null && _doc.Theme.ConnectorLines.Count > 0 ? _doc.Theme.ConnectorLines : _doc.Theme.Lines;
            // An index past the end clamps to the last entry: with 3 lines and ix 5, lines[2] is
            // used. Zero or below means no theme line.
            return ix <= 0 ? null : lines[Math.Min(ix, lines.Count) - 1];
        }

        public FillFmt Fill(Shape s)
        {
            var f = new FillFmt();
            var pattern = s.Find("FillPattern");
            var patThemed = pattern != null && pattern.IsThemed;
            // As with lines, a missing or non-numeric pattern means solid (1).
            f.Pattern = pattern != null && pattern.TryNum(out var pat) ? (int)pat : 1;
            var stFore = ParseColor(s.Find("FillForegnd"));
            var stBack = ParseColor(s.Find("FillBkgnd"));
            var fgThemed = stFore == null && s.IsThemed("FillForegnd");
            // The theme is consulted only when the foreground has no explicit colour but is
            // themed, or when the pattern itself is themed.
            if (_doc.Theme != null && (fgThemed || patThemed))
            {
                var fore = Quick(s, "QuickStyleFillColor", 100) ?? Color.White;
                var ix = _doc.Theme.StyleIndex((int)s.Num("QuickStyleFillMatrix", 1), _styleVariation, 0);
                // An out-of-range matrix index leaves tf null, so the plain QuickStyle fill colour
                // is used below.
                var tf = ix > 0 && ix <= _doc.Theme.Fills.Count ? _doc.Theme.Fills[ix - 1] : null;
                // A themed pattern follows the theme fill: 0 when its kind is "none", otherwise 1.
                if (patThemed) f.Pattern = tf != null && tf.Kind == "none" ? 0 : 1;
                if (fgThemed)
                {
                    // Only a gradient with two or more stops becomes Stops. Each stop colour is
                    // resolved against the QuickStyle fill colour and falls back to it.
                    if (tf != null && tf.Kind == "grad" && tf.Stops.Count > 1)
                    {
                        f.Stops = new List<KeyValuePair<double, Color>>();
                        foreach (var st in tf.Stops)
                            f.Stops.Add(new KeyValuePair<double, Color>(st.Key, _doc.Theme.Resolve(st.Value, fore) ?? fore));
                        f.AngleDeg = tf.Angle;
                        stFore = f.Stops[0].Value;   // single-colour fallback, should the gradient route fail
                    }
                    else
                        stFore = tf != null && tf.Stops.Count > 0 ? _doc.Theme.Resolve(tf.Stops[0].Value, fore) ?? fore : fore;
                }
            }
            else if (patThemed) f.Pattern = 1;
            // Unresolved colours default to white before transparency is applied.
            f.Fore = WithTrans(stFore ?? Color.White, s.Num("FillForegndTrans", 0));
            f.Back = WithTrans(stBack ?? Color.White, s.Num("FillBkgndTrans", 0));
            f.Visible = f.Pattern != 0;
            // Gradient stops, when an explicit FillGradient section defines them.
            if (f.Stops == null && s.Bool("FillGradientEnabled", false))
            {
                var rows = s.MergedRows("FillGradient");
                // A single row is not a gradient, so it is ignored and the solid fore colour stays
                // in place.
                if (rows.Count > 1)
                {
                    f.Stops = new List<KeyValuePair<double, Color>>();
                    foreach (var r in rows)
                    {
                        // A stop with no parseable colour takes the already-resolved fore colour.
                        var c = ParseColor(r.Get("GradientStopColor")) ?? f.Fore;
                        f.Stops.Add(new KeyValuePair<double, Color>(r.Num("GradientStopPosition", 0), WithTrans(c, r.Num("GradientStopColorTrans", 0))));
                    }
                    // Rows are sorted by position, because they may arrive out of order.
                    f.Stops.Sort((a, b) => a.Key.CompareTo(b.Key));
                    // The angle cell holds radians and is converted to degrees, so π/2 becomes 90.
                    f.AngleDeg = s.Num("FillGradientAngle", 0) * 180 / Math.PI;
                    // Direction values of 10 or more mark the gradient as radial.
                    f.Radial = s.Num("FillGradientDir", 0) >= 10;
                    // An explicit gradient makes the fill visible even when the pattern is 0.
                    f.Visible = true;
                }
            }
            return f;
        }

        public ShadowFmt Shadow(Shape s)
        {
            var f = new ShadowFmt();
            var pat = s.Find("ShdwPattern");
            var pattern = pat != null && pat.TryNum(out var p) ? (int)p : 0;
            // A missing, non-numeric or zero shadow pattern returns an invisible ShadowFmt with no
            // other fields set.
            if (pattern == 0) return f;
            f.Visible = true;
            var col = ParseColor(s.Find("ShdwForegnd")) ?? Color.Gray;
            f.Color = WithTrans(col, s.Num("ShdwForegndTrans", 0));
            var ox = s.Find("ShapeShdwOffsetX");
            var oy = s.Find("ShapeShdwOffsetY");
            var pageX = _page?.Num("ShdwOffsetX", 0.0556) ?? 0.0556;
            var pageY = _page?.Num("ShdwOffsetY", -0.0556) ?? -0.0556;
            // A zero shape offset counts as unset and falls back to the page offset, or to the
            // built-in ±0.0556 when there is no page.
            f.OffX = ox != null && ox.TryNum(out var vx) && vx != 0 ? vx : pageX;
            f.OffY = oy != null && oy.TryNum(out var vy) && vy != 0 ? vy : pageY;
            return f;
        }

        public CharFmt Char(Shape s, List<Row> rows, int ix)
        {
            Row r = null, r0 = null;
            // If several rows share the same IX, the last one wins.
            foreach (var row in rows) { if (row.IX == ix) r = row; if (row.IX == 0) r0 = row; }
            // A missing or themed cell falls back to row 0; a themed one there counts as unset.
            Cell C(string n) { var c = r?.Get(n); if (c == null || c.IsThemed) { var c0 = r0?.Get(n); if (c0 == null || c0.IsThemed) return null; return c0; } return c; }
            var f = new CharFmt();
            var font = C("Font");
            if (font != null)
            {
                // A numeric font cell whose value does not start with '#' is an id into the
                // document's font table; an unknown id gives "Arial".
                if (font.TryNum(out var fId) && !font.V.StartsWith("#")) f.Font = _doc.Fonts.TryGetValue((int)fId, out var nm) ? nm : "Arial";
                else f.Font = font.V;
            }
            else f.Font = _doc.Theme?.MinorFont ?? "Calibri";
            // A blank name, or the literal "Themed", is replaced by the theme's minor font or
            // "Calibri".
            if (string.IsNullOrWhiteSpace(f.Font) || f.Font == "Themed") f.Font = _doc.Theme?.MinorFont ?? "Calibri";
            var size = C("Size");
            // Size is multiplied by 72, so 0.1667 becomes about 12 pt. Zero or negative sizes are
            // ignored.
            if (size != null && size.TryNum(out var sz) && sz > 0) f.SizePt = sz * 72;
            var tcol = ParseColor(C("Color"));
            // The QuickStyle font colour is used only when no usable Color cell exists and the raw
            // cell in row ix or row 0 is themed.
            if (tcol == null && C("Color") == null && (r?.Get("Color") ?? r0?.Get("Color"))?.IsThemed == true)
                tcol = Quick(s, "QuickStyleFontColor", 0);
            f.Color = WithTrans(tcol ?? Color.Black, C("ColorTrans") is Cell ct && ct.TryNum(out var tr) ? tr : 0);
            var st = C("Style");
            // Style is a bit set: 1 is bold, 2 italic, 4 underline and 8 small caps, so 3 gives
            // bold italic.
            if (st != null && st.TryNum(out var sn)) { var si = (int)sn; f.Bold = (si & 1) != 0; f.Italic = (si & 2) != 0; f.Underline = (si & 4) != 0; f.SmallCaps = (si & 8) != 0; }
            var strike = C("Strikethru"); f.Strike = strike != null && strike.TryNum(out var sk) && sk != 0;
            var cse = C("Case"); f.AllCaps = cse != null && cse.TryNum(out var cs) && cs == 1;
            var pos = C("Pos"); f.Pos = pos != null && pos.TryNum(out var ps) ? (int)ps : FmtPos.Normal;
            // Clamps the final size to 1..1000 pt, which also covers the case where no size was
            // set.
            if (f.SizePt < 1) f.SizePt = 1; if (f.SizePt > 1000) f.SizePt = 1000;
            return f;
        }

        public ParaFmt Para(List<Row> rows, int ix)
        {
            Row r = null, r0 = null;
            foreach (var row in rows) { if (row.IX == ix) r = row; if (row.IX == 0) r0 = row; }
            // Unlike Char, a themed cell here is still read, and row 0 is used only when row ix
            // lacks the cell entirely or does not exist.
            double N(string n, double def) { var c = r?.Get(n) ?? r0?.Get(n); return c != null && c.TryNum(out var v) ? v : def; }
            return new ParaFmt
            {
                Align = (int)N("HorzAlign", 1), IndFirst = N("IndFirst", 0), IndLeft = N("IndLeft", 0), IndRight = N("IndRight", 0),
                SpLine = N("SpLine", -1.2), SpBefore = N("SpBef", 0), SpAfter = N("SpAft", 0), Bullet = (int)N("Bullet", Bullet.None),
                BulletStr = (r?.Get("BulletStr") ?? r0?.Get("BulletStr"))?.V,
            };
        }
    }
}
