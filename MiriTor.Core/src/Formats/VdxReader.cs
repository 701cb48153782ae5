/*
 * Turns a Visio XML drawing tree into a VisioDocument. Read checks the root element, then reads
 * the top-level DocumentProperties, Colors, FaceNames, StyleSheets, DocumentSheet, Masters and
 * Pages elements in that order. Every sheet-like element (style, document sheet, page sheet,
 * shape) goes through Header for its ID, name and style attributes and through Body for its cells
 * and sections. Body sends geometry to ReadGeom and other known sections to ReadRow, using the
 * static name tables. ReadShape recurses into nested shapes and attaches parents, and it also
 * reads text and base64 embedded pictures. Problems that do not stop reading are recorded with
 * doc.Warn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MiriTor.Core.Formats
{
    /// <summary>
    /// The XML dialect (.vdx / .vsx / .vtx).
    /// </summary>
    public static class VdxReader
    {
        public static VisioDocument Read(XDocument x, string path)
        {
            XElement root = x.Root;
            // Only the local name is checked, so any namespace is accepted; VisioReader.Open wraps
            // this InvalidDataException in a VisioFormatException.
            if (root == null || root.Name.LocalName != "VisioDocument") throw new InvalidDataException("not a Visio XML drawing");
            // Every later lookup reuses the root's namespace, so files that declare a namespace
            // and files with none are both matched.
            XNamespace ns = root.Name.Namespace;
            var doc = new VisioDocument { FilePath = path, Format = "VDX (Visio 2003-2010 XML)" };
            // A null path gives an empty extension, and the format label stays VDX.
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            if (ext == ".vsx") doc.Format = "VSX (Visio XML stencil)"; else if (ext == ".vtx") doc.Format = "VTX (Visio XML template)";

            // ---- DocumentProperties: every non-empty leaf value ends up in Properties ----
            XElement props = root.Element(ns + "DocumentProperties");
            // Elements that have children are skipped, values are trimmed, and a repeated element
            // name overwrites the earlier value.
            if (props != null)
                foreach (XElement p in props.Elements())
                    if (!p.HasElements && p.Value.Trim().Length > 0) doc.Properties[p.Name.LocalName] = p.Value.Trim();

            // ---- Colors : <ColorEntry IX="n" RGB="#rrggbb"/> ----
            XElement colors = root.Element(ns + "Colors");
            if (colors != null)
                foreach (XElement ce in colors.Elements(ns + "ColorEntry"))
                {
                    // An entry without IX (default -1) or with an RGB that ParseHex cannot parse
                    // (null) is dropped.
                    int ix = XmlUtil.Int(ce, "IX", -1);
                    var rgb = VsdxReader.ParseHex(XmlUtil.Str(ce, "RGB"));
                    if (ix >= 0 && rgb != null) doc.Colors[ix] = rgb.Value;
                }

            // ---- FaceNames ----
            XElement facenames = root.Element(ns + "FaceNames");
            if (facenames != null)
                foreach (XElement f in facenames.Elements(ns + "FaceName"))
                {
                    int id = XmlUtil.Int(f, "ID", -1);
                    // Name is preferred and NameU is the fallback; a face name without ID or
                    // either name is dropped.
                    string name = XmlUtil.Str(f, "Name") ?? XmlUtil.Str(f, "NameU");
                    if (id >= 0 && name != null) doc.Fonts[id] = name;
                }

            // ---- StyleSheets ----
            XElement sheets = root.Element(ns + "StyleSheets");
            if (sheets != null)
                foreach (XElement e in sheets.Elements(ns + "StyleSheet"))
                {
                    var s = new StyleSheet();
                    Header(e, s);
                    Body(e, s);
                    // A style without an ID is read but not stored; for duplicate IDs the last one
                    // wins.
                    if (s.ID >= 0) doc.Styles[s.ID] = s;
                }

            // ---- DocumentSheet ----
            XElement ds = root.Element(ns + "DocumentSheet");
            if (ds != null) { doc.DocumentSheet = new Sheet(); Header(ds, doc.DocumentSheet); Body(ds, doc.DocumentSheet); }

            // ---- Masters ----
            XElement masters = root.Element(ns + "Masters");
            if (masters != null)
                foreach (XElement me in masters.Elements(ns + "Master"))
                {
                    var m = new Master { ID = XmlUtil.Int(me, "ID", -1), NameU = XmlUtil.Str(me, "NameU"), Name = XmlUtil.Str(me, "Name") };
                    XElement ps = me.Element(ns + "PageSheet");
                    if (ps != null) { m.PageSheet = new Sheet(); Header(ps, m.PageSheet); Body(ps, m.PageSheet); }
                    XElement shapes = me.Element(ns + "Shapes");
                    // Master shapes start at depth 0 and share doc, so warnings about their
                    // pictures land on the same document.
                    if (shapes != null) foreach (XElement se in shapes.Elements(ns + "Shape")) m.Shapes.Add(ReadShape(se, doc, 0));
                    if (m.ID >= 0) doc.Masters[m.ID] = m;
                }

            // ---- Pages ----
            XElement pages = root.Element(ns + "Pages");
            if (pages != null)
                foreach (XElement pe in pages.Elements(ns + "Page"))
                {
                    // Name prefers Name over NameU, the reverse of what masters store separately;
                    // BackPage defaults to -1.
                    var page = new Page { ID = XmlUtil.Int(pe, "ID", -1), Name = XmlUtil.Str(pe, "Name") ?? XmlUtil.Str(pe, "NameU"), IsBackground = XmlUtil.Flag(pe, "Background"), BackPageId = XmlUtil.Int(pe, "BackPage", -1) };
                    XElement ps = pe.Element(ns + "PageSheet");
                    if (ps != null) { Header(ps, page.PageSheet); Body(ps, page.PageSheet); }
                    XElement shapes = pe.Element(ns + "Shapes");
                    if (shapes != null) foreach (XElement se in shapes.Elements(ns + "Shape")) page.Shapes.Add(ReadShape(se, doc, 0));
                    // Pages are kept in document order whatever their ID, while masters are keyed
                    // by ID.
                    doc.Pages.Add(page);
                }

            if (doc.Pages.Count == 0) doc.Warn("the drawing has no pages");
            // Link runs last, after every style, master and page has been stored.
            doc.Link();
            return doc;
        }

        // element names of sections and the section each maps to
        static readonly Dictionary<string, string> SectionNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"Geom","Geometry"},{"Char","Character"},{"Para","Paragraph"},{"Tabs","Tabs"},{"Connection","Connection"},
            {"Prop","Property"},{"User","User"},{"Layer","Layer"},{"Hyperlink","Hyperlink"},{"Field","Field"},
            {"Control","Control"},{"Act","Actions"},{"Scratch","Scratch"},{"SmartTagDef","SmartTag"},{"Reviewer","Reviewer"},
            {"Annotation","Annotation"},{"ConnectionABCD","Connection"}
        };

        /// <summary>
        /// Body ignores these children; Text, Shapes and ForeignData are read by ReadShape, and
        /// PageSheet by Read.
        /// </summary>
        static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.Ordinal)
        { "Text", "Shapes", "ForeignData", "Data1", "Data2", "Data3", "Icon", "Connects", "PageSheet" };

        /// <summary>
        /// Rows of these sections receive a name in Row.N.
        /// </summary>
        static readonly HashSet<string> NamedRows = new HashSet<string>(StringComparer.Ordinal)
        { "Prop", "User", "Hyperlink", "Act", "Control", "SmartTagDef" };

        /// <summary>
        /// Inside a Geom element, leaf children with these names become section cells instead of
        /// rows.
        /// </summary>
        static readonly HashSet<string> GeomCells = new HashSet<string>(StringComparer.Ordinal)
        { "NoFill", "NoLine", "NoShow", "NoSnap", "NoQuickDrag" };

        static void Header(XElement e, Sheet s)
        { s.ID = XmlUtil.Int(e, "ID", -1); s.NameU = XmlUtil.Str(e, "NameU"); s.Name = XmlUtil.Str(e, "Name");
          // -1 marks an attribute that is absent.
          s.LineStyleId = XmlUtil.Int(e, "LineStyle", -1); s.FillStyleId = XmlUtil.Int(e, "FillStyle", -1); s.TextStyleId = XmlUtil.Int(e, "TextStyle", -1); }

        /// <summary>
        /// The cell takes the element's text together with its Unit and F attributes.
        /// </summary>
        static Cell CellOf(XElement c) => new Cell(c.Value, XmlUtil.Str(c, "Unit"), XmlUtil.Str(c, "F"));

        /// <summary>Reads the cell / section children of a sheet element.</summary>
        static void Body(XElement e, Sheet s)
        {
            // Checks run in this order: skip, known section, cell container; a leaf child that
            // sits directly on the sheet element adds nothing.
            foreach (XElement el in e.Elements())
            {
                string n = el.Name.LocalName;
                if (Skip.Contains(n)) continue;
                if (SectionNames.TryGetValue(n, out string secName))
                {
                    // Each Geom element is its own Geometry section keyed by IX, while other
                    // section rows share one section per name under index -1; Connection and
                    // ConnectionABCD both land in Connection.
                    if (n == "Geom") ReadGeom(el, s); else ReadRow(el, s, secName, NamedRows.Contains(n));
                    continue;
                }
                if (el.HasElements)
                {
                    // a cell container (<Cell> elements) or an unknown section
                    foreach (XElement c in el.Elements())
                        if (!c.HasElements) s.Cells[c.Name.LocalName] = CellOf(c);
                }
            }
        }

        static void ReadGeom(XElement g, Sheet s)
        {
            // IX defaults to 0, and GetOrAdd merges Geom elements that share an IX into one
            // section.
            var sec = s.GetOrAdd("Geometry", XmlUtil.Int(g, "IX", 0));
            sec.Del = XmlUtil.Flag(g, "Del");
            foreach (XElement r in g.Elements())
            {
                string n = r.Name.LocalName;
                if (GeomCells.Contains(n) && !r.HasElements) sec.Cells[n] = CellOf(r);
                else
                {
                    // The row type is the element name, and a missing IX falls back to a 1-based
                    // position: a third row without IX after two rows gets 3.
                    var row = new Row { T = n, IX = XmlUtil.Int(r, "IX", sec.Rows.Count + 1), Del = XmlUtil.Flag(r, "Del") };
                    // Unlike ReadRow and Body, every child becomes a cell here, even one that has
                    // children.
                    foreach (XElement c in r.Elements()) row.Cells[c.Name.LocalName] = CellOf(c);
                    sec.Rows.Add(row);
                }
            }
        }

        static void ReadRow(XElement r, Sheet s, string secName, bool named)
        {
            var sec = s.GetOrAdd(secName, -1);
            // A missing IX falls back to a 0-based position, because the count is taken before the
            // row is added, so the first row gets 0.
            var row = new Row { IX = XmlUtil.Int(r, "IX", sec.Rows.Count), Del = XmlUtil.Flag(r, "Del") };
            // The fallback name uses the ID attribute, or else the position; a third unnamed row
            // without ID becomes "Row_2".
            if (named) row.N = XmlUtil.Str(r, "NameU") ?? XmlUtil.Str(r, "Name") ?? "Row_" + (XmlUtil.Str(r, "ID") ?? sec.Rows.Count.ToString());
            foreach (XElement c in r.Elements())
                if (!c.HasElements) row.Cells[c.Name.LocalName] = CellOf(c);
            sec.Rows.Add(row);
        }

        static Shape ReadShape(XElement e, VisioDocument doc, int depth)
        {
            XNamespace ns = e.Name.Namespace;
            var sh = new Shape();
            Header(e, sh);
            sh.Type = XmlUtil.Str(e, "Type") ?? "Shape";
            sh.MasterId = XmlUtil.Int(e, "Master", -1);
            sh.MasterShapeId = XmlUtil.Int(e, "MasterShape", -1);
            // Body skips Text, ForeignData and Shapes, which the steps below handle.
            Body(e, sh);

            XElement text = e.Element(ns + "Text");
            if (text != null) sh.Text = VsdxReader.ReadText(text);

            XElement fd = e.Element(ns + "ForeignData");
            if (fd != null)
            {
                var img = new ForeignImage { Kind = XmlUtil.Str(fd, "ForeignType") ?? "" };
                string comp = (XmlUtil.Str(fd, "CompressionType") ?? "").ToLowerInvariant();
                // CompressionType wins (jpeg→jpg, tiff→tif, anything else as written in
                // lowercase); without it, EnhMetaFile gives emf, MetaFile gives wmf, and otherwise
                // the extension is empty.
                img.Ext = comp == "jpeg" ? "jpg" : comp == "tiff" ? "tif" : comp != "" ? comp : img.Kind == "EnhMetaFile" ? "emf" : img.Kind == "MetaFile" ? "wmf" : "";
                try
                {
                    // Only the direct text nodes are joined; Convert.FromBase64String skips
                    // whitespace inside the base64 data.
                    img.Data = Convert.FromBase64String(string.Concat(fd.Nodes().OfType<XText>().Select(t => t.Value)).Trim());
                }
                catch (FormatException) { doc.Warn("embedded picture of shape " + sh.ID + " is not valid base64"); }
                // The image is attached even when decoding failed, in which case Data was never
                // set.
                sh.Foreign = img;
            }

            XElement shapes = e.Element(ns + "Shapes");
            // Children are read only while depth is below 64, so at most 65 levels are kept (depth
            // 0 through 64), and deeper shapes are dropped without a warning.
            if (shapes != null && depth < 64)
                foreach (XElement c in shapes.Elements(ns + "Shape")) { var child = ReadShape(c, doc, depth + 1); child.Parent = sh; sh.Children.Add(child); }
            return sh;
        }
    }
}
