using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MiriTor.Core;

namespace MiriTor.Ui;

/// <summary>
/// Visual tokens for the review window: the light and dark palettes, the
/// brand fonts and the native chrome. Colours with an alpha component are
/// blended with Over() where an opaque colour is needed.
/// </summary>
internal static class Theme
{
    public static bool Dark { get; private set; } = true;

    /// <summary>AutoScaleFactor at the current DPI (1 at 96). Pixel metrics
    /// are laid out at 96 DPI and scaled with S().</summary>
    public static float Scale { get; set; } = 1f;

    public static Color Bg, Surface, SurfaceRaised, SurfaceHover, Sunk;
    public static Color Border, BorderStrong;
    public static Color Text, TextMuted, TextFaint;
    public static Color Accent, AccentStrong, AccentInk, AccentWash;
    public static Color Blocking, BlockingBg, BlockingBorder;
    public static Color Review, ReviewBg, ReviewBorder;
    public static Color Ok, OkBg, OkBorder;
    public static Color InfoBg;

    public const int Radius = 4; // --radius      (cards, secondary)
    public const int RadiusSm = 3; // --radius-sm   (badges, small controls)

    /// <summary>Manrope when the embedded face registered; Segoe UI otherwise.</summary>
    public static Font Font, FontBold, FontSmall, FontSmallBold, FontTitle, FontFigure;
    public static readonly Font FontMono;
    private static readonly PrivateFontCollection Fonts = new();

    /// <summary>Registers the embedded typefaces. Must run once before the
    /// window paints.</summary>
    public static void InitFonts()
    {
        var asm = typeof(Theme).Assembly;
        try
        {
            foreach (var res in asm.GetManifestResourceNames())
            {
                // Only resources whose names start with "font." are loaded as typefaces; others,
                // such as the logo images, are skipped.
                if (!res.StartsWith("font."))
                    continue;
                byte[] data;
                using (var s = asm.GetManifestResourceStream(res))
                {
                    data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                }

                // The block is handed to AddMemoryFont and AddFontMemResourceEx and never freed,
                // so the data stays readable for as long as the registered faces are used.
                var p = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, p, data.Length);
                Fonts.AddMemoryFont(p, data.Length);
                uint n = 0;
                // Private to this process.
                AddFontMemResourceEx(p, (uint)data.Length, IntPtr.Zero, ref n);
            }

            FontFamily fam = null, display = null; // "Space Grotesk" is the
            // display face for titles and figures
            foreach (var f in Fonts.Families)
                if (f.Name == "Manrope")
                    fam = f;
                else if (f.Name == "Space Grotesk")
                    display = f;
            Log.D("ui",
                "fonts: " + string.Join(", ",
                    Fonts.Families.Select(f => f.Name)) + " from " +
                string.Join(", ", asm.GetManifestResourceNames()));
            // Both families must be present before anything is replaced, so the UI never mixes
            // Manrope body text with Segoe UI titles or the other way round.
            if (fam == null || display == null)
                return;
            Font = new Font(fam, 9.75f);
            FontBold = new Font(fam, 9.75f, FontStyle.Bold);
            FontSmall = new Font(fam, 8.5f);
            FontSmallBold = new Font(fam, 8.5f, FontStyle.Bold);
            FontTitle = new Font(display, 11.5f, FontStyle.Bold);
            FontFigure = new Font(display, 19f, FontStyle.Bold);
        }
        catch (Exception e)
        {
            Log.W("ui", "brand fonts: " + e.Message);
        }

        // Font and FontTitle are never null here: the static constructor has already assigned the
        // Segoe UI fallbacks, so this line still names a face when registration threw or a family
        // was missing.
        Log.D("ui", "UI font " + Font.Name + " / " + FontTitle.Name);
    }

    /// <summary>The brand lockup for the current theme, or null if absent.</summary>
    public static Image Logo(bool dark)
    {
        try
        {
            using var s = typeof(Theme).Assembly.GetManifestResourceStream(
                dark ? "img.logo-dark.png" : "img.logo-light.png");
            // A missing resource gives a null stream, and so a null logo rather than an exception.
            return s != null ? new Bitmap(s) : null;
        }
        catch
        {
            return null;
        }
    }

    static Theme()
    {
        // Manrope replaces these in InitFonts.
        Font = new Font("Segoe UI", 9.75f);
        FontBold = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        FontSmall = new Font("Segoe UI", 8.5f);
        FontSmallBold = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        FontTitle = new Font("Segoe UI", 11.5f, FontStyle.Bold);
        FontFigure = new Font("Segoe UI", 19f, FontStyle.Bold);
        // Cascadia Mono when installed, Consolas otherwise.
        FontMono = new Font(FontExists("Cascadia Mono")
            ? "Cascadia Mono"
            : "Consolas", 9f);
        // The dark palette is applied before anything reads the colours, so every field is set
        // even if Set is never called. Dark already starts as true, so Set(true) does nothing
        // until the theme changes.
        Apply(true);
    }

    public static event Action Changed;

    /// <summary>Logical px → device px at the current DPI.</summary>
    public static int S(int v) => (int)Math.Round(v * Scale);

    /// <summary>Reads the screen DPI before any window is created, so
    /// metrics can be scaled with S.</summary>
    public static void InitScale()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            // The scale is never below 1, so a screen under 96 DPI keeps the 96-DPI metrics. At
            // 144 DPI Scale is 1.5 and S(10) gives 15.
            Scale = Math.Max(1f, g.DpiX / 96f);
        }
        catch
        {
            Scale = 1f;
        }
    }

    public static void Set(bool dark)
    {
        // A call with the current theme returns early, so Changed fires only on a real switch.
        if (dark == Dark)
            return;
        // The palette is replaced first so that Changed handlers read the new colours.
        Apply(dark);
        Changed?.Invoke();
    }

    private static void Apply(bool dark)
    {
        Dark = dark;
        if (dark)
        {
            // :root.theme-dark — Cantilever Ink (live brand tokens)
            Bg = Hex("0d0f0f");
            Surface = Hex("151818");
            SurfaceRaised = Hex("1c2020");
            SurfaceHover = Hex("242929");
            Sunk = Hex("101313");
            Border = Hex("ffffff21");
            BorderStrong = Hex("ffffff3a");

            Text = Hex("f4f0e8");
            TextMuted = Hex("a8aaa5");
            TextFaint = Hex("8b8e89");

            Accent = Hex("fdae45");
            AccentStrong = Hex("ffbd59");
            AccentInk = Hex("191c1e");
            AccentWash = Hex("fdae4524");

            Blocking = Hex("ff665f");
            BlockingBg = Hex("2b1615");
            BlockingBorder = Hex("5c2523");
            // Note: in dark mode the warning token resolves to the accent
            // (art-direction alignment), keeping the palette to one amber.
            Review = Hex("fdae45");
            ReviewBg = Hex("2a2113");
            ReviewBorder = Hex("5e4619");
            Ok = Hex("f4f0e8"); // neutral — green retired
            OkBg = Hex("1c2020");
            OkBorder = Hex("ffffff3a");
            InfoBg = Hex("1c2020");
        }
        else
        {
            // :root.theme-light
            Bg = Hex("f3f4f6");
            Surface = Hex("ffffff");
            SurfaceRaised = Hex("f7f8f9");
            SurfaceHover = Hex("eceef1");
            Sunk = Hex("f3f4f6");
            Border = Hex("e5e7eb");
            BorderStrong = Hex("c9ced4");

            Text = Hex("191c1e");
            TextMuted = Hex("444748");
            TextFaint = Hex("6b7280");

            Accent = Hex("fdae45");
            AccentStrong = Hex("f39a24");
            AccentInk = Hex("191c1e");
            AccentWash = Hex("fdae4533");

            Blocking = Hex("c23a35");
            BlockingBg = Hex("fdeceb");
            BlockingBorder = Hex("f2b8b5");
            Review = Hex("8a5a00");
            ReviewBg = Hex("fff4e0");
            ReviewBorder = Hex("fdae45");
            Ok = Hex("191c1e");
            OkBg = Hex("f3f4f6");
            OkBorder = Hex("c9ced4");
            InfoBg = Hex("f3f4f6");
        }
    }

    private static Color Hex(string h)
    {
        int r = Convert.ToInt32(h.Substring(0, 2), 16),
            g = Convert.ToInt32(h.Substring(2, 2), 16),
            b = Convert.ToInt32(h.Substring(4, 2), 16);
        // The hex string is RRGGBB or RRGGBBAA, with the alpha last. "ffffff21" gives white with
        // alpha 0x21 (33); six digits give an opaque colour.
        int a = h.Length >= 8 ? Convert.ToInt32(h.Substring(6, 2), 16) : 255;
        return Color.FromArgb(a, r, g, b);
    }

    /// <summary>Alpha-over: translucent `top` painted over `under`, giving an
    /// opaque colour.</summary>
    public static Color Over(Color top, Color under)
    {
        // Each channel is blended and then truncated. AccentWash "fdae4524" over Surface "151818"
        // in dark mode has a = 36/255 ≈ 0.141, so red = 253·0.141 + 21·0.859 ≈ 53.8, which becomes
        // 53.
        float a = top.A / 255f;
        return Color.FromArgb(255,
            (int)(top.R * a + under.R * (1 - a)),
            (int)(top.G * a + under.G * (1 - a)),
            (int)(top.B * a + under.B * (1 - a)));
    }

    /// <summary>
    /// Scales the existing alpha rather than replacing it. An opaque colour at alpha 0.5 gets alpha
    /// 127, while a colour with alpha 0x3a gets 29.
    /// </summary>
    public static Color Faded(Color c, float alpha) =>
        Color.FromArgb((int)(c.A * alpha), c);

    private static bool FontExists(string name)
    {
        using var f = new Font(name, 9f);
        // GDI+ substitutes a fallback family for an unknown name, so a returned name that differs
        // from the requested one means the font is not installed.
        return f.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    // --- native chrome ---------------------------------------------------
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

    [DllImport("gdi32.dll")]
    private static extern IntPtr AddFontMemResourceEx(IntPtr data, uint len, IntPtr reserved, ref uint fonts);

    /// <summary>Title bar follows the app theme (attribute 20, falling back
    /// to 19 on older builds).</summary>
    public static void TitleBar(Form f)
    {
        // Without a handle there is no native window to style, so callers must call again after
        // the handle is created.
        if (!f.IsHandleCreated)
            return;
        int on = Dark ? 1 : 0;
        try
        {
            // A nonzero HRESULT from attribute 20 triggers a single retry with 19. Exceptions,
            // such as a missing dwmapi entry point, are ignored and the title bar keeps the system
            // style.
            if (DwmSetWindowAttribute(f.Handle, 20, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(f.Handle, 19, ref on, sizeof(int));
        }
        catch {}
    }

    /// <summary>Dark scrollbars on dark themes (explorer dark mode).</summary>
    public static void Scrollbars(Control c)
    {
        if (!c.IsHandleCreated)
            return;
        try
        {
            // The idList argument is null, so only the application name changes. The light theme
            // passes "Explorer", so switching back also restores light scrollbars.
            SetWindowTheme(c.Handle, Dark ? "DarkMode_Explorer" : "Explorer", null);
        }
        catch {}
    }
}
