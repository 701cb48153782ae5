/*
 * Builds a bordered card: a header row across the top holds a title, a badge strip, a meta label
 * and a right-aligned action strip, and a fill Body sits below it. Owners add badges and actions
 * into the public panels and content into Body. Restyle pushes the current Theme colours onto the
 * card and its header pieces, once at construction and again on every Theme change. HeadVisible
 * and HeadHeight let a layout hide the header and measure it as zero.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace MiriTor.Ui
{
    /// <summary>Surface + hairline border card; colour is reserved for state.</summary>
    internal class Card : Panel
    {
        public readonly Label TitleLabel = new Label { AutoSize = true, Font = Theme.FontTitle, Margin = new Padding(0, 6, 8, 0) };
        public readonly Label Meta = new Label { AutoSize = true, Font = Theme.FontSmall, Margin = new Padding(0, 9, 8, 0) };
        public readonly FlowLayoutPanel Badges = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        public readonly FlowLayoutPanel Actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };
        public readonly Panel Body = new Panel { Dock = DockStyle.Fill };
        private readonly TableLayoutPanel _head = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 5, RowCount = 1,
            Padding = new Padding(Theme.S(16), Theme.S(8), Theme.S(10), Theme.S(8)) };

        public Card(string title)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            TitleLabel.Text = title;
            // The 1-pixel padding keeps child controls inside the border that OnPaint draws.
            Padding = new Padding(1);
            Margin = new Padding(0, 0, 0, Theme.S(12));

            _head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // This empty percent column takes up the spare width, so Actions in column 4 sits at
            // the right edge.
            _head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _head.Controls.Add(TitleLabel, 0, 0);
            _head.Controls.Add(Badges, 1, 0);
            _head.Controls.Add(Meta, 2, 0);
            _head.Controls.Add(Actions, 4, 0);
            // Draws a hairline along the header's bottom edge to divide it from Body.
            _head.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, _head.Height - 1, _head.Width, _head.Height - 1);
            };
            Body.Padding = new Padding(Theme.S(14), Theme.S(10), Theme.S(14), Theme.S(12));
            // Body is added before the header because docking runs from the last-added control
            // backwards. The header claims the top first, and Body fills what remains.
            Controls.Add(Body);
            Controls.Add(_head);

            Theme.Changed += Restyle;
            Disposed += delegate { Theme.Changed -= Restyle; };
            Restyle();
        }

        // A card with a hidden header must report no height: TableLayoutPanel counts its row's
        // MinimumSize, so a header would otherwise always present its title-bar height.
        private bool _headShown = true;
        public bool HeadVisible { get { return _headShown; } set { _headShown = value; _head.Visible = value; } }
        /// <summary>
        /// Measures at the current width, at least 1, with no height limit, so wrapped header
        /// content counts; returns 0 while hidden.
        /// </summary>
        public int HeadHeight { get { return _headShown ? _head.GetPreferredSize(new Size(Math.Max(1, Width), 0)).Height : 0; } }

        private void Restyle()
        {
            BackColor = Theme.Surface;
            _head.BackColor = Body.BackColor = Badges.BackColor = Actions.BackColor = Theme.Surface;
            TitleLabel.ForeColor = Theme.Text;
            Meta.ForeColor = Theme.TextMuted;
            // Invalidate(true) also repaints the child controls so they pick up the new colours.
            Invalidate(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Gfx.ParentBack(this));
            Gfx.Fill(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 4f, Theme.Surface, Theme.Border, 1f);
        }
    }
}
