/*
 * Two WinForms controls share this file: an inspector that lists facts about the selected shape
 * and the open document, and a page canvas that draws one page and handles zoom, pan and click
 * selection. InfoPanel is driven by Show, which stores the document, page and shape and rebuilds
 * every label in a two-column table. PageCanvas keeps a zoom factor and the screen offset of the
 * page origin; zoom and pan changes go through Changed, which clamps the offset, marks the cached
 * bitmap stale and raises ViewChanged. Painting rasterises into the cache only when it is stale
 * and no drag is under way; during a drag the old frame is drawn shifted, and the shift becomes a
 * real scroll on mouse up. Clicks hit-test against the renderer's hit list after the render has
 * been brought up to date.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiriTor.Core;
using MiriTor.Core.Render;
using Render = MiriTor.Core.Render;

namespace MiriTor.Ui;

/// <summary>
/// The side inspector: what is selected and what is known about the file / 侧栏检查面板。
/// </summary>
partial class InfoPanel : Panel
{
    /// <summary>
    /// Hosts the table with vertical scrolling only; horizontal scrolling is switched off in the
    /// constructor so long values must wrap.
    /// </summary>
    readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    /// <summary>
    /// Column 0 holds keys at a fixed 112 scaled pixels and column 1 holds values; the table grows
    /// downward as rows are added.
    /// </summary>
    readonly TableLayoutPanel _table = new() { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = Point.Empty };

    /// <summary>
    /// Set together by Show and read by Rebuild; a null shape shows a note instead of shape rows,
    /// and a null document skips the document section.
    /// </summary>
    VisioDocument? _doc; Page? _page; Shape? _shape;

    public InfoPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Padding = new Padding(Theme.S(14), Theme.S(10), Theme.S(6), Theme.S(10));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.S(112)));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _scroll.Controls.Add(_table);
        _scroll.HorizontalScroll.Enabled = false;
        _scroll.HorizontalScroll.Visible = false;
        Controls.Add(_scroll);
        // A new scroll width changes ValueWidth, so label maximum widths are recomputed and values
        // rewrap.
        _scroll.Resize += (_, _) => FitWidth();
        HandleCreated += (_, _) => Theme.Scrollbars(_scroll);
        // Labels capture theme colours and fonts when created, so a theme change rebuilds them as
        // well as restyling the containers.
        Theme.Changed += () => { Restyle(); Rebuild(); };
        Restyle();
    }

    void Restyle()
    {
        BackColor = _scroll.BackColor = _table.BackColor = Theme.Surface;
        Theme.Scrollbars(_scroll);
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Theme.Surface);
        using var p = new Pen(Theme.Border);
        e.Graphics.DrawLine(p, 0, 0, 0, Height); // vertical divider between canvas and inspector
    }

    public void Show(VisioDocument doc, Page page, Shape? shape)
    {
        _doc = doc; _page = page; _shape = shape;
        Rebuild();
    }

    /// <summary>
    /// Value width is the scroll client width minus the key column, a 30-pixel allowance and the
    /// scrollbar width, never below 120 scaled pixels; at scale 1, 400 − 112 − 30 − 17 = 241.
    /// </summary>
    int ValueWidth => Math.Max(Theme.S(120), _scroll.ClientSize.Width - Theme.S(112) - Theme.S(30) - SystemInformation.VerticalScrollBarWidth);

    /// <summary>Cap the value column so long paths/URLs wrap inside the panel instead of being cut / 将长路径和链接限制在面板内换行而非截断。</summary>
    void FitWidth()
    {
        // A maximum height of 0 leaves height unbounded, so AutoSize labels wrap to the width;
        // labels spanning both columns also get the key column's width.
        foreach (Control c in _table.Controls)
            if (c is Label l && _table.GetColumn(l) == 1) l.MaximumSize = new Size(ValueWidth, 0);
            else if (c is Label w && _table.GetColumnSpan(w) == 2) w.MaximumSize = new Size(ValueWidth + Theme.S(112), 0);
    }

    // ---------------------------------------------------------------- building

    public void Rebuild()
    {
        // Layout stays suspended while labels are replaced so the table is not re-laid out after
        // each add.
        _table.SuspendLayout();
        // Clear only detaches the controls, so they are disposed first to free their handles. A
        // disposed control leaves the collection, so the loop walks a copy.
        foreach (Control c in _table.Controls.Cast<Control>().ToList()) c.Dispose();
        _table.Controls.Clear();
        _table.RowStyles.Clear();
        // Each add helper uses RowCount as the index of the next row, so it must restart at zero.
        _table.RowCount = 0;

        Heading(Strings.Get("info_shape"), first: true);
        if (_shape == null) Note(Strings.Get("info_none"));
        else ShapeRows(_shape);

        if (_doc != null)
        {
            Heading(Strings.Get("info_doc"), first: false);
            DocRows();
        }
        _table.ResumeLayout();
        // Runs after layout resumes because the new labels start with no width cap.
        FitWidth();
    }

    void Heading(string text, bool first)
    {
        // Every heading after the first gets 18 scaled pixels above it to separate sections.
        var l = new Label { Text = text, AutoSize = true, Font = Theme.FontTitle, ForeColor = Theme.Text, Margin = new Padding(0, first ? 0 : Theme.S(18), 0, Theme.S(8)) };
        _table.Controls.Add(l, 0, _table.RowCount);
        _table.SetColumnSpan(l, 2);
        // Rows appear in the order the helpers are called, since each one appends at RowCount and
        // then increments it.
        _table.RowCount++;
    }

    void Sub(string text)
    {
        var l = new Label { Text = text.ToUpper(CultureInfo.CurrentCulture), AutoSize = true, Font = Theme.FontSmallBold, ForeColor = Theme.TextFaint, Margin = new Padding(0, Theme.S(10), 0, Theme.S(4)) };
        _table.Controls.Add(l, 0, _table.RowCount);
        _table.SetColumnSpan(l, 2);
        _table.RowCount++;
    }

    void Note(string text)
    {
        var l = new Label { Text = text, AutoSize = true, ForeColor = Theme.TextMuted, Font = Theme.Font, Margin = new Padding(0, 0, 0, Theme.S(6)) };
        _table.Controls.Add(l, 0, _table.RowCount);
        _table.SetColumnSpan(l, 2);
        _table.RowCount++;
    }

    void Row(string key, string? value, bool tone = false)
    {
        // Null or blank values add no row, so callers can pass optional properties directly and
        // missing ones disappear.
        if (string.IsNullOrWhiteSpace(value)) return;
        var k = new Label { Text = key, AutoSize = true, ForeColor = Theme.TextMuted, Font = Theme.FontSmall, Margin = new Padding(0, Theme.S(3), Theme.S(8), Theme.S(5)) };
        // UseMnemonic is off so an ampersand in a value is shown literally rather than treated as
        // an access-key marker.
        var v = new Label { Text = value, AutoSize = true, ForeColor = tone ? Theme.Review : Theme.Text, Font = Theme.Font, Margin = new Padding(0, Theme.S(1), 0, Theme.S(5)), UseMnemonic = false };
        v.Cursor = Cursors.IBeam;
        // Double-clicking a value copies it; any exception from the clipboard call, such as a busy
        // clipboard, is swallowed.
        v.DoubleClick += (_, _) => { try { Clipboard.SetText(value); } catch { } };
        _table.Controls.Add(k, 0, _table.RowCount);
        _table.Controls.Add(v, 1, _table.RowCount);
        _table.RowCount++;
    }

    // ---------------------------------------------------------------- formatting

    static string Mm(double inches) => (inches * 25.4).ToString(inches * 25.4 >= 100 ? "0" : "0.#", CultureInfo.CurrentCulture);
    /// <summary>
    /// Prefers the row's Label cell, then the row name without a "Row_" prefix ("Row_Cost" gives
    /// "Cost"), then "#" plus the row index.
    /// </summary>
    static string Label(Row r)
    {
        var label = r.Get("Label")?.V;
        if (!string.IsNullOrWhiteSpace(label)) return label!;
        return r.N != null && r.N.StartsWith("Row_") ? r.N.Substring(4) : r.N ?? "#" + r.IX;
    }
    static string FormatValue(Row r, string v)
    {
        // A numeric type of 5 is shown as an OLE Automation date, with date only for whole numbers
        // and date and time for fractions; numbers outside the range, or conversions that throw,
        // fall through to the later checks.
        int type = (int)r.Num("Type", 0);
        var cell = r.Get("Value");
        if (type == 5 && cell != null && cell.TryNum(out double d) && d > 0 && d < 2958465)
        {
            try
            {
                var dt = DateTime.FromOADate(d);
                return dt.ToString(d % 1 == 0 ? "d" : "g", CultureInfo.CurrentCulture);
            }
            catch { }
        }
        // A type of 3 shows a dash for zero and a check mark for any other number.
        if (type == 3 && cell != null && cell.TryNum(out double b)) return b == 0 ? "—" : "✓";
        // A value cell whose unit is "DATE" is parsed as invariant text and shown in local format;
        // anything else returns the raw string.
        if (cell?.U == "DATE" && DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dd))
            return dd.ToString("g", CultureInfo.CurrentCulture);
        return v;
    }

    static string? ShapeText(Shape s)
    {
        var body = s.EffectiveText;
        if (body == null) return null;
        // Count fields become live strings: each \uFFFC is replaced in order by its cached FieldValues
        // entry so labels that carry a field stay informative instead of being cut at the placeholder / 计数字段替换为缓存值，保留文本。
        string t;
        if (body.ByCounts)
        {
            t = body.Plain;
            int k = 0;
            var sb = new System.Text.StringBuilder();
            foreach (var c in t)
            {
                if (c == '\uFFFC')
                {
                    if (body.FieldValues is { } fv && k < fv.Count) sb.Append(fv[k]);
                    k++;
                    continue;
                }
                sb.Append(c);
            }
            t = sb.ToString();
        }
        else t = body.Plain;
        // Every line-break form becomes \n before trimming, and text over 4000 characters is cut
        // with an ellipsis.
        t = t.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u2028', '\n').Replace('\u2029', '\n').Trim();
        return t.Length > 4000 ? t.Substring(0, 4000) + "…" : t;
    }

    void ShapeRows(Shape s)
    {
        Row(Strings.Get("f_name"), s.EffectiveName);
        Row(Strings.Get("f_master"), s.EffectiveMaster?.DisplayName);
        Row(Strings.Get("f_id"), s.ID.ToString(CultureInfo.CurrentCulture));
        // The checks run in order: a group wins over Foreign and Guide types, and any other shape
        // with a BeginX cell is classed as a line.
        string type = s.IsGroup ? "t_group" : s.Type == "Foreign" ? "t_foreign" : s.Type == "Guide" ? "t_guide" : s.Find("BeginX") != null ? "t_line" : "t_shape";
        Row(Strings.Get("f_type"), Strings.Get(type));
        Row(Strings.Get("f_pos"), Mm(s.Num("PinX")) + "; " + Mm(s.Num("PinY")) + " mm");
        Row(Strings.Get("f_size"), Mm(s.Num("Width")) + " × " + Mm(s.Num("Height")) + " mm");
        // The Angle cell is read as radians and shown in degrees with at most one decimal.
        Row(Strings.Get("f_angle"), (s.Num("Angle") * 180 / Math.PI).ToString("0.#", CultureInfo.CurrentCulture) + "°");
        Row(Strings.Get("f_text"), ShapeText(s));
        // The data sub-heading appears only when there are property rows; a missing value cell is
        // formatted as an empty string, so Row drops it.
        var data = s.MergedRows("Property");
        if (data.Count > 0)
        {
            Sub(Strings.Get("f_data"));
            foreach (var r in data) Row(Label(r), FormatValue(r, r.Get("Value")?.V ?? ""));
        }
        var links = s.MergedRows("Hyperlink");
        if (links.Count > 0)
        {
            Sub(Strings.Get("f_links"));
            foreach (var r in links)
            {
                string? sub = r.Get("SubAddress")?.V;
                // The key is the description when present, else the row label; the value is the
                // address plus "#subaddress", and a row with neither is dropped by Row.
                Row(r.Get("Description")?.V is { Length: > 0 } d ? d : Label(r), r.Get("Address")?.V + (string.IsNullOrEmpty(sub) ? "" : "#" + sub));
            }
        }
        if (s.IsGroup) Row(Strings.Get("f_members"), s.Children.Count.ToString(CultureInfo.CurrentCulture));
    }

    void DocRows()
    {
        // Rebuild calls this only when a document is set.
        var doc = _doc!;
        Row(Strings.Get("d_file"), Path.GetFileName(doc.FilePath));
        Row(Strings.Get("d_format"), doc.Format);
        // File size is read from disk, and any failure skips the row; from 1 MiB up it shows MB
        // with one decimal, else whole KB, so 1,572,864 bytes gives "1.5 MB".
        try
        { var len = new FileInfo(doc.FilePath).Length; Row(Strings.Get("d_filesize"), len >= 1 << 20 ? (len / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB" : (len / 1024.0).ToString("0", CultureInfo.CurrentCulture) + " KB"); }
        catch { }
        // Foreground pages are counted first, then " + n" for background pages when any exist,
        // e.g. "3 + 1".
        Row(Strings.Get("d_pages"), doc.Pages.Count(p => !p.IsBackground) + (doc.Pages.Any(p => p.IsBackground) ? " + " + doc.Pages.Count(p => p.IsBackground) : ""));
        // Missing properties yield null, so their rows are skipped.
        string? P(string k) => doc.Properties.TryGetValue(k, out var v) ? v : null;
        if (doc.Masters.Count > 0) Row(Strings.Get("d_masters"), doc.Masters.Count.ToString(CultureInfo.CurrentCulture));

        if (_page != null)
            Row(Strings.Get("d_page"), _page.Name + " · " + Mm(_page.Width) + " × " + Mm(_page.Height) + " mm · " + _page.AllShapes().Count());

        Row(Strings.Get("d_title"), P("title"));
        Row(Strings.Get("d_subject"), P("subject"));
        Row(Strings.Get("d_creator"), P("creator"));
        Row(Strings.Get("d_company"), P("Company"));
        var mod = P("modified");
        // A parsable modification time is normalised to UTC and then shown in local time; text
        // that does not parse is shown as stored.
        if (mod != null && DateTime.TryParse(mod, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var m))
            mod = m.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        Row(Strings.Get("d_modified"), mod);

        // Anything the reader flagged, up to 20 notes.
        if (doc.Warnings.Count > 0)
        {
            Sub(Strings.Get("d_notes"));
            // At most 20 warnings are listed, each as a bulleted note.
            foreach (var w in doc.Warnings.Take(20)) Note("• " + w);
        }
    }
}

/// <summary>
/// The page canvas / 画布：负责页面绘制与交互。
/// </summary>
class PageCanvas : Control
{
    VisioDocument? _doc;
    Page? _page;
    PageRenderer? _renderer;
    /// <summary>
    /// Holds the last rendered frame at control size; _dirty means it no longer matches the view.
    /// </summary>
    Bitmap? _cache;
    double _ox, _oy;            // screen offset of page origin / 页面原点的屏幕偏移
    bool _dirty = true;
    /// <summary>
    /// Zoom 1 is actual size: Ppi is 96 × Theme.Scale × zoom.
    /// </summary>
    double _zoom = 1;

    public Shape? Selected { get; private set; }
    /// <summary>
    /// Passed to the renderer on each render and cleared on page change; callers changing it should
    /// call Redraw.
    /// </summary>
    public HashSet<Shape> Marked { get; } = new();
    public event Action<Shape?>? SelectionChanged;
    public event Action? ViewChanged;
    public bool ShowGuides { get; set; }
    public bool ShowBackground { get; set; } = true;
    public int LastRenderMs { get; private set; }

    public PageCanvas()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        // Each tick stops the timer and repaints, so starting it yields one delayed repaint.
        _settle.Tick += (_, _) => { _settle.Stop(); Invalidate(); };
        Theme.Changed += () => { _dirty = true; Invalidate(); };
    }

    public Page? Page => _page;

    /// <summary>
    /// A new renderer is built per page, selection and marks are cleared, the page is fitted, and
    /// listeners are told nothing is selected.
    /// </summary>
    public void SetPage(VisioDocument doc, Page? page)
    {
        _doc = doc;
        _page = page;
        _renderer = page != null ? new PageRenderer(doc, page) : null;
        Selected = null;
        Marked.Clear();
        FitPage();
        SelectionChanged?.Invoke(null);
    }

    public void Redraw() { _dirty = true; Invalidate(); }

    /// <summary>
    /// Always repaints and raises SelectionChanged, even when the same shape is selected again.
    /// </summary>
    public void Select(Shape? s, bool reveal = false)
    {
        Selected = s;
        if (reveal && s != null) Reveal(s);
        _dirty = true;
        Invalidate();
        SelectionChanged?.Invoke(s);
    }
    /// <summary>Current zoom factor; 1 is actual size / 当前缩放倍数。</summary>
    public double Zoom => _zoom;
    private double Ppi => 96.0 * Theme.Scale * _zoom;

    public void FitPage()
    {
        // With no page or a tiny control it only marks the cache stale; since the cache is still
        // null, a later resize runs the fit.
        if (_page == null || Width < 10 || Height < 10) { _dirty = true; Invalidate(); return; }
        int margin = Theme.S(28);
        double zx = (Width - 2 * margin) / (_page.Width * 96.0 * Theme.Scale);
        double zy = (Height - 2 * margin) / (_page.Height * 96.0 * Theme.Scale);
        // Takes the smaller axis ratio; an 8.5×11 in page in 800×600 at scale 1 gives min(744/816,
        // 544/1056) ≈ 0.515.
        _zoom = Clamp(Math.Min(zx, zy));
        Center();
        // While set, OnResize re-fits the page on every resize.
        _fitted = true;
    }

    public void FitWidth()
    {
        if (_page == null) return;
        int margin = Theme.S(28);
        _zoom = Clamp((Width - 2 * margin) / (_page.Width * 96.0 * Theme.Scale));
        _ox = (Width - _page.Width * Ppi) / 2;  // x still centered...
        _oy = margin;                            // ...y starts near the top so you read downward / y 从顶开始便于从上往下读。
        _fitted = false;                         // a later resize keeps this zoom instead of fitting the page
        Changed();
    }

    void Center()
    {
        _ox = (Width - _page.Width * Ppi) / 2;
        _oy = (Height - _page.Height * Ppi) / 2;
        Changed();
    }

    /// <summary>
    /// Zoom is held between 0.002 and 64.
    /// </summary>
    static double Clamp(double z) => Math.Max(0.002, Math.Min(64, z));

    /// <summary>Zoom around a screen point, keeping that point fixed / 以指定屏幕点为中心缩放，该点保持不动。</summary>
    public void ZoomBy(double factor, Point? anchor = null)
    {
        if (_page == null) return;
        _fitted = false;                         // explicit zoom ends "stay fitted", so a later resize can't snap back to a fit / 显式缩放撤销贴合，后续调整大小不会弹回。
        var p = anchor ?? new Point(Width / 2, Height / 2);
        double old = _zoom;
        // The offset is scaled by the clamped ratio, so at a zoom limit the view does not shift.
        _zoom = Clamp(_zoom * factor);
        double s = _zoom / old;
        // Keeps the anchor's page point fixed: anchor x 400, offset 100, doubling gives 400 − 300
        // × 2 = −200.
        _ox = p.X - (p.X - _ox) * s;
        _oy = p.Y - (p.Y - _oy) * s;
        Changed();
    }

    public void ZoomTo(double zoom)
    {
        if (_page == null) return;
        // Converts an absolute zoom into a factor, zooming about the control centre.
        ZoomBy(zoom / _zoom);
    }

    public void ScrollBy(double dx, double dy)
    {
        if (dx != 0 || dy != 0) _fitted = false; // any real pan ends "stay fitted"; zero nudges don't / 实际平移取消贴合，零位移不取消。
        _ox += dx; _oy += dy;
        Changed();
    }

    void Changed()
    {
        // Clamping comes first so the dirty render and listeners see the final offset.
        KeepInView();
        _dirty = true;
        Invalidate();
        ViewChanged?.Invoke();
    }

    /// <summary>Keep a margin of the page visible and don't let it leave the view entirely / 保证页面至少留一点边在视野内，别整个跑出去了。</summary>
    void KeepInView()
    {
        if (_page == null) return;
        double w = _page.Width * Ppi, h = _page.Height * Ppi;
        double m = Theme.S(60);
        // At least m pixels of the page stay on screen per axis: with a 500-pixel-wide page and m
        // 60, the offset is held between −440 and Width − 60.
        _ox = Math.Min(Math.Max(_ox, m - w), Width - m);
        _oy = Math.Min(Math.Max(_oy, m - h), Height - m);
    }

    /// <summary>
    /// Rebuilt from page, Ppi and offset on every access, so it always reflects the current view.
    /// </summary>
    private Render.Affine View => PageRenderer.ViewTransform(_page, Ppi, _ox, _oy);

    public Render.Pt ToPage(Point p) => View.Inverse().Apply(new Render.Pt(p.X, p.Y));

    public void Reveal(Shape s)
    {
        // scroll so a shape is in view
        var hit = _renderer?.Hits.Find(x => x.Shape == s);
        // If the hit list lacks the shape, for example because no render has run yet, one render
        // fills it before searching again.
        if (hit == null) { Render(); hit = _renderer?.Hits.Find(x => x.Shape == s); }
        if (hit == null) return;
        var pt = hit.ToPage.Apply(new Render.Pt(hit.W / 2, hit.H / 2));
        var sp = View.Apply(pt);
        // Only scrolls when the shape centre lies within 40 unscaled pixels of an edge or outside
        // the view, then centres it.
        if (sp.X < 40 || sp.X > Width - 40 || sp.Y < 40 || sp.Y > Height - 40)
        {
            _ox += Width / 2.0 - sp.X;
            _oy += Height / 2.0 - sp.Y;
            Changed();
        }
    }

    readonly System.Windows.Forms.Timer _settle = new() { Interval = 120 };

    // ---------------------------------------------------------------- painting / 绘制

    void Render()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The bitmap is reallocated only when the size changes and is at least 1×1, so a zero-size
        // control still has one.
        if (_cache == null || _cache.Width != Math.Max(1, Width) || _cache.Height != Math.Max(1, Height))
        {
            _cache?.Dispose();
            _cache = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
        }
        using (var g = Graphics.FromImage(_cache))
        {
            g.Clear(Theme.Over(Theme.Sunk, Theme.Bg));
            if (_page != null)
            {
                float x = (float)_ox, y = (float)_oy;
                float w = (float)(_page.Width * Ppi), h = (float)(_page.Height * Ppi);
                // Six offset translucent fills build a soft shadow below and right of the page
                // before it is drawn.
                for (int i = 1; i <= 6; i++)
                    using (var shadow = new SolidBrush(Color.FromArgb(Theme.Dark ? 26 : 12, 0, 0, 0)))
                        g.FillRectangle(shadow, x + i, y + i + 1, w, h);
                g.SetClip(new RectangleF(0, 0, Width, Height));
                try
                { _renderer!.Render(g, View, new Render.RenderOptions { Selected = Selected, Marked = Marked, Guides = ShowGuides, BackgroundPages = ShowBackground }); }
                catch (Exception ex) { Log.E("view", "render: " + ex); }
                g.ResetClip();
                using var pen = new Pen(Theme.Dark ? Color.FromArgb(70, 0, 0, 0) : Color.FromArgb(60, 0, 0, 0));
                g.DrawRectangle(pen, x, y, w, h);
            }
        }
        // Cleared even if the renderer threw, so a failing page is not re-rendered on every paint.
        _dirty = false;
        LastRenderMs = (int)sw.ElapsedMilliseconds;
        // Renders slower than 250 ms are logged with the drawn shape count.
        if (LastRenderMs > 250) Log.D("view", $"render {LastRenderMs} ms, {_renderer?.ShapesDrawn} shapes");
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Once started, a drag is only translating the cached bitmap — re-rasterising every vector every frame
        // is what made dragging janky, so we hold the frozen frame until the mouse is released / 拖动期间只平移缓存图，松手后再重渲染。
        if (_dirty && !_panning) Render();
        // Renders even mid-drag when no cache exists, so the image drawn next is never null.
        if (_cache == null) Render();
        e.Graphics.Clear(Theme.Over(Theme.Sunk, Theme.Bg));
        // _dragShift is non-zero only while dragging, offsetting the frozen frame by the drag
        // distance.
        e.Graphics.DrawImageUnscaled(_cache!, _dragShift.X, _dragShift.Y);
    }

    bool _fitted;

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _dirty = true;
        // Re-fits only before the first render or while the view is still fitted; otherwise zoom
        // and offset are kept and only the cache is redrawn.
        if (_page != null && (_cache == null || _fitted)) FitPage();
    }

    // ---------------------------------------------------------------- input / 输入

    Point _down, _last;
    /// <summary>
    /// A middle press pans at once; a left press becomes a pan after moving more than 3 pixels, or
    /// a click if released before that.
    /// </summary>
    bool _panning, _pressed;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Taking focus lets the arrow keys reach the canvas.
        Focus();
        if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Middle)
        {
            _pressed = true;
            _down = _last = e.Location;
            _panning = e.Button == MouseButtons.Middle;
            if (_panning) Cursor = Cursors.SizeAll;
        }
        base.OnMouseDown(e);
    }

    Point _dragShift;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_pressed)
        {
            if (!_panning && (Math.Abs(e.X - _down.X) > 3 || Math.Abs(e.Y - _down.Y) > 3))
            {
                _panning = true;
                Cursor = Cursors.SizeAll;
            }
            if (_panning)
            {
                // Measured from the press point, not the last move, so the frame follows the total
                // drag.
                _dragShift = new Point(e.X - _down.X, e.Y - _down.Y);
                Invalidate();
            }
            _last = e.Location;
        }
        // Reports the pointer in page coordinates on each move; leaving the control reports null.
        if (_page != null) CursorMoved?.Invoke(ToPage(e.Location));
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_pressed)
        {
            _pressed = false;
            if (_panning)
            {
                _panning = false;
                Cursor = Cursors.Default;
                var d = _dragShift;
                _dragShift = Point.Empty;
                // The frozen shift becomes a real offset change, and with _panning now false the
                // next paint re-renders at the new position.
                ScrollBy(d.X, d.Y);
            }
            else if (e.Button == MouseButtons.Left)
            {
                // Alt selects the innermost hit shape; a plain click selects its top-level shape.
                ClickAt(e.Location, ModifierKeys.HasFlag(Keys.Alt));
            }
        }
        base.OnMouseUp(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        CursorMoved?.Invoke(null);
        base.OnMouseLeave(e);
    }

    public event Action<Render.Pt?>? CursorMoved;

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) ClickAt(e.Location, true);
        base.OnMouseDoubleClick(e);
    }

    void ClickAt(Point p, bool inner)
    {
        if (_renderer == null) return;
        // A stale render is refreshed first so the hit list matches the current view.
        if (_dirty) Render();
        // A 4-pixel screen tolerance is divided by Ppi to get page units.
        var hit = _renderer.HitTest(ToPage(p), tolerance: 4 / Ppi);
        var s = hit == null ? null : (inner ? hit.Shape : hit.Top);
        Select(s);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (_page == null) return;
        if (ModifierKeys.HasFlag(Keys.Control))
            ZoomBy(e.Delta > 0 ? 1.2 : 1 / 1.2, e.Location);
        else if (ModifierKeys.HasFlag(Keys.Shift))
            ScrollBy(e.Delta * 0.6, 0);
        else
            ScrollBy(0, e.Delta * 0.6);
        base.OnMouseWheel(e);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var k = keyData & Keys.KeyCode;
        if (k is Keys.Left or Keys.Right or Keys.Up or Keys.Down) return true; // arrows pan instead of tabbing focus / 方向键用于平移，不切焦点。
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Arrows move the view by 60 scaled pixels; Left adds to the offset, moving the page right
        // to show content on the left.
        int step = Theme.S(60);
        switch (e.KeyCode)
        {
            case Keys.Left: ScrollBy(step, 0); e.Handled = true; break;
            case Keys.Right: ScrollBy(-step, 0); e.Handled = true; break;
            case Keys.Up: ScrollBy(0, step); e.Handled = true; break;
            case Keys.Down: ScrollBy(0, -step); e.Handled = true; break;
        }
        base.OnKeyDown(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The cache bitmap and timer belong to this control and are released with it.
        if (disposing) { _cache?.Dispose(); _settle.Dispose(); }
        base.Dispose(disposing);
    }
}
