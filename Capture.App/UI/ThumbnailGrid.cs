/*
 * Draws a scrollable, owner-painted view of capture rows as tiles or as list rows, optionally
 * split under date headings, and turns mouse and keyboard input into a selection keyed by Cid.
 * SetItems, the View and Grouped setters and every resize call Relayout, which computes each
 * item's box and each heading box in content coordinates and sizes the scrollbar. Painting and hit
 * tests then shift those boxes by the scroll offset and skip any outside the viewport. The Cid set
 * survives a reload, while _focus, _anchor and _hover are positions in _items and are recomputed
 * or reset when the list changes. Thumbnails come from the injected cache, whose Ready event
 * triggers a repaint, so the handler is detached on dispose.
 */
namespace Capture.App.UI;

using System.Drawing.Drawing2D;
using Capture.App.Core;
using Capture.App.Native;
using Capture.Data;
using Capture.Domain;
using Capture.Imaging;
using Capture.Workflow;

/// <summary>一覧の表示モード。</summary>
public enum GridView { Tile, List }

/// <summary>
/// キャプチャのサムネイル一覧。
/// 大量アイテムでも UI が詰まらないよう、表示範囲（仮想化）だけを描くのがポイント。
/// </summary>
internal sealed class ThumbnailGrid : Control
{
    /// <summary>
    /// Holds Cids rather than indexes so SetItems can keep the selection across a reload; changing
    /// it directly from outside raises no SelectionChanged and no repaint.
    /// </summary>
    public HashSet<long> Selected { get; } = new();

    public event EventHandler? SelectionChanged;
    public event Action<CaptureRow>? ItemActivated;
    public event Action<Point>? ContextRequested;
    public event Action<CaptureRow>? StarToggled;
    public event EventHandler? DeleteRequested;

    private readonly ThumbnailCache _thumbs;
    private readonly VScrollBar _scroll = new VScrollBar { Dock = DockStyle.Right };

    private IReadOnlyList<CaptureRow> _items = Array.Empty<CaptureRow>();
    /// <summary>
    /// Boxes are in content coordinates, with y measured from the top of all content rather than
    /// the visible area, and appear in _items order.
    /// </summary>
    private readonly List<(int Index, Rectangle Box)> _layout = new();
    private readonly List<(string Label, Rectangle Box)> _headers = new();
    private int _contentHeight;
    /// <summary>
    /// _focus, _anchor and _hover are indexes into _items, with -1 meaning none; _anchor is the
    /// fixed end of a Shift range.
    /// </summary>
    private int _focus = -1;
    private int _anchor = -1;
    private int _hover = -1;
    private Point _mouseDown;
    /// <summary>
    /// Set by a non-right press on an item and cleared on mouse up or once a drag starts.
    /// </summary>
    private bool _dragArmed;

    private GridView _view = GridView.Tile;
    private bool _grouped = true;

    public IReadOnlyList<CaptureRow> Items => _items;

    /// <summary>
    /// Rows come back in list order, not in the order they were selected.
    /// </summary>
    public IReadOnlyList<CaptureRow> SelectedRows =>
        [.. _items.Where(i => Selected.Contains(i.Cid))];

    /// <summary>
    /// Both setters rebuild the layout even when the value is unchanged.
    /// </summary>
    public GridView View { get => _view; set { _view = value; Relayout(); } }
    public bool Grouped { get => _grouped; set { _grouped = value; Relayout(); } }

    public ThumbnailGrid(ThumbnailCache thumbs)
    {
        _thumbs = thumbs;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        TabStop = true;

        Controls.Add(_scroll);
        // Offset is read at paint time, so a repaint is all scrolling needs.
        _scroll.ValueChanged += (_, _) => Invalidate();
        _thumbs.Ready += OnThumbnailReady;

        AccessibleName = "キャプチャの一覧";
        AccessibleRole = AccessibleRole.List;
    }

    // 生成直後のサムネイルが後から届いたら、見た目を更新するため再描画する。
    private void OnThumbnailReady(string key) => Invalidate();

    /// <summary>
    /// The cache is passed in and can outlive this control, so the Ready handler is removed here;
    /// otherwise the event would keep the control referenced.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _thumbs.Ready -= OnThumbnailReady;
        base.Dispose(disposing);
    }

    /// <summary>
    /// All sizes below are design pixels times this factor; at S = 1.5, for example, TileW is 312.
    /// </summary>
    private float S => Dpi.Scale(this);

    private int TileW => (int)(208 * S);
    private int TileH => (int)(186 * S);
    private int ThumbH => (int)(124 * S);
    private int Gap => (int)(16 * S);
    private int RowH => (int)(60 * S);
    private int HeaderH => (int)(40 * S);

    private int IndexOfCid(long cid)
    {
        for (int i = 0; i < _items.Count; i++) if (_items[i].Cid == cid) return i;
        return -1;
    }

    /// <summary>
    /// Only the focused item's Cid is carried across; its new index becomes both focus and anchor,
    /// or both become -1 if it is gone. SelectionChanged is raised even when nothing changed.
    /// </summary>
    public void SetItems(IReadOnlyList<CaptureRow> items)
    {
        // 選択を保つ（再生成のあとも同じものが選ばれたままになる）
        var currentCid = _focus >= 0 && _focus < _items.Count ? (long?)_items[_focus].Cid : null;
        _items = items;

        var cids = items.Select(i => i.Cid).ToHashSet();
        // Drops Cids that are not in the new list.
        Selected.RemoveWhere(c => !cids.Contains(c));

        _focus = currentCid is { } c ? IndexOfCid(c) : -1;
        _anchor = _focus;
        Relayout();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Relayout();
    }

    /// <summary>
    /// Makes one pass over _items: tiles fill columns left to right and wrap, list rows stack, and
    /// a heading is inserted whenever the date label changes.
    /// </summary>
    private void Relayout()
    {
        _layout.Clear();
        _headers.Clear();

        int viewW = ClientSize.Width - _scroll.Width - 2 * Gap;
        int y = Gap / 2;

        var now = DateTime.Now;
        string? group = null;
        // The extra Gap accounts for the missing gap after the last column; with viewW = 700 at S
        // = 1, cols = (700 + 16) / (208 + 16) = 3.
        int cols = Math.Max(1, (viewW + Gap) / (TileW + Gap));
        int col = 0;

        for (int i = 0; i < _items.Count; i++)
        {
            var row = _items[i];
            // A heading is added whenever the label differs from the previous item's, so equal
            // labels share one heading only if they are adjacent in _items.
            var g = _grouped ? DateGrouping.Label(row.CreatedAt.LocalDateTime, now) : null;
            if (g != group)
            {
                // A partly filled tile row is closed first so the heading starts on its own line.
                if (col != 0) { y += (_view == GridView.Tile ? TileH : RowH) + Gap; col = 0; }
                group = g;
                if (g != null)
                {
                    _headers.Add((g, new Rectangle(Gap, y, viewW, HeaderH)));
                    y += HeaderH;
                }
            }

            if (_view == GridView.Tile)
            {
                _layout.Add((i, new Rectangle(Gap + col * (TileW + Gap), y, TileW, TileH)));
                col++;
                if (col >= cols) { col = 0; y += TileH + Gap; }
            }
            else
            {
                _layout.Add((i, new Rectangle(Gap, y, viewW, RowH)));
                // List rows are spaced by 4 scaled pixels rather than Gap.
                y += RowH + (int)(4 * S);
            }
        }
        // Closes the last partial tile row; in List view col stays 0.
        if (col != 0) y += TileH + Gap;
        _contentHeight = y + Gap;

        int viewport = Math.Max(1, ClientSize.Height);
        // With Maximum equal to the content height and LargeChange equal to the viewport, the
        // highest scrollable Value is content minus viewport, e.g. 2000 − 600 = 1400, which the
        // clamp below enforces.
        _scroll.Maximum = Math.Max(0, _contentHeight);
        _scroll.LargeChange = viewport;
        _scroll.SmallChange = (int)(48 * S);
        // When everything fits, the bar is disabled and Offset treats the position as 0 whatever
        // Value holds.
        _scroll.Enabled = _contentHeight > viewport;
        if (_scroll.Value > Math.Max(0, _contentHeight - viewport)) _scroll.Value = Math.Max(0, _contentHeight - viewport);

        Invalidate();
    }

    private int Offset => _scroll.Enabled ? _scroll.Value : 0;
    private Rectangle ToView(Rectangle r) => new(r.X, r.Y - Offset, r.Width, r.Height);

    protected override void OnPaint(PaintEventArgs e)
    {
        var t = Theme.Current;
        var g = e.Graphics;
        g.Clear(t.Bg);

        // Expressed in content coordinates so it can be tested directly against the stored boxes.
        var view = new Rectangle(0, Offset, ClientSize.Width, ClientSize.Height);

        foreach (var (label, box) in _headers)
        {
            if (!box.IntersectsWith(view)) continue;
            var b = ToView(box);
            // The text is bottom-aligned, so the top of HeaderH acts as spacing above the heading.
            TextRenderer.DrawText(g, label, Theme.Heading, new Rectangle(b.X, b.Y, b.Width, b.Height),
                t.Text, TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.NoPadding);
        }

        foreach (var (index, box) in _layout)
        {
            if (!box.IntersectsWith(view)) continue;
            var rect = ToView(box);
            if (_view == GridView.Tile) DrawTile(g, _items[index], rect, index);
            else DrawRow(g, _items[index], rect, index);
        }
    }

    /// <summary>
    /// Draws the card, the inset thumbnail, a title line and a subtitle line, then the badges. The
    /// dotted focus frame appears only while the control has focus.
    /// </summary>
    private void DrawTile(Graphics g, CaptureRow row, Rectangle r, int index)
    {
        var t = Theme.Current;
        bool sel = Selected.Contains(row.Cid);
        bool hover = index == _hover;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var card = FlatButton.RoundedRect(r, (int)(10 * S)))
        {
            using var fill = new SolidBrush(sel ? t.Selection : (hover ? t.SurfaceHover : t.Surface));
            g.FillPath(fill, card);
            using var pen = new Pen(sel ? t.Primary : t.Border, sel ? 2f : 1f);
            g.DrawPath(pen, card);
        }

        var thumb = new Rectangle(r.X + (int)(8 * S), r.Y + (int)(8 * S), r.Width - (int)(16 * S), ThumbH);
        DrawThumb(g, row, thumb);

        int textX = r.X + (int)(10 * S);
        int textW = r.Width - (int)(20 * S);
        var title = CaptureTitles.Display(row.Title, row.SourceTitle, row.Kind);
        TextRenderer.DrawText(g, title, Theme.Body, new Rectangle(textX, thumb.Bottom + (int)(6 * S), textW, (int)(22 * S)),
            t.Text, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        var sub = $"{row.CreatedAt.LocalDateTime:M/d HH:mm}　{row.SourceApp ?? CaptureTitles.KindLabel(row.Kind)}";
        TextRenderer.DrawText(g, sub, Theme.Caption, new Rectangle(textX, thumb.Bottom + (int)(28 * S), textW, (int)(20 * S)),
            t.TextMuted, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // The star badge is drawn on hover or selection even for unstarred rows.
        DrawBadges(g, row, thumb, hover || sel);

        if (index == _focus && Focused)
        {
            using var pen = new Pen(t.Accent, 2f) { DashStyle = DashStyle.Dot };
            g.DrawRectangle(pen, Rectangle.Inflate(r, -3, -3));
        }
    }

    /// <summary>
    /// In List view the star becomes a text prefix on the title and no badges are drawn. The two
    /// text lines stop 320 scaled pixels short of the right edge, leaving room for the
    /// right-aligned metadata box.
    /// </summary>
    private void DrawRow(Graphics g, CaptureRow row, Rectangle r, int index)
    {
        var t = Theme.Current;
        bool sel = Selected.Contains(row.Cid);
        using (var fill = new SolidBrush(sel ? t.Selection : (index == _hover ? t.SurfaceHover : t.Surface)))
            g.FillRectangle(fill, r);
        if (sel)
        {
            using var bar = new SolidBrush(t.Accent);
            g.FillRectangle(bar, r.X, r.Y, (int)(3 * S), r.Height);
        }

        var thumb = new Rectangle(r.X + (int)(10 * S), r.Y + (int)(6 * S), (int)(72 * S), r.Height - (int)(12 * S));
        DrawThumb(g, row, thumb);

        int tx = thumb.Right + (int)(12 * S);
        var title = CaptureTitles.Display(row.Title, row.SourceTitle, row.Kind);
        TextRenderer.DrawText(g, (row.IsStarred ? "★ " : "") + title, Theme.Body,
            new Rectangle(tx, r.Y + (int)(8 * S), r.Width - tx - (int)(320 * S), (int)(22 * S)),
            t.Text, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, row.SourceApp ?? CaptureTitles.KindLabel(row.Kind), Theme.Caption,
            new Rectangle(tx, r.Y + (int)(32 * S), r.Width - tx - (int)(320 * S), (int)(20 * S)),
            t.TextMuted, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        var meta = $"{row.CreatedAt.LocalDateTime:yyyy/MM/dd HH:mm}　{row.Width}×{row.Height}　{SizeFormat.Bytes(row.Size)}";
        TextRenderer.DrawText(g, meta, Theme.Caption,
            new Rectangle(r.Right - (int)(310 * S), r.Y, (int)(300 * S), r.Height),
            t.TextMuted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// Fills the box, then draws either a placeholder glyph or the image scaled to fit and
    /// centered. For a 1920×1080 image in a 192×124 box, scale = min(0.1, 0.1148) = 0.1, giving
    /// 192×108 with 8 pixels above and below.
    /// </summary>
    private void DrawThumb(Graphics g, CaptureRow row, Rectangle box)
    {
        var t = Theme.Current;
        using (var fill = new SolidBrush(t.SurfaceAlt)) g.FillRectangle(fill, box);

        // 保存先の画像がなければ一時保存先のパスを使う
        var path = row.ImagePath ?? EditorForm.FallbackPath(row);
        // A null result is drawn as a placeholder; when the cache raises Ready, the whole control
        // repaints.
        var image = _thumbs.Get(row, path);

        if (image is null)
        {
            using var f = Theme.IconFont(16);
            // The first glyph is chosen only when a path exists and FileState is "ok" or
            // "fallback"; any other case gets the second.
            TextRenderer.DrawText(g, Theme.Glyph(path is { } && row.FileState is "ok" or "fallback" ? "\uE722" : "\uE7BA"),
                f, box, t.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        double scale = Math.Min(box.Width / (double)image.Width, box.Height / (double)image.Height);
        // Math.Max keeps extreme aspect ratios from producing a zero-size destination.
        int w = Math.Max(1, (int)(image.Width * scale));
        int h = Math.Max(1, (int)(image.Height * scale));
        var dest = new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.DrawImage(image, dest);
    }

    /// <summary>
    /// A 26-pixel square 4 pixels inside the thumbnail's top-right corner; both drawing and the
    /// OnMouseDown hit test use it, so the drawn star and the click target coincide.
    /// </summary>
    private Rectangle StarRect(Rectangle thumb) =>
        new(thumb.Right - (int)(30 * S), thumb.Y + (int)(4 * S), (int)(26 * S), (int)(26 * S));

    private void DrawBadges(Graphics g, CaptureRow row, Rectangle thumb, bool showStar)
    {
        var t = Theme.Current;

        // 星（サムネイルの右上）
        if (row.IsStarred || showStar)
        {
            var star = StarRect(thumb);
            using (var bg = new SolidBrush(Color.FromArgb(200, t.Surface))) g.FillEllipse(bg, star);
            using var f = Theme.IconFont(11);
            TextRenderer.DrawText(g, Theme.Glyph(row.IsStarred ? "\uE735" : "\uE734"), f, star,
                row.IsStarred ? t.Accent : t.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // 左下の小さなラベル群
        var tags = new List<string>();
        // Tags are laid out left to right along the thumbnail's bottom edge, each pill starting 4
        // scaled pixels after the previous one.
        if (row.CurrentVersion > 1) tags.Add("編集済み");
        if (row.FileState == "fallback") tags.Add("一時保存");
        if (row.Classification >= Classification.Confidential) tags.Add("機密");

        int x = thumb.X + (int)(4 * S);
        foreach (var tag in tags)
        {
            var sz = TextRenderer.MeasureText(tag, Theme.Caption);
            var rect = new Rectangle(x, thumb.Bottom - sz.Height - (int)(8 * S), sz.Width + (int)(8 * S), sz.Height + (int)(4 * S));
            using (var path = FlatButton.RoundedRect(rect, (int)(4 * S)))
            using (var fill = new SolidBrush(Color.FromArgb(230, tag == "一時保存" ? t.Danger : t.Primary)))
                g.FillPath(fill, path);
            TextRenderer.DrawText(g, tag, Theme.Caption, rect, t.IsDark ? t.Bg : Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x = rect.Right + (int)(4 * S);
        }
    }

    /// <summary>
    /// Adds Offset to turn a client point into content coordinates, then scans linearly; headings
    /// and gaps give -1.
    /// </summary>
    private int HitIndex(Point p)
    {
        var pt = new Point(p.X, p.Y + Offset);
        foreach (var (index, box) in _layout)
            if (box.Contains(pt)) return index;
        return -1;
    }

    /// <summary>
    /// An index with no box yields the default tuple, so the result is Rectangle.Empty, which
    /// EnsureVisible checks for.
    /// </summary>
    private Rectangle BoundsOf(int index) => _layout.FirstOrDefault(l => l.Index == index).Box;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        int h = HitIndex(e.Location);
        if (h != _hover) { _hover = h; Invalidate(); }

        // The drag starts only after an armed press and a move beyond the system drag size on
        // either axis; disarming first means one drag per press.
        if (_dragArmed && e.Button == MouseButtons.Left &&
            (Math.Abs(e.X - _mouseDown.X) > SystemInformation.DragSize.Width ||
             Math.Abs(e.Y - _mouseDown.Y) > SystemInformation.DragSize.Height))
        {
            _dragArmed = false;
            // Rows with no path from either source drop out at OfType, and only files that exist
            // are offered as a copy drop.
            var paths = SelectedRows
                .Select(r => r.ImagePath ?? EditorForm.FallbackPath(r))
                .OfType<string>()
                .Where(File.Exists)
                .ToArray();
            if (paths.Length > 0)
                DoDragDrop(new DataObject(DataFormats.FileDrop, paths), DragDropEffects.Copy);
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1; Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus on press lets keyboard navigation and the focus frame follow the click.
        Focus();
        _mouseDown = e.Location;

        int i = HitIndex(e.Location);
        if (i < 0)
        {
            // Only a plain left click on empty space clears the selection; focus and anchor are
            // left unchanged.
            if (e.Button == MouseButtons.Left && ModifierKeys == Keys.None) { Selected.Clear(); SelectionChanged?.Invoke(this, EventArgs.Empty); Invalidate(); }
            return;
        }

        var row = _items[i];

        // 星のクリック判定
        if (e.Button == MouseButtons.Left && _view == GridView.Tile)
        {
            var box = BoundsOf(i);
            // Recomputes the thumbnail rectangle in client coordinates with the same insets as
            // DrawTile; a star hit returns before selection changes and without arming a drag.
            var thumbView = new Rectangle(box.X + (int)(8 * S), box.Y - Offset + (int)(8 * S), box.Width - (int)(16 * S), ThumbH);
            if (StarRect(thumbView).Contains(e.Location))
            {
                StarToggled?.Invoke(row);
                return;
            }
        }

        if (e.Button == MouseButtons.Right)
        {
            // Right-clicking an unselected item selects only it; right-clicking a selected one
            // keeps the whole selection. The location passed on is in client coordinates.
            if (!Selected.Contains(row.Cid)) { SelectOnly(i); SelectionChanged?.Invoke(this, EventArgs.Empty); }
            ContextRequested?.Invoke(e.Location);
            return;
        }

        if ((ModifierKeys & Keys.Shift) != 0 && _anchor >= 0)
        {
            // The anchor is not moved, so repeated Shift clicks all pivot on the same item.
            SelectRange(_anchor, i);
        }
        else if ((ModifierKeys & Keys.Control) != 0)
        {
            // Remove returns false when the Cid was absent, which turns this into a toggle.
            if (!Selected.Remove(row.Cid)) Selected.Add(row.Cid);
            _anchor = i; _focus = i;
        }
        else
        {
            // 既に複数選択済みのところを押してドラッグするケースに備え、マウスアップまで選択は変えない
            if (!Selected.Contains(row.Cid)) SelectOnly(i);
            else _focus = i;
        }

        _dragArmed = true;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A plain click on one of several selected items collapses the selection on release if no
        // drag started, using the item under the release point.
        if (_dragArmed && e.Button == MouseButtons.Left && ModifierKeys == Keys.None && Selected.Count > 1)
        {
            int i = HitIndex(e.Location);
            if (i >= 0) { SelectOnly(i); SelectionChanged?.Invoke(this, EventArgs.Empty); }
        }
        _dragArmed = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        int i = HitIndex(e.Location);
        if (i >= 0 && e.Button == MouseButtons.Left) ItemActivated?.Invoke(_items[i]);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!_scroll.Enabled) return;
        // Multiplying before dividing keeps partial deltas from being lost; one notch of 120 at S
        // = 1 scrolls 48 pixels, and a positive delta scrolls up.
        int v = _scroll.Value - e.Delta * (int)(48 * S) / Win32.WHEEL_DELTA;
        _scroll.Value = Math.Clamp(v, 0, Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1));
    }

    /// <summary>
    /// SelectOnly and SelectRange do not raise SelectionChanged; each caller does.
    /// </summary>
    private void SelectOnly(int i)
    {
        Selected.Clear();
        Selected.Add(_items[i].Cid);
        _focus = i; _anchor = i;
        EnsureVisible(i);
        Invalidate();
    }

    /// <summary>
    /// Selects the inclusive index range and moves focus to b, leaving the anchor where it was.
    /// </summary>
    private void SelectRange(int a, int b)
    {
        Selected.Clear();
        int lo = Math.Min(a, b), hi = Math.Max(a, b);
        for (int i = lo; i <= hi; i++) Selected.Add(_items[i].Cid);
        _focus = b;
        EnsureVisible(b);
        Invalidate();
    }

    public void SelectAll()
    {
        // Adds to the existing set without touching focus or anchor.
        foreach (var r in _items) Selected.Add(r.Cid);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>
    /// An unknown Cid is ignored, with no event raised.
    /// </summary>
    public void SelectCid(long cid)
    {
        int i = IndexOfCid(cid);
        if (i < 0) return;
        SelectOnly(i);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Scrolls as little as possible: an item above the view is brought to the top with a Gap
    /// margin, and one below is brought to the bottom, capped at the highest scrollable value.
    /// </summary>
    private void EnsureVisible(int i)
    {
        var box = BoundsOf(i);
        if (!_scroll.Enabled || box.IsEmpty) return;
        if (box.Y < Offset) _scroll.Value = Math.Max(0, box.Y - Gap);
        else if (box.Bottom > Offset + ClientSize.Height)
            _scroll.Value = Math.Min(Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1), box.Bottom - ClientSize.Height + Gap);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var k = keyData & Keys.KeyCode;
        // Claiming these keys routes them to OnKeyDown rather than leaving them to the form's own
        // key handling.
        if (k is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown)
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_items.Count == 0) return;

        // Uses the same column formula as Relayout, and keys step through _items by index, so Up
        // and Down move cols items at a time.
        int cols = _view == GridView.Tile
            ? Math.Max(1, (ClientSize.Width - _scroll.Width - 2 * Gap + Gap) / (TileW + Gap))
            : 1;

        // With no focus, movement starts from 0, so Right lands on index 1.
        int target = _focus < 0 ? 0 : _focus;
        bool move = true;
        switch (e.KeyCode)
        {
            case Keys.Left:  target--; break;
            case Keys.Right: target++; break;
            case Keys.Up:    target -= cols; break;
            case Keys.Down:  target += cols; break;
            case Keys.Home:  target = 0; break;
            case Keys.End:   target = _items.Count - 1; break;
            // A page is four rows of cols items.
            case Keys.PageDown: target += cols * 4; break;
            case Keys.PageUp:   target -= cols * 4; break;
            case Keys.Enter:
                if (_focus >= 0) ItemActivated?.Invoke(_items[_focus]);
                e.Handled = true;
                return;
            case Keys.Delete:
                DeleteRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            // The guard makes only Ctrl+A select all; a plain A falls through to default.
            case Keys.A when e.Control:
                SelectAll(); e.Handled = true; return;
            default:
                move = false;
                break;
        }

        if (!move) return;

        // Clamping stops movement at the first and last item instead of wrapping.
        target = Math.Clamp(target, 0, _items.Count - 1);
        if (e.Shift && _anchor >= 0) SelectRange(_anchor, target);
        else SelectOnly(target);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    /// <summary>
    /// A repaint shows or hides the focus frame drawn in DrawTile.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
