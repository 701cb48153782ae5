/*
 * Lays out paragraphs of formatted runs into positioned lines and draws them with GDI+. Build
 * splits each paragraph's runs into tokens and wraps them greedily using widths from Measure. It
 * then gives each Line a height, an ascent and an alignment offset, and gives each Piece an
 * absolute X and baseline. Draw and Bounds only read that result. The font cache, the family cache
 * and the one shared measuring Graphics are static and guarded by the Sync lock. Fonts are created
 * in pixels at the run's point size, so coordinates use the same unit as run sizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Text;

namespace MiriTor.Core.Render
{
    // Text layout engine: greedy word wrap per paragraph, line metrics from
    // the runs' font families, alignment on the line's trailing-space-trimmed
    // extent, and per-run baselines (with super/subscript offsets).
    public sealed class TextLayout
    {
        public readonly List<Line> Lines = new List<Line>();
        public float Height;
        public float Width;

        /// <summary>
        /// Trailing spaces are measured and wrapping and clipping are off, so a token's measured
        /// width includes its spaces and matches where Draw puts the text.
        /// </summary>
        public static readonly StringFormat Typo;
        private const float K = 8f; // internal measurement font size (pixels)
        private const char LineSep = '\u2028';
        private static readonly object Sync = new object();
        private static readonly Bitmap MeasureBmp = new Bitmap(1, 1);
        private static readonly Graphics MeasureGraphics;
        private static readonly Dictionary<string, Font> FontCache = new Dictionary<string, Font>();
        /// <summary>
        /// Null family names are stored under the empty key.
        /// </summary>
        private static readonly Dictionary<string, FontFamily> Families = new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase);

        static TextLayout()
        {
            MeasureGraphics = Graphics.FromImage(MeasureBmp);
            MeasureGraphics.PageUnit = GraphicsUnit.Pixel;
            MeasureGraphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            Typo = (StringFormat)StringFormat.GenericTypographic.Clone();
            Typo.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
            Typo.Trimming = StringTrimming.None;
        }

        private static HashSet<string> _installed;
        private static FontFamily Family(string name)
        {
            lock (Sync)
            {
                FontFamily ff;
                if (Families.TryGetValue(name ?? "", out ff)) return ff;
                if (_installed == null)
                {
                    _installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (var ifc = new InstalledFontCollection())
                        foreach (var f in ifc.Families) _installed.Add(f.Name);
                }
                // Fallback order is: the requested family if installed, then Calibri for any name
                // starting with Calibri when Calibri is installed, then Arial, then the generic
                // sans serif. The result is cached under the requested name.
                var sub = name != null && _installed.Contains(name) ? name
                    : (name != null && name.StartsWith("Calibri", StringComparison.OrdinalIgnoreCase) && _installed.Contains("Calibri")) ? "Calibri"
                    : _installed.Contains("Arial") ? "Arial" : FontFamily.GenericSansSerif.Name;
                // A family that fails to build falls back to the generic sans serif.
                try { ff = new FontFamily(sub); } catch { ff = FontFamily.GenericSansSerif; }
                Families[name ?? ""] = ff;
                return ff;
            }
        }
        private static FontStyle StyleOf(CharFmt c, FontFamily fam)
        {
            FontStyle st = FontStyle.Regular;
            if (c.Bold) st |= FontStyle.Bold;
            if (c.Italic) st |= FontStyle.Italic;
            if (c.Underline) st |= FontStyle.Underline;
            if (c.Strike) st |= FontStyle.Strikeout;
            // When the combined style is missing, Regular is tried, then Bold; if neither exists
            // the requested style is kept.
            if (!fam.IsStyleAvailable(st))
                st = fam.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular
                    : fam.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : st;
            return st;
        }
        // Em size of one run: super/subscript runs measure at 62% of the
        // real size.
        private static double EmOf(CharFmt c)
        {
            // A 12 pt subscript gives 7.44.
            return c.Pos != FmtPos.Normal ? c.SizePt * 0.62 : c.SizePt;
        }
        public static Font FontFor(CharFmt c, float scale)
        {
            float em = (float)(EmOf(c) * scale);
            // The em is part of the key, so a 12 pt run at scale 1 and the same run at scale 8
            // (96) get separate fonts.
            string key = c.Key + "@" + em.ToString("0.###");
            lock (Sync)
            {
                Font f;
                if (FontCache.TryGetValue(key, out f)) return f;
                // Past 600 entries every cached font is disposed, so a returned font must be used
                // while Sync is held, as Draw does.
                if (FontCache.Count > 600)
                {
                    foreach (var old in FontCache.Values) old.Dispose();
                    FontCache.Clear();
                }
                var fam = Family(c.Font);
                // The em is clamped to 0.1 so a zero-size run still yields a font;
                // GraphicsUnit.Pixel makes point sizes act as pixel sizes.
                f = new Font(fam, Math.Max(0.1f, em), StyleOf(c, fam), GraphicsUnit.Pixel);
                FontCache[key] = f;
                return f;
            }
        }
        // Advance width at the run's own size, measured at the internal 8x scale.
        private static float Measure(string s, CharFmt c)
        {
            if (s.Length == 0) return 0f;
            lock (Sync)
            {
                // FontFor takes Sync again on the same thread, which Monitor allows; the lock also
                // serialises use of the shared MeasureGraphics. A 10 pt run is measured with an 80
                // px font and the width is divided by 8.
                Font f = FontFor(c, K);
                SizeF sz = MeasureGraphics.MeasureString(s, f, PointF.Empty, Typo);
                return sz.Width / K;
            }
        }
        // Per-run font ascent / line height from the font family's design metrics.
        private static void Metrics(CharFmt c, out float ascent, out float height)
        {
            var fam = Family(c.Font);
            FontStyle st = StyleOf(c, fam);
            float em = (float)EmOf(c);
            float emHeight = fam.GetEmHeight(st);
            // Design units are scaled by em / emHeight: with an em height of 2000 and a cell
            // ascent of 1800, a 10 pt run gets an ascent of 9.
            ascent = em * fam.GetCellAscent(st) / emHeight;
            height = em * fam.GetLineSpacing(st) / emHeight;
        }

        private struct WrapState { public List<Line> lines; public Line line; public float x; }
        /// <summary>
        /// The open line is closed even when empty, which is how explicit breaks make blank lines.
        /// </summary>
        private static void NewLine(ref WrapState state)
        {
            state.lines.Add(state.line); state.line = new Line(); state.x = 0f;
        }
        private static void AddPiece(string tok, CharFmt f, float w, ref WrapState state)
        {
            // Tokens with the same CharFmt instance merge into the last piece; formats that are
            // equal but separate objects start a new piece at the pen x.
            Piece last = state.line.Pieces.Count > 0 ? state.line.Pieces[state.line.Pieces.Count - 1] : null;
            if (last != null && ReferenceEquals(last.Fmt, f)) { last.Text += tok; last.W += w; }
            else state.line.Pieces.Add(new Piece { Text = tok, Fmt = f, X = state.x, W = w });
            state.x += w;
        }
        private static string CaseOf(string s, CharFmt c)
        {
            // Small caps come out as full-size capitals, the same as all caps.
            if (!c.AllCaps && !c.SmallCaps) return s;
            return s.ToUpperInvariant();
        }

        public static TextLayout Build(List<Para> paras, float width)
        {
            var layout = new TextLayout { Width = width };
            float y = 0f;
            foreach (var p in paras)
            {
                var pf = p.Fmt;
                // Spacing and indents are multiplied by 72 into the unit of the point sizes.
                y += (float)(pf.SpBefore * 72.0);
                float indL = (float)(pf.IndLeft * 72.0);
                float indR = (float)(pf.IndRight * 72.0);
                float indF = (float)(pf.IndFirst * 72.0);
                // Wrap width never drops below 4, so a very narrow box still makes progress.
                float wrap = Math.Max(4f, width - indL - indR);
                var runs = new List<KeyValuePair<string, CharFmt>>(p.Runs);
                // The bullet (• by default) plus a space becomes a leading run in the first run's
                // format; a paragraph with no runs gets no bullet.
                if (pf.Bullet != Bullet.None && runs.Count > 0)
                {
                    string bt = string.IsNullOrEmpty(pf.BulletStr) ? "•" : pf.BulletStr;
                    runs.Insert(0, new KeyValuePair<string, CharFmt>(bt + " ", runs[0].Value));
                }
                // greedy wrap (measured per-run advance profile)
                WrapState state = new WrapState();
                state.lines = new List<Line>();
                state.line = new Line();
                state.x = indF; // first-line indent
                // An empty line, for example after a trailing break, takes its metrics and size
                // from the last run.
                CharFmt lastFmt = runs.Count > 0 ? runs[runs.Count - 1].Value : null;
                foreach (var rr in runs)
                {
                    string t = CaseOf(rr.Key, rr.Value);
                    CharFmt fmt = rr.Value;
                    int i = 0;
                    while (i < t.Length)
                    {
                        char ch = t[i];
                        if (ch == LineSep || ch == '\u000B') { NewLine(ref state); i++; continue; } // text break (run-local)
                        // token = a whitespace run (tabs count as spaces), or
                        // a word with its trailing spaces
                        int j = i;
                        if (char.IsWhiteSpace(ch))
                        {
                            while (j < t.Length && char.IsWhiteSpace(t[j])
                                && t[j] != LineSep && t[j] != '\u000B') j++;
                        }
                        else
                        {
                            while (j < t.Length && !char.IsWhiteSpace(t[j])) j++;
                            while (j < t.Length && t[j] == ' ') j++;
                        }
                        // Tabs become single spaces for both measuring and drawing.
                        string tok = t.Substring(i, j - i).Replace('\t', ' ');
                        i = j;
                        float w = Measure(tok, fmt);
                        // Only the word has to fit: its trailing spaces, like a whitespace-only
                        // token, never start a new line; they stay as overhang, which TrimWidth
                        // later removes from alignment.
                        float word = tok.EndsWith(" ") ? Measure(tok.TrimEnd(' '), fmt) : w;
                        // Example: with wrap 100 and the pen at 80, the token "cat " (word width
                        // 20, total 25) stays on the line and leaves the pen at 105.
                        if (state.x + word > wrap + 0.01f && state.line.Pieces.Count > 0 && tok.Trim().Length > 0) NewLine(ref state);
                        // A word wider than the wrap width is split character by character: each
                        // prefix is measured, and once the next character would overflow, the text
                        // so far becomes a piece and a new line starts. Single-character tokens
                        // are placed whole.
                        if (word > wrap && tok.Trim().Length > 1)
                        {
                            // break an over-long token inside
                            var acc = new System.Text.StringBuilder();
                            foreach (var q in tok)
                            {
                                float wq = Measure(acc.ToString() + q, fmt);
                                if (state.x + wq > wrap && acc.Length > 0)
                                {
                                    AddPiece(acc.ToString(), fmt, Measure(acc.ToString(), fmt), ref state);
                                    NewLine(ref state); acc.Clear();
                                }
                                acc.Append(q);
                            }
                            if (acc.Length > 0) AddPiece(acc.ToString(), fmt, Measure(acc.ToString(), fmt), ref state);
                        }
                        else AddPiece(tok, fmt, w, ref state);
                    }
                }
                // The open line is always kept, so every paragraph yields at least one line, even
                // with no runs.
                state.lines.Add(state.line);

                foreach (var ln in state.lines)
                {
                    // ln height = tallest run's own font line spacing + line
                    // spacing rule; ascent = tallest run's own ascent.
                    float runAscent = 0f;
                    float runH = 0f;
                    if (ln.Pieces.Count == 0 && lastFmt != null) Metrics(lastFmt, out runAscent, out runH);
                    foreach (var pc in ln.Pieces)
                    {
                        float asc, h;
                        Metrics(pc.Fmt, out asc, out h);
                        runAscent = Math.Max(runAscent, asc);
                        runH = Math.Max(runH, h);
                    }
                    // A paragraph with no runs at all uses these fixed defaults.
                    if (runH == 0f) { runH = 12f; runAscent = 10f; }
                    float maxPt = 0f;
                    foreach (var pc in ln.Pieces) maxPt = Math.Max(maxPt, (float)pc.Fmt.SizePt);
                    if (maxPt == 0f && lastFmt != null) maxPt = (float)lastFmt.SizePt;
                    // A negative SpLine is a multiple of the largest size (-1.5 at 12 pt gives
                    // 18); a positive one is an exact height scaled by 72; zero gives 1.2 times
                    // the largest size (14.4 at 12 pt).
                    float lh = pf.SpLine < 0 ? (float)(-pf.SpLine * maxPt)
                        : pf.SpLine > 0 ? (float)(pf.SpLine * 72.0)
                        : maxPt * 1.2f;
                    // With no runs maxPt is 0, so lh is 0 and falls back to the font's line
                    // spacing.
                    if (lh <= 0f) lh = runH;
                    ln.Height = lh;
                    // Extra leading is split evenly above and below: lh 18, runH 14 and runAscent
                    // 11 give an ascent of 13.
                    ln.Ascent = runAscent + (lh - runH) / 2f;
                    ln.Y = y;
                    // trimmed width (trailing spaces don't count for alignment)
                    float trim = 0f;
                    // Only the last piece's trailing whitespace is removed, worked out as its
                    // measured width minus the width of its trimmed text.
                    if (ln.Pieces.Count > 0)
                    {
                        Piece last = ln.Pieces[ln.Pieces.Count - 1];
                        string tt = last.Text.TrimEnd();
                        if (tt.Length < last.Text.Length)
                            trim = last.W - Measure(tt, last.Fmt);
                    }
                    float w = 0f;
                    // Piece X already includes the first-line indent, so Width and TrimWidth carry
                    // it into the alignment.
                    foreach (var pc in ln.Pieces) w = Math.Max(w, pc.X + pc.W);
                    ln.Width = w;
                    ln.TrimWidth = w - trim;
                    float x0;
                    // Align values 0 and 3 start at the left indent, 2 aligns right and any other
                    // value centres. Right example: indL 10, wrap 200 and TrimWidth 150 give x0
                    // 60.
                    switch (pf.Align)
                    {
                        case 0:
                        case 3: x0 = indL; break;
                        case 2: x0 = indL + wrap - ln.TrimWidth; break; // right
                        default: x0 = indL + (wrap - ln.TrimWidth) / 2f; break;
                    }
                    foreach (var pc in ln.Pieces)
                    {
                        pc.X += x0;
                        // baseline from the line's ascent, shifted for super/subscript
                        pc.Baseline = ln.Y + ln.Ascent;
                        // The shift uses the full point size, not the reduced em: a 12 pt
                        // superscript rises 3.96 and a subscript drops 1.8.
                        if (pc.Fmt.Pos == FmtPos.Super) pc.Baseline -= (float)pc.Fmt.SizePt * 0.33f;
                        else if (pc.Fmt.Pos == FmtPos.Sub) pc.Baseline += (float)pc.Fmt.SizePt * 0.15f;
                    }
                    y += lh;
                    layout.Lines.Add(ln);
                }
                y += (float)(pf.SpAfter * 72.0);
            }
            layout.Height = y;
            return layout;
        }

        // Draw on a graphics context positioned so block-local coords map
        // into the shape (dy = offset of block origin within the shape).
        public void Draw(Graphics g, float dy)
        {
            foreach (var ln in Lines)
                foreach (var pc in ln.Pieces)
                {
                    // Whitespace-only pieces draw nothing and are skipped.
                    if (pc.Text.Trim().Length == 0) continue;
                    // The font is used under the lock, so another thread's FontFor cannot flush
                    // the cache and dispose it while it draws.
                    lock (Sync)
                    {
                        Font ff = FontFor(pc.Fmt, 1f);
                        FontFamily fam = ff.FontFamily;
                        // DrawString places text by its top, so this scale-1 cell ascent is
                        // subtracted from the stored baseline; dy moves block coordinates into the
                        // shape.
                        float asc = ff.Size * fam.GetCellAscent(ff.Style) / fam.GetEmHeight(ff.Style);
                        using (var br = new SolidBrush(pc.Fmt.Color))
                            g.DrawString(pc.Text, ff, br, new PointF(pc.X, pc.Baseline - asc + dy), Typo);
                    }
                }
        }
        /// <summary>
        /// With no pieces, x0 stays above x1 and Empty is returned; otherwise the height is the
        /// full layout Height starting at dy.
        /// </summary>
        public RectangleF Bounds(float dy)
        {
            float x0 = float.MaxValue, x1 = float.MinValue;
            foreach (var ln in Lines)
                foreach (var pc in ln.Pieces)
                {
                    x0 = Math.Min(x0, pc.X); x1 = Math.Max(x1, pc.X + pc.W);
                }
            if (x0 > x1) return RectangleF.Empty;
            return new RectangleF(x0, dy, x1 - x0, Height);
        }

        /// <summary>
        /// Y is the line's top and Ascent the distance down to its shared baseline. Width is the
        /// furthest piece edge, and TrimWidth is that minus the last piece's trailing spaces.
        /// </summary>
        public sealed class Line
        {
            public readonly List<Piece> Pieces = new List<Piece>();
            public float Y, Height, Ascent, Width, TrimWidth;
        }
        /// <summary>
        /// X is relative to the wrap area until alignment in Build makes it absolute; W includes
        /// trailing spaces.
        /// </summary>
        public sealed class Piece
        {
            public string Text;
            public CharFmt Fmt;
            public float X, W, Baseline;
        }
        /// <summary>
        /// Reusing one CharFmt instance across adjacent runs lets their text merge into a single
        /// piece.
        /// </summary>
        public sealed class Para
        {
            public ParaFmt Fmt;
            public readonly List<KeyValuePair<string, CharFmt>> Runs = new List<KeyValuePair<string, CharFmt>>();
        }
    }
}
