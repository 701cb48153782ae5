/*
 * Loads XML with restrictive reader settings and offers attribute readers that tolerate nulls and
 * fall back to defaults instead of throwing.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace MiriTor.Core.Formats;

internal static class XmlUtil
{
    /// <summary>Hardened XmlReader: DTDs are prohibited and no external resources are resolved.</summary>
    public static XDocument Load(Stream s)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CheckCharacters = false,
            MaxCharactersFromEntities = 1024
        };
        using (var r = XmlReader.Create(s, settings))
            return XDocument.Load(r, LoadOptions.PreserveWhitespace);
    }

    public static int Int(XElement e, string attr, int def = -1)
    {
        var a = e?.Attribute(attr);
        // Returns def for a null element, a missing attribute or a non-integer value such as
        // "1.5".
        return a != null && int.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;
    }
    public static string Str(XElement e, string attr) => e?.Attribute(attr)?.Value;
    public static string Str(XElement e, XName attr) => e?.Attribute(attr)?.Value;
    public static bool Flag(XElement e, string attr)
    {
        var a = e?.Attribute(attr)?.Value;
        // Only "1" or "true" in any case count as set; null, "0" and anything else give false.
        return a == "1" || string.Equals(a, "true", System.StringComparison.OrdinalIgnoreCase);
    }
}
