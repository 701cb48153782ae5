/*
 * Writes test fixtures in three formats and returns each file's path so calls nest inside test
 * expressions. .vsdx packages are assembled from XML string helpers (Cells, Row, Rect, Line) into
 * page parts, joined by relationship parts and zipped. .vsd files are built bottom up: chunks make
 * up the page's shape stream, pointer lists point at streams written earlier, a header points at
 * the last list, and Compound wraps the whole VisioDocument stream in a compound file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace MiriTor.Tests
{
    /// <summary>Writes small drawings of each format for the tests: .vsdx packages, .vdx XML and .vsd compound files.</summary>
    internal static class Drawings
    {
        public static string TempDir()
        {
            // A fresh GUID folder under the temp path per call, so tests never share files.
            var d = Path.Combine(Path.GetTempPath(), "miritor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// The round-trip format with the invariant culture always writes '.' as the decimal
        /// separator and keeps full precision.
        /// </summary>
        static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>Cells of a .vsdx sheet: name, value pairs.</summary>
        public static string Cells(params object[] nameValue)
        {
            // Items are read in pairs; an odd trailing item is ignored. Doubles go through N,
            // while ints and strings use their default ToString, so pass 0.0 rather than 0 where a
            // double is meant.
            var sb = new StringBuilder();
            for (int i = 0; i + 1 < nameValue.Length; i += 2)
                sb.Append("<Cell N=\"" + nameValue[i] + "\" V=\"" + (nameValue[i + 1] is double d ? N(d) : nameValue[i + 1]) + "\"/>");
            return sb.ToString();
        }

        /// <summary>A rectangle shape of a .vsdx page: pin at its centre, the geometry of its frame.</summary>
        public static string Rect(int id, double pinX, double pinY, double w, double h, string more = "", string text = null, string children = null) =>
            "<Shape ID=\"" + id + "\" Type=\"" + (children != null ? "Group" : "Shape") + "\">" + Cells("PinX", pinX, "PinY", pinY, "Width", w, "Height", h) + more +
            "<Section N=\"Geometry\" IX=\"0\">" + Row("RelMoveTo", 1, 0, 0) + Row("RelLineTo", 2, 1, 0) + Row("RelLineTo", 3, 1, 1) + Row("RelLineTo", 4, 0, 1) + Row("RelLineTo", 5, 0, 0) + "</Section>" +
            (text != null ? "<Text>" + text + "</Text>" : "") + (children != null ? "<Shapes>" + children + "</Shapes>" : "") + "</Shape>";

        /// <summary>
        /// Rect builds its unit-square frame from five of these rows with relative coordinates
        /// (0,0)→(1,0)→(1,1)→(0,1)→(0,0), which scale with the shape's Width and Height.
        /// </summary>
        public static string Row(string t, int ix, double x, double y) => "<Row T=\"" + t + "\" IX=\"" + ix + "\">" + Cells("X", x, "Y", y) + "</Row>";

        /// <summary>A line from (x0, y0) to (x1, y1) on the page, as a 1-D shape.</summary>
        public static string Line(int id, double x0, double y0, double x1, double y1, string more = "")
        {
            // Pin at the midpoint, width equal to the length, angle in radians from Atan2.
            // Example: (0,0)→(3,4) gives length 5, pin (1.5, 2) and angle ≈ 0.927. The geometry
            // then runs along the local x axis from 0 to the length.
            double len = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            return "<Shape ID=\"" + id + "\" Type=\"Shape\">" + Cells("PinX", (x0 + x1) / 2, "PinY", (y0 + y1) / 2, "Width", len, "Height", 0.0, "Angle", Math.Atan2(y1 - y0, x1 - x0),
                "BeginX", x0, "BeginY", y0, "EndX", x1, "EndY", y1) + more +
                "<Section N=\"Geometry\" IX=\"0\">" + Cells("NoFill", 1) + Row("MoveTo", 1, 0, 0) + Row("LineTo", 2, len, 0) + "</Section></Shape>";
        }

        /// <summary>
        /// Raw XML fragments: attributes of the Page element, cells of its PageSheet, and the
        /// shapes of its page part.
        /// </summary>
        public sealed class PageSpec
        {
            public string Attributes = "", Sheet = "", Shapes = "";
            public PageSpec(string attributes, string sheet, string shapes) { Attributes = attributes; Sheet = sheet; Shapes = shapes; }
        }

        const string Ns = "xmlns=\"http://schemas.microsoft.com/office/visio/2012/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
        const string RelType = "http://schemas.microsoft.com/visio/2010/relationships/";

        /// <summary>
        /// Ids run rId1, rId2… in pair order; Vsdx relies on this to match page i to rId(i+1).
        /// </summary>
        static string Rels(params string[] typeTarget)
        {
            var sb = new StringBuilder("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            for (int i = 0; i + 1 < typeTarget.Length; i += 2)
                sb.Append("<Relationship Id=\"rId" + (i / 2 + 1) + "\" Type=\"" + typeTarget[i] + "\" Target=\"" + typeTarget[i + 1] + "\"/>");
            return sb.Append("</Relationships>").ToString();
        }

        /// <summary>A .vsdx package with the given pages, one master (ID 2) with shape 5, styles 0 and 1, and the theme.</summary>
        public static string Vsdx(string file, string masterShapes, string theme, params PageSpec[] pages)
        {
            // Parts are keyed by their path in the zip. A null value, such as a null theme, skips
            // that entry while its relationship remains.
            var parts = new Dictionary<string, string>
            {
                ["_rels/.rels"] = Rels("http://schemas.microsoft.com/visio/2010/relationships/document", "visio/document.xml"),
                ["visio/document.xml"] = "<VisioDocument " + Ns + "><FaceNames><FaceName ID=\"1\" NameU=\"Arial\"/></FaceNames><StyleSheets>" +
                    "<StyleSheet ID=\"0\" NameU=\"No Style\">" + Cells("LineWeight", 0.01, "LineColor", "#000000", "LinePattern", 1, "FillForegnd", "#ffffff", "FillPattern", 1, "VerticalAlign", 1) + "</StyleSheet>" +
                    "<StyleSheet ID=\"1\" NameU=\"Normal\" LineStyle=\"0\" FillStyle=\"0\" TextStyle=\"0\"/></StyleSheets></VisioDocument>",
                ["visio/_rels/document.xml.rels"] = Rels(RelType + "masters", "masters/masters.xml", RelType + "pages", "pages/pages.xml",
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/theme", "theme/theme1.xml"),
                ["visio/masters/masters.xml"] = "<Masters " + Ns + "><Master ID=\"2\" NameU=\"Box\" Name=\"Box\"><Rel r:id=\"rId1\"/></Master></Masters>",
                ["visio/masters/_rels/masters.xml.rels"] = Rels(RelType + "master", "master1.xml"),
                ["visio/masters/master1.xml"] = "<MasterContents " + Ns + "><Shapes>" + masterShapes + "</Shapes></MasterContents>",
                ["visio/theme/theme1.xml"] = theme,
            };
            var list = new StringBuilder("<Pages " + Ns + ">");
            var rels = new List<string>();
            // Each page adds a Page entry, a relationship pair and its own page part, so indexes
            // stay aligned across all three.
            for (int i = 0; i < pages.Length; i++)
            {
                list.Append("<Page " + pages[i].Attributes + "><PageSheet>" + pages[i].Sheet + "</PageSheet><Rel r:id=\"rId" + (i + 1) + "\"/></Page>");
                rels.Add(RelType + "page"); rels.Add("page" + (i + 1) + ".xml");
                parts["visio/pages/page" + (i + 1) + ".xml"] = "<PageContents " + Ns + "><Shapes>" + pages[i].Shapes + "</Shapes></PageContents>";
            }
            parts["visio/pages/pages.xml"] = list.Append("</Pages>").ToString();
            parts["visio/pages/_rels/pages.xml.rels"] = Rels(rels.ToArray());
            // UTF-8 without a byte-order mark.
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
                foreach (var kv in parts.Where(p => p.Value != null))
                    using (var w = new StreamWriter(zip.CreateEntry(kv.Key).Open(), new UTF8Encoding(false)))
                        w.Write(kv.Value);
            return file;
        }

        /// <summary>One page of the given size holding the shapes.</summary>
        public static string Vsdx(string file, double width, double height, string shapes, string pageCells = "") =>
            Vsdx(file, Rect(5, 1, 0.5, 2, 1, Cells("FillForegnd", "#00ff00")), Theme(), new PageSpec("ID=\"0\" Name=\"Page-1\"", Cells("PageWidth", width, "PageHeight", height) + pageCells, shapes));

        /// <summary>A theme: a colour scheme with one variation, Calibri, a solid and a gradient fill, one
        /// line and one connector line, one variation style scheme.</summary>
        public static string Theme() =>
            "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:vt=\"http://schemas.microsoft.com/office/visio/2012/theme\"><a:themeElements>" +
            "<a:clrScheme name=\"T\"><a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1><a:dk2><a:srgbClr val=\"44546A\"/></a:dk2><a:lt2><a:srgbClr val=\"E7E6E6\"/></a:lt2>" +
            "<a:accent1><a:srgbClr val=\"4472C4\"/></a:accent1><a:accent2><a:srgbClr val=\"ED7D31\"/></a:accent2><a:accent3><a:srgbClr val=\"A5A5A5\"/></a:accent3>" +
            "<a:accent4><a:srgbClr val=\"FFC000\"/></a:accent4><a:accent5><a:srgbClr val=\"5B9BD5\"/></a:accent5><a:accent6><a:srgbClr val=\"70AD47\"/></a:accent6>" +
            "<a:extLst><a:ext uri=\"1\"><vt:bkgnd><a:srgbClr val=\"FEFEFE\"/></vt:bkgnd></a:ext><a:ext uri=\"2\"><vt:variationClrSchemeLst><vt:variationClrScheme>" +
            string.Concat(new[] { "C00000", "00B050", "0070C0", "7030A0", "FFFF00", "00FFFF", "FF00FF" }.Select((c, i) => "<vt:varColor" + (i + 1) + "><a:srgbClr val=\"" + c + "\"/></vt:varColor" + (i + 1) + ">")) +
            "</vt:variationClrScheme></vt:variationClrSchemeLst></a:ext></a:extLst></a:clrScheme>" +
            "<a:fontScheme name=\"T\"><a:minorFont><a:latin typeface=\"Calibri\"/></a:minorFont></a:fontScheme>" +
            "<a:fmtScheme name=\"T\"><a:fillStyleLst><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>" +
            "<a:gradFill><a:gsLst><a:gs pos=\"0\"><a:schemeClr val=\"phClr\"/></a:gs><a:gs pos=\"100000\"><a:schemeClr val=\"phClr\"><a:tint val=\"40000\"/></a:schemeClr></a:gs></a:gsLst><a:lin ang=\"5400000\"/></a:gradFill></a:fillStyleLst>" +
            "<a:lnStyleLst><a:ln w=\"12700\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill><a:prstDash val=\"solid\"/></a:ln></a:lnStyleLst>" +
            "<a:extLst><a:ext uri=\"3\"><vt:fmtConnectorScheme><a:lnStyleLst><a:ln w=\"25400\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln></a:lnStyleLst></vt:fmtConnectorScheme></a:ext>" +
            "<a:ext uri=\"4\"><vt:variationStyleSchemeLst><vt:variationStyleScheme><vt:varStyle fillIdx=\"2\" lineIdx=\"1\" effectIdx=\"0\" fontIdx=\"1\"/></vt:variationStyleScheme></vt:variationStyleSchemeLst></a:ext></a:extLst>" +
            "</a:fmtScheme></a:themeElements></a:theme>";

        /// <summary>A .vdx drawing: one page with one rectangle with a red fill and text.</summary>
        public static string Vdx(string file)
        {
            // Legacy XML layout: a 6 × 4 page named Plan with shape 7 at pin (2, 1.5), sized 2 ×
            // 1, a red fill, three geometry rows, a Cost property of 12 and the text "Hello vdx".
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><VisioDocument xmlns=\"http://schemas.microsoft.com/visio/2003/core\">" +
                "<Colors><ColorEntry IX=\"0\" RGB=\"#000000\"/></Colors><Pages><Page ID=\"0\" Name=\"Plan\"><PageSheet><PageProps><PageWidth>6</PageWidth><PageHeight>4</PageHeight></PageProps></PageSheet>" +
                "<Shapes><Shape ID=\"7\" Type=\"Shape\"><XForm><PinX>2</PinX><PinY>1.5</PinY><Width>2</Width><Height>1</Height></XForm><Fill><FillForegnd>#ff0000</FillForegnd></Fill>" +
                "<Geom IX=\"0\"><MoveTo IX=\"1\"><X>0</X><Y>0</Y></MoveTo><LineTo IX=\"2\"><X>2</X><Y>0</Y></LineTo><LineTo IX=\"3\"><X>2</X><Y>1</Y></LineTo></Geom>" +
                "<Prop NameU=\"Cost\"><Label>Cost</Label><Value>12</Value></Prop><Text>Hello vdx</Text></Shape></Shapes></Page></Pages></VisioDocument>");
            return file;
        }

        // ------------------------------------------------------------------ .vsd

        /// <summary>A chunk of a .vsd chunk stream: 19-byte header, then the body.</summary>
        static byte[] Chunk(uint type, uint id, byte[] body)
        {
            // Type sits at offset 0, ID at 4 and body length at 12; the other header bytes stay
            // zero.
            var b = new byte[19 + body.Length];
            BitConverter.GetBytes(type).CopyTo(b, 0);
            BitConverter.GetBytes(id).CopyTo(b, 4);
            BitConverter.GetBytes((uint)body.Length).CopyTo(b, 12);
            body.CopyTo(b, 19);
            return b;
        }

        /// <summary>A record body of doubles at 9-byte strides from offset 1, padded to length.</summary>
        static byte[] Doubles(int length, params double[] values)
        {
            // Value i lands at 1 + 9i. For example, Doubles(19, 0, 0) fills 1–8 and 10–17, and the
            // seven values of the xform end at byte 62 of 65.
            var b = new byte[length];
            for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(b, 1 + 9 * i);
            return b;
        }

        /// <summary>A Visio 2003 (version 11) .vsd: one page 8 × 5 drawing units at 1 : drawingScale, holding shape 1, a
        /// rectangle at pin (3, 2), 2 × 1, filled blue, with the text "Hello vsd". Below version 11 (Visio 2000) the fill
        /// is palette index 4 alone and the text ANSI, "Hello vsd " and a field of value 2.5.</summary>
        public static string Vsd(string file, int version = 11, double drawingScale = 1)
        {
            // Six 4-byte slots are set to uint.MaxValue, and then the first is reset to 0.
            var shape = new byte[54];
            foreach (int off in new[] { 10, 18, 26, 34, 42, 50 }) BitConverter.GetBytes(uint.MaxValue).CopyTo(shape, off);
            BitConverter.GetBytes(0u).CopyTo(shape, 10);
            // The first four values are the pin (3, 2) and the size 2 × 1 from the summary.
            var xform = Doubles(65, 3, 2, 2, 1, 1, 0.5, 0);
            var fill = new byte[22]; fill[10] = 1;
            var text = new byte[8].Concat(Encoding.Unicode.GetBytes("Hello vsd\0")).ToArray();
            var field = new byte[0];
            // Version 11 and later set byte 3 of the fill; earlier versions carry only the palette
            // index in byte 0.
            if (version >= 11) fill[3] = 255;
            else
            {
                fill[0] = 4;
                // CliTests expects this page's text to read "Hello vsd 2.5", which combines this
                // ANSI text with the field chunk's value.
                text = new byte[8].Concat(Encoding.ASCII.GetBytes("Hello vsd \x1e\0")).ToArray();
                var value = new byte[16];
                BitConverter.GetBytes(2.5).CopyTo(value, 8);
                field = Chunk(161, 1, value);
            }
            // The closed path (0,0)→(2,0)→(2,1)→(0,1)→(0,0) matches the 2 × 1 shape. For version
            // 11 and later, field is empty and adds nothing.
            var shapes = Concat(Chunk(72, 1, shape), Chunk(155, 1, xform), Chunk(134, 1, fill), Chunk(137, 0, new byte[] { 0 }),
                Chunk(138, 1, Doubles(19, 0, 0)), Chunk(139, 2, Doubles(19, 2, 0)), Chunk(139, 3, Doubles(19, 2, 1)), Chunk(139, 4, Doubles(19, 0, 1)), Chunk(139, 5, Doubles(19, 0, 0)),
                field, Chunk(14, 1, text));
            // The page is 8 × 5, and the last value is drawingScale.
            var props = Chunk(146, 0, Doubles(55, 8, 5, 0, 0, 1, drawingScale));

            // VisioDocument stream: header, then the streams, then the pointer streams that reach them.
            var s = new List<byte>(new byte[64]);
            // Appends data and returns the offset it starts at. The 64 zero bytes reserved first
            // become the header.
            int Put(byte[] data) { int at = s.Count; s.AddRange(data); return at; }
            // Values come in fours: type, offset, length and format. Each entry puts the type at
            // 0, the offset at 8, the length at 12 and the format as a ushort at 16.
            byte[] Ptrs(params uint[] typeOffsetLengthFormat)
            {
                // The pointer list sits at offset 4, right after its own offset: count, a reserved word, 18-byte entries.
                var b = new List<byte>(BitConverter.GetBytes(4u));
                b.AddRange(BitConverter.GetBytes((uint)(typeOffsetLengthFormat.Length / 4)));
                b.AddRange(new byte[4]);
                for (int i = 0; i < typeOffsetLengthFormat.Length; i += 4)
                {
                    var e = new byte[18];
                    BitConverter.GetBytes(typeOffsetLengthFormat[i]).CopyTo(e, 0);
                    BitConverter.GetBytes(typeOffsetLengthFormat[i + 1]).CopyTo(e, 8);
                    BitConverter.GetBytes(typeOffsetLengthFormat[i + 2]).CopyTo(e, 12);
                    BitConverter.GetBytes((ushort)typeOffsetLengthFormat[i + 3]).CopyTo(e, 16);
                    b.AddRange(e);
                }
                return b.ToArray();
            }
            // Streams are written before the lists that point to them, so their offsets are known
            // when each list is built: page → page list → trailer.
            int propsAt = Put(props), shapesAt = Put(shapes);
            var page = Ptrs(0x92, (uint)propsAt, (uint)props.Length, 0xD0, 0x46, (uint)shapesAt, (uint)shapes.Length, 0xD0);
            int pageAt = Put(page);
            var pageList = Ptrs(21, (uint)pageAt, (uint)page.Length, 0x51);
            int listAt = Put(pageList);
            var trailer = Ptrs(39, (uint)listAt, (uint)pageList.Length, 0x50);
            int trailerAt = Put(trailer);
            var stream = s.ToArray();
            // The header is filled in last: the signature at 0, the version byte at 26, and the
            // trailer's offset, length and format at 44, 48 and 52.
            Encoding.ASCII.GetBytes("Visio (TM) Drawing\r\n").CopyTo(stream, 0);
            stream[26] = (byte)version;
            BitConverter.GetBytes(20u).CopyTo(stream, 36);
            BitConverter.GetBytes((uint)trailerAt).CopyTo(stream, 44);
            BitConverter.GetBytes((uint)trailer.Length).CopyTo(stream, 48);
            BitConverter.GetBytes((ushort)0x50).CopyTo(stream, 52);
            File.WriteAllBytes(file, Compound("VisioDocument", stream));
            return file;
        }

        static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>An OLE compound file (version 3, 512-byte sectors) holding one stream in regular sectors:
        /// sector 0 the FAT, sector 1 the directory, then the stream.</summary>
        static byte[] Compound(string name, byte[] data)
        {
            // Padding to 4096 bytes, the mini-stream cutoff written at offset 56, keeps the stream
            // in regular sectors as the summary requires.
            if (data.Length < 4096) Array.Resize(ref data, 4096);
            // Sector i sits at file offset 512·(i + 1) after the 512-byte header, so the file is
            // the header, the FAT, the directory and n data sectors. Example: 4096 bytes give n =
            // 8 and a file of 512 · 11 bytes.
            int n = (data.Length + 511) / 512;
            var f = new byte[512 * (3 + n)];
            BitConverter.GetBytes(0xE11AB1A1E011CFD0UL).CopyTo(f, 0);
            BitConverter.GetBytes((ushort)0x3E).CopyTo(f, 24);
            BitConverter.GetBytes((ushort)3).CopyTo(f, 26);
            BitConverter.GetBytes((ushort)0xFFFE).CopyTo(f, 28);
            BitConverter.GetBytes((ushort)9).CopyTo(f, 30);
            BitConverter.GetBytes((ushort)6).CopyTo(f, 32);
            BitConverter.GetBytes(1u).CopyTo(f, 44);           // one FAT sector
            BitConverter.GetBytes(1u).CopyTo(f, 48);           // directory at sector 1
            BitConverter.GetBytes(4096u).CopyTo(f, 56);
            BitConverter.GetBytes(0xFFFFFFFEu).CopyTo(f, 60);
            BitConverter.GetBytes(0xFFFFFFFEu).CopyTo(f, 68);
            // The first header FAT slot points to sector 0, and the remaining 108 are unused.
            for (int i = 0; i < 109; i++) BitConverter.GetBytes(i == 0 ? 0u : 0xFFFFFFFFu).CopyTo(f, 76 + 4 * i);
            int fat = 512;
            for (int i = 0; i < 128; i++)
            {
                // Sector 0 is marked as a FAT sector, and sector 1, the directory, is a
                // single-sector chain. Data sectors 2…n+1 chain to the next, with the last ending
                // the chain. For n = 8: 2→3 … 8→9, and 9 ends. One FAT sector holds 128 entries,
                // so the stream may span at most 126 sectors.
                uint v = i == 0 ? 0xFFFFFFFDu : i == 1 ? 0xFFFFFFFEu : i >= 2 && i < 2 + n ? (i == 1 + n ? 0xFFFFFFFEu : (uint)i + 1) : 0xFFFFFFFFu;
                BitConverter.GetBytes(v).CopyTo(f, fat + 4 * i);
            }
            int dir = 1024;
            // The root has the stream entry as its child and an empty chain, since no mini stream
            // exists.
            Entry(f, dir, "Root Entry", 5, 1, 0xFFFFFFFEu, 0);
            // The stream starts at sector 2, and its size is the padded length.
            Entry(f, dir + 128, name, 2, -1, 2, data.Length);
            data.CopyTo(f, 512 * 3);
            return f;
        }

        static void Entry(byte[] f, int at, string name, byte type, int child, uint start, long size)
        {
            // The name length at 64 is in bytes and includes the terminator: "Root Entry" gives
            // (10 + 1) · 2 = 22. Both sibling links are -1, and the size is written as 8 bytes at
            // 120.
            Encoding.Unicode.GetBytes(name).CopyTo(f, at);
            BitConverter.GetBytes((ushort)((name.Length + 1) * 2)).CopyTo(f, at + 64);
            f[at + 66] = type;
            BitConverter.GetBytes(-1).CopyTo(f, at + 68);
            BitConverter.GetBytes(-1).CopyTo(f, at + 72);
            BitConverter.GetBytes(child).CopyTo(f, at + 76);
            BitConverter.GetBytes(start).CopyTo(f, at + 116);
            BitConverter.GetBytes(size).CopyTo(f, at + 120);
        }
    }
}
