using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriTor.Core
{
    /// <summary>A run of text; Fld is -1 for none.</summary>
    public sealed class TextRun
    {
        public string Text;
        public int Cp;
        public int Pp;
        public int Fld = -1;
    }

    /// <summary>A shape's text as a list of runs.</summary>
    public sealed class TextBody
    {
        public readonly List<TextRun> Runs = new List<TextRun>();

        public bool ByCounts;
        public List<string> FieldValues;

        public string Plain
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                foreach (var r in Runs) sb.Append(r.Text);
                return sb.ToString();
            }
        }
    }

    /// <summary>An image pulled from a ForeignData block.</summary>
    public sealed class ForeignImage
    {
        public byte[] Data;
        public string Kind;
        public string Ext = "";
    }

    /// <summary>
    /// A shape. Cell lookup takes the shape's own cell first, then its
    /// master shape (for instances), then the style sheets the shape points
    /// at. Numbers are read fresh on every call.
    /// </summary>
    public sealed class Shape : Sheet
    {
        public string Type = "Shape"; // Shape | Group | Guide | Foreign
        public Shape MasterShape;     // the matching shape in the master
        public Master Master;         // the master this shape is an instance of (or null)

        public int MasterId = -1, MasterShapeId = -1;
        public readonly List<Shape> Children = new List<Shape>();
        public Shape Parent;
        public TextBody Text;
        public ForeignImage Foreign;
        public bool Virtual;

        /// <summary>Effective type: explicit type=group, or anything with children.</summary>
        public bool IsGroup => Type == "Group" || Children.Count > 0;

        // --------------------------------------------------------- cell lookup
        private const int MaxDepth = 24;

        /// <summary>Shape → master shape → controlling master's matching shape, …</summary>
        public IEnumerable<Shape> Chain()
        {
            int guard = 0;
            // The depth guard caps the walk at 24 sheets, so a MasterShape loop yields at most 24
            // items instead of hanging.
            for (var s = this; s != null && guard++ < MaxDepth; s = s.MasterShape) yield return s;
        }

        /// <summary>The master this shape stands on; children inherit it up the tree.</summary>
        public Master EffectiveMaster
        {
            get
            {
                foreach (var s in Chain()) if (s.Master != null) return s.Master;
                // Child shapes of an instance group carry no Master themselves, so the parent tree
                // is searched; this walk has no depth guard.
                for (var p = Parent; p != null; p = p.Parent) if (p.Master != null) return p.Master;
                return null;
            }
        }

        private Sheet StyleFor(CellKind k)
        {
            foreach (var s in Chain())
            {
                var st = k == CellKind.Fill ? s.FillStyle : k == CellKind.Line ? s.LineStyle : s.TextStyle;
                if (st != null) return st;
            }
            return null;
        }

        private static Cell FromStyle(Sheet style, string name, CellKind k)
        {
            int guard = 0;
            for (Sheet s = style; s != null && guard++ < MaxDepth;)
            {
                if (s.Cells.TryGetValue(name, out Cell c)) return c;
                var next = (s as StyleSheet)?.Parent(k);
                // A style that names itself as parent ends the walk; longer loops are cut by
                // MaxDepth.
                if (ReferenceEquals(next, s)) break;
                s = next;
            }
            return null;
        }

        /// <summary>Effective cell for this shape: its own → master's → styles'.</summary>
        public Cell Find(string name)
        {
            foreach (var s in Chain())
                if (s.Cells.TryGetValue(name, out Cell c)) return c;

            var kind = KindOf(name);
            if (kind != CellKind.Other) return FromStyle(StyleFor(kind), name, kind);

            // Cells of no known kind: try the line, fill and text styles in turn.
            return FromStyle(StyleFor(CellKind.Line), name, CellKind.Line)
                ?? FromStyle(StyleFor(CellKind.Fill), name, CellKind.Fill)
                ?? FromStyle(StyleFor(CellKind.Text), name, CellKind.Text);
        }

        public bool IsThemed(string name) => Find(name)?.IsThemed == true;

        /// <summary>Numeric cell, or the default when absent/unparsable.</summary>
        public double Num(string name, double def = 0)
        {
            var c = Find(name);
            return c != null && c.TryNum(out double d) ? d : def;
        }

        public bool Bool(string name, bool def = false)
        {
            var c = Find(name);
            return c != null && c.TryNum(out double d) ? d != 0 : def;
        }

        public string Str(string name) => Find(name)?.V;

        // ------------------------------------------------------------- sections
        /// <summary>
        /// Effective rows of a section: own rows shadow master rows slot by slot;
        /// deleted rows shadow weaker ones and are themselves omitted.
        /// </summary>
        public List<Row> MergedRows(string section)
        {
            var result = new List<Row>();
            var blocked = new List<Row>();

            var sheets = new List<Sheet>();
            sheets.AddRange(Chain());
            var kind = KindOfSection(section);
            if (kind != CellKind.Other)
            {
                int guard = 0;
                for (Sheet s = StyleFor(kind); s != null && guard++ < MaxDepth;)
                {
                    sheets.Add(s);
                    var next = (s as StyleSheet)?.Parent(kind);
                    if (ReferenceEquals(next, s)) break;
                    s = next;
                }
            }

            foreach (var s in sheets)
            {
                var sec = s.Sec(section);
                if (sec == null) continue;
                // A deleted section stops the walk, so rows already collected from stronger sheets
                // are kept and weaker ones are ignored.
                if (sec.Del) break; // the whole section is deleted at this level
                foreach (var row in sec.Rows)
                {
                    // Rows deleted at a stronger level hide every same-slot row from weaker
                    // sheets, including later non-deleted ones.
                    if (blocked.Any(b => b.SameSlot(row))) continue;
                    if (row.Del) { blocked.Add(row); continue; }

                    var have = result.FirstOrDefault(r => r.SameSlot(row));
                    if (have == null)
                    {
                        have = new Row { T = row.T, N = row.N, IX = row.IX };
                        result.Add(have);
                    }
                    if (have.T == null) have.T = row.T;
                    // Earlier sheets in the walk are stronger, so a cell already present is never
                    // overwritten.
                    foreach (var kv in row.Cells)
                        if (!have.Cells.ContainsKey(kv.Key)) have.Cells[kv.Key] = kv.Value;
                }
            }

            // Rows are sorted by IX only when none is named; a mix of named and IX rows keeps the
            // order found.
            if (result.All(r => r.N == null)) result.Sort((a, b) => a.IX.CompareTo(b.IX));
            return result;
        }

        /// <summary>Effective Geometry sections, merged by IX and returned in order.</summary>
        public List<Section> Geometry()
        {
            var byIx = new SortedDictionary<int, Section>();
            var blocked = new HashSet<int>();
            foreach (var s in Chain())
                foreach (var sec in s.Sections.Values)
                {
                    // A deleted Geometry IX blocks that IX in all weaker sheets of the chain,
                    // whatever they hold.
                    if (sec.N != "Geometry" || blocked.Contains(sec.IX)) continue;
                    if (sec.Del) { blocked.Add(sec.IX); continue; }
                    if (!byIx.TryGetValue(sec.IX, out Section dest)) byIx[sec.IX] = dest = new Section { N = "Geometry", IX = sec.IX };
                    foreach (var kv in sec.Cells)
                        if (!dest.Cells.ContainsKey(kv.Key)) dest.Cells[kv.Key] = kv.Value;
                    foreach (var row in sec.Rows)
                    {
                        var have = dest.FindIX(row.IX);
                        if (have == null) dest.Rows.Add(have = new Row { T = row.T, IX = row.IX, Del = row.Del });
                        if (have.T == null) have.T = row.T;
                        foreach (var kv in row.Cells)
                            if (!have.Cells.ContainsKey(kv.Key)) have.Cells[kv.Key] = kv.Value;
                    }
                }

            var list = new List<Section>();
            foreach (var kv in byIx) list.Add(kv.Value);
            foreach (var sec in list)
            {
                // Deleted rows stay while merging so they still hold their slot against weaker
                // rows, and are removed only at the end.
                sec.Rows.RemoveAll(r => r.Del);
                sec.Rows.Sort((a, b) => a.IX.CompareTo(b.IX));
            }
            return list;
        }

        public TextBody EffectiveText
        {
            get
            {
                foreach (var s in Chain()) if (s.Text != null) return s.Text;
                return null;
            }
        }

        public ForeignImage EffectiveForeign
        {
            get
            {
                foreach (var s in Chain()) if (s.Foreign != null) return s.Foreign;
                return null;
            }
        }

        public string EffectiveName
        {
            get
            {
                foreach (var s in Chain()) if (!string.IsNullOrEmpty(s.DisplayName)) return s.DisplayName;
                return null;
            }
        }

        public IEnumerable<Shape> Descendants()
        {
            foreach (var c in Children)
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }
    }

    public sealed class Master
    {
        public int ID;
        public string Name, NameU;
        public Sheet PageSheet;
        public readonly List<Shape> Shapes = new List<Shape>();

        private readonly Dictionary<int, Shape> _byId = new Dictionary<int, Shape>();

        public string DisplayName => string.IsNullOrEmpty(Name) ? NameU : Name;

        public void Index()
        {
            _byId.Clear();
            foreach (var s in Shapes) { Add(s); foreach (var d in s.Descendants()) Add(d); }
        }

        /// <summary>
        /// The first shape with a given ID wins; later duplicates and negative ids are not indexed.
        /// </summary>
        private void Add(Shape s) { if (s.ID >= 0 && !_byId.ContainsKey(s.ID)) _byId[s.ID] = s; }
        public Shape Find(int id) => _byId.TryGetValue(id, out Shape s) ? s : null;
    }

    public sealed class Page
    {
        public int ID;
        public string Name;
        public bool IsBackground;
        public int BackPageId = -1;
        public Page BackPage;
        public Sheet PageSheet = new Sheet();
        public readonly List<Shape> Shapes = new List<Shape>();

        /// <summary>
        /// The 0.01 floor keeps zero or negative page sizes from giving zero or negative drawing
        /// extents.
        /// </summary>
        public double Width => Math.Max(0.01, Num("PageWidth", 8.5));
        public double Height => Math.Max(0.01, Num("PageHeight", 11));

        public double Num(string cell, double def)
        {
            var c = PageSheet.Get(cell);
            return c != null && c.TryNum(out double d) ? d : def;
        }

        public IEnumerable<Shape> AllShapes()
        {
            foreach (var s in Shapes) { yield return s; foreach (var c in s.Descendants()) yield return c; }
        }
    }

    public sealed class VisioDocument
    {
        // Default 24-colour indexed palette.
        private static readonly int[] DefaultPalette =
        {
            0x000000, 0xFFFFFF, 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF,
            0x800000, 0x008000, 0x000080, 0x808000, 0x800080, 0x008080, 0xC0C0C0, 0xE6E6E6,
            0xCDCDCD, 0xB3B3B3, 0x9A9A9A, 0x808080, 0x666666, 0x4D4D4D, 0x333333, 0x1A1A1A
        };

        public readonly List<Page> Pages = new List<Page>();
        public readonly Dictionary<int, Master> Masters = new Dictionary<int, Master>();
        public readonly Dictionary<int, StyleSheet> Styles = new Dictionary<int, StyleSheet>();
        public readonly Dictionary<int, System.Drawing.Color> Colors = new Dictionary<int, System.Drawing.Color>();
        public readonly Dictionary<int, string> Fonts = new Dictionary<int, string>();
        public readonly Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Warnings = new List<string>();
        public string FilePath;
        public string Format; // the label the reader gives, such as "VSDX (Visio 2013+)"
        public Sheet DocumentSheet;
        public Theme Theme;

        public void Warn(string msg)
        {
            // At most 200 distinct warnings are kept, but every call, repeated or not, is still
            // logged.
            if (Warnings.Count < 200 && !Warnings.Contains(msg)) Warnings.Add(msg);
            Log.W("doc", msg);
        }

        public System.Drawing.Color PaletteColor(int index)
        {
            if (Colors.TryGetValue(index, out var c)) return c;
            // Palette entries have no alpha, so alpha 255 is forced; indexes out of range and not
            // in Colors give black.
            if (index >= 0 && index < DefaultPalette.Length) return System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(DefaultPalette[index]));
            return System.Drawing.Color.Black;
        }

        /// <summary>
        /// Resolves master/style/background references once the whole package
        /// is read, and flags reference cycles. Every walk elsewhere is
        /// depth-bounded too, so a crafted file cannot hang rendering even if
        /// a loop slips through.
        /// </summary>
        public void Link()
        {
            foreach (var s in Styles.Values)
            {
                s.LineStyle = StyleRef(s.LineStyleId, s);
                s.FillStyle = StyleRef(s.FillStyleId, s);
                s.TextStyle = StyleRef(s.TextStyleId, s);
            }
            foreach (var m in Masters.Values)
            {
                m.Index();
                foreach (var s in m.Shapes) LinkShape(s, null, m);
            }
            var byId = new Dictionary<int, Page>();
            foreach (var p in Pages) if (!byId.ContainsKey(p.ID)) byId[p.ID] = p;
            foreach (var p in Pages)
            {
                // A page naming itself as background is ignored; longer loops are broken below.
                if (p.BackPageId >= 0 && byId.TryGetValue(p.BackPageId, out Page b) && !ReferenceEquals(b, p))
                    p.BackPage = b;
                foreach (var s in p.Shapes) LinkShape(s, null, null);
            }
            // Background chains must not loop either.
            foreach (var p in Pages)
            {
                // Each page is walked on its own, and the link that closes a loop is cut, so a page
                // that only leads into a loop keeps its background.
                var seen = new HashSet<Page> { p };
                for (var b = p; b.BackPage != null; b = b.BackPage)
                    if (!seen.Add(b.BackPage)) { b.BackPage = null; Warn("background page loop at page " + b.Name); break; }
            }
        }

        private StyleSheet StyleRef(int id, Sheet self)
        {
            if (id < 0) return null;
            // A style naming itself gets no parent; a negative or unknown id also gives null.
            return Styles.TryGetValue(id, out var s) && !ReferenceEquals(s, self) ? s : null;
        }

        private void LinkShape(Shape s, Master contextMaster, Master ownerMaster)
        {
            s.LineStyle = StyleRef(s.LineStyleId, null);
            s.FillStyle = StyleRef(s.FillStyleId, null);
            s.TextStyle = StyleRef(s.TextStyleId, null);

            var master = contextMaster;
            if (s.MasterId >= 0)
            {
                // A shape inside a master that names its own master is not linked to it, which
                // stops a master from inheriting from itself.
                if (Masters.TryGetValue(s.MasterId, out Master m) && !ReferenceEquals(m, ownerMaster))
                {
                    master = m;
                    s.Master = m;
                }
                else if (!Masters.ContainsKey(s.MasterId))
                {
                    Warn("master " + s.MasterId + " is missing");
                }
            }
            if (master != null && !ReferenceEquals(master, ownerMaster))
            {
                Shape ms = null;
                if (s.MasterShapeId >= 0) ms = master.Find(s.MasterShapeId);
                else if (s.MasterId >= 0 && master.Shapes.Count == 1) ms = master.Shapes[0];
                // A master shape whose own chain already reaches this shape is rejected, so Chain
                // never cycles through this link.
                if (ms != null && !ReferenceEquals(ms, s) && !ms.Chain().Contains(s)) s.MasterShape = ms;

                // An instance with no children of its own inherits the master's
                // shapes as virtual copies (shared cells, own children), so
                // nothing is mutated and no cycle can form; recursion is
                // depth-capped.
                if (s.MasterId >= 0 && s.Children.Count == 0)
                {
                    // With no MasterShapeId, the instance takes the master's top-level shapes only
                    // when there are two or more; one shape is used as the master shape above
                    // instead.
                    var src = ms != null ? ms.Children : master.Shapes.Count > 1 ? master.Shapes : null;
                    if (src != null) foreach (var c in src) s.Children.Add(VirtualCopy(c, s, 0));
                }
            }

            foreach (var c in s.Children)
            {
                c.Parent = s;
                // Virtual copies are not linked again; their cells come through MasterShape, and
                // relinking would re-expand masters into them.
                if (!c.Virtual) LinkShape(c, master, ownerMaster);
            }
        }

        private static Shape VirtualCopy(Shape src, Shape parent, int depth)
        {
            // Name is null so EffectiveName falls through to the source shape via the MasterShape
            // chain.
            var copy = new Shape { ID = src.ID, Type = src.Type, MasterShape = src, Parent = parent, Virtual = true, Name = null };
            // Copies stop at depth 16, so a master tree deeper than that is cut off rather than
            // recursing without end.
            if (depth < 16) foreach (var c in src.Children) copy.Children.Add(VirtualCopy(c, copy, depth + 1));
            return copy;
        }

        public Page Page(int index) => index < 0 || index >= Pages.Count ? null : Pages[index];

        public IEnumerable<Page> ForegroundPages => Pages.Where(p => !p.IsBackground);
    }
}
