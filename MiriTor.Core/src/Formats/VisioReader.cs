using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace MiriTor.Core.Formats
{
    /// <summary>
    /// The single entry point: looks at the bytes and hands them to the right reader.
    /// Also maps every way something can go wrong to one common exception.
    /// </summary>
    public sealed class VisioFormatException : Exception
    {
        /// <summary>
        /// Every failure from Open reaches callers as this one exception type, with the underlying
        /// error kept as the inner exception.
        /// </summary>
        public VisioFormatException(string message, Exception inner = null) : base(message, inner) { }
    }

    public static class VisioReader
    {
        /// <summary>Files larger than this are refused instead of read (a hypersized XML blows up memory).</summary>
        public const long MaxFileSize = 1024L * 1024 * 1024;

        public static VisioDocument Open(string path)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) throw new VisioFormatException("File not found: " + path);
            // Empty files are refused here because none of the signature checks below could match
            // them.
            if (fi.Length == 0) throw new VisioFormatException("The file is empty.");
            // The whole file is read into memory, so the size cap bounds that allocation.
            if (fi.Length > MaxFileSize) throw new VisioFormatException("The file is larger than 1 GB.");

            var sw = Stopwatch.StartNew();
            // The timing includes both reading the bytes and parsing them.
            byte[] data;
            // A locked or unreadable file reaches callers as the common exception too.
            try { data = File.ReadAllBytes(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { throw new VisioFormatException("The file could not be read: " + ex.Message, ex); }
            VisioDocument doc = Open(data, path);
            Log.I("open", string.Format("{0}: {1}, {2} page(s), {3} master(s), {4} KB, {5} ms",
                Path.GetFileName(path), doc.Format, doc.Pages.Count, doc.Masters.Count, fi.Length / 1024, sw.ElapsedMilliseconds));
            return doc;
        }

        /// <param name="data">The raw file content.</param>
        /// <param name="path">Used for the drawing title and the format label.</param>
        public static VisioDocument Open(byte[] data, string path)
        {
            // Detection order matters: the zip and compound-file signatures are exact, while the
            // XML test only looks for a leading '<' and is tried last.
            try
            {
                // "PK\x03\x04" marks a zip package.
                if (data.Length >= 4 && data[0] == 0x50 && data[1] == 0x4B && data[2] == 0x03 && data[3] == 0x04)
                    using (var ms = new MemoryStream(data, false)) return VsdxReader.Read(ms, path);
                // These bytes begin an OLE compound file, the container of the binary format.
                if (data.Length >= 8 && data[0] == 0xD0 && data[1] == 0xCF && data[2] == 0x11 && data[3] == 0xE0)
                    return VsdReader.Read(data, path);
                if (LooksLikeXml(data))
                    using (var ms = new MemoryStream(data, false)) return VdxReader.Read(XmlUtil.Load(ms), path);
            }
            catch (VisioFormatException) { throw; }
            catch (InvalidDataException ex) { throw new VisioFormatException("The file is damaged or not a Visio drawing (" + ex.Message + ").", ex); }
            catch (Exception ex) { throw new VisioFormatException("The file could not be read: " + ex.Message, ex); }
            // Reached only when no signature matched.
            throw new VisioFormatException("This is not a Visio drawing (.vsd, .vdx or .vsdx).");
        }

        /// <summary>
        /// A UTF-16 byte order mark selects the matching decoder and is skipped; everything else is
        /// decoded as UTF-8.
        /// </summary>
        static bool LooksLikeXml(byte[] d)
        {
            // Visio XML is UTF‑8 or UTF‑16; the declaration or the root tag appear in the first bytes
            int n = Math.Min(d.Length, 512);
            string head;
            if (n >= 2 && d[0] == 0xFF && d[1] == 0xFE) head = Encoding.Unicode.GetString(d, 2, n - 2);
            else if (n >= 2 && d[0] == 0xFE && d[1] == 0xFF) head = Encoding.BigEndianUnicode.GetString(d, 2, n - 2);
            else head = Encoding.UTF8.GetString(d, 0, n);
            // A UTF-8 byte order mark decodes to U+FEFF, so it is trimmed along with leading
            // whitespace.
            head = head.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            return head.StartsWith("<");
        }

        public static readonly string[] Extensions = { ".vsd", ".vdx", ".vsdx", ".vsdm", ".vss", ".vst", ".vsx", ".vtx", ".vssx", ".vssm", ".vstx", ".vstm" };
    }
}
