/*
 * Draws a small status pill. Set stores a tone, an icon name and words, sizes the control to fit
 * them and repaints, and OnPaint maps the tone to a fill and ink colour pair before drawing the
 * icon and text. Any tone other than "ok", "review" or "blocking" gets the info colours. A theme
 * change triggers a repaint.
 */
using System.Drawing;
using System.Windows.Forms;
namespace MiriTor.Ui
{
    /// <summary>Status pill on a tinted wash: tone-coloured icon,
    /// strong text on a soft same-hue fill.</summary>
    internal class Badge : Control
    {
        public string Icon { get; set; } = "dot";
        public string Tone { get; set; } = "info";
        public Badge()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.FontSmallBold; Height = Theme.S(24);
            Margin = new Padding(0, Theme.S(4), Theme.S(6), 0);
            // Theme.Changed holds a reference to this control until the Disposed handler removes
            // it.
            Theme.Changed += Invalidate;
            Disposed += delegate { Theme.Changed -= Invalidate; };
        }
        public void Set(string tone, string icon, string words)
        {
            Tone = tone; Icon = icon; Text = words;
            // The width is left pad, icon, gap, text and right pad, matching the positions OnPaint
            // uses. Taking each S(n) as n, words 40 wide give 10 + 14 + 6 + 40 + 10 = 80, and
            // empty words drop the gap and text to give 34.
            Width = Theme.S(10) + Theme.S(14) + (string.IsNullOrEmpty(words) ? 0 : Theme.S(6) + TextRenderer.MeasureText(words, Font).Width) + Theme.S(10);
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Gfx.ParentBack(this));
            Color back = Tone == "ok" ? Theme.OkBg : (Tone == "review" ? Theme.ReviewBg : (Tone == "blocking" ? Theme.BlockingBg : Theme.InfoBg));
            Color ink = Tone == "ok" ? Theme.Ok : (Tone == "review" ? Theme.Review : (Tone == "blocking" ? Theme.Blocking : Theme.TextMuted));
            Gfx.Fill(g, new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f, back, Color.Transparent, 1f);
            int sz = Theme.S(14), ix = Theme.S(10);
            Icons.Draw(g, Icon, new RectangleF(ix, (Height - sz) / 2f, sz, sz), ink, 2f);
            if (!string.IsNullOrEmpty(Text)) TextRenderer.DrawText(g, Text, Font, new Rectangle(ix + sz + Theme.S(6), 0, Width, Height), ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
