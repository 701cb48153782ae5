/*
 * Turns a Visio 2013+ package stream into a VisioDocument model. Read indexes the ZIP entries by
 * normalized path and follows the package relationships to the document part. It then reads the
 * document tables, theme, masters, pages and docProps in that order, and calls Link on the
 * finished model. The nested Package class wraps the archive, and every part lookup goes through
 * its case-insensitive entry map, with relationship targets resolved to package paths by Combine.
 * Style sheets, sheets, masters and shapes share ReadSheetHeader and ReadSheetBody, and shapes
 * recurse into their child shapes. Errors in a theme, master or page part become document
 * warnings, while a missing document part aborts the read.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace MiriTor.Core.Formats;

/// <summary>
/// Reads VSDX/VSTX/VSSX/VSDM packages with managed ZIP and XML parsing. Parts larger than MaxPart are refused.
/// Reads the document tables (colors, fonts, style sheets, document sheet), the theme, the masters, the pages
/// with their shapes, and the docProps metadata. Cell formulas (F=) are kept verbatim in the model.
/// </summary>
public static class VsdxReader
{
    private static readonly XNamespace V = "http://schemas.microsoft.com/office/visio/2012/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PR = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// 512 &lt;&lt; 20 bytes is 512 MiB, compared against each entry's uncompressed length. Xml
    /// throws above this size, while Bytes returns null.
    /// </summary>
    private const long MaxPart = 512L << 20;

    private sealed class Package
    {
        /// <summary>
        /// Keys are entry paths with backslashes turned into slashes and the leading slash removed,
        /// compared case-insensitively. When two entries normalize to the same key, the later one
        /// replaces the earlier.
        /// </summary>
        public readonly Dictionary<string, ZipArchiveEntry> Entries = new Dictionary<string, ZipArchiveEntry>(System.StringComparer.OrdinalIgnoreCase);
        public ZipArchive Zip;
        /// <summary>
        /// Accepts a path with or without a leading slash, and returns null when no such part
        /// exists.
        /// </summary>
        public ZipArchiveEntry Entry(string path) => Entries.TryGetValue(path.TrimStart('/'), out var e) ? e : null;
        /// <summary>
        /// A missing part gives null but an oversize part throws, so callers that wrap this in
        /// try/catch turn size errors into warnings.
        /// </summary>
        public XDocument Xml(string path)
        {
            var e = Entry(path);
            if (e == null) return null;
            if (e.Length > MaxPart) throw new InvalidDataException("part " + path + " is too large");
            using var s = e.Open();
            return XmlUtil.Load(s);
        }
        /// <summary>
        /// Unlike Xml, an oversize part comes back as null rather than an exception, which
        /// ReadForeign then reports as missing data.
        /// </summary>
        public byte[] Bytes(string path)
        {
            var e = Entry(path);
            if (e == null || e.Length > MaxPart) return null;
            using var s = e.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
        /// <summary>
        /// The rels path is built from the part's folder: "visio/pages/page1.xml" gives
        /// "visio/pages/_rels/page1.xml.rels", and the empty part name gives the package-level
        /// "_rels/.rels". Each Id maps to its Type and to the target resolved against that folder.
        /// A missing rels part yields an empty map.
        /// </summary>
        public Dictionary<string, KeyValuePair<string, string>> Rels(string part)
        {
            var dir = Dir(part);
            var rels = new Dictionary<string, KeyValuePair<string, string>>(System.StringComparer.Ordinal);
            var relPath = (dir.Length > 0 ? dir + "/" : "") + "_rels/" + FileName(part) + ".rels";
            var x = Xml(relPath);
            if (x?.Root == null) return rels;
            foreach (var e in x.Root.Elements(PR + "Relationship"))
            {
                var id   = (string)e.Attribute("Id");
                var type = (string)e.Attribute("Type") ?? "";
                var tgt  = (string)e.Attribute("Target") ?? "";
                // Relationships without an Id, or those pointing outside the package, are dropped,
                // so lookups by their ids fail.
                if (id == null || (string)e.Attribute("TargetMode") == "External") continue;
                rels[id] = new KeyValuePair<string, string>(type, Combine(dir, tgt));
            }
            return rels;
        }
    }

    private static string Dir(string part)
    {
        int i = part.LastIndexOf('/');
        return i < 0 ? "" : part.Substring(0, i);
    }
    private static string FileName(string part)
    {
        int i = part.LastIndexOf('/');
        return i < 0 ? part : part.Substring(i + 1);
    }
    /// <summary>
    /// Resolves a relationship target against the source part's folder, treating backslashes as
    /// slashes, and a leading slash makes the target package-absolute. For example, dir
    /// "visio/pages" with target "../media/image1.png" pops "pages" and yields
    /// "visio/media/image1.png". Extra ".." segments at the root are ignored rather than climbing
    /// above it.
    /// </summary>
    private static string Combine(string dir, string target)
    {
        target = target.Replace('\\', '/');
        var stack = new List<string>();
        if (!target.StartsWith("/") && dir.Length > 0) stack.AddRange(dir.Split('/'));
        foreach (var seg in target.TrimStart('/').Split('/'))
        {
            if (seg == "" || seg == ".") continue;
            if (seg == "..") { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); continue; }
            stack.Add(seg);
        }
        return string.Join("/", stack);
    }

    /// <summary>Reads a VSDX/VSTX/VSSX package. path is for diagnostics and the format label.</summary>
    public static VisioDocument Read(Stream stream, string path)
    {
        // The default label covers .vsdx and any other extension; the variants below are chosen by
        // file extension only, never by content.
        var doc = new VisioDocument { FilePath = path, Format = "VSDX (Visio 2013+)" };
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        if (ext == ".vssx" || ext == ".vssm") doc.Format = "VSSX (Visio 2013+ stencil)";
        else if (ext == ".vstx" || ext == ".vstm") doc.Format = "VSTX (Visio 2013+ template)";
        else if (ext == ".vsdm") doc.Format = "VSDM (Visio 2013+, with macros)";

        // leaveOpen is true, so disposing the archive leaves the caller's stream open.
        var pkg = new Package { Zip = new ZipArchive(stream, ZipArchiveMode.Read, true) };
        using (pkg.Zip)
        {
            foreach (var e in pkg.Zip.Entries)
                pkg.Entries[e.FullName.Replace('\\', '/').TrimStart('/')] = e;
            Log.D("vsdx", pkg.Entries.Count + " parts");

            // The package-level relationships locate the main document by a type ending in
            // "/document". If none resolves to an existing entry, the conventional path is tried
            // instead.
            var docPart = pkg.Rels("")
                .Values.Where(r => r.Key.EndsWith("/document"))
                .Select(r => r.Value).FirstOrDefault();
            if (docPart == null || pkg.Entry(docPart) == null) docPart = "visio/document.xml";
            var docXml = pkg.Xml(docPart);
            // A missing or unparsable root document aborts the read, unlike the theme, masters and
            // pages below, which are optional or guarded.
            if (docXml?.Root == null) throw new InvalidDataException("the package has no Visio document part");
            ReadDocument(docXml.Root, doc);

            // The document part's relationships map each part type to its target; only the pages
            // part has a default location when no relationship names it.
            var docRels = pkg.Rels(docPart);
            // Returns the first relationship target whose type ends in the suffix, for example
            // "/masters", or null when the document lists none.
            string Find(string suffix) => docRels.Values.Where(r => r.Key.EndsWith(suffix)).Select(r => r.Value).FirstOrDefault();

            var themePart = Find("/theme");
            if (themePart != null)
            {
                try { var tx = pkg.Xml(themePart); if (tx != null) doc.Theme = Theme.Parse(tx); }
                catch (System.Exception ex) { doc.Warn("theme not read: " + ex.Message); }
            }
            var mastersPart = Find("/masters");
            if (mastersPart != null) ReadMasters(pkg, mastersPart, doc);

            var pagesPart = Find("/pages") ?? "visio/pages/pages.xml";
            ReadPages(pkg, pagesPart, doc);
            ReadProps(pkg, doc);
        }
        // Link runs after the archive is disposed, once the tables, masters and pages have all
        // been loaded into the model.
        doc.Link();
        return doc;
    }

    // ------------------- document-level tables -------------------
    private static void ReadDocument(XElement root, VisioDocument doc)
    {
        // Colour entries with a negative index, or with an RGB value that ParseHex rejects, are
        // skipped. A repeated IX overwrites the earlier colour.
        var colors = root.Element(V + "Colors");
        if (colors != null)
            foreach (var c in colors.Elements(V + "ColorEntry"))
            {
                int ix = XmlUtil.Int(c, "IX", -1);
                var rgb = ParseHex(XmlUtil.Str(c, "RGB"));
                if (ix >= 0 && rgb != null) doc.Colors[ix] = rgb.Value;
            }
        var faces = root.Element(V + "FaceNames");
        if (faces != null)
            foreach (var f in faces.Elements(V + "FaceName"))
            {
                int id = XmlUtil.Int(f, "ID", -1);
                // Fonts prefer NameU over Name. Faces lacking both names, or lacking a
                // non-negative ID, are dropped.
                var n = XmlUtil.Str(f, "NameU") ?? XmlUtil.Str(f, "Name");
                if (id >= 0 && n != null) doc.Fonts[id] = n;
            }
        var styles = root.Element(V + "StyleSheets");
        if (styles != null)
            foreach (var s in styles.Elements(V + "StyleSheet"))
            {
                var st = new StyleSheet();
                ReadSheetHeader(s, st);
                ReadSheetBody(s, st, null, null);
                // style sheets without a valid ID are skipped.
                if (st.ID >= 0) doc.Styles[st.ID] = st;
            }
        var docSheet = root.Element(V + "DocumentSheet");
        if (docSheet != null)
        {
            // The document sheet is created only when the element is present; otherwise
            // DocumentSheet keeps its default.
            doc.DocumentSheet = new Sheet();
            ReadSheetHeader(docSheet, doc.DocumentSheet);
            ReadSheetBody(docSheet, doc.DocumentSheet, null, null);
        }
    }

    /// <summary>
    /// Registers masters by ID in doc.Masters. A master with a negative ID is read but not
    /// registered, and a repeated ID replaces the earlier master. Master shapes are read at depth 0
    /// with their own content part's relationships, so embedded media resolves relative to that
    /// part.
    /// </summary>
    private static void ReadMasters(Package pkg, string part, VisioDocument doc)
    {
        var x = pkg.Xml(part);
        if (x?.Root == null) return;
        // Each master's shapes live in their own part, reached through the masters part's relationships.
        var rels = pkg.Rels(part);
        foreach (var m in x.Root.Elements(V + "Master"))
        {
            var master = new Master { ID = XmlUtil.Int(m, "ID", -1), NameU = XmlUtil.Str(m, "NameU"), Name = XmlUtil.Str(m, "Name") };
            var ps = m.Element(V + "PageSheet");
            if (ps != null) { master.PageSheet = new Sheet(); ReadSheetHeader(ps, master.PageSheet); ReadSheetBody(ps, master.PageSheet, null, null); }
            var contentRel = XmlUtil.Str(m.Element(V + "Rel"), R + "id");
            if (contentRel != null && rels.TryGetValue(contentRel, out var tgt))
                try
                {
                    var c = pkg.Xml(tgt.Value);
                    var mshapes = c?.Root?.Element(V + "Shapes");
                    if (mshapes != null)
                    {
                        var shapeRels = pkg.Rels(tgt.Value);
                        foreach (var s in mshapes.Elements(V + "Shape")) master.Shapes.Add(ReadShape(s, pkg, shapeRels, doc, 0));
                    }
                }
                catch (System.Exception ex) { doc.Warn("master " + master.DisplayName + " not read: " + ex.Message); }
            // A master whose content failed part-way is still registered, keeping the shapes read
            // before the error.
            if (master.ID >= 0) doc.Masters[master.ID] = master;
        }
        Log.D("vsdx", doc.Masters.Count + " masters");
    }

    /// <summary>
    /// Pages are appended in pages-part order whatever their ID, so pages with negative or
    /// duplicate IDs are kept. BackPageId stays -1 when no background page is named.
    /// </summary>
    private static void ReadPages(Package pkg, string part, VisioDocument doc)
    {
        var x = pkg.Xml(part);
        if (x?.Root == null) { doc.Warn("no pages part"); return; }
        var rels = pkg.Rels(part);
        foreach (var pe in x.Root.Elements(V + "Page"))
        {
            // Page names prefer Name over NameU, which is the reverse of the font table's
            // preference.
            var page = new Page
            {
                ID = XmlUtil.Int(pe, "ID", -1),
                Name = XmlUtil.Str(pe, "Name") ?? XmlUtil.Str(pe, "NameU"),
                IsBackground = XmlUtil.Flag(pe, "Background"),
                BackPageId = XmlUtil.Int(pe, "BackPage", -1)
            };
            var ps = pe.Element(V + "PageSheet");
            // page.PageSheet is filled in place rather than replaced with a new Sheet, as masters
            // do.
            if (ps != null) { ReadSheetHeader(ps, page.PageSheet); ReadSheetBody(ps, page.PageSheet, null, null); }
            var contentRel = XmlUtil.Str(pe.Element(V + "Rel"), R + "id");
            if (contentRel != null && rels.TryGetValue(contentRel, out var tgt))
                try
                {
                    var content = pkg.Xml(tgt.Value);
                    var shapesEl = content?.Root?.Element(V + "Shapes");
                    if (shapesEl != null)
                    {
                        var shapeRels = pkg.Rels(tgt.Value);
                        foreach (var s in shapesEl.Elements(V + "Shape")) page.Shapes.Add(ReadShape(s, pkg, shapeRels, doc, 0));
                    }
                }
                catch (System.Exception ex) { doc.Warn("page " + page.Name + " not read: " + ex.Message); }
            doc.Pages.Add(page);
        }
        Log.D("vsdx", doc.Pages.Count + " pages");
    }

    /// <summary>
    /// Copies every non-empty element of core.xml, keyed by local name so namespace prefixes are
    /// dropped. It then copies four named elements from app.xml, which overwrite any core entry
    /// with the same name. Any failure is logged at debug level only, and properties read up to
    /// that point are kept.
    /// </summary>
    private static void ReadProps(Package pkg, VisioDocument doc)
    {
        try
        {
            var core = pkg.Xml("docProps/core.xml");
            if (core?.Root != null)
                foreach (var e in core.Root.Elements())
                {
                    var v = e.Value.Trim();
                    if (v.Length > 0) doc.Properties[e.Name.LocalName] = v;
                }
            var app = pkg.Xml("docProps/app.xml");
            if (app?.Root != null)
                foreach (var n in new[] { "Application", "AppVersion", "Company", "Manager" })
                {
                    var e = app.Root.Elements().FirstOrDefault(x => x.Name.LocalName == n);
                    if (e != null && e.Value.Trim().Length > 0) doc.Properties[n] = e.Value.Trim();
                }
        }
        catch (System.Exception ex) { Log.D("vsdx", "doc props: " + ex.Message); }
    }

    /// <summary>
    /// Missing or non-integer attributes become -1 for the ID and the style references, and null
    /// for the names.
    /// </summary>
    private static void ReadSheetHeader(XElement e, Sheet s)
    {
        s.ID = XmlUtil.Int(e, "ID", -1);
        s.NameU = XmlUtil.Str(e, "NameU");
        s.Name = XmlUtil.Str(e, "Name");
        s.LineStyleId = XmlUtil.Int(e, "LineStyle", -1);
        s.FillStyleId = XmlUtil.Int(e, "FillStyle", -1);
        s.TextStyleId = XmlUtil.Int(e, "TextStyle", -1);
    }

    /// <summary>
    /// Only child elements in the Visio namespace are considered. Nameless cells are dropped, and a
    /// repeated cell name keeps the last value. Rows are reached only through sections.
    /// </summary>
    private static void ReadSheetBody(XElement e, Sheet s, Package pkg, Dictionary<string, KeyValuePair<string, string>> rels)
    {
        foreach (var c in e.Elements())
        {
            if (c.Name.Namespace != V) continue;
            switch (c.Name.LocalName)
            {
                case "Cell":
                    var n = XmlUtil.Str(c, "N");
                    if (n != null) s.Cells[n] = ReadCell(c);
                    break;
                case "Section":
                    ReadSection(c, s);
                    break;
            }
        }
    }

    private static Cell ReadCell(XElement c)
    {
        // A missing V attribute becomes the empty string, while a missing U or F stays null, so an
        // absent formula can be told apart from an empty one.
        return new Cell(XmlUtil.Str(c, "V") ?? "", XmlUtil.Str(c, "U"), XmlUtil.Str(c, "F"));
    }

    private static void ReadSection(XElement c, Sheet s)
    {
        var name = XmlUtil.Str(c, "N");
        if (name == null) return;
        // Only Geometry sections carry an index, defaulting to 0, so that a sheet can hold several
        // of them; every other section uses -1.
        int ix = name == "Geometry" ? XmlUtil.Int(c, "IX", 0) : -1;
        var sec = s.GetOrAdd(name, ix);
        // Del flags on sections and rows are recorded here, not applied.
        sec.Del = XmlUtil.Flag(c, "Del");
        foreach (var k in c.Elements())
        {
            if (k.Name == V + "Cell")
            {
                var n = XmlUtil.Str(k, "N");
                if (n != null) sec.Cells[n] = ReadCell(k);
            }
            else if (k.Name == V + "Row")
            {
                var row = new Row { T = XmlUtil.Str(k, "T"), N = XmlUtil.Str(k, "N"), IX = XmlUtil.Int(k, "IX", -1), Del = XmlUtil.Flag(k, "Del") };
                // A row with neither N nor IX takes its position as its index; for example, an
                // unnamed row that follows two rows gets IX 2.
                if (row.N == null && row.IX < 0) row.IX = sec.Rows.Count;
                foreach (var cc in k.Elements(V + "Cell"))
                {
                    var n = XmlUtil.Str(cc, "N");
                    if (n != null) row.Cells[n] = ReadCell(cc);
                }
                sec.Rows.Add(row);
            }
        }
    }

    /// <summary>
    /// Reads the header, type, master references and cells, then the text, foreign data and child
    /// shapes. Type defaults to "Shape" and both master references to -1. Children reuse the
    /// containing part's relationship map and get Parent set to this shape.
    /// </summary>
    private static Shape ReadShape(XElement e, Package pkg, Dictionary<string, KeyValuePair<string, string>> rels, VisioDocument doc, int depth)
    {
        var s = new Shape();
        ReadSheetHeader(e, s);
        s.Type = XmlUtil.Str(e, "Type") ?? "Shape";
        s.MasterId = XmlUtil.Int(e, "Master", -1);
        s.MasterShapeId = XmlUtil.Int(e, "MasterShape", -1);
        ReadSheetBody(e, s, pkg, rels);

        var txt = e.Element(V + "Text");
        if (txt != null) s.Text = ReadText(txt);
        var fd = e.Element(V + "ForeignData");
        if (fd != null) s.Foreign = ReadForeign(fd, pkg, rels, doc);

        var kids = e.Element(V + "Shapes");
        // Recursion is bounded: a shape at depth 64 keeps no children, so any deeper nesting is
        // dropped.
        if (kids != null && depth < 64)
            foreach (var k in kids.Elements(V + "Shape"))
            {
                var c = ReadShape(k, pkg, rels, doc, depth + 1);
                c.Parent = s;
                s.Children.Add(c);
            }
        return s;
    }

    /// <summary>
    /// A Text element is a sequence of character/paragraph/field runs; the text is not a leaf. Text switches
    /// formatting with cp/pp runs and fld fields mid-span, so flattening with InnerText loses presentation
    /// information. Each span records the cp/pp index in effect where it appears.
    /// </summary>
    internal static TextBody ReadText(XElement e)
    {
        var tb = new TextBody();
        // cp and pp start at 0 and persist until the next marker. For example, "A<cp IX="1"/>B"
        // gives run A with Cp 0 and run B with Cp 1. Empty text nodes add no run.
        int cp = 0, pp = 0;
        foreach (var node in e.Nodes())
        {
            if (node is XText t)
            {
                if (t.Value.Length > 0) tb.Runs.Add(new TextRun { Text = t.Value, Cp = cp, Pp = pp });
            }
            else if (node is XElement el)
            {
                switch (el.Name.LocalName)
                {
                    case "cp": cp = XmlUtil.Int(el, "IX", 0); break;
                    case "pp": pp = XmlUtil.Int(el, "IX", 0); break;
                    // A field adds its inner text as one run, carrying its IX in Fld. Markers
                    // without an IX default to 0.
                    case "fld": tb.Runs.Add(new TextRun { Text = el.Value, Cp = cp, Pp = pp, Fld = XmlUtil.Int(el, "IX", 0) }); break;
                }
            }
        }
        return tb;
    }

    /// <summary>
    /// Loads embedded media bytes through the containing part's relationships and derives a file
    /// extension. Data stays null, with a warning, when the relationship or part is missing or the
    /// part exceeds MaxPart.
    /// </summary>
    private static ForeignImage ReadForeign(XElement fd, Package pkg, Dictionary<string, KeyValuePair<string, string>> rels, VisioDocument doc)
    {
        var f = new ForeignImage { Kind = XmlUtil.Str(fd, "ForeignType") ?? "" };
        // The compression type is lowercased, so a "PNG" compression on a part named ".bin" yields
        // the extension "png".
        var comp = (XmlUtil.Str(fd, "CompressionType") ?? "").ToLowerInvariant();
        var rel = XmlUtil.Str(fd.Element(V + "Rel"), R + "id");
        if (rel != null && rels != null && rels.TryGetValue(rel, out var tgt))
        {
            f.Data = pkg.Bytes(tgt.Value);
            f.Ext = Path.GetExtension(tgt.Value).TrimStart('.').ToLowerInvariant();
        }
        // no recognized extension on embedded media: derive it from the declared compression
        // type and, for vector containers, from the object kind.
        if (f.Ext == "" || f.Ext == "bin")
            f.Ext = comp == "jpeg" ? "jpg" : comp != "" ? comp
                  : f.Kind == "EnhMetaFile" ? "emf" : f.Kind == "MetaFile" ? "wmf" : f.Ext;
        // jpeg and tiff are shortened to jpg and tif whether they came from the part name or from
        // the compression type.
        if (f.Ext == "jpeg") f.Ext = "jpg";
        if (f.Ext == "tiff") f.Ext = "tif";
        if (f.Data == null) doc.Warn("embedded " + (f.Kind == "" ? "object" : f.Kind) + " has no data");
        return f;
    }

    // ------------------- colour -------------------

    /// <summary>Parses a Visio color string ("#RRGGBB") into an opaque Color; anything else yields null.</summary>
    internal static System.Drawing.Color? ParseHex(string v)
    {
        if (string.IsNullOrEmpty(v) || v[0] != '#' || v.Length < 7) return null;
        // Only the first six hex digits are read, so longer strings still parse. For example,
        // "#FF8000" gives 0xFF8000, whose zero alpha byte the outer FromArgb replaces with 255.
        if (int.TryParse(v.Substring(1, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int c))
            return System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(c));
        return null;
    }
}
