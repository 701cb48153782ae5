/*
 * Registers the running executable under the current user's Software\Classes as an opener for a
 * fixed list of drawing extensions, and can remove that registration again. Register writes a
 * ProgId with a display name, an icon and an open command. It also writes an Applications entry
 * listing the supported types and adds the ProgId to each extension's OpenWithProgids, then tells
 * the shell that associations changed. IsRegistered only checks that the ProgId key exists.
 * Unregister deletes the same keys and values, ignoring anything that is missing or fails to
 * delete.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MiriTor.Core;

namespace MiriTor
{
    // Per-user file association (no admin rights needed via HKCU).
    internal static class FileAssoc
    {
        private const string ProgId = "BELSAVEL.VisioViewer.Drawing";
        private static readonly string[] Exts = { ".vsd", ".vdx", ".vsdx", ".vsdm", ".vss", ".vst", ".vsx", ".vtx", ".vssx", ".vstx" };

        [DllImport("shell32.dll")] private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        public static void Register()
        {
            string exe = System.Windows.Forms.Application.ExecutablePath;
            // Both the executable path and %1 are quoted so that paths with spaces each arrive as
            // one argument, e.g. "C:\My Apps\x.exe" "C:\My Files\a.vsd".
            string cmd = "\"" + exe + "\" \"%1\"";
            using (var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
            {
                using (var p = classes.CreateSubKey(ProgId))
                {
                    p.SetValue("", "Visio drawing (BELSAVEL Visio Viewer)");
                    // ",0" selects the first icon resource in the executable.
                    using (var icon = p.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
                    using (var oc = p.CreateSubKey(@"shell\open\command")) oc.SetValue("", cmd);
                }
                // Friendly name + SupportedTypes under Applications.
                using (var app = classes.CreateSubKey(@"Applications\JalteVel.exe"))
                {
                    app.SetValue("FriendlyAppName", "BELSAVEL Visio Viewer");
                    using (var oc = app.CreateSubKey(@"shell\open\command")) oc.SetValue("", cmd);
                    using (var su = app.CreateSubKey("SupportedTypes"))
                        foreach (string e in Exts) su.SetValue(e, "");
                }
                // Per extension: OpenWithProgids (= "Open with" list). Only the value's name counts; an empty
                // binary value serves as well as REG_NONE, which Mono's registry cannot store.
                foreach (string e in Exts)
                    using (var k = classes.CreateSubKey(e + @"\OpenWithProgids"))
                        k.SetValue(ProgId, new byte[0], RegistryValueKind.Binary);
            }
            // This tells Explorer to drop any associations it has cached, so the new Open with
            // entries appear without a refresh.
            SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0, IntPtr.Zero, IntPtr.Zero);
            Log.I("assoc", "registered in Open with for " + string.Join(" ", Exts) + " -> " + exe);
        }

        public static bool IsRegistered
        {
            get
            {
                // Only the ProgId key is checked; the per-extension OpenWithProgids values are
                // not.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ProgId))
                    return k != null;
            }
        }

        public static void Unregister()
        {
            using (var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
            {
                if (classes == null) return;
                // Passing false suppresses the missing-key exception, and the catch absorbs other
                // registry errors so the rest of the cleanup still runs.
                try { classes.DeleteSubKeyTree(ProgId, false); } catch { }
                try { classes.DeleteSubKeyTree(@"Applications\JalteVel.exe", false); } catch { }
                foreach (string e in Exts)
                    using (var k = classes.OpenSubKey(e + @"\OpenWithProgids", true))
                        try { k?.DeleteValue(ProgId, false); } catch { }
            }
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
