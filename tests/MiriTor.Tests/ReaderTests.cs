/*
 * Checks that the reader turns each supported drawing format into the same document model, and
 * that it refuses broken input. Each test builds a small file with the shared Drawings helpers,
 * opens it through VisioReader.Open, and checks the pages, shapes, cells, text and geometry it
 * gets back. The theme test also passes the result through StyleResolver to check theme colours,
 * gradients and line weights. The last test expects every bad file to raise VisioFormatException
 * with a readable message.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using MiriTor.Core;
using MiriTor.Core.Formats;
using MiriTor.Core.Render;
using Xunit;
using static MiriTor.Tests.Drawings;

namespace MiriTor.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void Vsdx_gives_pages_shapes_cells_text_and_master_cells()
        {
            // The page is 6 × 4 in with two shapes. The rectangle has its own fill and text. The
            // second shape sets only PinX and PinY, so any other cell it returns has to come from
            // master 2.
            var file = Vsdx(Path.Combine(TempDir(), "a.vsdx"), 6, 4,
                Rect(1, 2, 2, 2, 1, Cells("FillForegnd", "#ff0000"), text: "Hello <cp IX=\"0\"/>vsdx") +
                "<Shape ID=\"10\" Type=\"Shape\" Master=\"2\">" + Cells("PinX", 4.0, "PinY", 3.0) + "</Shape>");
            var doc = VisioReader.Open(file);

            Assert.StartsWith("VSDX", doc.Format);
            var page = Assert.Single(doc.Pages);
            Assert.Equal("Page-1", page.Name);
            Assert.Equal(6, page.Width);
            Assert.Equal(2, page.Shapes.Count);
            var rect = page.Shapes[0];
            Assert.Equal(2, rect.Num("Width"));
            Assert.Equal("#ff0000", rect.Str("FillForegnd"));
            // The cp element inside the text is a formatting marker, so the plain text keeps only
            // the characters around it.
            Assert.Equal("Hello vsdx", rect.EffectiveText.Plain);
            // A rectangle's first geometry section has five rows: a MoveTo followed by four LineTo
            // rows, as the VSD test spells out row by row.
            Assert.Equal(5, rect.Geometry()[0].Rows.Count);
            var instance = page.Shapes[1];
            Assert.Equal("Box", instance.EffectiveMaster.Name);
            // The instance sets no fill of its own, so this green can only come from its master.
            Assert.Equal("#00ff00", instance.Str("FillForegnd"));
            Assert.Equal(4, instance.Num("PinX"));
            Assert.NotNull(doc.Theme);
            Assert.Equal("Calibri", doc.Theme.MinorFont);
        }

        [Fact]
        public void Vdx_gives_pages_shapes_cells_text_and_shape_data()
        {
            var doc = VisioReader.Open(Vdx(Path.Combine(TempDir(), "a.vdx")));

            Assert.StartsWith("VDX", doc.Format);
            var page = Assert.Single(doc.Pages);
            Assert.Equal("Plan", page.Name);
            Assert.Equal(6, page.Width);
            var s = Assert.Single(page.Shapes);
            Assert.Equal(7, s.ID);
            Assert.Equal(2, s.Num("PinX"));
            Assert.Equal("#ff0000", s.Str("FillForegnd"));
            Assert.Equal("Hello vdx", s.EffectiveText.Plain);
            // Shape data sits in the Property section, and MergedRows returns its rows after
            // merging, so the value set on the shape is read back as the string "12".
            Assert.Equal("12", s.MergedRows("Property").Single().Get("Value").V);
            Assert.Equal(3, s.Geometry()[0].Rows.Count);
        }

        [Fact]
        public void Vsd_gives_pages_shapes_cells_geometry_and_text()
        {
            var doc = VisioReader.Open(Vsd(Path.Combine(TempDir(), "a.vsd")));

            Assert.StartsWith("VSD (Visio 2003-2010", doc.Format);
            var page = Assert.Single(doc.Pages);
            Assert.False(page.IsBackground);
            Assert.Equal(8, page.Width);
            Assert.Equal(5, page.Height);
            var s = Assert.Single(page.Shapes);
            Assert.Equal(1, s.ID);
            Assert.Equal(3, s.Num("PinX"));
            Assert.Equal(2, s.Num("Width"));
            Assert.Equal("#0000ff", s.Str("FillForegnd"));
            Assert.Equal(new[] { "MoveTo", "LineTo", "LineTo", "LineTo", "LineTo" }, s.Geometry()[0].Rows.Select(r => r.T));
            Assert.Equal("Hello vsd", s.EffectiveText.Plain);
            // The binary format stores text formatting by character counts, and the reader records
            // this on the text.
            Assert.True(s.EffectiveText.ByCounts);
        }

        [Fact]
        public void Themed_shape_takes_the_theme_colours_variation_and_gradient()
        {
            // Every style cell says Themed, so fill, pattern, line colour and weight all come from
            // the theme through the QuickStyle cells set on each shape.
            string themed = Cells("FillForegnd", "Themed", "FillPattern", "Themed", "LineColor", "Themed", "LineWeight", "Themed");
            var doc = VisioReader.Open(Vsdx(Path.Combine(TempDir(), "t.vsdx"), 6, 4,
                Rect(1, 1, 1, 1, 1, themed + Cells("QuickStyleFillColor", 100, "QuickStyleFillMatrix", 1, "QuickStyleLineColor", 2, "QuickStyleLineMatrix", 1)) +
                Rect(2, 3, 1, 1, 1, themed + Cells("QuickStyleFillColor", 2, "QuickStyleFillMatrix", 100)) +
                Line(3, 0, 0, 1, 1, themed + Cells("QuickStyleLineColor", 3))));
            var page = doc.Pages[0];
            var sr = new StyleResolver(doc, page);

            var fill = sr.Fill(page.Shapes[0]);
            Assert.True(fill.Visible);
            Assert.Equal(Color.FromArgb(0xC0, 0, 0).ToArgb(), fill.Fore.ToArgb());   // varColor1
            var line = sr.Line(page.Shapes[0]);
            Assert.Equal(Color.FromArgb(0x44, 0x72, 0xC4).ToArgb(), line.Color.ToArgb());   // accent1
            // Theme line widths are in EMU, at 914 400 per inch. 12 700 EMU is therefore 1/72 in,
            // or one point, and is compared here in inches to six places.
            Assert.Equal(12700 / 914400.0, line.Weight, 6);

            // Matrix 100 is varStyle 1, whose fillIdx 2 is the gradient: accent1, then accent1 tinted 40 % (60 % of the way to white).
            var grad = sr.Fill(page.Shapes[1]);
            Assert.Equal(2, grad.Stops.Count);
            Assert.Equal(90, grad.AngleDeg);
            Assert.Equal(Color.FromArgb(0x44, 0x72, 0xC4).ToArgb(), grad.Stops[0].Value.ToArgb());
            // Worked tint of accent1 (68, 114, 196), moving 60 % of the way to 255: 68 + 0.6 × 187
            // ≈ 180 (0xB4), 114 + 0.6 × 141 ≈ 199 (0xC7), 196 + 0.6 × 59 ≈ 231 (0xE7).
            Assert.Equal(Color.FromArgb(0xB4, 0xC7, 0xE7).ToArgb(), grad.Stops[1].Value.ToArgb());

            // A connector (a shape with BeginX) takes the theme's connector line.
            var conn = sr.Line(page.Shapes[2]);
            // 25 400 EMU is two points, twice the weight of the plain shape's line above.
            Assert.Equal(25400 / 914400.0, conn.Weight, 6);
            Assert.Equal(Color.FromArgb(0xED, 0x7D, 0x31).ToArgb(), conn.Color.ToArgb());
        }

        [Theory]
        [InlineData("empty", "empty")]
        [InlineData("text", "not a Visio drawing")]
        [InlineData("visio5", "Visio 5")]
        [InlineData("zip", "damaged")]
        [InlineData("locked", "could not be read")]
        public void Open_refuses_what_is_not_a_readable_drawing(string kind, string message)
        {
            // Every case uses the .vsd extension, so the reader has to judge each file by its
            // content and not by its name.
            var file = Path.Combine(TempDir(), "bad.vsd");
            FileStream held = null;
            switch (kind)
            {
                case "empty": File.WriteAllBytes(file, new byte[0]); break;
                case "text": File.WriteAllText(file, "just some words"); break;
                case "visio5": Vsd(file, 5); break;
                // The first four bytes are the ZIP local-header signature. What follows is too
                // short to be an archive, so the reader has to report the package as damaged.
                case "zip": File.WriteAllBytes(file, new byte[] { 0x50, 0x4B, 3, 4, 1, 2, 3, 4, 5, 6, 7, 8, 9 }); break;
                // Opening the file with FileShare.None keeps it held, so the reader's own open
                // fails while the test runs.
                case "locked": Vsd(file); held = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None); break;
            }
            // For every case except "locked", held is null, and a using block on a null resource
            // is allowed and disposes nothing.
            using (held)
            {
                var e = Assert.Throws<VisioFormatException>(() => VisioReader.Open(file));
                Assert.Contains(message, e.Message);
            }
        }
    }
}
