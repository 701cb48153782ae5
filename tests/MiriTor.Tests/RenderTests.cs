/*
 * Renders small drawings to bitmaps and checks single pixels at page positions. This shows that
 * fill, text, group transforms, background pages, arrowheads and drawing scale all land where the
 * page geometry says they should. Most tests open a 4 × 3 in page through the Open helper,
 * rasterise it at 96 dpi with Export.Bitmap, and read pixels through At. The hit-test and
 * background tests drive PageRenderer directly on a 384 × 288 bitmap, which is the same page at 96
 * dpi.
 */
using System.Drawing;
using System.IO;
using MiriTor.Core;
using MiriTor.Core.Formats;
using MiriTor.Core.Render;
using Xunit;
using static MiriTor.Tests.Drawings;

namespace MiriTor.Tests
{
    public class RenderTests
    {
        /// <summary>
        /// Turning the line pattern off leaves no outline, so only fill or text can colour the
        /// pixels being checked.
        /// </summary>
        const string NoLine = "<Cell N=\"LinePattern\" V=\"0\"/>";

        static VisioDocument Open(string shapes, string pageCells = "") =>
            VisioReader.Open(Vsdx(Path.Combine(TempDir(), "r.vsdx"), 4, 3, shapes, pageCells));

        /// <summary>The pixel at page point (x, y) of a 4 × 3 in page drawn at 96 dpi.</summary>
        static Color At(Bitmap b, double x, double y) => b.GetPixel((int)(x * 96), (int)((3 - y) * 96));

        /// <summary>
        /// A pixel counts as dark when R + G + B is below 300 out of a possible 765. Anti-aliased
        /// text edges can pass this test, while white and light greys fail it.
        /// </summary>
        static bool Dark(Color c) => c.R + c.G + c.B < 300;

        [Fact]
        public void Filled_rectangle_is_drawn_in_its_colour_and_nothing_outside()
        {
            var doc = Open(Rect(1, 1, 1, 1, 1, Cells("FillForegnd", "#ff0000")));
            using (var b = Export.Bitmap(doc, doc.Pages[0], 96))
            {
                Assert.Equal(Color.Red.ToArgb(), At(b, 1, 1).ToArgb());
                // Rect arguments are ID, PinX, PinY, Width and Height, so this square covers
                // 0.5–1.5 in on both axes. Page point (1, 1) maps to pixel (96, 192) and must be
                // red. Point (3, 2) lies outside the square and stays white.
                Assert.Equal(Color.White.ToArgb(), At(b, 3, 2).ToArgb());
            }
        }

        [Fact]
        public void Text_leaves_dark_pixels_inside_its_text_block()
        {
            var chars = "<Section N=\"Character\"><Row IX=\"0\">" + Cells("Size", 0.4, "Color", "#000000") + "</Row></Section>";
            // With no line and no fill, only the glyphs can darken pixels. The 3 × 1 in block
            // centred on (2, 1.5) spans x 0.5–3.5 and y 1–2.
            var doc = Open(Rect(1, 2, 1.5, 3, 1, NoLine + Cells("FillPattern", 0) + chars, text: "WWW"));
            using (var b = Export.Bitmap(doc, doc.Pages[0], 96))
            {
                int dark = 0;
                // These pixel bounds are exactly that block: x 48–336 is 0.5–3.5 in, and y 96–192
                // is page y 2 down to 1, because pixel rows count down from the top.
                for (int x = 48; x < 336; x++) for (int y = 96; y < 192; y++) if (Dark(b.GetPixel(x, y))) dark++;
                Assert.True(dark > 200, dark + " dark pixels");
                // Page point (2, 0.5) lies below the text block, so any text drawn outside the
                // block would show up here.
                Assert.False(Dark(At(b, 2, 0.5)));
            }
        }

        /// <summary>
        /// The group is 2 × 1 in, centred on (2, 1.5), with no line or fill. Its blue child is 0.5
        /// in square, placed at (0.5, 0.5) in the group's own coordinates.
        /// </summary>
        static string Group() =>
            Rect(1, 2, 1.5, 2, 1, NoLine + Cells("FillPattern", 0), children: Rect(2, 0.5, 0.5, 0.5, 0.5, Cells("FillForegnd", "#0000ff")));

        [Fact]
        public void Group_child_is_drawn_at_its_place_in_the_group()
        {
            var doc = Open(Group());
            using (var b = Export.Bitmap(doc, doc.Pages[0], 96))
            {
                // The group's frame starts at (1, 1) on the page; the child's centre is (0.5, 0.5) in it.
                Assert.Equal(Color.Blue.ToArgb(), At(b, 1.5, 1.5).ToArgb());
                // This point is inside the group frame but away from the child. The group itself
                // draws nothing, so the pixel stays white.
                Assert.Equal(Color.White.ToArgb(), At(b, 2.5, 1.5).ToArgb());
            }
        }

        [Fact]
        public void Hit_test_finds_the_child_and_its_group_and_nothing_in_empty_space()
        {
            var doc = Open(Group());
            var page = doc.Pages[0];
            var r = new PageRenderer(doc, page);
            using (var b = new Bitmap(384, 288))
            using (var g = Graphics.FromImage(b))
                r.Render(g, PageRenderer.ViewTransform(page, 96, 0, 0), new RenderOptions());
            // The group and its child each count as one drawn shape.
            Assert.Equal(2, r.ShapesDrawn);
            var hit = r.HitTest(new Pt(1.5, 1.5), tolerance: 0.02);
            Assert.Equal(2, hit.Shape.ID);
            // Hit-testing has to be run after Render. It reports the innermost shape under the
            // point together with the top-level shape that contains it.
            Assert.Equal(1, hit.Top.ID);
            Assert.Null(r.HitTest(new Pt(3.5, 2.8), tolerance: 0.02));
        }

        [Fact]
        public void Background_page_is_drawn_only_with_BackgroundPages()
        {
            var doc = VisioReader.Open(Vsdx(Path.Combine(TempDir(), "bg.vsdx"), "", Theme(),
                new PageSpec("ID=\"0\" Name=\"Back\" Background=\"1\"", Cells("PageWidth", 4.0, "PageHeight", 3.0), Rect(1, 1, 1, 1, 1, Cells("FillForegnd", "#ff0000"))),
                new PageSpec("ID=\"1\" Name=\"Front\" BackPage=\"0\"", Cells("PageWidth", 4.0, "PageHeight", 3.0), "")));
            var front = doc.Pages[1];
            Assert.Same(doc.Pages[0], front.BackPage);
            foreach (var withBack in new[] { true, false })
                using (var b = new Bitmap(384, 288))
                {
                    using (var g = Graphics.FromImage(b))
                        new PageRenderer(doc, front).Render(g, PageRenderer.ViewTransform(front, 96, 0, 0), new RenderOptions { BackgroundPages = withBack });
                    // The front page has no shapes of its own, so red at (1, 1) can only come from
                    // the background page's square.
                    Assert.Equal((withBack ? Color.Red : Color.White).ToArgb(), At(b, 1, 1).ToArgb());
                }
        }

        [Fact]
        public void Arrowhead_is_drawn_at_the_line_end()
        {
            // The line is 0.003 in wide and runs along y = 1.5 from x 0.5 to 3.5, with an
            // arrowhead set at its end.
            var doc = Open(Line(1, 0.5, 1.5, 3.5, 1.5, Cells("LineWeight", 0.003, "EndArrow", 4, "EndArrowSize", 4)));
            using (var b = Export.Bitmap(doc, doc.Pages[0], 96))
            {
                // Beside the line near its end, where only the head can be, and at the same distance mid-way.
                Assert.True(Dark(At(b, 3.42, 1.52)));
                // Page y 1.52 is pixel row 142, two rows above the line's row 144. Only the head's
                // width reaches that row, so x 3.42 is dark, while x 2 in the middle of the line
                // is not.
                Assert.False(Dark(At(b, 2, 1.52)));
            }
        }

        [Fact]
        public void Scaled_drawing_has_its_paper_size()
        {
            // 8 × 5 drawing units at 1 : 4 is 2 × 1.25 in of paper.
            var doc = VisioReader.Open(Vsd(Path.Combine(TempDir(), "s.vsd"), drawingScale: 4));
            using (var b = Export.Bitmap(doc, doc.Pages[0], 40))
            {
                // At 40 dpi the paper is 2 in × 40 = 80 px wide and 1.25 in × 40 = 50 px high. The
                // unscaled 8 × 5 units would give 320 × 200 px.
                Assert.Equal(80, b.Width);
                Assert.Equal(50, b.Height);
            }
        }
    }
}
