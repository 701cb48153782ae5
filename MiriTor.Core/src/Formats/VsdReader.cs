/*
 * Reads Visio binary drawings, stencils and templates into a VisioDocument. Read opens the OLE
 * container, checks the VisioDocument stream's header and version byte, and hands the stream to a
 * Parser. The Parser walks the trailer's pointer tree depth-first, inflating streams flagged as
 * compressed, and sends each record to a handler that writes cells into whatever page, master,
 * style or shape sheet is current. That current state carries from one record to the next, so the
 * order of records decides where cells land. References that only make sense once the whole tree
 * is read are collected and settled in Finish. After that come the OLE summary properties and
 * Link.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MiriTor.Core.Formats
{
    // VSD reader for the Visio 2000-2010 binary format (also VSS/VST).
    //
    // VSD is an OLE compound document. The content lives in the "VisioDocument" stream:
    // a "Visio (TM) Drawing" header and a trailer pointer to a tree of streams. Each
    // stream holds either pointers to further streams or records ("chunks") that fill
    // the same ShapeSheet model the other formats produce.
    public static class VsdReader
    {
        /// <summary>
        /// Returns a filled document or throws VisioFormatException in three cases: the container
        /// has no VisioDocument stream, the header text is wrong, or the version byte is 5 or
        /// lower. path only supplies FilePath and the extension that picks the kind word.
        /// </summary>
        public static VisioDocument Read(byte[] file, string path)
        {
            var cfb = new Cfb(file);
            var vd = cfb.Find(cfb.Root, "VisioDocument");
            if (vd == null)
                throw new VisioFormatException("The file is an OLE document but not a Visio drawing (no VisioDocument stream).");
            var s = cfb.Read(vd);
            // The 54-byte minimum covers the header text, the version byte at 26 and the trailer
            // fields that Run reads. The last of those is the u16 at 52..53.
            if (s == null || s.Length < 54 || Encoding.ASCII.GetString(s, 0, 18) != "Visio (TM) Drawing")
                throw new VisioFormatException("The Visio stream has no valid header.");
            // The version also steers the Parser: pointer type masks, chunk trailers, text
            // encodings and colour layout all branch on it being below 11 or not.
            int ver = s[26];
            var doc = new VisioDocument { FilePath = path };
            var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            // Only the extension decides the kind word. A .vsd path, any other extension or a null
            // path all give "drawing".
            string kind = ext == ".vss" ? "stencil" : ext == ".vst" ? "template" : "drawing";
            switch (ver)
            {
                case 6: doc.Format = "VSD (Visio 2000 " + kind + ")"; break;
                case 5: throw new VisioFormatException("This is a Visio 5 (1997) drawing. Open and save it in a newer Visio, or convert it, to view it here.");
                case 11: doc.Format = "VSD (Visio 2003-2010 " + kind + ")"; break;
                // Unknown versions above 5 are still parsed under a generic label, for example 12
                // gives "VSD (version 12)". The Parser treats any version from 11 up like 11 and
                // anything lower like 6.
                default:
                    if (ver >= 5) doc.Format = "VSD (version " + ver + ")";
                    else throw new VisioFormatException("This is a Visio " + ver + " drawing, which is too old to read here.");
                    break;
            }
            // Parsing comes first, the summary only adds properties, and Link runs last on the
            // fully parsed document.
            new Parser(doc, s, ver).Run();
            ReadSummary(cfb, doc);
            doc.Link();
            return doc;
        }

        // The OLE "SummaryInformation" property set: Title, Subject, Author, Keywords,
        // Comments, Last Saved By.
        static void ReadSummary(Cfb cfb, VisioDocument doc)
        {
            // Any exception while reading the property set is only logged, so a damaged summary
            // never stops the drawing from loading.
            try
            {
                var e = cfb.Find(cfb.Root, "\x05SummaryInformation");
                var s = e != null ? cfb.Read(e) : null;
                // A stream shorter than 48 bytes cannot hold the section offset read from 44..47.
                if (s == null || s.Length < 48) return;
                // The section offset counts from the stream start. At the section, the property
                // count sits at off+4, followed by 8-byte (ID, offset) pairs from off+8.
                int off = BitConverter.ToInt32(s, 44);
                if (off <= 0 || off + 8 > s.Length) return;
                int cnt = BitConverter.ToInt32(s, off + 4);
                var wanted = new Dictionary<int, string> { { 2, "title" }, { 3, "subject" }, { 4, "creator" }, { 5, "keywords" }, { 6, "description" }, { 8, "lastModifiedBy" } };
                // At most 64 entries are examined, which bounds the loop when the stored count is
                // huge. IDs missing from the table are skipped.
                for (int i = 0; i < cnt && i < 64; i++)
                {
                    int pid = BitConverter.ToInt32(s, off + 8 + i * 8);
                    // Each property offset counts from the section start, so off is added to it.
                    int p = off + BitConverter.ToInt32(s, off + 12 + i * 8);
                    if (!wanted.ContainsKey(pid) || p + 8 > s.Length) continue;
                    // At the property, a u32 type is followed by a character count. Type 31 is
                    // decoded as UTF-16 from cch*2 bytes and type 30 with the system default
                    // encoding from cch bytes; any other type yields null and nothing is stored.
                    int type = BitConverter.ToInt32(s, p), cch = BitConverter.ToInt32(s, p + 4);
                    if (cch <= 0 || p + 8 + cch > s.Length) continue;
                    string str = type == 31 ? Encoding.Unicode.GetString(s, p + 8, cch * 2)
                        : type == 30 ? Encoding.Default.GetString(s, p + 8, cch) : null;
                    // Trailing NULs covered by the count and surrounding whitespace are removed. A
                    // value that ends up empty leaves the property absent.
                    str = str?.TrimEnd('\0').Trim();
                    if (!string.IsNullOrEmpty(str)) doc.Properties[wanted[pid]] = str;
                }
            }
            catch (Exception ex) { Log.D("vsd", "summary: " + ex.Message); }
        }

        /// <summary>
        /// One pointer entry: stream type, offset and length inside the VisioDocument stream, and a
        /// format word. Format bit value 2 marks compression and Format &gt;&gt; 4 classifies the
        /// contents; e.g. Format 0x52 gives Compressed true and Hi 5. Index is the entry's position
        /// in its parent list and serves as the page, master, font or name index.
        /// </summary>
        struct Ptr { public uint Type, Offset, Length; public ushort Format; public int Index; public bool Compressed { get { return (Format & 2) == 2; } } public int Hi { get { return Format >> 4; } } }

        // Per-page/master scratch: shapes arrive in stream order, so each shape keeps its
        // ID and parent ID, and the ShapeList IDs are kept per owner; the tree and the
        // order are built in Finish().
        sealed class Container
        {
            /// <summary>
            /// Every shape read while this container was current, in stream order, including shapes
            /// that Finish later attaches to a parent.
            /// </summary>
            public readonly List<Shape> Shapes = new List<Shape>();
            /// <summary>
            /// Receives the top-level shapes in Finish. It is null for the fallback container made
            /// when a shape record arrives with no page or master open, so those shapes are not
            /// attached anywhere.
            /// </summary>
            public Action<List<Shape>> Store;
            /// <summary>
            /// The first shape seen for each ID. A later shape with the same ID is not indexed, so
            /// parent links resolve to the earlier one.
            /// </summary>
            public readonly Dictionary<int, Shape> ById = new Dictionary<int, Shape>();
            /// <summary>
            /// ShapeList child IDs keyed by their owner: the Container itself for top-level order,
            /// or a Shape for its children.
            /// </summary>
            public readonly Dictionary<object, List<int>> Order = new Dictionary<object, List<int>>();
            /// <summary>
            /// Child ID to parent ID, recorded only for shapes whose header gives a positive
            /// parent.
            /// </summary>
            public readonly Dictionary<int, int> Parent = new Dictionary<int, int>();
        }

        /// <summary>
        /// Holds all walking state for one VisioDocument stream. Run is meant to be called once,
        /// after construction.
        /// </summary>
        sealed class Parser
        {
            readonly VisioDocument _doc;
            readonly byte[] _d;
            readonly int _ver;
            readonly Encoding _ansi;
            /// <summary>
            /// These are switched by page and master streams, by shape records and by the
            /// document-level pointer loop. Every later record attaches to whatever is current at
            /// that moment.
            /// </summary>
            Container _container;
            Page _page;
            Master _master;
            Sheet _sheet;            // the sheet receiving cells: page/master/shape/document/style
            Section _geom;
            /// <summary>
            /// Only the ShapeList header (101) and the NameU list header (44) gate their item
            /// records on this value. Other list headers just overwrite it.
            /// </summary>
            int _list;               // type of the last list chunk
            /// <summary>
            /// Null while a style or document sheet is current, so stray ShapeList items are
            /// ignored.
            /// </summary>
            object _orderOwner;      // container/shape whose ShapeList items come next
            /// <summary>
            /// A shared budget, decremented by each stream visit and each chunk record. Once it is
            /// spent, Stream and Chunks stop, which bounds the work on looping or very large
            /// pointer trees.
            /// </summary>
            int _budget = 2000000;
            /// <summary>
            /// Strings from name streams, keyed by their pointer index. Finish looks them up
            /// through the page and master name-index pairs.
            /// </summary>
            readonly Dictionary<int, string> _names = new Dictionary<int, string>();
            /// <summary>
            /// Pages and masters paired with the name index they should take. Names are applied in
            /// Finish, so the result does not depend on whether the names or the lists were read
            /// first.
            /// </summary>
            readonly List<KeyValuePair<Page, int>> _pageNameIds = new List<KeyValuePair<Page, int>>();
            readonly List<KeyValuePair<Master, int>> _masterNameIds = new List<KeyValuePair<Master, int>>();
            /// <summary>
            /// ID-to-name-index pairs from the most recent name-index stream. They are cleared at
            /// the start of each pointer list and after being applied.
            /// </summary>
            readonly Dictionary<int, int> _pendingNameIdx = new Dictionary<int, int>();
            readonly List<Container> _containers = new List<Container>();
            /// <summary>
            /// Instance-data payloads per shape, keyed by chunk ID, which PolylineTo and NURBSTo
            /// rows refer to.
            /// </summary>
            readonly Dictionary<Shape, Dictionary<int, byte[]>> _shapeData = new Dictionary<Shape, Dictionary<int, byte[]>>();
            /// <summary>
            /// Rows waiting for a formula. Each entry holds the shape, the row, the instance-data
            /// ID and the target cell name.
            /// </summary>
            readonly List<System.Tuple<Shape, Row, int, string>> _pendingData = new List<System.Tuple<Shape, Row, int, string>>();
            /// <summary>
            /// Foreign data bytes per shape, appended across records in stream order.
            /// </summary>
            readonly Dictionary<Shape, List<byte>> _foreign = new Dictionary<Shape, List<byte>>();
            /// <summary>
            /// Per shape, the foreign type and data format from its ForeignType record, as a
            /// two-element array.
            /// </summary>
            readonly Dictionary<Shape, int[]> _foreignType = new Dictionary<Shape, int[]>();
            /// <summary>
            /// Font index to the charset byte of its FontList entry.
            /// </summary>
            readonly Dictionary<int, byte> _charsets = new Dictionary<int, byte>();
            /// <summary>
            /// Raw ANSI bytes of shape text, kept so Finish can decode them again with the font's
            /// codepage.
            /// </summary>
            readonly Dictionary<Shape, byte[]> _ansiText = new Dictionary<Shape, byte[]>();
            /// <summary>
            /// The number of Geometry sections each sheet has so far, which gives the next section
            /// index.
            /// </summary>
            readonly Dictionary<Sheet, int> _geomCounts = new Dictionary<Sheet, int>();

            public Parser(VisioDocument doc, byte[] data, int version)
            {
                _doc = doc; _d = data; _ver = version;
                // Falls back to codepage 1252 if the default encoding cannot be obtained.
                try { _ansi = Encoding.Default; } catch { _ansi = Encoding.GetEncoding(1252); }
            }

            public void Run()
            {
                // The root pointer is read from the header trailer: type at 36, offset at 44,
                // length at 48 and format at 52.
                var root = new Ptr { Type = U32(_d, 36), Offset = U32(_d, 44), Length = U32(_d, 48), Format = U16(_d, 52), Index = 0 };
                // One visited set serves the whole recursion. At any moment it holds only the
                // offsets on the current path.
                Stream(root, 0, new HashSet<uint>());
                Finish();
            }

            /// <summary>
            /// An out-of-range read returns 0 instead of throwing, so a truncated record yields
            /// zero fields rather than an exception.
            /// </summary>
            static uint U32(byte[] b, int o) { return o < 0 || o + 4 > b.Length ? 0 : BitConverter.ToUInt32(b, o); }
            static ushort U16(byte[] b, int o) { return o < 0 || o + 2 > b.Length ? (ushort)0 : BitConverter.ToUInt16(b, o); }
            /// <summary>
            /// Reinterprets the bits, so 0xFFFFFFFF becomes -1 and any value above int.MaxValue
            /// comes out negative.
            /// </summary>
            static int I32(byte[] b, int o) { return (int)U32(b, o); }
            /// <summary>
            /// All-ones means "no reference" and maps to -1. Other values above int.MaxValue also
            /// come out negative through the cast, e.g. 0x80000000 becomes int.MinValue.
            /// </summary>
            static int Id(uint v) { return v == uint.MaxValue ? -1 : (int)v; }
            // Doubles sit at unaligned offsets, so BitConverter reads them. Garbage
            // doubles (NaN/Infinity/absurd) -> NaN, which the callers do not store.
            static double D(byte[] b, int off)
            {
                if (off < 0 || off + 8 > b.Length) return double.NaN;
                double v = BitConverter.ToDouble(b, off);
                // The 1e9 cap rejects finite values such as 1e300 that pass the NaN and Infinity
                // tests. A value of exactly 1e9 is kept.
                return double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > 1e9 ? double.NaN : v;
            }

            byte[] Load(Ptr p)
            {
                // Returns null for an offset at or past the end of the data, or for a zero length.
                if (p.Offset >= _d.Length || p.Length == 0) return null;
                // A length running past the end is clipped to what remains. E.g. offset 1000 with
                // length 500 in a 1200-byte stream copies 200 bytes.
                int len = (int)Math.Min((long)p.Length, _d.Length - p.Offset);
                var raw = new byte[len];
                Buffer.BlockCopy(_d, (int)p.Offset, raw, 0, len);
                return p.Compressed ? Inflate(raw) : raw;
            }

            // Visio's LZ77 decoder: a flag byte precedes each group of eight items
            // (1 = literal byte, 0 = a 2-byte back reference into the 4096-byte window).
            public static byte[] Inflate(byte[] src)
            {
                // The starting capacity is a guess of three times the input; the list grows as
                // needed.
                var outB = new List<byte>(src.Length * 3);
                // The window starts zero-filled, so a reference reaching back before any output
                // yields zero bytes.
                var win = new byte[4096];
                int wpos = 0, p = 0, end = src.Length;
                while (p < end)
                {
                    byte flags = src[p++];
                    // A flag byte with no item after it ends decoding.
                    if (p > end - 1) break;
                    // Flag bit i, low bit first, describes item i of the group. The group stops
                    // early when the input runs out.
                    for (int bit = 1, run = 0; run < 8 && p < end; bit <<= 1, run++)
                    {
                        if ((flags & bit) != 0) { win[wpos & 4095] = src[p]; outB.Add(src[p]); p++; wpos++; }
                        else
                        {
                            // A back reference needs two bytes, so a lone trailing byte ends
                            // decoding.
                            if (p > end - 2) { p = end; break; }
                            int b1 = src[p], b2 = src[p + 1]; p += 2;
                            // The length is the low nibble of the second byte plus 3, giving 3..18
                            // bytes. The offset takes the second byte's high nibble as bits 8..11
                            // above the first byte.
                            int count = (b2 & 0x0F) + 3;
                            int off = (b2 & 0xF0) << 4 | b1;
                            // Worked example: b1 0x10 and b2 0x25 give count 8 and raw offset
                            // 0x210 (528), which becomes 546. A raw offset of 4080 becomes 2.
                            off = off > 4078 ? off - 4078 : off + 18;
                            for (int i = 0; i < count; i++)
                            {
                                // Bytes are copied one at a time through the window, so a
                                // reference that overlaps its own output repeats freshly written
                                // bytes. E.g. an offset one behind wpos repeats a single byte
                                // count times.
                                byte c = win[(off + i) & 4095];
                                win[(wpos + i) & 4095] = c; outB.Add(c);
                            }
                            wpos += count;
                        }
                    }
                    // Output is capped near 1<<28 bytes. The check runs once per group, so the
                    // result can pass the cap by up to one group.
                    if (outB.Count > (1 << 28)) break;
                }
                return outB.ToArray();
            }

            // A pointer stream: u32 offset of the list, then at the list a pointer count
            // u32, a reserved u32 and 18-byte entries.
            List<Ptr> Pointers(byte[] s, int shift)
            {
                var list = new List<Ptr>();
                // All offsets in the list are taken relative to shift. Stream passes 4 for
                // compressed streams and 0 otherwise.
                if (s.Length < shift + 4) return list;
                int data = (int)U32(s, shift);
                // The count and the reserved word must both fit. A list offset above int.MaxValue
                // turns negative and also yields an empty list.
                if (data < 0 || data + shift + 8 > s.Length) return list;
                int count = I32(s, data + shift);
                int p = data + shift + 8;
                // More than 100000 pointers is treated as corrupt, and no pointers are returned.
                if (count < 0 || count > 100000) return list;
                // Entries are 18 bytes: type u32 at 0, offset u32 at 8, length u32 at 12 and
                // format u16 at 16; bytes 4..7 are not read. Reading stops at the last whole
                // entry.
                for (int i = 0; i < count && p + 18 <= s.Length; i++, p += 18)
                {
                    var ptr = new Ptr
                    {
                        Type = U32(s, p) & (_ver < 11 ? 0xFFu : 0xFFFFFFFFu),
                        Offset = U32(s, p + 8),
                        Length = U32(s, p + 12),
                        Format = U16(s, p + 16),
                        Index = i,
                    };
                    list.Add(ptr);
                }
                return list;
            }

            /// <summary>
            /// Visits one stream depth-first. Pointer streams recurse into their entries in list
            /// order, and chunk streams are parsed record by record; level only indents the log.
            /// </summary>
            void Stream(Ptr ptr, int level, HashSet<uint> visited)
            {
                // Each visit costs one unit of the shared budget, including pointers that are then
                // skipped as empty.
                if (--_budget < 0) return;
                // A type of 0 or a zero length marks an empty pointer slot.
                if (ptr.Type == 0 || ptr.Length == 0) return;
                // Cycle guard: a stream that is reachable from itself is skipped; the
                // offsets of the streams on the current path are tracked.
                if (!visited.Add(ptr.Offset)) return;
                byte[] s;
                try { s = Load(ptr); }
                catch (Exception e) { Log.D("vsd", "stream " + ptr.Type.ToString("x") + " unreadable: " + e.Message); visited.Remove(ptr.Offset); return; }
                if (s == null) { visited.Remove(ptr.Offset); return; }
                // Compressed streams carry 4 leading bytes before their content, which the pointer
                // and inline parsers skip.
                int shift = ptr.Compressed ? 4 : 0;
                Log.D("vsd", new string(' ', level * 2) + "stream 0x" + ptr.Type.ToString("x2") + " #" + ptr.Index + " fmt 0x" + ptr.Format.ToString("x2") + " " + s.Length + " bytes");
                // Colour, font face, name and name-index streams are handled whole and return
                // here. Page (21) and master (30) streams only switch the current container, then
                // go on to the generic handling of their contents.
                switch (ptr.Type)
                {
                    case 22: Colors(s); visited.Remove(ptr.Offset); return;
                    // A clear bit 0 in the format marks a background page.
                    case 21: BeginPage(ptr.Index, (ptr.Format & 1) == 0); break;
                    case 30: BeginMaster(ptr.Index); break;
                    // Font face and name streams are decoded only when Hi is 4; other variants are
                    // passed over.
                    case 0xD7: if (ptr.Hi == 4) FontFace(ptr.Index, s, shift); visited.Remove(ptr.Offset); return;
                    case 51: if (ptr.Hi == 4) Name(ptr.Index, s, shift); visited.Remove(ptr.Offset); return;
                    case 0xC9: NameIdx(s, shift); visited.Remove(ptr.Offset); return;
                }
                int hi = ptr.Hi;
                // Hi values 8, 12 and 13 hold chunk records. Values 0, 4 and 5 hold inline data,
                // plus a pointer list for 5 and for type 20. Any other value leaves the stream
                // unread.
                if (hi == 13 || hi == 12 || hi == 8)
                    Chunks(s, ptr.Index, level);
                else if (hi == 4 || hi == 5 || hi == 0)
                {
                    // An inline chunk between the header and the pointer array applies to
                    // the streams that follow.
                    if (s.Length > shift && ptr.Type != 20 && ptr.Type != 21 && ptr.Type != 30)
                    {
                        var inl = new byte[s.Length - shift];
                        Buffer.BlockCopy(s, shift, inl, 0, inl.Length);
                        Chunk(ptr.Type, ptr.Index, inl, ptr.Index);
                    }
                    if (hi == 5 || ptr.Type == 20)
                    {
                        var ptrs = Pointers(s, shift);
                        // Name-index pairs belong to the list being walked. Clearing them here
                        // keeps pairs from an earlier list from being applied to this one.
                        _pendingNameIdx.Clear();
                        foreach (var sub in ptrs)
                        {
                            if (ptr.Type == 20)
                            {
                                // Document-level sheets (DocumentProperties, PageSheet).
                                _container = null; _page = null; _master = null; _geom = null; _orderOwner = null;
                                _sheet = sub.Type == 49 ? (_doc.DocumentSheet ?? (_doc.DocumentSheet = new Sheet())) : null;
                            }
                            Stream(sub, level + 1, visited);
                        }
                        // Once every entry of a type-39 or type-29 list has been walked, the pairs
                        // collected by any name-index stream among them are applied to pages or
                        // masters respectively.
                        if (ptr.Type == 39) ApplyNameIdx(pages: true);
                        if (ptr.Type == 29) ApplyNameIdx(pages: false);
                    }
                }
                visited.Remove(ptr.Offset);
            }

            // Chunk records: 19-byte header (type u32, ID u32, reference u32, length u32,
            // list u16, flags u8), body, then an optional trailer of 8 and/or 4 bytes.
            // The body spans [19..19+len).
            void Chunks(byte[] s, int streamIndex, int baseLevel)
            {
                // first marks the stream's first record, which may borrow the stream index as its
                // ID.
                int p = 0; bool first = true;
                while (p + 19 <= s.Length && --_budget > 0)
                {
                    while (p < s.Length && s[p] == 0) p++;
                    if (p + 19 > s.Length) break;
                    uint t = U32(s, p), id = U32(s, p + 4), refv = U32(s, p + 8), len = U32(s, p + 12);
                    int lc = U16(s, p + 16); byte fl = s[p + 18];
                    int trailer = 0;
                    // Records with a non-zero reference value, or of the listed list-header types,
                    // are followed by an 8-byte trailer.
                    if (refv != 0 || t == 113 || t == 112 || t == 107 || t == 106 || t == 105 || t == 102 || t == 101 || t == 44) trailer += 8;
                    // Version 11 adds 4 more trailer bytes for referenced records and for some
                    // list/flag combinations. E.g. refv 0 with lc 2 and fl 85 gives 4 bytes, and
                    // type 113 with the same values gives 12.
                    if (_ver >= 11 && (refv != 0 || (lc == 2 && fl == 85) || (lc == 2 && fl == 84 && t == 0xAA) || (lc == 3 && fl != 80 && fl != 84))) trailer += 4;
                    if (t == 31 || t == 201) trailer = 0; // reference lists: no trailer
                    if (len > s.Length - p - 19)
                    {
                        // A chunk claiming more bytes than the stream holds is truncated or
                        // corrupt: take what is there and stop this stream rather than guess.
                        Log.D("vsd", "chunk 0x" + t.ToString("x") + " longer than its stream; stopping this stream");
                        // E.g. a record header at p 150 in a 200-byte stream leaves a 31-byte
                        // body. The next position then reaches the end of the stream, so the loop
                        // ends.
                        len = (uint)(s.Length - p - 19);
                        if (len == 0) break;
                    }
                    var body = new byte[len];
                    Buffer.BlockCopy(s, p + 19, body, 0, (int)len);
                    // The first record takes the stream index as its ID when its own ID is
                    // all-ones or its type is 0x15 or 30. E.g. a first record with ID 0xFFFFFFFF
                    // in stream #3 gets ID 3.
                    int effectiveId = (first && (id == 0xFFFFFFFFu || t == 0x15 || t == 30)) ? streamIndex : (int)id;
                    Chunk(t, effectiveId, body, streamIndex);
                    first = false;
                    // The trailer is skipped without being read.
                    p += 19 + (int)len + trailer;
                }
            }

            // A shape container; its store receives the top-level shapes in Finish().
            Container NewContainer(Action<List<Shape>> store)
            {
                // Every container is registered for Finish, including one with a null store.
                var c = new Container { Store = store };
                _containers.Add(c);
                return c;
            }

            /// <summary>
            /// Adds the page to the document in stream order, opens its container and makes its
            /// page sheet current. The page ID is the pointer index.
            /// </summary>
            void BeginPage(int index, bool background)
            {
                var pg = new Page { ID = index, IsBackground = background, Name = null }; _page = pg;
                _doc.Pages.Add(_page);
                _container = NewContainer(list => pg.Shapes.AddRange(list));
                // Clearing _geom makes the next geometry row open a new section instead of
                // continuing the previous sheet's section.
                _master = null; _sheet = _page.PageSheet; _orderOwner = _container; _geom = null;
            }

            void BeginMaster(int index)
            {
                // Masters are keyed by pointer index and get a fresh page sheet here. A later
                // master with the same index replaces the earlier one in the dictionary.
                var m = new Master { ID = index, PageSheet = new Sheet() }; _master = m;
                _doc.Masters[index] = m;
                _container = NewContainer(list => m.Shapes.AddRange(list));
                _page = null; _sheet = _master.PageSheet; _orderOwner = _container; _geom = null;
            }

            /// <summary>
            /// Returns 0, 1, 2 and so on per sheet on successive calls, so each Geometry list gets
            /// its own section index.
            /// </summary>
            int NextGeomIndex(Sheet s) { int i; _geomCounts.TryGetValue(s, out i); _geomCounts[s] = i + 1; return i; }

            // A payload that does not have the shape its type promises: drop this chunk,
            // keep the file. Only the chunk is skipped - Run() and the container
            // machinery never see the throw.
            void Chunk(uint type, int id, byte[] b, int streamIndex)
            {
                try { ChunkCore(type, id, b, streamIndex); }
                catch (Exception e) { Log.D("vsd", "chunk 0x" + type.ToString("x") + " skipped: " + e.Message); }
            }

            /// <summary>
            /// Writes to s when it is given, otherwise to the current sheet. A NaN value, as D
            /// returns for rejected doubles, or a missing sheet skips the cell.
            /// </summary>
            void SetNum(string cell, double v, Sheet s = null)
            {
                if (double.IsNaN(v)) return;
                var target = s ?? _sheet;
                if (target == null) return;
                target.SetNum(cell, v);
            }

            /// <summary>
            /// E.g. bytes 255, 128, 0 give "#ff8000".
            /// </summary>
            static string Hex(byte r, byte g, byte b) { return "#" + r.ToString("x2") + g.ToString("x2") + b.ToString("x2"); }
            // A colour is a palette index byte then RGB; version 6 files hold the index alone.
            string Col(byte[] b, int i) { return _ver < 11 ? b[i].ToString(CultureInfo.InvariantCulture) : Hex(b[i + 1], b[i + 2], b[i + 3]); }

            /// <summary>
            /// Dispatches one record by type. Page, container, style and shape records switch the
            /// current targets, and list headers set _list. Other types write into the current
            /// sheet, the geometry section or the per-shape maps; unknown types are ignored.
            /// </summary>
            void ChunkCore(uint type, int id, byte[] b, int streamIndex)
            {
                switch (type)
                {
                    case 21: // OwnPage: the page's background page
                        // Bytes 8..11 hold the background page ID. All-ones, or the page's own ID,
                        // is ignored.
                        if (_page != null && b.Length >= 12) { int pid = Id(U32(b, 8)); if (pid >= 0 && pid != _page.ID) _page.BackPageId = pid; }
                        break;
                    case 70: // Shapes: a page's or master's shape container
                        // Makes the page or master sheet current again. With neither open, a
                        // throwaway sheet absorbs the following cells.
                        _sheet = _page != null ? _page.PageSheet : (_master?.PageSheet ?? new Sheet());
                        _orderOwner = _container; _geom = null;
                        break;
                    case 74: // StyleSheetProperties
                    {
                        var ss = new StyleSheet { ID = id };
                        // Style references at 34, 42 and 50 are read only from bodies of at least
                        // 54 bytes.
                        if (b.Length >= 54) { ss.LineStyleId = Id(U32(b, 34)); ss.FillStyleId = Id(U32(b, 42)); ss.TextStyleId = Id(U32(b, 50)); }
                        // A style whose ID is negative (all-ones in the file) is built and made
                        // current, but not stored.
                        if (id >= 0) _doc.Styles[id] = ss;
                        // Clearing _orderOwner keeps ShapeList items from attaching while a style
                        // is current.
                        _sheet = ss; _geom = null; _orderOwner = null; break;
                    }
                    case 71: case 72: case 77: case 78: // Group, Shape, Guide, Foreign
                    {
                        var shape = new Shape { ID = id, Type = type == 78 ? "Foreign" : type == 71 ? "Group" : type == 77 ? "Guide" : "Shape" };
                        int parentId = 0;
                        if (b.Length >= 54)
                        {
                            shape.MasterId = Id(U32(b, 18)); shape.MasterShapeId = Id(U32(b, 26));
                            shape.LineStyleId = Id(U32(b, 34)); shape.FillStyleId = Id(U32(b, 42)); shape.TextStyleId = Id(U32(b, 50));
                            // Header fields: parent at 10, master at 18, master shape at 26, and
                            // line, fill and text styles at 34, 42 and 50.
                            parentId = Id(U32(b, 10));
                        }
                        // A shape with no page or master open goes into a fallback container that
                        // has no store.
                        if (_container == null) _container = NewContainer(null);
                        _container.Shapes.Add(shape);
                        // Every shape needs an ID for the child links in a later ShapeList.
                        if (id >= 0 && !_container.ById.ContainsKey(id)) _container.ById[id] = shape;
                        // Only a positive parent is recorded; 0 and -1 leave the shape at top
                        // level.
                        if (parentId > 0) _container.Parent[id] = parentId;
                        // The shape becomes the target for the following cell records and for
                        // ShapeList items naming its children.
                        _sheet = shape; _orderOwner = shape; _geom = null;
                        break;
                    }
                    case 108: // Geometry list: geometry rows follow as their own chunks
                        // Each Geometry list opens a new section on the current sheet, numbered
                        // from 0.
                        if (_sheet != null) _geom = _sheet.GetOrAdd("Geometry", NextGeomIndex(_sheet));
                        _list = 108;
                        break;
                    case 44: case 101: case 102: case 103: case 104: case 105: case 106: case 107:
                    case 109: case 110: case 111: case 112: case 113: case 114: case 115: case 118:
                        _list = (int)type; // list headers: the items come as their own chunks
                        break;
                    case 12: case 31: // Foreign data: image or OLE bytes
                        // Only shapes collect foreign data. Records that arrive while a page,
                        // master or style sheet is current are ignored.
                        if (_sheet is Shape fs)
                        {
                            if (!_foreign.TryGetValue(fs, out var data)) _foreign[fs] = data = new List<byte>();
                            data.AddRange(b);
                        }
                        break;
                    case 25: // FontList item: a face name and its charset
                        if (b.Length > 6)
                        {
                            // The face name is ANSI text from byte 6 and the charset is byte 2.
                            // Both are keyed by the chunk ID, which a Character row's Font cell
                            // refers to in Finish.
                            string face = Ansi(b, 6);
                            if (!string.IsNullOrWhiteSpace(face) && id >= 0)
                            {
                                _doc.Fonts[id] = face.Trim();
                                _charsets[id] = b[2];
                            }
                        }
                        break;
                    case 22: Colors(b); break;                      // Colors
                    case 14: Text(b); break;                        // Text
                    case 131: // ShapeList item: a child shape ID
                        // Items count only after a ShapeList header (101), and only while a shape
                        // or container owns the order. IDs are appended in stream order.
                        if (_list == 101 && b.Length >= 4 && _orderOwner != null && _container != null)
                        {
                            if (!_container.Order.TryGetValue(_orderOwner, out var ord)) _container.Order[_orderOwner] = ord = new List<int>();
                            ord.Add((int)U32(b, 0));
                        }
                        break;
                    case 45: case 50: // NameU of the current sheet
                        // Only the first NameU under a 44 list header is kept; a sheet that
                        // already has one is left unchanged.
                        if (_list != 44 || _sheet == null || _sheet.NameU != null) break;
                        // Version 11 names are UTF-16, and older ones are sniffed. A name
                        // containing any control character is rejected.
                        string nu = _ver >= 11 || LooksUtf16(b, 0) ? Utf16(b, 0) : Ansi(b, 0);
                        if (!string.IsNullOrWhiteSpace(nu) && nu.All(ch => ch >= ' '))
                            _sheet.NameU = nu;
                        break;
                    case 155:  // XForm
                        XForm(b, "PinX", "PinY", "Width", "Height", "LocPinX", "LocPinY", "Angle", "FlipX", "FlipY");
                        break;
                    case 156:  // TextXForm
                        XForm(b, "TxtPinX", "TxtPinY", "TxtWidth", "TxtHeight", "TxtLocPinX", "TxtLocPinY", "TxtAngle", null, null);
                        break;
                    case 157:  // XForm1D
                        // XForm1D doubles sit at 1, 10, 19 and 28, the same 9-byte stride as
                        // XForm.
                        SetNum("BeginX", D(b, 1)); SetNum("BeginY", D(b, 10));
                        SetNum("EndX", D(b, 19)); SetNum("EndY", D(b, 28));
                        break;
                    case 148:  // Char
                        CharIX(id, b); break;
                    case 149:  // Para
                        ParaIX(id, b); break;
                    case 161:  // Field
                        Field(b); break;
                    case 152: // ForeignType
                        ForeignType(b); break;
                    case 135:  // TextBlock
                        TextBlock(b); break;
                    case 146:  // PageProperties
                        if (_sheet != null)
                        {
                            SetNum("PageWidth", D(b, 1)); SetNum("PageHeight", D(b, 10));
                            SetNum("ShdwOffsetX", D(b, 19));
                            SetNum("ShdwOffsetY", -D(b, 28)); // page shadow offsets are also positive-up
                            SetNum("PageScale", D(b, 37)); SetNum("DrawingScale", D(b, 46));
                        }
                        break;
                    case 137: // Geometry section flags
                        // Flags can arrive before any geometry row or list header; they then open
                        // a section themselves.
                        if (_geom == null && _sheet != null) _geom = _sheet.GetOrAdd("Geometry", NextGeomIndex(_sheet));
                        if (_geom == null || b.Length < 1) break;
                        byte gf = b[0];
                        // Bit 0 gives NoFill, bit 1 NoLine and bit 2 NoShow. E.g. flags 5 give
                        // NoFill 1, NoLine 0 and NoShow 1.
                        _geom.Cells["NoFill"] = new Cell(((gf & 1) != 0 ? "1" : "0"), null, null);
                        _geom.Cells["NoLine"] = new Cell(((gf & 2) != 0 ? "1" : "0"), null, null);
                        _geom.Cells["NoShow"] = new Cell(((gf & 4) != 0 ? "1" : "0"), null, null);
                        break;
                    case 133: Line(b); break; // Line
                    case 134: Fill(b); break; // Fill
                    // Shape instance data: the payloads that PolylineTo/NURBSTo rows refer to
                    // by ID, resolved in Finish().
                    case 209:
                        if (_sheet is Shape isd)
                        {
                            if (!_shapeData.TryGetValue(isd, out var m)) _shapeData[isd] = m = new Dictionary<int, byte[]>();
                            // A later instance-data record with the same ID replaces the earlier
                            // payload.
                            m[id] = b;
                        }
                        break;
                    // A standalone facename uses the chunk ID as the font index. It is read from
                    // offset 0, or from 4 in version 11.
                    case 215: FontFace(id, b, 0); break; // Facename (not in a font list)
                    case 195: NurbsRow(id, b); break;  // NURBSTo: formula-valued Geometry row
                    case 193: // PolylineTo: Geometry row with formula-valued A
                        PolylineRow(id, b);
                        break;
                    case 165: // SplineStart: Geometry row; degree at 45
                    {
                        var r = GeomRow("SplineStart", id, b, 5);
                        // The degree is clamped to 1..9, and bodies shorter than 49 bytes default
                        // to 3. E.g. a stored 0 gives 1 and a stored 12 gives 9.
                        if (r != null) r.SetNum("D", b.Length >= 49 ? (int)Math.Max(1, Math.Min(9, U32(b, 45))) : 3);
                        break;
                    }
                    // Each row type reads its first N doubles into X, Y, A, B, C and D in turn:
                    // MoveTo and LineTo take 2, ArcTo 3, InfiniteLine 4, Ellipse and
                    // EllipticalArcTo 6.
                    case 138: GeomRow("MoveTo", id, b, 2); break;
                    case 139: GeomRow("LineTo", id, b, 2); break;
                    case 140: GeomRow("ArcTo", id, b, 3); break;
                    case 141: GeomRow("InfiniteLine", id, b, 4); break;
                    case 143: GeomRow("Ellipse", id, b, 6); break;
                    case 144: GeomRow("EllipticalArcTo", id, b, 6); break;
                    case 166: GeomRow("SplineKnot", id, b, 3); break;
                }
            }

            // XForm record: seven doubles at 9-byte strides, then the two flip bytes.
            void XForm(byte[] b, string px, string py, string w, string h, string lx, string ly, string ang, string fx, string fy)
            {
                // 63 bytes cover seven values at 1+9k, the last being the angle at 55..62.
                if (_sheet == null || b.Length < 63) return;
                SetNum(px, D(b, 1)); SetNum(py, D(b, 10)); SetNum(w, D(b, 19)); SetNum(h, D(b, 28));
                SetNum(lx, D(b, 37)); SetNum(ly, D(b, 46)); SetNum(ang, D(b, 55));
                // The flip bytes at 63 and 64 become 0 or 1. TextXForm passes null names, so it
                // skips them.
                if (fx != null && b.Length >= 65) { SetNum(fx, b[63] != 0 ? 1 : 0); SetNum(fy, b[64] != 0 ? 1 : 0); }
            }

            // TextBlock record: four margins, vertical alignment, text background colour
            // and transparency, default tab stop.
            void TextBlock(byte[] b)
            {
                // 37 bytes reach the vertical alignment byte at 36.
                if (_sheet == null || b.Length < 37) return;
                SetNum("LeftMargin", D(b, 1)); SetNum("RightMargin", D(b, 10));
                SetNum("TopMargin", D(b, 19)); SetNum("BottomMargin", D(b, 28));
                SetNum("VerticalAlign", b[36]);
                if (b.Length >= 42)
                {
                    // A zero byte at 37 stores "0", meaning no text background. Otherwise the
                    // colour is read from 37 and byte 41 gives the transparency, e.g. 128 gives
                    // about 0.502.
                    bool use = b[37] != 0;
                    _sheet.Set("TextBkgnd", use ? Col(b, 37) : "0");
                    if (use) SetNum("TextBkgndTrans", b[41] / 255.0);
                }
                if (b.Length >= 51) SetNum("DefaultTabStop", D(b, 43));
            }

            /// <summary>
            /// Returns the new row, or null when no sheet is current. The chunk ID gives the row
            /// index; a negative ID appends after the existing rows, so a section with 2 rows gets
            /// IX 3.
            /// </summary>
            Row GeomRow(string t, int id, byte[] b, int doubles)
            {
                if (_sheet == null) return null;
                if (_geom == null) _geom = _sheet.GetOrAdd("Geometry", NextGeomIndex(_sheet));
                // A row whose index is already in the section replaces the earlier one.
                var r = new Row { T = t, IX = id >= 0 ? id : _geom.Rows.Count + 1 };
                string[] cols = { "X", "Y", "A", "B", "C", "D" };
                for (int i = 0; i < doubles && i < cols.Length; i++)
                {
                    // Doubles sit at 1, 10, 19 and so on. A rejected value leaves its cell unset
                    // instead of storing NaN.
                    double v = D(b, 1 + 9 * i);
                    if (!double.IsNaN(v)) r.SetNum(cols[i], v);
                }
                var dup = _geom.FindIX(r.IX);
                if (dup != null) _geom.Rows.Remove(dup);
                _geom.Rows.Add(r);
                return r;
            }

            // PolylineTo: X and Y as doubles; A is a POLYLINE formula, either in the
            // owning shape's instance data (resolved in Finish) or inline in the record.
            void PolylineRow(int id, byte[] b)
            {
                var r = GeomRow("PolylineTo", id, b, 2);
                if (r == null || b.Length < 19) return;
                // A marker byte 0x8B or 0x8A at 18 means A lives in instance data. The u32 at 22
                // is that data's ID, queued for Finish.
                if (b[18] == 0x8B || b[18] == 0x8A)
                {
                    if (b.Length >= 26 && _sheet is Shape ps) _pendingData.Add(System.Tuple.Create(ps, r, (int)U32(b, 22), "A"));
                    return;
                }
                // Otherwise the rest of the record from byte 19 is scanned for an inline polyline
                // block.
                var f = FindShapeData(b, 19, 0x80);
                if (f != null) r.Set("A", f, null, f);
            }

            // NURBSTo mirrors PolylineTo: six doubles, E the NURBS formula.
            void NurbsRow(int id, byte[] b)
            {
                var r = GeomRow("NURBSTo", id, b, 6);
                if (r == null || b.Length < 55) return;
                // Same scheme moved past the six doubles: marker at 54, instance-data ID at 58,
                // inline scan from 55.
                if (b[54] == 0x8A || b[54] == 0x8B)
                {
                    if (b.Length >= 62 && _sheet is Shape ns) _pendingData.Add(System.Tuple.Create(ns, r, (int)U32(b, 58), "E"));
                    return;
                }
                var f = FindShapeData(b, 55, 0x82);
                if (f != null) r.Set("E", f, null, f);
            }

            // Inline shape data: a record of the given kind whose payload starts 16 bytes
            // in, turned back into its POLYLINE(...) or NURBS(...) formula with
            // invariant-culture numbers.
            static string FindShapeData(byte[] b, int from, byte kind)
            {
                // Tries each byte equal to kind as a block start and returns the first that
                // decodes. The scan stops 16 bytes before the end because the payload begins 16
                // bytes past the marker.
                for (int p = from; p < b.Length - 0x10; p++)
                    if (b[p] == kind)
                    {
                        string f = ShapeDataFormula(b, p);
                        if (f != null) return f;
                    }
                return null;
            }

            static string ShapeDataFormula(byte[] b, int at)
            {
                var inv = CultureInfo.InvariantCulture;
                byte kind = b[at];
                int p = at + 0x10; // the payload starts 16 bytes in
                if (kind == 0x80) // polyline: two flag bytes, count u32, x/y pairs
                {
                    if (p + 6 > b.Length) return null;
                    int u = b[p], n = b[p + 1]; uint count = U32(b, p + 2); p += 6;
                    // Both flags must be 0 or 1, the count must be 1..100000, and all points (16
                    // bytes each) must fit. Otherwise the candidate is rejected and the scan tries
                    // the next marker.
                    if (u > 1 || n > 1 || count == 0 || count > 100000 || p + count * 16 > b.Length) return null;
                    var sb = new StringBuilder("POLYLINE(" + u + "," + n);
                    // E.g. flags 0 and 1 with points (0,0) and (1,0.5) give
                    // "POLYLINE(0,1,0,0,1,0.5)".
                    for (int i = 0; i < count; i++)
                        sb.Append(",").Append(BitConverter.ToDouble(b, p + i * 16).ToString("R", inv))
                          .Append(",").Append(BitConverter.ToDouble(b, p + i * 16 + 8).ToString("R", inv));
                    return sb.Append(")").ToString();
                }
                if (kind == 0x82) // NURBS: start knot f64, degree u16, flags, count u32, 4 doubles per point
                {
                    if (p + 16 > b.Length) return null;
                    // Knot at +0, degree at +8, two flags at +10 and +11, point count at +12, and
                    // points from +16 at 32 bytes each.
                    double knot0 = BitConverter.ToDouble(b, p); int degree = U16(b, p + 8); int ef = b[p + 10], wf = b[p + 11];
                    uint count = U32(b, p + 12); p += 16;
                    if (degree < 1 || degree > 9 || ef > 1 || wf > 1 || count > 100000 || p + count * 32 > b.Length || double.IsNaN(knot0)) return null;
                    var sb = new StringBuilder("NURBS(" + knot0.ToString("R", inv) + "," + degree + "," + ef + "," + wf);
                    // E.g. knot 0, degree 3, flags 1 and 0 and one point (1,2,0,1) give
                    // "NURBS(0,3,1,0,1,2,0,1)".
                    for (int i = 0; i < count; i++)
                        for (int k = 0; k < 4; k++)
                            sb.Append(",").Append(BitConverter.ToDouble(b, p + i * 32 + k * 8).ToString("R", inv));
                    return sb.Append(")").ToString();
                }
                return null;
            }

            // Shape text starts at offset 8, NUL-terminated: UTF-16 in version 11 files or
            // when it looks like UTF-16, else the ANSI codepage - re-decoded in Finish()
            // with the charset of the first character run's font.
            static bool LooksUtf16(byte[] b, int from)
            {
                int zeros = 0, sample = 0;
                // Samples up to 40 odd-offset bytes, which are the high bytes of UTF-16 code units
                // for Latin text. More than 70% zeros over at least 3 samples counts as UTF-16: 10
                // samples with 8 zeros pass, 7 do not.
                for (int p = from + 1; p < b.Length && sample < 40; p += 2, sample++) if (b[p] == 0) zeros++;
                return sample > 2 && zeros > sample * 0.7;
            }

            void Text(byte[] b)
            {
                if (!(_sheet is Shape sh) || b.Length < 8) return;
                string s;
                // The byte count is rounded down to an even number before UTF-16 decoding.
                if (_ver >= 11 || LooksUtf16(b, 8))
                    s = Encoding.Unicode.GetString(b, 8, (b.Length - 8) & ~1);
                else
                {
                    var raw = new byte[b.Length - 8];
                    Buffer.BlockCopy(b, 8, raw, 0, raw.Length);
                    _ansiText[sh] = raw;
                    // A field's place is 0x1E in ANSI text, U+FFFC in UTF-16.
                    s = _ansi.GetString(raw).Replace('\x1e', '\uFFFC');
                }
                // Text ends at the first NUL; any bytes after it are discarded.
                int nul = s.IndexOf('\0');
                if (nul >= 0) s = s.Substring(0, nul);
                // All text goes into a single run. Finish re-decodes only text that still has
                // exactly one run.
                var t = new TextBody { ByCounts = true };
                t.Runs.Add(new TextRun { Text = s });
                if (sh.Text?.FieldValues != null) t.FieldValues = sh.Text.FieldValues; // Field chunks precede Text in the stream
                sh.Text = t;
            }

            // Character record: count u32, font index u16, colour index at 6 and RGB at 7, transparency,
            // style bits, case, position, size f64 at 18.
            void CharIX(int id, byte[] b)
            {
                // 26 bytes cover the size double at 18..25.
                if (_sheet == null || b.Length < 26) return;
                // A sheet has one Character section (index -1). A row takes its index from the
                // chunk ID, or from the row count when the ID is negative, and replaces any
                // earlier row with that index.
                var cs = _sheet.GetOrAdd("Character", -1);
                var row = new Row { IX = id >= 0 ? id : cs.Rows.Count };
                row.SetNum("Count", U32(b, 0));
                int fi = U16(b, 4);
                row.SetNum("Font", fi);
                row.Set("Color", Col(b, 6), null);
                if (b[10] != 0) row.SetNum("ColorTrans", b[10] / 255.0);
                // Style keeps only the low four bits of byte 11.
                int style = b[11] & 0x0F;
                row.SetNum("Style", style);
                if ((b[12] & 1) != 0) row.SetNum("Case", 1);
                // Bit 0 of byte 13 gives 1; otherwise bit 1 gives 2; otherwise 0. E.g. 3 gives 1.
                row.SetNum("Pos", (b[13] & 1) != 0 ? 1 : (b[13] & 2) != 0 ? 2 : 0);
                double size = D(b, 18);
                if (!double.IsNaN(size) && size > 0) row.SetNum("Size", size);
                // b[26] carries the run's strikethrough bit.
                if (b.Length > 26 && (b[26] & 0x04) != 0) row.SetNum("Strikethru", 1);
                var dup = cs.FindIX(row.IX);
                if (dup != null) cs.Rows.Remove(dup);
                cs.Rows.Add(row);
            }

            // Paragraph record: count u32, three indents, three spacings, horizontal
            // alignment, bullet.
            void ParaIX(int id, byte[] b)
            {
                // 59 bytes reach the alignment byte at 58. The six doubles start at 5 with a
                // 9-byte stride.
                if (_sheet == null || b.Length < 59) return;
                var ps = _sheet.GetOrAdd("Paragraph", -1);
                var r = new Row { IX = id >= 0 ? id : ps.Rows.Count };
                r.SetNum("Count", U32(b, 0));
                Action<string, double> n = (nm, v) => { if (!double.IsNaN(v)) r.SetNum(nm, v); };
                n("IndFirst", D(b, 5)); n("IndLeft", D(b, 14)); n("IndRight", D(b, 23));
                n("SpLine", D(b, 32)); n("SpBef", D(b, 41)); n("SpAft", D(b, 50));
                r.SetNum("HorzAlign", b[58]);
                // A non-zero byte at 59 is stored as Bullet.
                if (b.Length > 59 && b[59] != 0) r.SetNum("Bullet", b[59]);
                var dup = ps.FindIX(r.IX);
                if (dup != null) ps.Rows.Remove(dup);
                ps.Rows.Add(r);
            }

            // Field chunk (sitting just before the Text): a value double at 8, then
            // length-prefixed blocks from 36; the one marked 2 holds the format code.
            // Date formats (128..159) are shown as dates, everything else as a number.
            void Field(byte[] b)
            {
                // Only shapes record fields. Each call appends one value, so the values keep the
                // order of the Field records.
                if (!(_sheet is Shape fs) || b.Length < 16) return;
                string value = "";
                // When byte 7 is 0xE8 the value stays an empty string.
                if (b[7] != 0xE8) // non-empty value
                {
                    double d = D(b, 8);
                    int fmt = 0;
                    // Blocks are walked by their u32 length, and a zero or oversized length ends
                    // the walk. The first block whose byte 5 is 2 supplies the format from the u16
                    // at 7.
                    for (int p = 36; p + 6 < b.Length;)
                    {
                        uint cb = U32(b, p);
                        if (cb == 0 || cb > b.Length) break;
                        if (b[p + 5] == 0x02) { if (p + 8 >= b.Length) break; fmt = U16(b, p + 7); break; }
                        p += (int)cb;
                    }
                    if (double.IsNaN(d)) value = "";
                    else if (fmt >= 128 && fmt <= 159 && d > 0 && d < 2958465) // field-format date serial
                    {
                        var dt = DateTime.FromOADate(d);
                        value = dt.ToString(fmt >= 136 ? "g" : "d", CultureInfo.CurrentCulture);
                    }
                    else value = Math.Abs(d - Math.Round(d)) < 1e-9 ? Math.Round(d).ToString(CultureInfo.CurrentCulture) : d.ToString("0.##", CultureInfo.CurrentCulture);
                }
                // Creating the text body here lets the later Text record pick up the collected
                // values.
                if (fs.Text == null) fs.Text = new TextBody { ByCounts = true };
                if (fs.Text.FieldValues == null) fs.Text.FieldValues = new List<string>();
                fs.Text.FieldValues.Add(value);
            }

            // Image placement (ImgOffsetX/Y, ImgWidth/Height) plus the foreign type and
            // format, used in Finish() for the bytes of the Foreign data chunks.
            void ForeignType(byte[] b)
            {
                // 38 bytes cover the four doubles and the type u16 at 36.
                if (!(_sheet is Shape fs) || b.Length < 38) return;
                SetNum("ImgOffsetX", D(b, 1)); SetNum("ImgOffsetY", D(b, 10));
                SetNum("ImgWidth", D(b, 19)); SetNum("ImgHeight", D(b, 28));
                int type = U16(b, 36);
                // The data format at 49 needs 53 bytes; otherwise it is 0.
                int data = b.Length >= 53 ? (int)U32(b, 49) : 0;
                _foreignType[fs] = new[] { type, data };
            }

            // Line record: weight, colour RGB and transparency, pattern, rounding, then
            // arrow sizes and types and the line cap.
            void Line(byte[] b)
            {
                // 15 bytes reach the pattern at 14. Rounding, arrow sizes and types, and the cap
                // need 29.
                if (_sheet == null || b.Length < 15) return;
                SetNum("LineWeight", D(b, 1));
                _sheet.Set("LineColor", Col(b, 9), null);
                // Transparency bytes are scaled to 0..1, e.g. 51 gives 0.2.
                SetNum("LineColorTrans", b[13] / 255.0);
                SetNum("LinePattern", b[14]);
                if (b.Length >= 29)
                {
                    SetNum("Rounding", D(b, 16));
                    SetNum("EndArrowSize", b[24]); SetNum("BeginArrow", b[25]); SetNum("EndArrow", b[26]);
                    SetNum("LineCap", b[27]); SetNum("BeginArrowSize", b[28]);
                }
            }

            // Fill record: foreground and background colours with transparencies, pattern,
            // then the same for the shadow.
            void Fill(byte[] b)
            {
                // Colours sit at 0, 5, 11 and 16, each followed by a transparency byte except the
                // shadow background. The patterns are at 10 and 21.
                if (_sheet == null || b.Length < 22) return;
                _sheet.Set("FillForegnd", Col(b, 0));
                SetNum("FillForegndTrans", b[4] / 255.0);
                _sheet.Set("FillBkgnd", Col(b, 5));
                SetNum("FillBkgndTrans", b[9] / 255.0);
                SetNum("FillPattern", b[10]);
                _sheet.Set("ShdwForegnd", Col(b, 11));
                SetNum("ShdwForegndTrans", b[15] / 255.0);
                _sheet.Set("ShdwBkgnd", Col(b, 16));
                SetNum("ShdwPattern", b[21]);
            }

            // Colour table: a count byte at 6 (0 = as many as fit), then 4-byte RGB
            // entries from offset 8.
            void Colors(byte[] s)
            {
                if (s.Length < 8) return;
                int count = s[6];
                // E.g. a 48-byte stream with count 0 yields 10 entries.
                if (count == 0) count = (s.Length - 8) / 4;
                for (int i = 0; i < count && 8 + i * 4 + 4 <= s.Length; i++)
                    _doc.Colors[i] = System.Drawing.Color.FromArgb(255, s[8 + i * 4], s[9 + i * 4], s[10 + i * 4]);
            }

            void FontFace(int index, byte[] s, int shift)
            {
                // Version 11 names start 4 bytes further in; older ones are sniffed for UTF-16.
                int p = shift + (_ver >= 11 ? 4 : 0);
                string name = _ver >= 11 || LooksUtf16(s, p) ? Utf16(s, p) : Ansi(s, p);
                if (!string.IsNullOrWhiteSpace(name)) _doc.Fonts[index] = name.Trim();
            }

            void Name(int index, byte[] s, int shift)
            {
                // Names are always read as UTF-16, 4 bytes past the shift, and keyed by the
                // stream's pointer index.
                string name = Utf16(s, shift + 4);
                if (!string.IsNullOrEmpty(name)) _names[index] = name;
            }

            // ID -> name index pairs, applied to the pages or masters when their list
            // stream ends.
            void NameIdx(byte[] s, int shift)
            {
                // Entries are 13 bytes: name index at 0 and sheet ID at 8. At most 10000 are read,
                // and a later pair for the same ID wins.
                int count = I32(s, shift);
                for (int i = 0, p = shift + 4; i < count && i < 10000 && p + 13 <= s.Length; i++, p += 13)
                {
                    int nameIndex = I32(s, p), id = I32(s, p + 8);
                    _pendingNameIdx[id] = nameIndex;
                }
            }
            void ApplyNameIdx(bool pages)
            {
                // Pairs whose ID matches no page or master are dropped. Matches are stored with
                // their name index for Finish.
                foreach (var kv in _pendingNameIdx)
                {
                    if (pages)
                    {
                        // Pages are found by ID with a linear search; the first page with that ID
                        // wins.
                        var pg = _doc.Pages.FirstOrDefault(x => x.ID == kv.Key);
                        if (pg != null) _pageNameIds.Add(new KeyValuePair<Page, int>(pg, kv.Value));
                    }
                    else
                    {
                        Master m;
                        if (_doc.Masters.TryGetValue(kv.Key, out m)) _masterNameIds.Add(new KeyValuePair<Master, int>(m, kv.Value));
                    }
                }
                _pendingNameIdx.Clear();
            }

            static string Utf16(byte[] b, int from)
            {
                if (from < 0 || from >= b.Length) return null;
                int end = from;
                while (end + 1 < b.Length && !(b[end] == 0 && b[end + 1] == 0)) end += 2;
                return Encoding.Unicode.GetString(b, from, end - from);
            }

            string Ansi(byte[] b, int from)
            {
                if (from < 0 || from >= b.Length) return null;
                int end = from;
                while (end < b.Length && b[end] != 0) end++;
                return _ansi.GetString(b, from, end - from);
            }

            /// <summary>
            /// Settles everything that needs the whole tree: page and master names, fallback page
            /// names, ANSI text codepages, queued polyline and NURBS formulas, foreign images, and
            /// each container's shape tree and order.
            /// </summary>
            void Finish()
            {
                // Page and master names.
                foreach (var kv in _pageNameIds)
                {
                    string nm;
                    if (_names.TryGetValue(kv.Value, out nm) && !string.IsNullOrEmpty(nm)) kv.Key.Name = nm;
                }
                foreach (var kv in _masterNameIds)
                {
                    string nm;
                    if (_names.TryGetValue(kv.Value, out nm) && !string.IsNullOrEmpty(nm)) kv.Key.Name = nm;
                }
                // Unnamed pages are numbered by their position among all pages, background or not.
                // E.g. an unnamed background page in third place becomes "Background-3".
                int n = 1;
                foreach (var pg in _doc.Pages)
                {
                    if (string.IsNullOrEmpty(pg.Name)) pg.Name = (pg.IsBackground ? "Background-" : "Page-") + n;
                    n++;
                }
                // FontList charset -> codepage, for decoding ANSI text.
                foreach (var kv in _ansiText)
                {
                    var cs = kv.Key.Sec("Character");
                    // The codepage comes from the font of the Character row with the lowest index.
                    // With no such row, or no charset for that font, the first decoding stays.
                    var first = cs == null ? null : cs.Rows.OrderBy(r => r.IX).FirstOrDefault();
                    int fi = first != null ? (int)first.Num("Font", -1) : -1;
                    byte cp;
                    var enc = _charsets.TryGetValue(fi, out cp) ? CodePage(cp) : null;
                    // Text is replaced only when it is still the single run that Text produced.
                    if (enc != null && kv.Key.Text != null && kv.Key.Text.Runs.Count == 1)
                    {
                        string s = enc.GetString(kv.Value).Replace('\x1e', '\uFFFC');
                        int nul = s.IndexOf('\0');
                        kv.Key.Text.Runs[0].Text = nul >= 0 ? s.Substring(0, nul) : s;
                    }
                }
                // Polyline vertices come from the owning shape's instance data chunk.
                foreach (var pd in _pendingData)
                {
                    Dictionary<int, byte[]> m;
                    byte[] data;
                    // A missing or empty payload for the ID leaves the row's A or E cell unset.
                    if (_shapeData.TryGetValue(pd.Item1, out m) && m.TryGetValue(pd.Item3, out data) && data.Length != 0)
                    {
                        // In instance data the formula block starts at offset 0.
                        string f = ShapeDataFormula(data, 0);
                        if (f != null) pd.Item2.Set(pd.Item4, f, null, f);
                    }
                }
                // Image shapes: the bytes of their Foreign data chunks.
                foreach (var fp in _foreign)
                {
                    // All Foreign data bytes of the shape are joined in order. Without a
                    // ForeignType record, the image stays a bitmap with no extension set.
                    var fi = new ForeignImage { Data = fp.Value.ToArray(), Kind = "Bitmap" };
                    int[] ft;
                    if (_foreignType.TryGetValue(fp.Key, out ft))
                    {
                        int type = ft[0], fmt = ft[1];
                        // Type 1 picks the extension from the format code, with any code outside
                        // 1..4 giving bmp. Types 0 and 4 are metafiles, EMF when bytes 40..43 read
                        // " EMF". Type 2 is an embedded object with an empty extension.
                        if (type == 1) { fi.Kind = "Bitmap"; fi.Ext = fmt == 1 ? "jpg" : fmt == 2 ? "gif" : fmt == 3 ? "tif" : fmt == 4 ? "png" : "bmp"; }
                        else if (type == 0 || type == 4) { bool emf = fi.Data.Length > 43 && fi.Data[40] == ' ' && fi.Data[41] == 'E' && fi.Data[42] == 'M' && fi.Data[43] == 'F'; fi.Kind = emf ? "EnhMetaFile" : "MetaFile"; fi.Ext = emf ? "emf" : "wmf"; }
                        else if (type == 2) { fi.Kind = "Object"; fi.Ext = ""; }
                    }
                    // Plain metafiles get a placeable header, sized from the shape.
                    if (fi.Kind == "MetaFile") fi.Data = PlaceableWmf(fi.Data, fp.Key);
                    fp.Key.Foreign = fi;
                }
                // Shape tree and order, per container: a shape joins its parent unless that
                // would make a cycle; children and top-level shapes follow their ShapeList
                // order, else stream order.
                foreach (var c in _containers)
                {
                    var freeShapes = new List<Shape>();
                    foreach (var sh in c.Shapes)
                    {
                        int pid;
                        Shape owner;
                        // A shape joins its parent only when it has a recorded parent other than
                        // itself, that parent is in the same container, and the chain above does
                        // not lead back to the shape. Otherwise it stays top level.
                        if (c.Parent.TryGetValue(sh.ID, out pid) && pid != sh.ID && c.ById.TryGetValue(pid, out owner) && !IsAncestor(c, sh, pid))
                        {
                            owner.Children.Add(sh);
                            sh.Parent = owner;
                        }
                        else freeShapes.Add(sh);
                    }
                    // Children are sorted by their owner's own ShapeList; without one, they keep
                    // stream order.
                    foreach (var sh in c.Shapes)
                    {
                        List<int> order;
                        if (c.Order.TryGetValue(sh, out order) && sh.Children.Count > 1) Sort(sh.Children, order);
                    }
                    List<int> pageOrder;
                    // Top-level shapes follow the container's own list. A container with a null
                    // store orders its shapes but stores them nowhere.
                    if (c.Order.TryGetValue(c, out pageOrder)) Sort(freeShapes, pageOrder);
                    c.Store?.Invoke(freeShapes);
                }
                Log.D("vsd", "pages " + _doc.Pages.Count + ", masters " + _doc.Masters.Count + ", styles " + _doc.Styles.Count + ", fonts " + _doc.Fonts.Count);
                // No pages only adds a warning; masters, styles and fonts are kept.
                if (_doc.Pages.Count == 0) _doc.Warn("no pages found");
            }

            // Windows font charset -> ANSI codepage.
            static Encoding CodePage(byte charset)
            {
                // Unlisted charsets return null, as does any codepage the runtime cannot provide,
                // so the first decoding stays.
                int cp;
                switch (charset)
                {
                    case 0: cp = 1252; break; case 161: cp = 1253; break; case 162: cp = 1254; break;
                    case 163: cp = 1258; break; case 177: cp = 1255; break; case 178: cp = 1256; break;
                    case 186: cp = 1257; break; case 204: cp = 1251; break; case 222: cp = 874; break;
                    case 238: cp = 1250; break; default: return null;
                }
                try { return Encoding.GetEncoding(cp); } catch { return null; }
            }

            // Would making 'pid' the owner of 's' create a cycle back to it?
            static bool IsAncestor(Container c, Shape s, int pid)
            {
                // Walks up from pid through the recorded parents. It reports a cycle when an ID
                // repeats (s included) or after 64 steps, and no cycle once an ID has no parent.
                // E.g. with 5->7 and 7->5, testing 5 under 7 meets 5 again and returns true.
                var seen = new HashSet<int> { s.ID };
                int cur = pid; int n = 0;
                while (n++ < 64)
                {
                    if (!seen.Add(cur)) return true;
                    int up;
                    if (!c.Parent.TryGetValue(cur, out up)) return false;
                    cur = up;
                }
                return true;
            }

            /// <summary>
            /// Stable reorder: shapes listed in order take their first listed position, and
            /// unlisted ones follow in their current order. E.g. order [3,1] on shapes 1, 2, 3
            /// gives 3, 1, 2.
            /// </summary>
            static void Sort(List<Shape> list, List<int> order)
            {
                var pos = new Dictionary<int, int>();
                for (int i = 0; i < order.Count; i++) if (!pos.ContainsKey(order[i])) pos[order[i]] = i;
                var sorted = list.Select((s, i) => new { s, i, k = pos.ContainsKey(s.ID) ? pos[s.ID] : order.Count + i }).OrderBy(x => x.k).ThenBy(x => x.i).Select(x => x.s).ToList();
                list.Clear();
                list.AddRange(sorted);
            }

            // A Windows metafile without its placeable header gets one, sized from the
            // shape's image (else shape) width and height at 1440 units per inch, with
            // its checksum.
            static byte[] PlaceableWmf(byte[] d, Shape s)
            {
                // Data under 18 bytes, or already starting with the key value, is returned
                // unchanged.
                if (d.Length < 18 || BitConverter.ToUInt32(d, 0) == 0x9AC6CDD7u) return d;
                // The size falls back from the image size to the shape size, then to 1.
                double w = s.Num("ImgWidth", s.Num("Width", 1)), h = s.Num("ImgHeight", s.Num("Height", 1));
                // Extents are clamped to 1..32000 units. E.g. a 2.5 by 1 image gives 3600 by 1440.
                short sx = (short)Math.Max(1, Math.Min(32000, w * 1440)), sy = (short)Math.Max(1, Math.Min(32000, h * 1440));
                // The 22-byte header holds the key at 0, right and bottom at 10 and 12, and units
                // per inch at 14. The checksum goes at 20; every other byte stays zero.
                var key = new byte[22];
                BitConverter.GetBytes(0x9AC6CDD7u).CopyTo(key, 0);
                BitConverter.GetBytes(sx).CopyTo(key, 10); BitConverter.GetBytes(sy).CopyTo(key, 12);
                BitConverter.GetBytes((ushort)1440).CopyTo(key, 14);
                // The checksum is the XOR of the first ten 16-bit words.
                ushort sum = 0; for (int i = 0; i < 20; i += 2) sum ^= BitConverter.ToUInt16(key, i);
                BitConverter.GetBytes(sum).CopyTo(key, 20);
                var outB = new byte[key.Length + d.Length];
                key.CopyTo(outB, 0); d.CopyTo(outB, key.Length);
                return outB;
            }
        }
    }
}
