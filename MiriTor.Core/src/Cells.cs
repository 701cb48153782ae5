using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MiriTor.Core
{
    /// <summary>A single cell value. Strings keep the file's own formatting.</summary>
    public sealed class Cell
    {
        public string V, U, F;

        public Cell(string v, string u = null, string f = null) { V = v; U = u; F = f; }

        /// <summary>"Themed" means resolve at draw time through the styles/theme.</summary>
        public bool IsThemed => V == "Themed";

        public bool TryNum(out double d)
        {
            d = 0;
            if (string.IsNullOrEmpty(V)) return false;
            // NaN and infinity parse successfully but are refused, so a cell like "INF" falls back
            // to the caller's default.
            if (double.TryParse(V, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return !double.IsNaN(d) && !double.IsInfinity(d);
            // Boolean text counts as 1 or 0, which lets Bool read TRUE/FALSE cells as well as
            // numbers.
            if (V.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) { d = 1; return true; }
            if (V.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) { d = 0; return true; }
            return false;
        }

        public static Cell Num(double v, string u = null) =>
            new Cell(v.ToString("R", CultureInfo.InvariantCulture), u);

        public override string ToString() => V + (U != null ? " " + U : "") + (F != null ? " = " + F : "");
    }

    /// <summary>
    /// One row of a shape section, keyed by name, or by IX when it has none.
    /// </summary>
    public sealed class Row
    {
        public string T;   // Row type: MoveTo, LineTo, LayerMem, Text, …
        public string N;   // Row name; null for an IX row
        public int IX = -1;
        public bool Del;
        public readonly Dictionary<string, Cell> Cells = new Dictionary<string, Cell>(StringComparer.Ordinal);

        public Cell Get(string name) => Cells.TryGetValue(name, out var c) ? c : null;

        public double Num(string name, double def = 0)
        {
            var c = Get(name);
            return c != null && c.TryNum(out double d) ? d : def;
        }

        /// <summary>Sets a cell on this row.</summary>
        public void Set(string name, string v, string u = null, string f = null)
            => Cells[name] = new Cell(v, u, f);

        public void SetNum(string name, double v) => Cells[name] = Cell.Num(v);

        /// <summary>
        /// Named rows match by name alone and IX rows by IX alone; a named row never matches an IX
        /// row, since N == null fails on one side.
        /// </summary>
        public bool SameSlot(Row other) => N == null && other.N == null ? IX == other.IX : N == other.N;
    }

    /// <summary>
    /// A shape section, keyed by name; Geometry sections are keyed by name
    /// and IX.
    /// </summary>
    public sealed class Section
    {
        public string N;
        public int IX = -1;
        public bool Del;
        public readonly Dictionary<string, Cell> Cells = new Dictionary<string, Cell>(StringComparer.Ordinal);
        public readonly List<Row> Rows = new List<Row>();

        /// <summary>
        /// Geometry sections are stored under "Geometry#IX", such as "Geometry#2", so several can
        /// sit side by side; others use the bare name.
        /// </summary>
        public string Key => N == "Geometry" ? "Geometry#" + IX.ToString(CultureInfo.InvariantCulture) : N;

        public Row Find(Row like)
        {
            foreach (var r in Rows) if (r.SameSlot(like)) return r;
            return null;
        }

        public Row FindIX(int ix)
        {
            foreach (var r in Rows) if (r.N == null && r.IX == ix) return r;
            return null;
        }

        public Row Add(Row r) { Rows.Add(r); return r; }
    }

    /// <summary>
    /// Shared for documents, masters, pages, and plain shapes: named cells
    /// plus named sections, all as raw formula strings.
    /// </summary>
    public class Sheet
    {
        public int ID = -1;
        public string Name, NameU;
        public readonly Dictionary<string, Cell> Cells = new Dictionary<string, Cell>(StringComparer.Ordinal);
        public readonly Dictionary<string, Section> Sections = new Dictionary<string, Section>(StringComparer.Ordinal);
        public int LineStyleId = -1, FillStyleId = -1, TextStyleId = -1;

        // Resolved from the style ids when the document is linked.
        public Sheet LineStyle, FillStyle, TextStyle;

        /// <summary>Name, or NameU when Name is empty.</summary>
        public string DisplayName => string.IsNullOrEmpty(Name) ? NameU : Name;

        public Cell Get(string name) => Cells.TryGetValue(name, out var c) ? c : null;

        public void Set(string name, string v, string u = null, string f = null)
            => Cells[name] = new Cell(v, u, f);

        public void SetNum(string name, double v) { Cells[name] = Cell.Num(v); }

        public Section Sec(string key) => Sections.TryGetValue(key, out var s) ? s : null;

        public Section GetOrAdd(string n, int ix = -1)
        {
            var s = new Section { N = n, IX = ix };
            // An existing section under the same key is returned unchanged; the new section is
            // kept only when the key is free.
            if (!Sections.TryGetValue(s.Key, out var existing)) { existing = s; Sections[existing.Key] = existing; }
            return existing;
        }

        /// <summary>
        /// These sets decide which style chain Find falls back to; a name absent from all three is
        /// tried in line, fill, then text styles.
        /// </summary>
        private static readonly HashSet<string> LineCells = new HashSet<string>(StringComparer.Ordinal)
        {
            "LineWeight", "LineColor", "LinePattern", "Rounding", "EndArrowSize", "BeginArrow", "EndArrow",
            "LineCap", "BeginArrowSize", "LineColorTrans", "CompoundType",
            "LineGradientEnabled", "LineGradientDir", "LineGradientAngle",
            "QuickStyleLineColor", "QuickStyleLineMatrix"
        };
        private static readonly HashSet<string> FillCells = new HashSet<string>(StringComparer.Ordinal)
        {
            "FillForegnd", "FillBkgnd", "FillPattern", "ShdwForegnd", "ShdwBkgnd", "ShdwPattern",
            "FillForegndTrans", "FillBkgndTrans", "ShdwForegndTrans", "ShdwBkgndTrans",
            "ShapeShdwType", "ShapeShdwOffsetX", "ShapeShdwOffsetY", "ShapeShdwObliqueAngle",
            "ShapeShdwScaleFactor", "ShapeShdwBlur", "ShapeShdwShow",
            "FillGradientEnabled", "FillGradientDir", "FillGradientAngle", "RotateGradientWithShape",
            "QuickStyleFillColor", "QuickStyleFillMatrix", "QuickStyleShadowColor", "QuickStyleEffectsMatrix"
        };
        private static readonly HashSet<string> TextCells = new HashSet<string>(StringComparer.Ordinal)
        {
            "LeftMargin", "RightMargin", "TopMargin", "BottomMargin", "VerticalAlign", "TextBkgnd",
            "DefaultTabStop", "TextDirection", "TextBkgndTrans", "QuickStyleFontColor", "QuickStyleFontMatrix"
        };

        /// <summary>Which style a local cell name draws from.</summary>
        public static CellKind KindOf(string cell)
        {
            if (LineCells.Contains(cell)) return CellKind.Line;
            if (FillCells.Contains(cell)) return CellKind.Fill;
            if (TextCells.Contains(cell)) return CellKind.Text;
            return CellKind.Other;
        }

        /// <summary>Which style a section's rows draw from when not in the shape itself.</summary>
        public static CellKind KindOfSection(string section)
        {
            switch (section)
            {
                case "Character": case "Paragraph": case "Tabs": return CellKind.Text;
                case "FillGradient": return CellKind.Fill;
                case "LineGradient": return CellKind.Line;
                default: return CellKind.Other;
            }
        }
    }

    /// <summary>
    /// A Visio style. Each kind of cell cascades through its own parent
    /// style; <see cref="Sheet.LineStyle"/>/FillStyle/TextStyle point at that chain.
    /// </summary>
    public sealed class StyleSheet : Sheet
    {
        public Sheet Parent(CellKind k) =>
            k == CellKind.Fill ? FillStyle : k == CellKind.Line ? LineStyle : TextStyle;
    }
}
