/*
 * Gives controls two-part tooltips, a bold title and a lighter explanation, through one shared
 * owner-drawn ToolTip. Set stores each control's pair in Map. When a tip pops up, the Popup
 * handler sizes it with Measure, and the Draw handler paints it in inverted theme colours (the
 * Text colour as background, the Bg colour as ink). Measure and the Draw handler must apply the
 * same fonts, wrap width, gap and "explanation equal to title is skipped" rule, or the text will
 * not fit its box.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MiriTor.Ui
{
    /// <summary>Tips with a title and an explanation – drawn with the theme's colours.</summary>
    internal static class Tips
    {
        /// <summary>
        /// Every registered control shares this single instance.
        /// </summary>
        static readonly ToolTip ToolTip;
        /// <summary>
        /// Entries are removed when their control is disposed (see Set).
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Control, System.Tuple<string, string>> Map =
            new System.Collections.Generic.Dictionary<Control, System.Tuple<string, string>>();

        static Tips()
        {
            ToolTip = new ToolTip
            {
                OwnerDraw = true,
                InitialDelay = 350,
                ReshowDelay = 150,
                AutoPopDelay = 20000,
                UseAnimation = false,
                UseFading = false,
            };
            ToolTip.Popup += (s, e) =>
            {
                // An unregistered control keeps the tooltip's default size.
                if (!Map.TryGetValue(e.AssociatedControl, out var tip)) return;
                // the padding keeps the text away from the edges – roomier with two lines
                Size sz;
                using (var g = e.AssociatedControl.CreateGraphics())
                    sz = Measure(g, tip.Item1, tip.Item2);
                // Adds Pad on each side and trims 2 from the height; a measured 200×30 becomes
                // 216×44.
                e.ToolTipSize = new Size(sz.Width + Pad * 2, sz.Height + Pad * 2 - 2);
            };
            ToolTip.Draw += (s, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // The background is filled before the map lookup, so even an unregistered control
                // gets a themed box.
                using (var b = new SolidBrush(Theme.Text)) g.FillRectangle(b, e.Bounds);
                if (!Map.TryGetValue(e.AssociatedControl, out var tip)) return;
                const TextFormatFlags fmt = TextFormatFlags.NoPadding | TextFormatFlags.WordBreak;
                int y = Pad - 1;
                if (!string.IsNullOrEmpty(tip.Item1))
                {
                    // The tall box lets wrapped text run its full height without being cut off.
                    var r = new Rectangle(Pad, y, MaxW, 1000);
                    TextRenderer.DrawText(g, tip.Item1, Theme.FontSmallBold, r, Theme.Bg, fmt);
                    // The +2 gap matches the one Measure adds between the two texts.
                    y += TextRenderer.MeasureText(g, tip.Item1, Theme.FontSmallBold, new Size(MaxW, 0), fmt).Height + 2;
                }
                if (!string.IsNullOrEmpty(tip.Item2) && tip.Item2 != tip.Item1)
                {
                    var r = new Rectangle(Pad, y, MaxW, 1000);
                    TextRenderer.DrawText(g, tip.Item2, Theme.FontSmall, r, Theme.Faded(Theme.Bg, 0.85f), fmt);
                }
            };
        }

        const int Pad = 8, MaxW = 360;

        /// <summary>
        /// Takes the wider of the two texts, capped at MaxW, plus 2. The height is their sum, plus
        /// a 2 gap only when both parts are present. A title of 120×15 and a text of 300×30 give
        /// 302×47; with both parts empty the result is 2×0.
        /// </summary>
        static Size Measure(Graphics g, string title, string text)
        {
            const TextFormatFlags fmt = TextFormatFlags.NoPadding | TextFormatFlags.WordBreak;
            int w = 0, h = 0;
            if (!string.IsNullOrEmpty(title))
            {
                var s = TextRenderer.MeasureText(g, title, Theme.FontSmallBold, new Size(MaxW, 0), fmt);
                w = s.Width; h = s.Height;
            }
            if (!string.IsNullOrEmpty(text) && text != title)
            {
                var s = TextRenderer.MeasureText(g, text, Theme.FontSmall, new Size(MaxW, 0), fmt);
                w = System.Math.Max(w, s.Width);
                h += s.Height + (h > 0 ? 2 : 0);
            }
            return new Size(System.Math.Min(MaxW, w) + 2, h);
        }

        /// <summary>Attach a rounded tooltip: a short line and a longer explanation.</summary>
        public static void Set(Control c, string title, string text = null)
        {
            // A disposed control leaves the map, so it can be collected.
            if (!Map.ContainsKey(c)) c.Disposed += (s, e) => Map.Remove(c);
            // Calling Set again replaces the pair without adding a second Disposed handler.
            Map[c] = System.Tuple.Create(title, text);
            // The shared ToolTip needs some text to show at all, so it gets the title, else the
            // explanation; with both null, "" leaves the control without a tip.
            ToolTip.SetToolTip(c, title ?? text ?? "");
            // screen readers (Windows Narrator) read the button by this name instead of its text
            c.AccessibleName = title;
            c.AccessibleDescription = text;
        }
    }
}
