/*
 * Runs a command-line tool that opens a drawing file with VisioReader.Open and prints facts about
 * it, renders its pages to image files, or checks a whole folder of files. Main sets the culture
 * and the console encoding, configures Log, then hands the verb in args[0] and the target in
 * args[1] to one handler. Pages turns a 1-based page selection into 0-based indexes for render and
 * dump, and DumpLine and Shown format shapes for more than one command. Exit codes are 0 on
 * success, 1 for usage or a missing page or shape, 2 when a VisioFormatException reaches Main, and
 * 3 when batch had failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MiriTor.Core;
using MiriTor.Core.Formats;
using MiriTor.Core.Render;

namespace MiriTor.Cli
{
    /// <summary>
    /// Command-line front end over MiriTor.Core. No UI thread, no WinForms. Use it to decide
    /// problems without looking at a screen:
    ///
    ///   miritor info   file.vsdx
    ///   miritor render file.vsdx [--out dir] [--page 1|all] [--dpi 96] [--format png|emf]
    ///   miritor text   file.vsdm
    ///   miritor dump   file.vsdm [--page 1]     shapes, masters, main cells
    ///   miritor batch  folder                   open+render everything, report failures
    /// </summary>
    internal static partial class Program
    {
        private static int Main(string[] args)
        {
            // The invariant culture makes double.Parse of --dpi and every "0.###" format use a dot
            // as the decimal mark, so 1.5 prints as "1.5" and never as "1,5", whatever the
            // machine's locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // UTF8Encoding(false) writes no byte-order mark, so piped output does not start with
            // stray bytes, while characters such as the "…" from Short still come through.
            System.Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            // Every verb needs a target, so fewer than two arguments prints the usage text and
            // exits with 1.
            if (args.Length < 2) return Usage();

            // Has scans every argument, so -v or --verbose may appear anywhere on the line.
            bool verbose = Has(args, "-v") || Has(args, "--verbose");
            Log.MinLevel = verbose ? LogLevel.Debug : LogLevel.Warn;
            Log.EchoToConsole = true;
            Log.ConsoleLevel = verbose ? LogLevel.Debug : LogLevel.Warn;
            Log.Init();
            try
            {
                // The verb is matched case-insensitively. Numeric options are parsed here, so a
                // non-numeric --dpi, --page or --id throws FormatException, and the catch below
                // does not handle that. The shape verb turns its 1-based --page into a 0-based
                // index.
                switch (args[0].ToLowerInvariant())
                {
                    case "info": return Info(args[1]);
                    case "render": return Render(args[1], Opt(args, "--out") ?? ".", Opt(args, "--page"), double.Parse(Opt(args, "--dpi") ?? "96"), Opt(args, "--format") ?? "png");
                    case "dump": return Dump(args[1], Opt(args, "--page"));
                    case "text": return Text(args[1]);
                    case "batch": return Batch(args[1], Opt(args, "--out"), double.Parse(Opt(args, "--dpi") ?? "72"));
                    case "shape": return ShapeInfo(args[1], int.Parse(Opt(args, "--page") ?? "1") - 1, int.Parse(Opt(args, "--id") ?? "1"));
                    default: return Usage();
                }
            }
            catch (VisioFormatException e)
            {
                // Only format errors are turned into a message on stderr and exit code 2; any
                // other exception leaves Main.
                System.Console.Error.WriteLine("cannot open: " + e.Message);
                return 2;
            }
        }

        private static int Usage()
        {
            System.Console.WriteLine("miritor-cli " + Log.AppVersion + " - BELSAVEL Visio Viewer command line");
            System.Console.WriteLine("  info   <file>                          format, pages, masters, warnings");
            System.Console.WriteLine("  render <file> [--out dir] [--page N|all] [--dpi 96] [--format png|emf]");
            System.Console.WriteLine("  text   <file>                          all shape text, page by page");
            System.Console.WriteLine("  dump   <file> [--page N]               shapes with their main cells");
            System.Console.WriteLine("  batch  <folder> [--out dir] [--dpi 72] open and render every Visio file, report failures");
            System.Console.WriteLine("  -v                                     debug log to stderr");
            return 1;
        }

        private static bool Has(string[] a, string f) { return a.Any(x => x.Equals(f, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Returns the token after the first case-insensitive match of the option name, or null
        /// when the option is absent or is the last token. For example, "render a.vsdx --dpi"
        /// yields null, so the default of 96 applies.
        /// </summary>
        private static string Opt(string[] a, string name)
        {
            int i = Array.FindIndex(a, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
        }

        private static int Info(string path)
        {
            var doc = VisioReader.Open(path);
            System.Console.WriteLine("file     " + path);
            System.Console.WriteLine("format   " + doc.Format);
            foreach (var kv in doc.Properties) System.Console.WriteLine("prop     " + kv.Key + " = " + kv.Value);
            System.Console.WriteLine("masters  " + doc.Masters.Count + "   styles " + doc.Styles.Count + "   fonts " + doc.Fonts.Count + "   theme " + (doc.Theme != null ? "yes" : "no"));
            for (int i = 0; i < doc.Pages.Count; i++)
            {
                var p = doc.Pages[i];
                System.Console.WriteLine(string.Format("page {0,2}  {1,-30} {2:0.##} x {3:0.##} in  {4} shapes{5}{6}",
                    i + 1, p.Name, p.Width, p.Height, p.AllShapes().Count(), p.IsBackground ? "  (background)" : "", p.BackPage != null ? "  back: " + p.BackPage.Name : ""));
            }
            foreach (var w in doc.Warnings) System.Console.WriteLine("warning  " + w);
            return 0;
        }

        /// <summary>
        /// Yields 0-based indexes. Null or exactly "all" selects every page; otherwise it reads a
        /// comma list of 1-based numbers and drops out-of-range ones, so "2,9" on a three-page
        /// drawing gives only index 1. The sequence is lazy, so a non-number throws while the
        /// caller is looping.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<int> Pages(VisioDocument doc, string sel)
        {
            if (sel == null || sel == "all") return Enumerable.Range(0, doc.Pages.Count);
            return sel.Split(',').Select(s => int.Parse(s) - 1).Where(i => i >= 0 && i < doc.Pages.Count);
        }

        private static int Render(string path, string outDir, string page, double dpi, string format)
        {
            var doc = VisioReader.Open(path);
            // The output folder is created before any page is written; "." is the default.
            Directory.CreateDirectory(outDir);
            string stem = Path.GetFileNameWithoutExtension(path);
            foreach (int i in Pages(doc, page))
            {
                var sw = Stopwatch.StartNew();
                // Files are named stem-pN plus the extension. Any format other than exactly "emf"
                // produces PNG, and dpi is used only for PNG.
                string file = Path.Combine(outDir, stem + "-p" + (i + 1) + "." + (format == "emf" ? "emf" : "png"));
                if (format == "emf") Export.EmfFile(doc, doc.Pages[i], file);
                else Export.Png(doc, doc.Pages[i], dpi, file);
                System.Console.WriteLine(file + "  " + sw.ElapsedMilliseconds + " ms");
            }
            foreach (var w in doc.Warnings) System.Console.WriteLine("warning  " + w);
            return 0;
        }

        private static int Dump(string path, string page)
        {
            var doc = VisioReader.Open(path);
            foreach (int i in Pages(doc, page))
            {
                var p = doc.Pages[i];
                System.Console.WriteLine("== page " + (i + 1) + " " + p.Name + " " + p.Width.ToString("0.###") + "x" + p.Height.ToString("0.###"));
                // Starts from the page's top-level shapes; DumpShape recurses into children to
                // show the nesting.
                foreach (var s in p.Shapes) DumpShape(s, 1);
            }
            return 0;
        }

        private static void DumpShape(Shape s, int depth)
        {
            // Indents two spaces per level, so top-level shapes at depth 1 are already indented by
            // two.
            System.Console.WriteLine(DumpLine(s, new string(' ', depth * 2)));
            foreach (var c in s.Children) DumpShape(c, depth + 1);
        }

        /// <summary>The one line that dump prints for a shape.</summary>
        private static string DumpLine(Shape s, string ind)
        {
            // geom counts the geometry sections and rows sums the rows of all of them. Text is
            // shown shortened and quoted, or "-" when there is none.
            var sections = s.Geometry();
            return string.Format("{0}#{1} {2} '{3}' master={4}/{5}{6} pin=({7:0.###},{8:0.###}) size={9:0.###}x{10:0.###} ang={11:0.###} geom={12} rows={13} text={14}",
                ind, s.ID, s.Type, s.EffectiveName, s.MasterId, s.MasterShapeId, s.Virtual ? " virtual" : "",
                s.Num("PinX"), s.Num("PinY"), s.Num("Width"), s.Num("Height"), s.Num("Angle"),
                sections.Count, sections.Sum(g => g.Rows.Count), s.EffectiveText == null ? "-" : "\"" + Short(s.EffectiveText.Plain) + "\"");
        }

        /// <summary>
        /// Null becomes empty, line feeds become "/" and carriage returns are dropped. Anything
        /// longer than 40 characters is cut to 40 and ends in "…", so 50 characters print as 40
        /// plus the ellipsis.
        /// </summary>
        private static string Short(string t) { t = (t ?? "").Replace("\n", "/").Replace("\r", ""); return t.Length > 40 ? t.Substring(0, 40) + "…" : t; }

        /// <summary>All shape text, page by page: a line for each page, then each shape with text and its ID.</summary>
        private static int Text(string path)
        {
            var doc = VisioReader.Open(path);
            for (int i = 0; i < doc.Pages.Count; i++)
            {
                var p = doc.Pages[i];
                System.Console.WriteLine("== page " + (i + 1) + " " + p.Name + (p.IsBackground ? " (background)" : ""));
                foreach (var s in p.AllShapes())
                {
                    // Shapes whose shown text is blank after trimming are skipped, and further
                    // lines of a text are indented four spaces under its ID.
                    string t = Shown(s.EffectiveText).Trim();
                    if (t.Length > 0) System.Console.WriteLine("#" + s.ID + "  " + t.Replace("\n", "\n    "));
                }
            }
            return 0;
        }

        /// <summary>The text as it shows: each U+FFFC of .vsd text becomes the next field value, every line break a line feed.</summary>
        private static string Shown(TextBody body)
        {
            if (body == null) return "";
            var sb = new StringBuilder();
            int field = 0;
            foreach (char c in body.Plain)
                if (c != '\uFFFC' || !body.ByCounts) sb.Append(c);
                else if (body.FieldValues != null && field < body.FieldValues.Count) sb.Append(body.FieldValues[field++]);
                else field++;
            // CRLF is replaced first so that it becomes one line feed instead of two. Lone CR,
            // line and paragraph separators and vertical tab then become line feeds.
            return sb.ToString().Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u2028', '\n').Replace('\u2029', '\n').Replace('\v', '\n');
        }

        /// <summary>One shape: its dump line, effective cells, sections, geometry, text and resolved formatting.</summary>
        private static int ShapeInfo(string path, int pageIndex, int id)
        {
            var doc = VisioReader.Open(path);
            var page = doc.Page(pageIndex);
            // Page numbers in messages are 1-based, matching --page.
            if (page == null) { System.Console.Error.WriteLine("no page " + (pageIndex + 1) + " (the drawing has " + doc.Pages.Count + ")"); return 1; }
            // Takes the first shape with that ID in AllShapes of the page.
            var s = page.AllShapes().FirstOrDefault(x => x.ID == id);
            if (s == null) { System.Console.Error.WriteLine("no shape with ID " + id + " on page " + (pageIndex + 1)); return 1; }
            System.Console.WriteLine(DumpLine(s, ""));

            // Gathers the style sheets behind the shape and its chain for line, fill and text,
            // climbing each style's Parent for that kind. A walk stops at null, after 24 steps, or
            // at a style already collected, so cycles and shared parents neither loop nor repeat.
            var styles = new System.Collections.Generic.List<Sheet>();
            foreach (var sheet in s.Chain())
                foreach (var kind in new[] { CellKind.Line, CellKind.Fill, CellKind.Text })
                {
                    int guard = 0;
                    for (var st = kind == CellKind.Line ? sheet.LineStyle : kind == CellKind.Fill ? sheet.FillStyle : sheet.TextStyle; st != null && guard++ < 24 && !styles.Contains(st); st = (st as StyleSheet)?.Parent(kind))
                        styles.Add(st);
                }
            System.Console.WriteLine("cells");
            // Lists the union of cell names from the chain and the styles, sorted ordinally. Find
            // resolves the effective cell, and names it cannot resolve are skipped.
            foreach (var name in s.Chain().Concat(styles).SelectMany(x => x.Cells.Keys).Distinct().OrderBy(n => n, StringComparer.Ordinal))
            {
                var c = s.Find(name);
                if (c == null) continue;
                // The label is "own" when the shape itself holds the cell, "master" when some
                // other sheet in its chain does, and "style" otherwise.
                string from = s.Cells.ContainsKey(name) ? "own" : s.Chain().Any(x => x.Cells.ContainsKey(name)) ? "master" : "style";
                System.Console.WriteLine(string.Format("  {0,-26} {1,-14} {2,-6} {3,-7}{4}", name, c.V, c.U ?? "", from, c.F != null ? "  = " + c.F : ""));
            }
            // Non-geometry sections are named from the whole chain and printed from MergedRows.
            // Unnamed rows show "#" and their IX.
            foreach (var name in s.Chain().SelectMany(x => x.Sections.Values).Where(x => x.N != "Geometry").Select(x => x.N).Distinct().OrderBy(n => n, StringComparer.Ordinal))
            {
                System.Console.WriteLine("section " + name);
                foreach (var r in s.MergedRows(name)) System.Console.WriteLine("  " + (r.N ?? "#" + r.IX) + (r.T != null ? " " + r.T : "") + "  " + RowCells(r));
            }
            foreach (var g in s.Geometry())
            {
                System.Console.WriteLine("geometry " + g.IX + (g.Cells.Count > 0 ? "  " + string.Join(" ", g.Cells.Select(kv => kv.Key + "=" + kv.Value.V)) : ""));
                foreach (var r in g.Rows) System.Console.WriteLine("  " + r.IX + " " + r.T + "  " + RowCells(r));
            }
            // Line feeds are printed as a literal \n, so the text stays on one line.
            if (s.EffectiveText != null) System.Console.WriteLine("text     \"" + Shown(s.EffectiveText).Replace("\n", "\\n") + "\"");
            // StyleResolver works out the final line, fill and shadow; line weight is reported in
            // inches. Gradient stops appear only when Stops is set, with either "radial" or the
            // angle.
            var sr = new StyleResolver(doc, page);
            var line = sr.Line(s);
            var fill = sr.Fill(s);
            var shadow = sr.Shadow(s);
            System.Console.WriteLine(string.Format("line     {0} pattern {1} color {2} weight {3:0.####} in  arrows {4}/{5} sizes {6}/{7} cap {8}",
                line.Visible ? "visible" : "hidden", line.Pattern, Argb(line.Color), line.Weight, line.BeginArrow, line.EndArrow, line.BeginSize, line.EndSize, line.Cap));
            System.Console.WriteLine(string.Format("fill     {0} pattern {1} fore {2} back {3}{4}",
                fill.Visible ? "visible" : "hidden", fill.Pattern, Argb(fill.Fore), Argb(fill.Back),
                fill.Stops == null ? "" : (fill.Radial ? "  radial" : "  angle " + fill.AngleDeg.ToString("0.##")) + " stops " + string.Join(" ", fill.Stops.Select(st => st.Key.ToString("0.##") + ":" + Argb(st.Value)))));
            System.Console.WriteLine(string.Format("shadow   {0} color {1} offset {2:0.####},{3:0.####}", shadow.Visible ? "visible" : "hidden", Argb(shadow.Color), shadow.OffX, shadow.OffY));
            return 0;
        }

        /// <summary>
        /// Each cell prints as key=value, followed by its formula in parentheses when one exists
        /// and differs from the value.
        /// </summary>
        private static string RowCells(Row r) => string.Join(" ", r.Cells.Select(kv => kv.Key + "=" + kv.Value.V + (kv.Value.F != null && kv.Value.F != kv.Value.V ? " (" + kv.Value.F + ")" : "")));

        /// <summary>
        /// Alpha is left out when the colour is fully opaque, so opaque red is "#ff0000" and
        /// half-transparent red is "#80ff0000".
        /// </summary>
        private static string Argb(System.Drawing.Color c) => "#" + (c.A == 255 ? "" : c.A.ToString("x2")) + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");

        /// <summary>Open every Visio file under the folder, render every page, report how it went.</summary>
        private static int Batch(string folder, string outDir, double dpi)
        {
            // Searches all subfolders, keeps files whose lowercased extension is in
            // VisioReader.Extensions, and sorts them by full path so the report order is stable.
            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => VisioReader.Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f).ToList();
            int ok = 0, fail = 0;
            foreach (var f in files)
            {
                // The timing covers opening and rendering every page.
                var sw = Stopwatch.StartNew();
                string line;
                try
                {
                    var doc = VisioReader.Open(f);
                    int shapes = 0;
                    for (int i = 0; i < doc.Pages.Count; i++)
                    {
                        // Every page is rendered even without --out, so rendering errors still
                        // count; the bitmap is saved only when --out is given, and it is disposed
                        // each time.
                        using (var bmp = Export.Bitmap(doc, doc.Pages[i], dpi))
                            if (outDir != null) { Directory.CreateDirectory(outDir); bmp.Save(Path.Combine(outDir, Path.GetFileNameWithoutExtension(f) + "-p" + (i + 1) + ".png"), System.Drawing.Imaging.ImageFormat.Png); }
                        shapes += doc.Pages[i].AllShapes().Count();
                    }
                    // Only the first warning is quoted, next to the total count.
                    line = "ok    " + doc.Pages.Count + " page(s), " + shapes + " shapes" + (doc.Warnings.Count > 0 ? ", " + doc.Warnings.Count + " warning(s): " + doc.Warnings[0] : "");
                    ok++;
                }
                catch (VisioFormatException e) { line = "FAIL  " + e.Message; fail++; }
                catch (Exception e) { line = "CRASH " + e.GetType().Name + ": " + e.Message; fail++; }
                System.Console.WriteLine(string.Format("{0,-60} {1,6} ms  {2}", Path.GetFileName(f), sw.ElapsedMilliseconds, line));
            }
            System.Console.WriteLine(ok + " opened, " + fail + " failed, of " + files.Count);
            // Returns 3 if any file failed. An empty folder reports "0 opened, 0 failed, of 0" and
            // returns 0.
            return fail == 0 ? 0 : 3;
        }
    }
}
