/*
 * Each test writes a fixture with the Drawings helpers and runs the built executable as a child
 * process on it, using Mono on Unix. It then asserts on the exit code and on stdout or stderr
 * text. Run returns all three as a tuple, and Drawing supplies the shared one-page fixture that
 * most tests check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;
using static MiriTor.Tests.Drawings;

namespace MiriTor.Tests
{
    /// <summary>The built miritor.exe, run the way a user runs it (under Mono off Windows).</summary>
    public class CliTests
    {
        static (int Code, string Out, string Err) Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "miritor.exe");
            // Every argument is wrapped in quotes so paths with spaces stay one argument; quotes
            // inside an argument are not escaped.
            string line = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            var psi = new ProcessStartInfo(unix ? "mono" : exe, unix ? "\"" + exe + "\" " + line : line)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Stderr is drained asynchronously while stdout is read to the end, so neither
                // redirected pipe can fill and stall the child.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output, err.Result);
            }
        }

        /// <summary>
        /// The fixture is a 4 × 3 in page with shape 1 pinned at (2, 1.5), sized 2 × 1, with a red
        /// fill and the text "Hello cli".
        /// </summary>
        static string Drawing(string dir) =>
            Vsdx(Path.Combine(dir, "plan.vsdx"), 4, 3, Rect(1, 2, 1.5, 2, 1, Cells("FillForegnd", "#ff0000"), text: "Hello cli"));

        [Fact]
        public void Info_prints_the_format_and_each_page()
        {
            var r = Run("info", Drawing(TempDir()));
            Assert.Equal(0, r.Code);
            Assert.Contains("format   VSDX (Visio 2013+)", r.Out);
            Assert.Matches(@"page  1  Page-1 +4 x 3 in  1 shapes", r.Out);
        }

        [Fact]
        public void Render_writes_a_png_of_the_page_at_its_dpi()
        {
            var dir = TempDir();
            var r = Run("render", Drawing(dir), "--out", dir, "--dpi", "50");
            Assert.Equal(0, r.Code);
            // 4 in × 50 dpi = 200 and 3 in × 50 dpi = 150. The file name comes from the drawing
            // name and the page number.
            using (var b = new Bitmap(Path.Combine(dir, "plan-p1.png")))
                Assert.Equal(new Size(200, 150), b.Size);
        }

        [Fact]
        public void Text_prints_each_page_and_shape_text()
        {
            var r = Run("text", Drawing(TempDir()));
            Assert.Equal(0, r.Code);
            // Line endings are normalised so the exact comparison holds on Windows and Unix.
            Assert.Equal("== page 1 Page-1\n#1  Hello cli\n", r.Out.Replace("\r\n", "\n"));
        }

        [Fact]
        public void Dump_prints_a_line_a_shape()
        {
            var r = Run("dump", Drawing(TempDir()));
            Assert.Equal(0, r.Code);
            Assert.Contains("== page 1 Page-1 4x3", r.Out);
            // rows=5 counts the five geometry rows that Rect writes into its single Geometry
            // section.
            Assert.Contains("#1 Shape '' master=-1/-1 pin=(2,1.5) size=2x1 ang=0 geom=1 rows=5 text=\"Hello cli\"", r.Out);
        }

        [Fact]
        public void Shape_prints_cells_and_formatting_and_refuses_an_unknown_id()
        {
            var file = Drawing(TempDir());
            var r = Run("shape", file, "--page", "1", "--id", "1");
            Assert.Equal(0, r.Code);
            // The regex uses " +" so the column padding may vary.
            Assert.Matches(@"FillForegnd +#ff0000 +own", r.Out);
            Assert.Contains("geometry 0", r.Out);
            Assert.Contains("fill     visible pattern 1 fore #ff0000", r.Out);
            // An unknown ID must give exit code 1 and a message on stderr, not stdout.
            var missing = Run("shape", file, "--page", "1", "--id", "42");
            Assert.Equal(1, missing.Code);
            Assert.Contains("no shape with ID 42", missing.Err);
        }

        [Fact]
        public void Visio_2000_vsd_shows_palette_colours_and_field_values()
        {
            // Version 6 takes the pre-11 branch of Vsd: palette fill index 4, ANSI text and a
            // field chunk.
            var file = Vsd(Path.Combine(TempDir(), "v6.vsd"), 6);
            Assert.Contains("fill     visible pattern 1 fore #0000ff", Run("shape", file, "--page", "1", "--id", "1").Out);
            Assert.Contains("#1  Hello vsd 2.5", Run("text", file).Out);
        }

        [Fact]
        public void Batch_reports_opened_and_failed_files_with_exit_code_3()
        {
            var dir = TempDir();
            // Together with broken.vsd this puts two files in the folder, one of which cannot be
            // parsed.
            Drawing(dir);
            File.WriteAllText(Path.Combine(dir, "broken.vsd"), "not a drawing");
            var r = Run("batch", dir);
            Assert.Equal(3, r.Code);
            Assert.Contains("1 opened, 1 failed, of 2", r.Out);
        }
    }
}
