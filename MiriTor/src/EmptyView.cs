/*
 * Shows the start screen while nothing is open: a painted icon, title, hint text and "recent"
 * header, plus two child controls, an open button and a stack of recent-file buttons. ApplyTexts
 * must be called to fill the texts and buttons, since all painted strings start empty. Every
 * position comes from Block, a fixed-size box centred in the panel: OnPaint draws relative to it,
 * and Place moves the children relative to it on each resize. Clicks are only reported through the
 * two events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiriTor.Ui;

namespace MiriTor
{
    /// <summary>Shown while no drawing is open – the start screen: open a file, or pick a recent one.</summary>
    internal class EmptyView : Panel
    {
        /// <summary>
        /// Raised by the open button; the view itself opens no dialog.
        /// </summary>
        public event Action OpenClicked;
        /// <summary>
        /// Carries the full path of the clicked entry, not the file name the button shows.
        /// </summary>
        public event Action<string> RecentClicked;

        readonly IconButton _open = new IconButton("folder", "") { Primary = true, ButtonHeight = Theme.S(38) };
        /// <summary>
        /// Top-down, auto-sized and not wrapping, so it grows to its widest button; Place centres
        /// it by that width.
        /// </summary>
        readonly FlowLayoutPanel _recent = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
        };

        /// <summary>
        /// OnPaint draws these as they stand, and an empty _recentTitle hides the "recent" header.
        /// </summary>
        string _title = "", _text = "", _recentTitle = "";

        public EmptyView()
        {
            // The whole surface is painted in OnPaint; ResizeRedraw is needed because every drawn
            // position depends on Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            _open.Click += (s, e) => OpenClicked?.Invoke();
            Controls.Add(_open);
            Controls.Add(_recent);
            Resize += (s, e) => Place();
            // Invalidate(true) repaints the child buttons too, so they pick up the new theme
            // colours.
            Theme.Changed += () => { BackColor = _recent.BackColor = Theme.Bg; Invalidate(true); };
            BackColor = _recent.BackColor = Theme.Bg;
        }

        /// <summary>
        /// Rebuilds texts and recent buttons from scratch; call it again after a language switch or
        /// a change to the list. recent must not be null.
        /// </summary>
        public void ApplyTexts(List<string> recent)
        {
            _title = Strings.Get("empty_title");
            _text = Strings.Get("empty_text");
            _recentTitle = recent.Count > 0 ? Strings.Get("recent") : "";
            _open.Words = Strings.Get("btn_open");
            Tips.Set(_open, Strings.Get("tip_open"), Strings.Get("tipx_open"));
            // Iterates over a copy because disposing a child removes it from _recent.Controls.
            // Disposing also drops the button from the tooltip map.
            foreach (Control c in _recent.Controls.Cast<Control>().ToList()) c.Dispose();
            _recent.Controls.Clear();
            foreach (string path in recent)
            {
                var b = new IconButton("file", Path.GetFileName(path))
                {
                    ButtonHeight = Theme.S(30),
                    Margin = new Padding(0, 0, 0, Theme.S(4)),
                };
                Tips.Set(b, Path.GetFileName(path), Strings.Get("tipx_recent", path));
                string p = path;
                b.Click += (s, e) => RecentClicked?.Invoke(p);
                _recent.Controls.Add(b);
            }
            // Re-placed here because the recent list's auto-size width changed with the new
            // buttons.
            Place();
            Invalidate();
        }

        /// <summary>
        /// A 560×440 box (scaled), centred horizontally and vertically, but never less than 30 from
        /// the top. At scale 1 with an 800×600 panel: X = 120, Y = max(30, 300 − 220) = 80; at
        /// height 400, Y = 30.
        /// </summary>
        Rectangle Block => new Rectangle((Width - Theme.S(560)) / 2,
            Math.Max(Theme.S(30), Height / 2 - Theme.S(220)), Theme.S(560), Theme.S(440));

        void Place()
        {
            Rectangle b = Block;
            _open.Location = new Point(b.X + (b.Width - _open.Width) / 2, b.Y + Theme.S(230));
            // A minimum width of 10 keeps an empty list positioned. The 52 gap leaves room for the
            // header that OnPaint draws 26 below the open button.
            _recent.Location = new Point(b.X + (b.Width - Math.Max(_recent.Width, Theme.S(10))) / 2,
                                         _open.Bottom + Theme.S(52));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            Rectangle b = Block;

            int icon = Theme.S(64);
            // The wash square is icon + 28 = 92 wide, and the icon sits 14 inside it, so it is
            // centred both ways.
            Gfx.Fill(g, new RectangleF(b.X + (b.Width - icon - Theme.S(28)) / 2f, b.Y,
                icon + Theme.S(28), icon + Theme.S(28)), 12, Theme.AccentWash, Color.Transparent);
            Icons.Draw(g, "diagram", new RectangleF(b.X + (b.Width - icon) / 2f, b.Y + Theme.S(14), icon, icon),
                Theme.Dark ? Theme.Accent : Theme.Text, 1.4f);

            var ty = new Rectangle(b.X, b.Y + icon + Theme.S(46), b.Width, Theme.S(40));
            TextRenderer.DrawText(g, _title, Theme.FontFigure, ty, Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            var tt = new Rectangle(b.X, ty.Bottom + Theme.S(4), b.Width, Theme.S(80));
            TextRenderer.DrawText(g, _text, Theme.Font, tt, Theme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);

            // Empty exactly when ApplyTexts got an empty list, so the header appears only above
            // real entries.
            if (_recentTitle.Length > 0)
            {
                TextRenderer.DrawText(g, _recentTitle.ToUpper(CultureInfo.CurrentCulture), Theme.FontSmallBold,
                    new Rectangle(b.X, _open.Bottom + Theme.S(26), b.Width, Theme.S(20)), Theme.TextFaint,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
