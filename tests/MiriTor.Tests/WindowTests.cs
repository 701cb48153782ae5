/*
 * Drives the real main window from tests by running each case on a single long-lived STA thread
 * that consumes queued actions. Run queues a test body onto that thread, builds a MainForm with a
 * generated drawing as its start file, and waits until the canvas has a page. It then runs the
 * checks and passes any failure back to the xUnit thread. Until pumps the message loop while
 * polling, so async work in the window can finish. Raise calls protected input handlers by
 * reflection to stand in for real mouse and key events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using MiriTor.Ui;
using Xunit;
using static MiriTor.Tests.Drawings;

namespace MiriTor.Tests
{
    /// <summary>The window as it starts with a drawing, on its own UI thread (under Xvfb off Windows).</summary>
    public class WindowTests
    {
        /// <summary>One UI thread for every window, as in the program: the forms' async work comes back to it.</summary>
        static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static WindowTests()
        {
            // The window keeps its settings under the user's application data: give it a folder of its own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());
            // A background thread does not keep the test process alive once every test has
            // finished. The loop runs each queued action in turn, so windows from different tests
            // never run at the same time.
            var ui = new Thread(() => { foreach (var work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            // The apartment state must be set before Start, and Windows Forms needs an STA thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>A background page, then page "Front" with two shapes saying Hello (one with shape data) and one not.</summary>
        static string Drawing() =>
            Vsdx(Path.Combine(TempDir(), "window.vsdx"), "", Theme(),
                new PageSpec("ID=\"0\" Name=\"Back\" Background=\"1\"", Cells("PageWidth", 6.0, "PageHeight", 4.0), ""),
                new PageSpec("ID=\"1\" Name=\"Front\" BackPage=\"0\"", Cells("PageWidth", 6.0, "PageHeight", 4.0),
                    Rect(1, 1, 1, 1, 1, Cells("FillForegnd", "#ff0000") + "<Section N=\"Property\"><Row N=\"Cost\">" + Cells("Label", "Cost", "Value", "12") + "</Row></Section>", text: "Hello one") +
                    Rect(2, 3, 1, 1, 1, "", text: "other") +
                    Rect(3, 5, 3, 1, 1, "", text: "Hello two")));

        static void Run(Action<MainForm> setup, Action<MainForm> check)
        {
            Exception error = null;
            using (var finished = new ManualResetEventSlim())
            {
                // The form is created, shown, checked and closed inside this one action, so it
                // never leaves the UI thread.
                UiWork.Add(() =>
                {
                    try
                    {
                        using (var f = new MainForm { StartFile = Drawing(), Size = new Size(1100, 800) })
                        {
                            setup(f);
                            f.Show();
                            // Showing the form loads the start file asynchronously, so the checks
                            // must wait until a page is on the canvas.
                            Until(() => Canvas(f).Page != null);
                            check(f);
                            f.Close();
                        }
                    }
                    catch (Exception e) { error = e; }
                    finally { finished.Set(); }
                });
                finished.Wait();
            }
            // The error is rethrown on the test thread with its original stack trace, which makes
            // a failed assertion inside the window report as the test's own failure.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        static void Until(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            // Gives up after 30 seconds. Each pass runs pending window messages, so continuations
            // the form posted back to this thread get the chance to run.
            while (!done() && sw.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(10); }
            Application.DoEvents();
            // A timeout message lists the text of every label in every open form, which usually
            // includes the status bar's error or progress text.
            Assert.True(done(), "timed out; " + string.Join(" | ", Application.OpenForms.Cast<Form>().SelectMany(All).OfType<Label>().Select(l => l.Text)));
        }

        /// <summary>
        /// Depth-first walk that returns each control below c, not c itself.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));
        static PageCanvas Canvas(Form f) => All(f).OfType<PageCanvas>().Single();
        static List<string> Texts(Control c) => All(c).OfType<Label>().Select(l => l.Text).ToList();

        /// <summary>Raises a protected input handler of the control, as the window system does.</summary>
        static void Raise(Control c, string handler, EventArgs e) =>
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });

        [Fact]
        public void Drawing_given_at_start_opens_on_its_first_foreground_page()
        {
            Run(f => { }, f =>
            {
                Assert.Equal("Front", Canvas(f).Page.Name);
                // Page chips are the ones keyed by an int, which tells them apart from other
                // chips. Their order follows the document's pages, background page included.
                var chips = All(f).OfType<Chip>().Where(c => c.Key is int).ToList();
                Assert.Equal(new[] { "Back", "Front" }, chips.Select(c => c.Text));
                Assert.True(chips[1].On);
                Assert.Contains(Texts(f), t => t.StartsWith(Strings.Get("opened", "window.vsdx", "VSDX (Visio 2013+)", 2)));
                // With the pointer off the page, the right of the status bar gives the page's size.
                Raise(Canvas(f), "OnMouseLeave", EventArgs.Empty);
                // The 6 × 4 in page is 152.4 × 101.6 mm, shown rounded as 152 × 102.
                Assert.Contains(Strings.Get("status_size", "152", "102"), Texts(f));
            });
        }

        [Fact]
        public void Information_panel_lists_the_selected_shape_and_the_document()
        {
            Run(f => { f.StartSelect = 1; f.StartInfo = true; }, f =>
            {
                var info = All(f).OfType<InfoPanel>().Single();
                Until(() => info.Visible && Texts(info).Contains("Hello one"));
                var texts = Texts(info);
                Assert.Contains(Strings.Get("t_shape"), texts);
                Assert.Contains("Cost", texts);
                Assert.Contains("12", texts);
                // One inch is 25.4 mm, so the 1 × 1 in shape shows as 25.4 × 25.4 mm with the
                // current culture's decimal separator.
                Assert.Contains("25,4 × 25,4 mm".Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), texts);
                Assert.Contains("window.vsdx", texts);
                Assert.Contains("1 + 1", texts);
                // Selecting another shape builds the rows anew and disposes every earlier one.
                var before = All(info).OfType<Label>().ToList();
                Canvas(f).Select(Canvas(f).Page.Shapes[1]);
                Assert.Contains("other", Texts(info));
                // Every label that existed before the new selection must now be disposed, so rows
                // from the old shape are not kept around.
                Assert.All(before, l => Assert.True(l.IsDisposed, l.Text));
            });
        }

        [Fact]
        public void Find_marks_the_matching_shapes_and_steps_through_them()
        {
            Run(f => { }, f =>
            {
                var canvas = Canvas(f);
                // Setting the text runs the search straight away. "hello" matches the texts "Hello
                // one" and "Hello two" but not "other", so shapes 1 and 3 are marked and the first
                // one is selected.
                All(f).OfType<TextBox>().Single().Text = "hello";
                Assert.Equal(new[] { 1, 3 }, canvas.Marked.Select(s => s.ID).OrderBy(i => i));
                Assert.Equal(1, canvas.Selected.ID);
                Assert.Contains(Strings.Get("find_count", 1, 2), Texts(f));
                // F3 moves to the next match, and the counter goes from 1 of 2 to 2 of 2.
                Raise(f, "OnKeyDown", new KeyEventArgs(Keys.F3));
                Assert.Equal(3, canvas.Selected.ID);
                Assert.Contains(Strings.Get("find_count", 2, 2), Texts(f));
            });
        }

        [Fact]
        public void Add_to_Open_with_writes_the_keys_and_says_so()
        {
            // The keys go to the user's own registry: what this test adds, it takes away again.
            bool before = FileAssoc.IsRegistered;
            Run(f => { }, f =>
            {
                // The menu is held in a private field, so reflection is the only way to reach its
                // item.
                var more = (ContextMenuStrip)typeof(MainForm).GetField("_moreMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                more.Items["assoc"].PerformClick();
                Assert.Contains(Strings.Get("assoc_done"), Texts(f));
                Assert.True(FileAssoc.IsRegistered);
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\Applications\JalteVel.exe"))
                    Assert.Equal("BELSAVEL Visio Viewer", k.GetValue("FriendlyAppName"));
                Assert.NotNull(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\.vsdx\OpenWithProgids"));
                // Only entries this test created are removed, so a registration that existed
                // before the test is left alone.
                if (!before) FileAssoc.Unregister();
            });
        }

        [Fact]
        public void Click_on_a_shape_selects_it_and_a_click_beside_it_clears()
        {
            Run(f => { }, f =>
            {
                var canvas = Canvas(f);
                // The mapping below needs a canvas that is actually laid out, because its size
                // decides the view.
                Until(() => canvas.Width > 100);
                // Where page point (x, y) is on the canvas: its view maps page units linearly.
                var o = canvas.ToPage(new Point(0, 0));
                var u = canvas.ToPage(new Point(100, 100));
                // Inverts the linear page-to-pixel mapping taken from two sample points. Because
                // the view flips y, the y scale here comes out negative.
                Point At(double x, double y) => new Point((int)((x - o.X) * 100 / (u.X - o.X)), (int)((y - o.Y) * 100 / (u.Y - o.Y)));
                void Click(Point p)
                {
                    Raise(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
                    Raise(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
                }
                // Shape 2 is the 1 × 1 in square centred on (3, 1). (3, 3) is clear of all three
                // shapes, so a click there clears the selection.
                Click(At(3, 1));
                Assert.Equal(2, canvas.Selected?.ID);
                Click(At(3, 3));
                Assert.Null(canvas.Selected);
            });
        }
    }
}
