/*
 * Starts the app: the installer framework's hooks run first, then logging, theme scale and fonts,
 * WinForms settings and exception handlers. The command line is then read, and the main form runs
 * until it closes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using MiriTor.Core;
using MiriTor.Ui;
using Theme = MiriTor.Ui.Theme;
using Velopack;

namespace MiriTor
{
    /// <summary>
    /// BELSAVEL Visio Viewer – shows Visio drawings (.vsd/.vdx/.vsdx) without Visio.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Runs before any window is created, so installer hook invocations are handled first.
            // Each callback swallows its errors so a file-association failure cannot break
            // install, update or uninstall. After an update the association is refreshed only if
            // one already exists.
            VelopackApp.Build()
                .OnAfterInstallFastCallback(v => { try { FileAssoc.Register(); } catch { } })
                .OnAfterUpdateFastCallback(v => { try { if (FileAssoc.IsRegistered) FileAssoc.Register(); } catch { } })
                .OnBeforeUninstallFastCallback(v => { try { FileAssoc.Unregister(); } catch { } })
                .Run();

            Log.Init();
            Theme.InitScale();
            Theme.InitFonts();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // UI-thread exceptions go to ThreadException, which logs them and shows the message,
            // and the app keeps running.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
            {
                Log.E("app", "unhandled: " + e.Exception);
                MessageBox.Show(e.Exception.Message, "BELSAVEL Visio Viewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // Exceptions on other threads are only logged.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.E("app", "fatal: " + e.ExceptionObject);

            // Uses the first argument that is not a "--" switch and names an existing file, or
            // null. For "--info a.vsd", file is "a.vsd".
            string file = args.FirstOrDefault(a => !a.StartsWith("--") && System.IO.File.Exists(a));
            // optional: open a file with a shape selected (e.g. --select 3)
            int selArg = Array.FindIndex(args, a => a == "--select");
            // Needs an integer right after "--select": "--select 3" gives 3, while "--select x" or
            // a trailing "--select" gives -1.
            int selId = selArg >= 0 && selArg + 1 < args.Length && int.TryParse(args[selArg + 1], out int n) ? n : -1;
            Application.Run(new MainForm
            {
                StartFile = file,
                StartSelect = selId,
                StartInfo = args.Contains("--info"),
            });
            // Returns 0 whenever the form closes normally.
            return 0;
        }
    }
}
