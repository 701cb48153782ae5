/*
 * Runs the main viewer window: it builds every control in code, loads a drawing file on a worker
 * thread, shows one page at a time on a PageCanvas, and handles page switching, text search,
 * export, printing, file association and updates. Most actions change shared state (_doc,
 * _pageIndex, the find matches) and then call a common refresh path: GoPage re-renders the canvas
 * and page chips, and UpdateStatus rewrites the status bar. Settings persist through one
 * AppSettings instance, saved right after each change. Language and theme are read in the
 * constructor before BuildUi, because the controls take their fonts and colours from Theme as they
 * are created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiriTor.Core;
using MiriTor.Core.Formats;
using MiriTor.Core.Render;
using MiriTor.Ui;
using Theme = MiriTor.Ui.Theme;

namespace MiriTor
{
    internal partial class MainForm : Form
    {
        // ---------------------------------------------------------- state
        private readonly AppSettings _cfg = AppSettings.Load();
        /// <summary>
        /// The loaded document, or null until a file opens; a failed open leaves the previous
        /// document in place.
        /// </summary>
        private VisioDocument? _doc;
        /// <summary>
        /// Either logo can be null; PaintBrand then draws only the title text.
        /// </summary>
        private readonly Image? _logoDark = Theme.Logo(true), _logoLight = Theme.Logo(false);
        /// <summary>
        /// Index into _doc.Pages of the page on screen; -1 until GoPage accepts a page.
        /// </summary>
        private int _pageIndex = -1;
        /// <summary>
        /// Pointer position in millimetres, or empty while the pointer is off the page; when empty,
        /// the right side of the status bar shows the page size.
        /// </summary>
        private string _cursorText = "";
        /// <summary>
        /// While not null, this replaces the usual left status text, for example during loading;
        /// OpenFile sets it back to null when loading ends.
        /// </summary>
        private string? _status;
        /// <summary>
        /// Each entry pairs a page index with a shape that matched the query, in page order and
        /// then in AllShapes order.
        /// </summary>
        private List<KeyValuePair<int, Shape>> _matches = new();
        /// <summary>
        /// Position in _matches of the current hit; -1 before the first step, so NextMatch(1) lands
        /// on entry 0.
        /// </summary>
        private int _matchIndex = -1;
        /// <summary>laukiama paleidus: kokį ID pažymėti vos atidarius.</summary>
        public int StartSelect { get; set; } = -1;

        // dengimas
        private TableLayoutPanel _root = null!;
        /// <summary>
        /// Controls are created in BuildUi, not here; the null-forgiving initialisers only satisfy
        /// nullable analysis until then.
        /// </summary>
        private Panel _brand = null!, _content = null!, _statusBar = null!, _pagesBar = null!;
        private FlowLayoutPanel _actions = null!, _pageChips = null!, _findBox = null!;
        private IconButton _btnOpen = null!, _btnExport = null!, _btnPrint = null!, _btnZoomOut = null!, _btnZoomIn = null!,
            _btnFit = null!, _btnFind = null!, _btnInfo = null!, _btnTheme = null!, _btnMore = null!,
            _btnPrev = null!, _btnNext = null!, _btnFindClose = null!;
        private Chip _chipZoom = null!, _chipLang = null!;
        private TextBox _txtFind = null!;
        private Label _lblFind = null!, _lblStatusLeft = null!, _lblStatusRight = null!;
        private Notice _notice = null!;
        private PageCanvas _canvas = null!;
        private InfoPanel _info = null!;
        private EmptyView _empty = null!;
        private ContextMenuStrip _exportMenu = null!, _moreMenu = null!;
        private ToolStripMenuItem _miGuides = null!, _miBackground = null!;
        /// <summary>
        /// Created on the first update check and used again when the form closes to apply a
        /// downloaded update.
        /// </summary>
        private Updater? _updater;

        /// <summary>
        /// Path to open once the form is shown; if it is empty, the empty view appears instead.
        /// </summary>
        public string? StartFile { get; set; }
        /// <summary>
        /// One-shot request: if true, OpenFile opens the info panel after the first load and then
        /// clears the flag.
        /// </summary>
        public bool StartInfo { get; set; }

        /// <summary>
        /// Order matters: the language and theme settings are applied before BuildUi, then
        /// ApplyTexts fills in captions and Restyle sets colours.
        /// </summary>
        public MainForm()
        {
            // Any stored value other than "en" leaves the interface on the "lt" texts.
            Strings.English = _cfg.Get("Lang", "") == "en";
            // Only the exact value "light" selects the light theme; a missing or unknown value
            // gives dark.
            Theme.Set(_cfg.Get("Theme", "dark") != "light");

            Text = "BELSAVEL Visio Viewer";
            // Failing to read the executable's icon is ignored; the form then keeps the default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Font = Theme.Font;
            // All sizes go through S() instead of WinForms autoscaling, so they are not scaled
            // twice.
            AutoScaleMode = AutoScaleMode.None; // be jokio mastelio – išmatavimai pikseliais yra fiziniai
            StartPosition = FormStartPosition.CenterScreen;
            // Starting size and minimum size, both passed through S.
            Size = new Size(S(1280), S(860));
            MinimumSize = new Size(S(760), S(520));
            // KeyPreview sends keys to OnKey before the focused control gets them, so shortcuts
            // work anywhere in the window.
            KeyPreview = true;
            AllowDrop = true;

            BuildUi();
            ApplyTexts();
            Restyle();

            // The title bar is themed once the native window exists, since it needs a handle.
            HandleCreated += (_, _) => Theme.TitleBar(this);
            // Maximising and the first file load wait until the form is shown, so the window has
            // its final size before the page is fitted.
            Shown += (_, _) =>
            {
                if (_cfg.GetBool("Maximized", false)) WindowState = FormWindowState.Maximized;
                if (!string.IsNullOrEmpty(StartFile)) OpenFile(StartFile);
                else ShowEmpty();
                CheckForUpdate();
            };
            // Saves whether the window was maximised and lets the updater apply a pending update
            // as the app exits.
            FormClosing += (_, _) =>
            {
                _cfg.Set("Maximized", WindowState == FormWindowState.Maximized);
                _cfg.Save();
                _updater?.ApplyOnExit();
            };
            KeyDown += OnKey;
            // Only file drops are accepted; other dragged data shows no drop effect.
            DragEnter += (_, e) => { if (e.Data!.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            DragDrop += (_, e) =>
            {
                // When several files are dropped, only the first opens.
                if (e.Data!.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0) OpenFile(f[0]);
            };
            // Every later theme change reaches the UI through this subscription; the theme
            // button's handler does not call Restyle itself.
            Theme.Changed += Restyle;
        }

        // ------------------------------------------------------------ layout

        private void BuildUi()
        {
            // Five stacked rows: header, notice bar, content (the only row that stretches), page
            // bar and status bar.
            _root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
                Padding = new Padding(0), Margin = new Padding(0) };
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));          // antraštė
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));          // pranešimų juosta
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));      // turinys
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));          // puslapiai
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));          // būsena

            // --- antraštė
            var header = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3,
                Padding = new Padding(S(14), S(8), S(10), S(8)), Margin = new Padding(0) };
            // Header columns: brand on the left, a stretching middle column holding the search
            // box, and the action buttons on the right.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _brand = new Panel { Size = new Size(S(300), S(38)), Margin = new Padding(0) };
            _brand.Paint += PaintBrand;
            _brand.Cursor = Cursors.Hand;
            // Clicking the brand area fits the page, but only when a document is loaded.
            _brand.Click += (_, _) => { if (_doc != null) _canvas.FitPage(); };

            // paieškos juosta (rodoma tik paspaudus lupą)
            _findBox = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                Margin = new Padding(S(8), S(2), 0, 0), Visible = false, Anchor = AnchorStyles.Right };
            // The search box stays hidden until OpenFind shows it.
            _txtFind = new TextBox { Width = S(220), BorderStyle = BorderStyle.FixedSingle, Font = new Font(Theme.Font.FontFamily, 10.5f),
                Margin = new Padding(0, S(4), S(6), 0) };
            _lblFind = new Label { AutoSize = true, Margin = new Padding(0, S(8), S(4), 0), Font = Theme.FontSmall };
            _btnFindClose = new IconButton("x");
            // The search runs again on every keystroke, so the match list always fits the current
            // text.
            _txtFind.TextChanged += (_, _) => RunFind();
            _txtFind.KeyDown += (_, e) =>
            {
                // Enter moves to the next match and Shift+Enter to the previous one; suppressing
                // the key stops the text box from beeping.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; NextMatch(e.Shift ? -1 : 1); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CloseFind(); }
            };
            _btnFindClose.Click += (_, _) => CloseFind();
            _findBox.Controls.AddRange(new Control[] { _txtFind, _lblFind, _btnFindClose });

            // mygtukai
            _actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            // The toolbar buttons and chips are created here and later placed in a fixed order,
            // with Gap spacers between groups.
            _btnOpen = new IconButton("folder"); _btnExport = new IconButton("export"); _btnPrint = new IconButton("printer");
            _btnZoomOut = new IconButton("zoom-out"); _chipZoom = new Chip("100 %") { Height = S(32), Margin = new Padding(S(2), S(3), S(2), S(3)) };
            _btnZoomIn = new IconButton("zoom-in"); _btnFit = new IconButton("fit");
            _btnFind = new IconButton("search"); _btnInfo = new IconButton("info") { Toggle = true };
            _btnTheme = new IconButton("sun"); _chipLang = new Chip("LT") { Height = S(32), Margin = new Padding(S(4), S(3), S(4), S(3)) };
            _btnMore = new IconButton("more");
            _btnOpen.Click += (_, _) => ChooseFile();
            _btnExport.Click += (_, _) => _exportMenu.Show(_btnExport, new Point(0, _btnExport.Height + S(2)));
            _btnPrint.Click += (_, _) => Print();
            // 0.8 and 1.25 are reciprocals, so one zoom-out undoes one zoom-in.
            _btnZoomOut.Click += (_, _) => _canvas.ZoomBy(0.8);
            _btnZoomIn.Click += (_, _) => _canvas.ZoomBy(1.25);
            // Clicking the zoom percentage resets zoom to 1, that is 100 %.
            _chipZoom.Click += (_, _) => _canvas.ZoomTo(1);
            _btnFit.Click += (_, _) => _canvas.FitPage();
            _btnFind.Click += (_, _) => OpenFind();
            _btnInfo.Click += (_, _) => ShowInfo(_btnInfo.Checked);
            // Flips the theme and saves the choice at once, so it survives a crash as well as a
            // normal exit.
            _btnTheme.Click += (_, _) =>
            {
                Theme.Set(!Theme.Dark);
                _cfg.Set("Theme", Theme.Dark ? "dark" : "light");
                _cfg.Save();
            };
            // Switches between the "en" and "lt" texts, saves the choice, and relabels every
            // control through ApplyTexts.
            _chipLang.Click += (_, _) =>
            {
                Strings.English = !Strings.English;
                _cfg.Set("Lang", Strings.English ? "en" : "lt");
                _cfg.Save();
                ApplyTexts();
            };
            // The X offset right-aligns the menu with the button, so it opens leftward, under the
            // button.
            _btnMore.Click += (_, _) => _moreMenu.Show(_btnMore, new Point(_btnMore.Width - _moreMenu.Width, _btnMore.Height + S(2)));

            _actions.Controls.AddRange(new Control[] { _btnOpen, _btnExport, _btnPrint, Gap(), _btnZoomOut, _chipZoom, _btnZoomIn, _btnFit, Gap(),
                _btnFind, _btnInfo, _btnTheme, _chipLang, _btnMore });

            // Right-to-left flow keeps the search box against the action buttons when the middle
            // column is wider than its content.
            var rightHost = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right,
                FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0) };
            rightHost.Controls.Add(_findBox);

            header.Controls.Add(_brand, 0, 0);
            header.Controls.Add(rightHost, 1, 0);
            header.Controls.Add(_actions, 2, 0);
            _root.Controls.Add(header, 0, 0);

            // --- pranešimų juosta
            _notice = new Notice { Dock = DockStyle.Fill, Margin = new Padding(S(14), 0, S(14), S(8)) };
            _root.Controls.Add(_notice, 0, 1);

            // --- turinys: puslapis + (info skydelis) + (empty)
            _content = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            // Canvas, info panel and empty view share one panel; the info panel docks on the
            // right, and ShowEmpty brings the empty view to the front over the canvas.
            _canvas = new PageCanvas { Dock = DockStyle.Fill };
            _info = new InfoPanel { Dock = DockStyle.Right, Width = S(340), Visible = false };
            _empty = new EmptyView { Dock = DockStyle.Fill, Visible = false };
            _empty.OpenClicked += ChooseFile;
            _empty.RecentClicked += OpenFile;
            _content.Controls.Add(_canvas);
            _content.Controls.Add(_info);
            _content.Controls.Add(_empty);
            _root.Controls.Add(_content, 0, 2);

            // A selection change refreshes the info panel only while it is visible, and always
            // refreshes the status bar.
            _canvas.SelectionChanged += s =>
            {
                if (_info.Visible) _info.Show(_doc, CurrentPage, s);
                UpdateStatus();
            };
            _canvas.ViewChanged += UpdateZoom;
            // The canvas reports page coordinates in inches, and multiplying by 25.4 gives
            // millimetres: X = 2 becomes 50.8, shown as "51". A null point clears the text.
            _canvas.CursorMoved += p => { _cursorText = p == null ? "" :
                (p.Value.X * 25.4).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "; " +
                (p.Value.Y * 25.4).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " mm"; UpdateStatus(); };

            // --- puslapių juosta
            _pagesBar = new Panel { Dock = DockStyle.Fill, Height = S(44), Margin = new Padding(0), Padding = new Padding(S(10), S(5), S(10), S(5)) };
            _btnPrev = new IconButton("chevron-left") { Dock = DockStyle.Left };
            _btnNext = new IconButton("chevron-right") { Dock = DockStyle.Right };
            // GoPage ignores indexes outside the page list, so these clicks do nothing on the
            // first or last page.
            _btnPrev.Click += (_, _) => GoPage(_pageIndex - 1);
            _btnNext.Click += (_, _) => GoPage(_pageIndex + 1);
            // Page chips sit in one unwrapped row; GoPage scrolls the active chip into view.
            _pageChips = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false,
                Padding = new Padding(S(6), 0, S(6), 0) };
            _pagesBar.Controls.Add(_pageChips);
            _pagesBar.Controls.Add(_btnPrev);
            _pagesBar.Controls.Add(_btnNext);
            // Draws a one-pixel border along the top edge of the page bar.
            _pagesBar.Paint += (_, e) =>
            {
                using var pen = new Pen(Theme.Border);
                e.Graphics.DrawLine(pen, 0, 0, _pagesBar.Width, 0);
            };
            _root.Controls.Add(_pagesBar, 0, 3);

            // --- būsenos juosta
            _statusBar = new Panel { Dock = DockStyle.Fill, Height = S(26), Margin = new Padding(0), Padding = new Padding(S(14), 0, S(14), 0) };
            _lblStatusLeft = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.FontSmall, AutoEllipsis = true };
            _lblStatusRight = new Label { Dock = DockStyle.Right, AutoSize = true, TextAlign = ContentAlignment.MiddleRight, Font = Theme.FontSmall,
                Padding = new Padding(0, S(5), 0, 0) };
            _statusBar.Controls.Add(_lblStatusLeft);
            _statusBar.Controls.Add(_lblStatusRight);
            _root.Controls.Add(_statusBar, 0, 4);

            Controls.Add(_root);

            // --- meniu
            _exportMenu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), Font = Theme.Font };
            // Menu items are found later by Name, so ApplyTexts can replace these placeholder
            // captions with localised text.
            _exportMenu.Items.Add(new ToolStripMenuItem("png", null, (_, _) => SavePng()) { Name = "png" });
            _exportMenu.Items.Add(new ToolStripMenuItem("emf", null, (_, _) => SaveEmf()) { Name = "emf" });
            _exportMenu.Items.Add(new ToolStripMenuItem("pngall", null, (_, _) => SaveAllPng()) { Name = "pngall" });
            _exportMenu.Items.Add(new ToolStripSeparator());
            _exportMenu.Items.Add(new ToolStripMenuItem("copy", null, (_, _) => CopyPage()) { Name = "copy" });

            _moreMenu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), Font = Theme.Font };
            // Each toggle flips a canvas flag, mirrors it in the menu check mark, and redraws the
            // canvas. Background starts checked.
            _miBackground = new ToolStripMenuItem("bg", null, (_, _) =>
                { _canvas.ShowBackground = !_canvas.ShowBackground; _miBackground.Checked = _canvas.ShowBackground; _canvas.Redraw(); }) { Checked = true, Name = "bg" };
            _miGuides = new ToolStripMenuItem("guides", null, (_, _) =>
                { _canvas.ShowGuides = !_canvas.ShowGuides; _miGuides.Checked = _canvas.ShowGuides; _canvas.Redraw(); }) { Name = "guides" };
            _moreMenu.Items.Add(_miBackground);
            _moreMenu.Items.Add(_miGuides);
            _moreMenu.Items.Add(new ToolStripSeparator());
            _moreMenu.Items.Add(new ToolStripMenuItem("assoc", null, (_, _) => Associate()) { Name = "assoc" });
            _moreMenu.Items.Add(new ToolStripMenuItem("logs", null, (_, _) => OpenLogs()) { Name = "logs" });
            _moreMenu.Items.Add(new ToolStripMenuItem("about", null, (_, _) => About()) { Name = "about" });
        }

        /// <summary>
        /// Short helper for Theme.S, used to scale a pixel size for the display.
        /// </summary>
        private static int S(int v) => Theme.S(v);

        /// <summary>
        /// Fixed-size spacer used between groups of toolbar buttons.
        /// </summary>
        private static Control Gap() => new Panel { Width = Theme.S(10), Height = Theme.S(30), Margin = new Padding(0) };

        /// <summary>
        /// Draws the header brand area: a logo if one exists, then a separator line, the title, and
        /// the version after the title.
        /// </summary>
        private void PaintBrand(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            var logo = Theme.Dark ? _logoDark : _logoLight;
            int x = 0;
            if (logo != null)
            {
                // Logo is scaled to a height of S(32) and keeps its aspect ratio: a 400×100 logo
                // gets w = 400·32/100 = 128.
                int h = S(32), w = logo.Width * h / logo.Height;
                g.DrawImage(logo, new Rectangle(0, (_brand.Height - h) / 2, w, h));
                x = w + S(12);
                using var sep = new Pen(Theme.BorderStrong);
                g.DrawLine(sep, x, S(8), x, _brand.Height - S(8));
                x += S(12);
            }
            TextRenderer.DrawText(g, "Visio Viewer", Theme.FontTitle, new Point(x, S(8)), Theme.Text,
                TextFormatFlags.NoPadding);
            // The version is placed after the measured width of the title, so the two never
            // overlap in either font.
            int titleWidth = TextRenderer.MeasureText("Visio Viewer", Theme.FontTitle).Width;
            TextRenderer.DrawText(g, Log.AppVersion, Theme.FontSmall, new Point(x + titleWidth + S(6), S(12)),
                Theme.TextFaint, TextFormatFlags.NoPadding);
        }

        // ------------------------------------------------------------ texts/theme

        private void ApplyTexts()
        {
            // Sets every caption that depends on the language. It also runs when the language chip
            // is clicked, so everything here must be safe to repeat.
            Tips.Set(_btnOpen, Strings.Get("tip_open"), Strings.Get("tipx_open"));
            Tips.Set(_btnExport, Strings.Get("tip_export"), Strings.Get("tipx_export"));
            Tips.Set(_btnPrint, Strings.Get("tip_print"), Strings.Get("tipx_print"));
            Tips.Set(_btnZoomOut, Strings.Get("tip_zoom_out"), Strings.Get("tipx_zoom_out"));
            Tips.Set(_btnZoomIn, Strings.Get("tip_zoom_in"), Strings.Get("tipx_zoom_in"));
            Tips.Set(_btnFit, Strings.Get("tip_fit"), Strings.Get("tipx_fit"));
            Tips.Set(_chipZoom, Strings.Get("tip_zoom"), Strings.Get("tipx_zoom"));
            Tips.Set(_btnFind, Strings.Get("tip_find"), Strings.Get("tipx_find"));
            Tips.Set(_btnInfo, Strings.Get("tip_info"), Strings.Get("tipx_info"));
            // The tooltip names the theme the button switches to, the opposite of the current one.
            Tips.Set(_btnTheme, Theme.Dark ? Strings.Get("tip_theme_light") : Strings.Get("tip_theme_dark"), Strings.Get("tipx_theme"));
            Tips.Set(_chipLang, Strings.Get("tip_lang"), Strings.Get("tipx_lang"));
            Tips.Set(_btnMore, Strings.Get("tip_more"), Strings.Get("tipx_more"));
            Tips.Set(_btnPrev, Strings.Get("tip_prev"));
            Tips.Set(_btnNext, Strings.Get("tip_next"));
            Tips.Set(_btnFindClose, Strings.Get("tip_find_close"));
            _notice.CloseTip(Strings.English ? "Close" : "Uždaryti");
            _chipLang.Text = Strings.English ? "EN" : "LT";

            _exportMenu.Items["png"].Text = Strings.Get("menu_png");
            _exportMenu.Items["emf"].Text = Strings.Get("menu_emf");
            _exportMenu.Items["pngall"].Text = Strings.Get("menu_png_all");
            _exportMenu.Items["copy"].Text = Strings.Get("menu_copy");
            _miBackground.Text = Strings.Get("menu_background");
            _miGuides.Text = Strings.Get("menu_guides");
            _moreMenu.Items["assoc"].Text = Strings.Get("menu_assoc");
            _moreMenu.Items["logs"].Text = Strings.Get("menu_logs");
            _moreMenu.Items["about"].Text = Strings.Get("menu_about");

            SetCue(_txtFind, Strings.Get("find_hint"));
            // Refreshes the empty view and the page chips, whose texts and tooltips are also
            // localised.
            _empty.ApplyTexts(RecentFiles());
            RebuildPageChips();
            if (_info.Visible) _info.Rebuild();
            UpdateStatus();
        }

        /// <summary>
        /// Win32 SendMessage with a Unicode string parameter, used by SetCue.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Sends the cue text to the box's native handle. If the handle does not exist yet, the
        /// send waits for HandleCreated. Any failure is ignored.
        /// </summary>
        private static void SetCue(TextBox t, string cue)
        {
            if (t.IsHandleCreated) try { SendMessage(t.Handle, 0x1501, new IntPtr(1), cue); } catch { }
            else t.HandleCreated += (_, _) => { try { SendMessage(t.Handle, 0x1501, new IntPtr(1), cue); } catch { } };
        }

        /// <summary>
        /// Reapplies theme colours to the form and its panels, then invalidates the whole tree so
        /// custom-painted controls redraw.
        /// </summary>
        private void Restyle()
        {
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            foreach (var c in new Control[] { _root, _brand, _actions, _findBox, _content, _pagesBar, _pageChips, _statusBar })
                c.BackColor = Theme.Bg;
            // tarpkarčiai
            foreach (Control c in _root.Controls)
                if (c is TableLayoutPanel || c is FlowLayoutPanel) c.BackColor = Theme.Bg;
            // Header is looked up by its table cell, so direct children such as the brand and the
            // search host get the background colour.
            var header = _root.GetControlFromPosition(0, 0);
            foreach (Control c in header?.Controls ?? new ControlCollection(null)) c.BackColor = Theme.Bg;
            _statusBar.BackColor = Theme.Over(Theme.Surface, Theme.Bg);
            _lblStatusLeft.ForeColor = _lblStatusRight.ForeColor = Theme.TextMuted;
            _lblFind.ForeColor = Theme.TextMuted;
            _txtFind.BackColor = Theme.Over(Theme.SurfaceRaised, Theme.Surface);
            _txtFind.ForeColor = Theme.Text;
            // The icon shows the theme a click will switch to: sun in dark mode, moon in light
            // mode.
            _btnTheme.Icon = Theme.Dark ? "sun" : "moon";
            Tips.Set(_btnTheme, Theme.Dark ? Strings.Get("tip_theme_light") : Strings.Get("tip_theme_dark"), Strings.Get("tipx_theme"));
            Theme.TitleBar(this);
            Invalidate(true);
        }

        // -------------------------------------------------------- doc loading

        private void ChooseFile()
        {
            // Opens the file dialog in the last folder a file loaded from, if that folder still
            // exists. Only a confirmed choice reaches OpenFile.
            using var dlg = new OpenFileDialog
            {
                Filter = Strings.Get("open_filter"),
                Title = Strings.Get("tip_open"),
            };
            string last = _cfg.Get("LastFolder", "");
            if (Directory.Exists(last)) dlg.InitialDirectory = last;
            if (dlg.ShowDialog(this) == DialogResult.OK) OpenFile(dlg.FileName);
        }

        /// <summary>
        /// async void so that UI events can call it directly. The file is parsed on the thread
        /// pool, and every later step runs back on the UI thread.
        /// </summary>
        private async void OpenFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Path is made absolute so the recent list, window title and folder setting all use
            // the same form of it.
            path = Path.GetFullPath(path);
            _notice.Visible = false;
            SetStatus(Strings.Get("opening", Path.GetFileName(path)));
            UseWaitCursor = true;
            VisioDocument? loaded = null;
            Exception? err = null;
            // Exceptions from the reader are caught into err, not thrown, so the wait cursor is
            // always reset.
            try { loaded = await Task.Run(() => VisioReader.Open(path)); }
            catch (Exception ex) { err = ex; }
            UseWaitCursor = false;
            _status = null;

            if (err != null)
            {
                Log.W("open", path + ": " + err);
                string msg = err.Message;
                _notice.Show("blocking", "alert", Strings.Get("open_failed", Path.GetFileName(path), msg));
                // On failure the previous document stays on screen; the empty view appears only if
                // nothing was open.
                if (_doc == null) ShowEmpty();
                UpdateStatus();
                return;
            }

            _doc = loaded!;
            // AddRecent only changes the settings; the Save a few lines down stores both the
            // recent list and the last folder.
            AddRecent(path);
            _cfg.Set("LastFolder", Path.GetDirectoryName(path));
            _cfg.Save();
            Text = Path.GetFileName(path) + " – BELSAVEL Visio Viewer";
            _empty.Visible = false;
            _canvas.Visible = true;
            EnableDocButtons();
            if (_cfg.GetBool("ShowInfo", false) && !_info.Visible) ShowInfo(true);
            // Closing the search clears matches that pointed into the old document, before chips
            // and pages are rebuilt.
            CloseFind();
            RebuildPageChips();

            // Opening shows the first page that is not a background page; if every page is a
            // background page, it shows page 0.
            int first = _doc!.Pages.FindIndex(p => !p.IsBackground);
            if (_doc.Pages.Count == 0)
            {
                _notice.Show("review", "alert", Strings.Get("no_pages"));
                // With zero pages the canvas gets a null page, and EnableDocButtons has already
                // disabled the page actions.
                _canvas.SetPage(_doc, null);
            }
            else GoPage(first >= 0 ? first : 0);

            if (_doc.Warnings.Count > 0)
                _notice.Show("review", "alert", Strings.Get("warn_partial", _doc.Warnings.Count), 12);
            if (_info.Visible) _info.Show(_doc, CurrentPage, null);
            _canvas.Focus();

            // StartInfo and StartSelect are start-up requests; each is cleared after use, so
            // reloading with F5 does not repeat them.
            if (StartInfo) { StartInfo = false; ShowInfo(true); }
            if (StartSelect >= 0)
            {
                // The shape with ID StartSelect is searched for only on the page shown first; if
                // nothing matches, nothing is selected.
                var hit = CurrentPage?.AllShapes().FirstOrDefault(x => x.ID == StartSelect);
                StartSelect = -1;
                if (hit != null) _canvas.Select(hit, true);
            }
        }

        /// <summary>Tuščia būsena – be atverto failo.</summary>
        private void ShowEmpty()
        {
            // Shows the empty view with the recent files, hides every document view, and disables
            // the document buttons.
            _empty.ApplyTexts(RecentFiles());
            _empty.Visible = true;
            _empty.BringToFront();
            _canvas.Visible = false;
            _pagesBar.Visible = false;
            _info.Visible = false;
            EnableDocButtons();
            UpdateStatus();
        }

        /// <summary>
        /// Page-dependent buttons are enabled only when a document with at least one page is open.
        /// Open, theme, language and more stay enabled.
        /// </summary>
        private void EnableDocButtons()
        {
            bool has = _doc != null && _doc.Pages.Count > 0;
            foreach (var c in new Control[] { _btnExport, _btnPrint, _btnZoomOut, _btnZoomIn, _btnFit, _btnFind, _btnInfo, _chipZoom })
                c.Enabled = has;
        }

        /// <summary>
        /// Recent files are stored as one "|"-separated string. Entries whose files no longer exist
        /// are dropped, and at most 8 are returned.
        /// </summary>
        private List<string> RecentFiles() =>
            _cfg.Get("Recent", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Where(File.Exists).Take(8).ToList();

        private void AddRecent(string path)
        {
            // Removes any entry equal to path, ignoring case, and then puts path first. That makes
            // reopening a file move it to the top instead of adding it twice. At most 10 entries
            // are kept.
            var list = _cfg.Get("Recent", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Where(p => !p.Equals(path, StringComparison.OrdinalIgnoreCase)).ToList();
            list.Insert(0, path);
            _cfg.Set("Recent", string.Join("|", list.Take(10)));
        }

        // ------------------------------------------------------------ pages

        private Page? CurrentPage => _doc?.Page(_pageIndex);

        /// <summary>
        /// Single entry point for changing pages: it renders the page, highlights its chip, sets
        /// the prev/next buttons, moves search marks to the page and refreshes the info panel and
        /// status bar.
        /// </summary>
        private void GoPage(int index)
        {
            if (_doc == null || index < 0 || index >= _doc.Pages.Count) return;
            _pageIndex = index;
            _canvas.SetPage(_doc, _doc.Pages[index]);
            foreach (Control c in _pageChips.Controls)
                if (c is Chip ch) ch.On = (int)ch.Key! == index;
            var cur = _pageChips.Controls.OfType<Chip>().FirstOrDefault(c => c.On);
            if (cur != null) _pageChips.ScrollControlIntoView(cur);
            _btnPrev.Enabled = index > 0;
            _btnNext.Enabled = index < _doc.Pages.Count - 1;
            MarkMatches();
            if (_info.Visible) _info.Show(_doc, CurrentPage, null);
            UpdateStatus();
        }

        /// <summary>
        /// Disposes and rebuilds one chip per page. It runs when a document loads and when the
        /// language changes, because the chip tooltips are localised.
        /// </summary>
        private void RebuildPageChips()
        {
            // Returns early if called before BuildUi has created the panel.
            if (_pageChips == null) return;
            _pageChips.SuspendLayout();
            // Controls are copied to a list first, because disposing a control removes it from the
            // collection being walked.
            foreach (Control c in _pageChips.Controls.OfType<Control>().ToList()) c.Dispose();
            _pageChips.Controls.Clear();
            if (_doc != null)
            {
                for (int i = 0; i < _doc.Pages.Count; i++)
                {
                    var p = _doc.Pages[i];
                    // A page without a name shows "#" and its 1-based number, for example "#3" for
                    // index 2. Background pages get the layers icon.
                    var chip = new Chip(p.Name ?? "#" + (i + 1), p.IsBackground ? "layers" : "file")
                    {
                        Height = S(32), Key = i, On = i == _pageIndex,
                    };
                    // Copying i into a local gives each click handler its own index, not the loop
                    // variable's final value.
                    int idx = i;
                    chip.Click += (_, _) => GoPage(idx);
                    Tips.Set(chip, p.Name, p.IsBackground ? Strings.Get("tipx_bgpage") : Strings.Get("tipx_page", i + 1, _doc.Pages.Count));
                    _pageChips.Controls.Add(chip);
                }
            }
            _pageChips.ResumeLayout();
            // The page bar is hidden when no document is open or the document has no pages.
            _pagesBar.Visible = _doc != null && _doc.Pages.Count > 0;
        }

        /// <summary>
        /// Shows or hides the info panel, keeps the toggle button in step, and saves the choice,
        /// which OpenFile and OnLoad read back.
        /// </summary>
        private void ShowInfo(bool on)
        {
            _btnInfo.Checked = on;
            _info.Visible = on;
            if (on) _info.Show(_doc, CurrentPage, _canvas.Selected);
            _cfg.Set("ShowInfo", on);
            _cfg.Save();
        }

        /// <summary>
        /// Zoom is shown as a rounded percentage: zoom 1.5 gives "150 %".
        /// </summary>
        private void UpdateZoom()
        {
            _chipZoom.Text = Math.Round(_canvas.Zoom * 100).ToString(_canvas.Zoom < 0.1 ? "0.#" : "0",
                System.Globalization.CultureInfo.CurrentCulture) + " %";
            UpdateStatus();
        }

        /// <summary>
        /// Sets the status override and refreshes the bar; pass null through _status to return to
        /// the normal text.
        /// </summary>
        private void SetStatus(string s) { _status = s; UpdateStatus(); }

        /// <summary>Left: what is loading, else the open drawing with the hint, else ready. Right: the pointer's
        /// place on the page while it is over it, else the page's size.</summary>
        private void UpdateStatus()
        {
            // Priority on the left: the override message, then the open document's summary, then
            // the ready text.
            _lblStatusLeft.Text = _status ?? (_doc != null
                ? Strings.Get("opened", Path.GetFileName(_doc.FilePath), _doc.Format, _doc.Pages.Count) + "   ·   " + Strings.Get("status_hint")
                : Strings.Get("status_ready"));
            var page = CurrentPage;
            // Page size is also converted from inches to millimetres: a width of 8.5 gives 215.9,
            // shown as "216".
            _lblStatusRight.Text = _cursorText.Length > 0 ? _cursorText
                : page != null ? Strings.Get("status_size", (page.Width * 25.4).ToString("0", System.Globalization.CultureInfo.CurrentCulture),
                    (page.Height * 25.4).ToString("0", System.Globalization.CultureInfo.CurrentCulture)) : "";
        }

        // ------------------------------------------------------------- find

        private void OpenFind()
        {
            // Search needs an open document; the box is shown, focused, and any old query is
            // selected so typing replaces it.
            if (_doc == null) return;
            _findBox.Visible = true;
            _txtFind.Focus();
            _txtFind.SelectAll();
        }

        private void CloseFind()
        {
            // Clearing the text fires TextChanged, so RunFind also runs with an empty query; the
            // lines after it reset the same state directly.
            _findBox.Visible = false;
            _txtFind.Text = "";
            _matches.Clear();
            _matchIndex = -1;
            _canvas.Marked.Clear();
            _canvas.Redraw();
        }

        private void RunFind()
        {
            // Searches every page, not just the current one. Matching ignores case under the
            // current culture.
            _matches.Clear();
            _matchIndex = -1;
            string q = _txtFind.Text.Trim();
            if (q.Length > 0 && _doc != null)
            {
                for (int p = 0; p < _doc.Pages.Count; p++)
                    foreach (var s in _doc.Pages[p].AllShapes())
                    {
                        // A shape matches on its plain text or on any Property row's Value. Its
                        // name counts only for top-level shapes, where Parent is null.
                        bool hit = (s.EffectiveText?.Plain?.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0)
                            || s.MergedRows("Property").Any(r => (r.Get("Value")?.V ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0)
                            || ((s.EffectiveName ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 && s.Parent == null);
                        if (hit) _matches.Add(new KeyValuePair<int, Shape>(p, s));
                    }
            }
            // The label first shows 0 of N; NextMatch(1) below at once makes it 1 of N and jumps
            // to the first hit.
            _lblFind.Text = q.Length == 0 ? "" : _matches.Count == 0 ? Strings.Get("find_none", q) : Strings.Get("find_count", 0, _matches.Count);
            _lblFind.ForeColor = q.Length > 0 && _matches.Count == 0 ? Theme.Review : Theme.TextMuted;
            MarkMatches();
            if (_matches.Count > 0) NextMatch(1);
        }

        private void NextMatch(int dir)
        {
            // The index wraps both ways: with 3 matches, forward from 2 gives (2+1+3)%3 = 0, and
            // back from 0 gives (0−1+3)%3 = 2.
            if (_matches.Count == 0) return;
            _matchIndex = (_matchIndex + dir + _matches.Count) % _matches.Count;
            var m = _matches[_matchIndex];
            // A match on another page first changes page through GoPage, which also moves the
            // marks.
            if (m.Key != _pageIndex) GoPage(m.Key);
            _canvas.Select(m.Value, true);
            _lblFind.Text = Strings.Get("find_count", _matchIndex + 1, _matches.Count);
        }

        private void MarkMatches()
        {
            // Only matches on the current page are marked, so GoPage calls this after every page
            // change.
            _canvas.Marked.Clear();
            foreach (var m in _matches) if (m.Key == _pageIndex) _canvas.Marked.Add(m.Value);
            _canvas.Redraw();
        }

        // ------------------------------------------------------------- export

        private string Stem => _doc != null ? Path.GetFileNameWithoutExtension(_doc.FilePath) : "page";

        /// <summary>
        /// Replaces each character that is not allowed in a file name with '_' and trims the ends.
        /// </summary>
        private static string Safe(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }

        /// <summary>
        /// Default file name is the document stem and page name: "plan" and "Page-1" give "plan -
        /// Page-1.png".
        /// </summary>
        private void SavePng()
        {
            if (CurrentPage == null) return;
            using var dlg = new SaveFileDialog { Filter = "PNG|*.png", FileName = Safe(Stem + " - " + CurrentPage.Name) + ".png", Title = Strings.Get("png_title") };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Export errors appear in the notice bar, not as exceptions; on success the notice
                // carries a button to show the file in its folder.
                Export.Png(_doc!, CurrentPage, 200, dlg.FileName);
                _notice.Show("ok", "check-circle", Strings.Get("saved", dlg.FileName), 8, FolderButton(dlg.FileName));
            }
            catch (Exception ex) { _notice.Show("blocking", "alert", Strings.Get("save_failed", ex.Message)); }
        }

        /// <summary>
        /// Same flow as SavePng, but it writes the page as an EMF file.
        /// </summary>
        private void SaveEmf()
        {
            if (CurrentPage == null) return;
            using var dlg = new SaveFileDialog { Filter = "EMF|*.emf", FileName = Safe(Stem + " - " + CurrentPage.Name) + ".emf", Title = Strings.Get("emf_title") };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try { Export.EmfFile(_doc!, CurrentPage, dlg.FileName); _notice.Show("ok", "check-circle", Strings.Get("saved", dlg.FileName), 8, FolderButton(dlg.FileName)); }
            catch (Exception ex) { _notice.Show("blocking", "alert", Strings.Get("save_failed", ex.Message)); }
        }

        /// <summary>
        /// Writes each non-background page as its own PNG in the chosen folder. The 1-based page
        /// number is in each name, so pages with the same name do not overwrite each other.
        /// </summary>
        private void SaveAllPng()
        {
            if (_doc == null) return;
            using var dlg = new FolderBrowserDialog { Description = Strings.Get("folder_title") };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                int n = 0; string? last = null;
                UseWaitCursor = true;
                for (int i = 0; i < _doc.Pages.Count; i++)
                {
                    if (_doc.Pages[i].IsBackground) continue;
                    last = Path.Combine(dlg.SelectedPath, Safe(Stem + " - " + (i + 1) + " " + _doc.Pages[i].Name) + ".png");
                    Export.Png(_doc, _doc.Pages[i], 200, last);
                    n++;
                }
                UseWaitCursor = false;
                // last is the path of the final file written; the folder button selects it in
                // Explorer.
                _notice.Show("ok", "check-circle", Strings.Get("saved_many", n, dlg.SelectedPath), 8, FolderButton(last));
            }
            catch (Exception ex) { UseWaitCursor = false; _notice.Show("blocking", "alert", Strings.Get("save_failed", ex.Message)); }
        }

        /// <summary>
        /// Builds the notice button that opens Explorer with the given file selected; a failed
        /// launch is ignored.
        /// </summary>
        private Control FolderButton(string? file)
        {
            var b = new IconButton("folder") { ButtonHeight = S(28) };
            Tips.Set(b, Strings.English ? "Show in folder" : "Rodyti aplanke");
            b.Click += (_, _) => { try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + file + "\""); } catch { } };
            return b;
        }

        /// <summary>
        /// The page goes on the clipboard in two formats, a bitmap and a PNG stream, so programs
        /// that read either one can paste it.
        /// </summary>
        private void CopyPage()
        {
            if (CurrentPage == null) return;
            try
            {
                using var bmp = Export.Bitmap(_doc!, CurrentPage, 150);
                var data = new DataObject();
                data.SetData(DataFormats.Bitmap, true, bmp);
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    // PNG bytes are copied into a new stream, because the first stream is disposed
                    // when its using block ends.
                    data.SetData("PNG", false, new MemoryStream(ms.ToArray()));
                }
                // true asks the clipboard to keep the data after the application exits.
                Clipboard.SetDataObject(data, true);
                _notice.Show("ok", "copy", Strings.Get("copied"), 5);
            }
            catch (Exception ex) { _notice.Show("blocking", "alert", Strings.Get("save_failed", ex.Message)); }
        }

        // -------------------------------------------------------------- print

        private void Print()
        {
            // Printing skips background pages unless there are only background pages; the dialog's
            // page numbers count within that list.
            if (_doc == null || _doc.Pages.Count == 0) return;
            var pages = _doc.Pages.Where(p => !p.IsBackground).ToList();
            if (pages.Count == 0) pages = _doc.Pages.ToList();
            using var doc = new PrintDocument { DocumentName = Strings.Get("print_doc", Path.GetFileName(_doc.FilePath)) };
            using var dlg = new PrintDialog { Document = doc, AllowSomePages = true, AllowCurrentPage = true, UseEXDialog = true };
            doc.PrinterSettings.MinimumPage = 1;
            doc.PrinterSettings.MaximumPage = pages.Count;
            doc.PrinterSettings.FromPage = 1;
            doc.PrinterSettings.ToPage = pages.Count;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            var list = pages;
            // Current page prints only the page on screen. A range such as 2 to 3 becomes
            // Skip(1).Take(2), which is the 2nd and 3rd printable pages.
            if (doc.PrinterSettings.PrintRange == PrintRange.CurrentPage && CurrentPage != null) list = new List<Page> { CurrentPage };
            else if (doc.PrinterSettings.PrintRange == PrintRange.SomePages)
                list = pages.Skip(Math.Max(0, doc.PrinterSettings.FromPage - 1))
                            .Take(Math.Max(1, doc.PrinterSettings.ToPage - doc.PrinterSettings.FromPage + 1)).ToList();

            // next is shared by both handlers: QueryPageSettings picks orientation for page next,
            // then PrintPage draws it and advances.
            int next = 0;
            doc.QueryPageSettings += (_, e) => { if (next < list.Count) e.PageSettings.Landscape = list[next].Width > list[next].Height; };
            doc.PrintPage += (_, e) =>
            {
                var p = list[next];
                var bounds = e.MarginBounds;
                // Page is scaled to fit the margin box and centred. In a 900×650 box, an 11×8.5
                // page gets s = min(81.8, 76.5) = 76.5 and is centred with about 29 spare units on
                // each side.
                double s = Math.Min(bounds.Width / p.Width, bounds.Height / p.Height);
                double ox = bounds.X + (bounds.Width - p.Width * s) / 2;
                double oy = bounds.Y + (bounds.Height - p.Height * s) / 2;
                new PageRenderer(_doc, p).Render(e.Graphics!, PageRenderer.ViewTransform(p, s, ox, oy),
                    new RenderOptions { RecordHits = false, PageFill = false, Guides = false, BackgroundPages = _canvas.ShowBackground });
                next++;
                e.HasMorePages = next < list.Count;
            };
            // Print errors show in the notice bar; a successful job is logged with its page count
            // and printer.
            try { doc.Print(); Log.I("print", list.Count + " page(s) to " + doc.PrinterSettings.PrinterName); }
            catch (Exception ex) { _notice.Show("blocking", "alert", Strings.Get("print_failed", ex.Message)); }
        }

        // ------------------------------------------------------- more actions

        private async void CheckForUpdate()
        {
            // Runs once after the form is shown. It does nothing unless the updater reports an
            // installed copy, and waits 4 seconds before checking.
            try
            {
                _updater = new Updater();
                if (!_updater.IsInstalled) return;
                await Task.Delay(4000);
                string? ver = await Task.Run(() => _updater.CheckAndDownloadAsync());
                // A null version means no update. Because the form may close during the wait, a
                // disposed form stops the method here.
                if (ver == null || IsDisposed) return;
                var b = new IconButton("refresh", Strings.Get("tip_restart")) { ButtonHeight = S(28) };
                Tips.Set(b, Strings.Get("tip_restart"), Strings.Get("tipx_restart"));
                // The notice button applies the downloaded update and restarts the app; if it is
                // not used, FormClosing applies it on exit.
                b.Click += (_, _) => _updater.ApplyAndRestart();
                _notice.Show("ok", "download", Strings.Get("update_ready", ver), 0, b);
            }
            catch (Exception ex) { Log.W("update", ex.Message); }
        }

        private void Associate()
        {
            // Registers the file association and reports success or the error message in the
            // notice bar.
            try
            {
                FileAssoc.Register();
                _notice.Show("ok", "check-circle", Strings.Get("assoc_done"), 20);
            }
            catch (Exception ex) { _notice.Show("blocking", "alert", Strings.Get("assoc_failed", ex.Message)); }
        }

        private void OpenLogs()
        {
            // Opens the log folder in Explorer when one exists; failures are ignored.
            try { if (Log.Directory != null) System.Diagnostics.Process.Start("explorer.exe", "\"" + Log.Directory + "\""); }
            catch { }
        }

        private void About()
        {
            // Shows the about dialog with the version from Log.AppVersion.
            Dialogs.Info(this, Strings.Get("menu_about"), Strings.Get("about", Log.AppVersion), Strings.Get("ok"));
        }

        // ----------------------------------------------------- keyboard / load

        private void OnKey(object? sender, KeyEventArgs e)
        {
            // When a text box has focus, plain keys (page, zoom, digits, W, Ctrl+C) go to the text
            // box instead of triggering shortcuts.
            bool typing = ActiveControl is TextBox;
            switch (e.KeyCode)
            {
                case Keys.O when e.Control: ChooseFile(); break;
                case Keys.P when e.Control: Print(); break;
                case Keys.F when e.Control: OpenFind(); break;
                case Keys.F3: NextMatch(e.Shift ? -1 : 1); break;
                case Keys.C when e.Control && !typing: CopyPage(); break;
                // F5 reloads the open file from disk through the full OpenFile path.
                case Keys.F5: if (_doc != null) OpenFile(_doc.FilePath); break;
                case Keys.F9: ShowInfo(!_info.Visible); break;
                // Escape closes the search first, then clears a selection. With neither open, it
                // is left unhandled for other controls.
                case Keys.Escape:
                    if (_findBox.Visible) CloseFind();
                    else if (_canvas.Selected != null) _canvas.Select(null, false);
                    else return;
                    break;
                case Keys.PageUp when !typing: GoPage(_pageIndex - 1); break;
                case Keys.PageDown when !typing: GoPage(_pageIndex + 1); break;
                // Stacked case labels: the main keyboard and numpad forms of each key do the same
                // thing.
                case Keys.Oemplus when !typing:
                case Keys.Add when !typing: _canvas.ZoomBy(1.25); break;
                case Keys.OemMinus when !typing:
                case Keys.Subtract when !typing: _canvas.ZoomBy(0.8); break;
                case Keys.D0 when !typing:
                case Keys.NumPad0 when !typing: _canvas.FitPage(); break;
                case Keys.D1 when !typing:
                case Keys.NumPad1 when !typing: _canvas.ZoomTo(1); break;
                case Keys.W when !typing && !e.Control: _canvas.FitWidth(); break;
                // Keys not listed are left unhandled so controls still get them.
                default: return;
            }
            // Handled keys are also suppressed, so no key press event follows.
            e.Handled = e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Restores the info toggle's checked state from settings; the panel itself opens when
        /// OpenFile loads a document.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _btnInfo.Checked = _cfg.GetBool("ShowInfo", false);
        }
    }
}
