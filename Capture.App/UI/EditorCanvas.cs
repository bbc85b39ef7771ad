/*
 * Shows an editable annotated image and turns mouse, wheel and keyboard input into edits of an
 * EditDocument held by EditHistory. Mouse positions are mapped to image coordinates with ToImage.
 * DocumentOps builds each new document, which goes to History.Preview while a drag is live and to
 * History.CommitFrom or Apply when it ends, so a whole drag becomes one undo step. Painting draws
 * the base bitmap with region effects baked in (rebuilt only when those items change), then
 * annotations in image space, then the crop, selection and rubber-band overlays. The drag fields
 * and the inline TextBox fields are shared across the mouse handlers, and an open inline edit is
 * committed before any new mouse-down or tool switch.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Capture.App.Core;
using Capture.Editing;
using Capture.Imaging;

namespace Capture.App.UI;

/// <summary>エディタの描画・操作面。ズーム/パン、ツール入力、テキストボックス内編集を担う。</summary>
sealed class EditorCanvas : Control
{
    /// <summary>
    /// Unmodified source pixels. Region effects are always recomputed from this buffer, so repeated
    /// rebuilds never stack one effect on top of another.
    /// </summary>
    private readonly PixelBuffer _original;
    /// <summary>
    /// The source image with the current region effects applied. The control owns it: EnsureEffects
    /// swaps and disposes it, and Dispose releases the last one.
    /// </summary>
    private Bitmap _effected;
    /// <summary>
    /// A copy of the visible area resampled to the current zoom, used only when Zoom is below 1. It
    /// stays valid while _scaledKey matches the current (zoom, area, effects key).
    /// </summary>
    private Bitmap? _scaled;
    private (double Zoom, RectI Area, string Key) _scaledKey;
    /// <summary>
    /// Starts equal to what the constructor's bitmap represents (no region effects), so the first
    /// paint of a document without effect items skips the rebuild.
    /// </summary>
    private string _effectsKey = "";
    /// <summary>
    /// Ids of annotations whose drawing has already failed, so the warning is logged once per item
    /// for the life of the canvas.
    /// </summary>
    private readonly HashSet<Guid> _paintErrors = [];

    private EditorTool _tool = EditorTool.Arrow;
    public ToolStyle Style { get; } = new();
    /// <summary>
    /// Ids of selected items. It can briefly hold ids that are gone from Doc, until the
    /// History.Changed handler prunes them.
    /// </summary>
    public HashSet<Guid> Selection { get; } = [];

    // ビュー変換: client = (image − ViewArea.Origin) × Zoom + Pan。
    // ViewArea はエディタ UI への ImageArea のマッピング。通常は ImageArea そのもので、
    // 切り抜きツール中はベース画像全体（はみ出し表示）になる ── ImageArea はレンダリング契約で固定なので。
    private RectI ViewArea => _tool == EditorTool.Crop ? new(0, 0, Doc.Base.Width, Doc.Base.Height) : Doc.ImageArea;
    /// <summary>
    /// Scale from image pixels to client pixels. SetZoom allows 0.05 to 8, while FitZoom never goes
    /// above 1.
    /// </summary>
    public double Zoom { get; private set; } = 1;
    /// <summary>
    /// True while the zoom should follow the window size. Any manual zoom, pan or wheel scroll
    /// turns it off.
    /// </summary>
    public bool FitToWindow { get; private set; } = true;

    /// <summary>
    /// Client position of ViewArea's top-left corner, the Pan term of the view transform.
    /// </summary>
    private PointF _pan;

    public EditorCanvas(PixelBuffer original, EditHistory history)
    {
        _original = original;
        History = history;
        // Starts from the plain source bitmap; EnsureEffects replaces it once region-effect items
        // exist.
        _effected = ImageConvert.ToBitmap(original);
        // Double buffering with all painting in WM_PAINT avoids flicker. Selectable lets the
        // canvas take focus so it receives key input.
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        TabStop = true;
        // Any history change (apply, preview, undo) may remove items, so ids that no longer
        // resolve are dropped before repainting and notifying listeners.
        History.Changed += (_, _) =>
        {
            Selection.RemoveWhere(id => DocumentOps.Find(Doc, id) is null);
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        };
        AccessibleName = "画像の編集面";
        AccessibleRole = AccessibleRole.Graphic;
    }

    public EditHistory History { get; }
    /// <summary>
    /// Always the latest document in the history, including an uncommitted preview made during a
    /// drag.
    /// </summary>
    public EditDocument Doc => History.Current;
    public event EventHandler? SelectionChanged;
    public event EventHandler? ZoomChanged;
    public event EventHandler? ToolChanged;

    public EditorTool Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            // The inline edit is committed while _tool still holds the old value, so CommitInline
            // decides whether to reselect the edited item using the old tool.
            CommitInline();
            _tool = value;
            // Selection outlines and handles are drawn only in Select mode, so any other tool
            // starts with an empty selection.
            if (value != EditorTool.Select) Selection.Clear();
            _cropDraft = null;
            Cursor = value == EditorTool.Select ? Cursors.Default : Cursors.Cross;
            if (FitToWindow) FitZoom(); // ツールが切り替わると ViewArea が変わるので、追従中は再フィットする
            Invalidate();
            ToolChanged?.Invoke(this, EventArgs.Empty);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A snapshot in document order, so it can be enumerated while Selection or Doc changes.
    /// </summary>
    public IReadOnlyList<AnnotationItem> SelectedItems => [.. Doc.Items.Where(i => Selection.Contains(i.Id))];

    // ── 座標変換 ────────────────────────────────────
    private PointD ToImage(Point p)
    {
        var a = ViewArea;
        return new((p.X - _pan.X) / Zoom + a.X, (p.Y - _pan.Y) / Zoom + a.Y);
    }

    private PointF ToClient(PointD p)
    {
        var a = ViewArea;
        return new((float)((p.X - a.X) * Zoom + _pan.X), (float)((p.Y - a.Y) * Zoom + _pan.Y));
    }

    /// <summary>
    /// Only the origin goes through the point mapping; width and height are simply scaled by Zoom.
    /// </summary>
    private RectangleF ToClient(RectD r)
    {
        var o = ToClient(new PointD(r.X, r.Y));
        return new(o.X, o.Y, (float)(r.Width * Zoom), (float)(r.Height * Zoom));
    }

    private float Dpi => UI.Dpi.Scale(this);

    /// <summary>
    /// Fits ViewArea inside the client area less a DPI-scaled 32-pixel margin on each side. Example
    /// at scale 1: a 1000×700 control and a 1920×1080 area give min(936/1920, 636/1080) = 0.4875.
    /// The clamp caps the result at 1 so small images are not enlarged, and a tiny or negative fit
    /// becomes 0.05.
    /// </summary>
    public void FitZoom()
    {
        FitToWindow = true;
        var area = ViewArea;
        float margin = 32 * Dpi;
        float z = Math.Min((Width - 2 * margin) / area.Width, (Height - 2 * margin) / area.Height);
        Zoom = Math.Clamp((double)z, 0.05, 1);
        Center();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>
    /// Keeps the image point under focus (by default the control centre) fixed. That point is
    /// converted to image space at the old zoom, mapped back at the new zoom, and the pan is
    /// shifted by the difference.
    /// </summary>
    public void SetZoom(double zoom, Point? around = null)
    {
        FitToWindow = false;
        var focus = around ?? new Point(Width / 2, Height / 2);
        var before = ToImage(focus);
        Zoom = Math.Clamp(zoom, 0.05, 8);
        var after = ToClient(before);
        _pan = new(_pan.X + focus.X - after.X, _pan.Y + focus.Y - after.Y);
        ClampPan();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>
    /// Moves to the next preset above, or below, the current zoom. The 1e-6 tolerance stops a zoom
    /// already on a preset from matching itself. Example: from 0.4875, up gives 0.5 and down gives
    /// 0.33. Beyond the table the defaults 8 and 0.10 apply.
    /// </summary>
    public void ZoomStep(int dir, Point? around = null)
    {
        double[] steps = [0.10, 0.25, 0.33, 0.5, 0.67, 0.75, 1, 1.25, 1.5, 2, 3, 4, 6, 8];
        var z = dir > 0
            ? steps.FirstOrDefault(s => s > Zoom + 1e-6, 8)
            : steps.LastOrDefault(s => s < Zoom - 1e-6, 0.10);
        SetZoom(z, around);
    }

    /// <summary>
    /// Places the scaled ViewArea in the middle of the control; the result is negative when the
    /// image is larger than the window.
    /// </summary>
    private void Center()
    {
        var a = ViewArea;
        _pan = new((float)((Width - a.Width * Zoom) / 2), (float)((Height - a.Height * Zoom) / 2));
    }

    private void ClampPan()
    {
        // 必ず画像の一部が見えるようにする。
        var area = ViewArea;
        float w = (float)(area.Width * Zoom), h = (float)(area.Height * Zoom);
        float slack = 40 * Dpi;
        // If the scaled image plus slack on both sides fits, the image is centred. Otherwise the
        // pan stays between Width−w−slack and slack. Example: Width 800, w 2000, slack 40 keeps
        // pan X within [−1240, 40], so at least 40 pixels of image remain on screen.
        _pan.X = w + 2 * slack <= Width ? (Width - w) / 2 : Math.Clamp(_pan.X, Width - w - slack, slack);
        _pan.Y = h + 2 * slack <= Height ? (Height - h) / 2 : Math.Clamp(_pan.Y, Height - h - slack, slack);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Refits while following the window; otherwise only the pan is pulled back into range for
        // the new size.
        if (FitToWindow) FitZoom(); else ClampPan();
    }

    // ── 描画 ────────────────────────────────────────
    private void EnsureEffects()
    {
        // The key is the joined ToString of every region-effect item, so any change to such an
        // item's text form, or adding or removing one, forces a rebuild.
        var key = string.Join("|", Doc.Items.Where(i => i.IsRegionEffect).Select(i => i.ToString()));
        if (key == _effectsKey) return;
        // 効果を選択変更ごとに再計算すると、ドラッグのたびにフル解像度のぼかしが走る。
        // ドラッグで形状が動いている間は効果を計算し直さず、直近のビットマップを流用する
        // （編集中はそもそも画像への反映が見えないので、見た目の差も出ない）。
        // 背景ビットマップが変わると拡大後の座標系もずれるため、スケール済みも捨てる。
        if (_drag is DragKind.Create or DragKind.Move or DragKind.Handle
            && SelectedItems.Concat(Doc.Items.Where(i => i.Id == _creatingId)).Any(i => i.IsRegionEffect)) return;
        // An empty key means there are no region-effect items, so the source is copied directly
        // without running PixelEffects.
        var bmp = key.Length == 0
            ? ImageConvert.ToBitmap(_original)
            : ImageConvert.ToBitmap(PixelEffects.ApplyRegionEffects(_original, Doc));
        // The old bitmap is disposed only after the replacement exists, so _effected is never left
        // pointing at a disposed image.
        _effected.Dispose();
        _effected = bmp;
        _effectsKey = key;
        _scaled?.Dispose();
        _scaled = null;
    }

    /// <summary>
    /// Picks one of three draw paths by zoom. At exactly 1 and above 1 it uses nearest-neighbour so
    /// source pixels stay sharp. Below 1 it uses a cached smooth downscale.
    /// </summary>
    private void DrawBase(Graphics g, RectI a, RectangleF dest)
    {
        if (Math.Abs(Zoom - 1) < 1e-6)
        {
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // At 1:1 the destination is rounded to whole pixels, so each source pixel lands on
            // exactly one client pixel.
            g.DrawImage(_effected, System.Drawing.Rectangle.Round(dest), a.X, a.Y, a.Width, a.Height, GraphicsUnit.Pixel);
        }
        else if (Zoom > 1)
        {
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(_effected, dest, new RectangleF(a.X, a.Y, a.Width, a.Height), GraphicsUnit.Pixel);
        }
        else
        {
            // 縮小は表示ズームで一度だけビットマップを作ってから Near の 1:1 描画にする。
            // スケール済みは (ズーム, 表示域, 効果の世代) が同じ間 使い回す ── ドラッグや選択で描き直しても、
            // ここで毎回 フル解像度の拡大リサンプリングを繰り返さないようにする。
            var key = (Zoom, a, _effectsKey);
            if (_scaled == null || _scaledKey != key)
            {
                _scaled?.Dispose();
                // The cache size is the area size times Zoom, at least 1 pixel. Example: a
                // 1920-pixel-wide area at 0.4875 gives 936 pixels.
                int dw = Math.Max(1, (int)Math.Round(a.Width * Zoom)), dh = Math.Max(1, (int)Math.Round(a.Height * Zoom));
                _scaled = new(dw, dh);
                using var sg = Graphics.FromImage(_scaled);
                sg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                sg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using var ia = new ImageAttributes();
                ia.SetWrapMode(WrapMode.TileFlipXY); // 端で透明に抜けない
                sg.DrawImage(_effected, new Rectangle(0, 0, dw, dh), a.X, a.Y, a.Width, a.Height, GraphicsUnit.Pixel, ia);
                _scaledKey = key;
            }
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // The cached bitmap is drawn at its own size with only the position rounded, so no
            // second resampling happens.
            g.DrawImage(_scaled!, new Rectangle((int)Math.Round(dest.X), (int)Math.Round(dest.Y), _scaled!.Width, _scaled.Height));
        }
    }

    private void DrawCropOverlay(Graphics g, RectangleF dest)
    {
        // Shows the draft rectangle while a crop drag is in progress, otherwise the committed
        // crop; with neither, nothing is drawn.
        var r = _cropDraft ?? (Doc.Crop is { } c ? new RectD(c.X, c.Y, c.Width, c.Height) : (RectD?)null);
        if (r is not { } crop) return;
        var box = ToClient(crop);
        using var dim = new SolidBrush(Color.FromArgb(140, 0, 0, 0));
        // The dim fill covers the image area minus the crop box, leaving the kept region undimmed.
        using var region = new Region(dest);
        region.Exclude(box);
        g.FillRegion(dim, region);
        using var pen = new Pen(Color.White, 2f);
        g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
        var label = $"{(int)Math.Round(crop.Width)} × {(int)Math.Round(crop.Height)}";
        // The size label shows rounded image-pixel dimensions and is placed 20 DPI-scaled pixels
        // above the box.
        TextRenderer.DrawText(g, label, Theme.Caption, new Point((int)box.X + 4, (int)box.Y - (int)(20 * Dpi)), Color.White);
    }

    private void DrawSelection(Graphics g)
    {
        if (_tool != EditorTool.Select || Selection.Count == 0) return;
        var theme = Theme.Current;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(theme.Accent, 1.5f) { DashStyle = DashStyle.Dash };
        foreach (var item in SelectedItems)
        {
            // Bounds are converted to client space and drawn unscaled, so the dashed outline keeps
            // a constant screen width at any zoom.
            var b = ToClient(item.Bounds);
            g.DrawRectangle(pen, b.X, b.Y, b.Width, b.Height);
        }
        // ハンドルは単一選択のときだけ
        if (Selection.Count != 1) return;
        var sel = SelectedItems.FirstOrDefault();
        if (sel is null) return;
        float hs = 9 * Dpi;
        using var handleFill = new SolidBrush(Color.White);
        using var handlePen = new Pen(theme.Primary, 1.5f);
        // Handles are drawn at a fixed 9 DPI-scaled client pixels, independent of zoom.
        foreach (var h in sel.Handles)
        {
            var p = ToClient(h);
            var r = new RectangleF(p.X - hs / 2, p.Y - hs / 2, hs, hs);
            g.FillEllipse(handleFill, r);
            g.DrawEllipse(handlePen, r);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        // Must run before DrawBase, because a rebuild here disposes _scaled, which DrawBase would
        // otherwise reuse.
        EnsureEffects();
        var a = ViewArea;
        var dest = ToClient(new RectD(a.X, a.Y, a.Width, a.Height));
        DrawBase(g, a, dest);

        // 注釈は画像の座標で描く（書き出しと同じ描き方）。画像の外へははみ出さない
        var state = g.Save();
        // The clip is set in client coordinates before the transform, so annotations cannot spill
        // outside the image area.
        g.SetClip(dest);
        // GDI+ prepends each transform, so points are first shifted by −ViewArea origin, then
        // scaled, then panned. This matches ToClient.
        g.TranslateTransform(_pan.X, _pan.Y);
        g.ScaleTransform((float)Zoom, (float)Zoom);
        g.TranslateTransform(-a.X, -a.Y);
        foreach (var item in Doc.Items)
        {
            try
            {
                AnnotationRenderer.Draw(g, item);
                // 1/Zoom is the image-space size of one client pixel.
                AnnotationRenderer.DrawEffectOutline(g, item, (float)(1 / Zoom));
            }
            catch (Exception ex) when (ex is ArgumentException or OverflowException or OutOfMemoryException)
            {
                // 描けない注釈は飛ばす。ログは注釈ごとに一度だけ
                if (_paintErrors.Add(item.Id)) AppLog.Warn("editor", $"注釈を描けません: {item.DisplayName} {ex.GetType().Name}");
            }
        }
        // Restoring clears the clip and transform, so the overlays below draw in client
        // coordinates.
        g.Restore(state);

        if (_tool == EditorTool.Crop) DrawCropOverlay(g, dest);
        DrawSelection(g);
        if (_drag == DragKind.Rubber)
        {
            var r = ToClient(_rubber);
            using var pen = new Pen(Theme.Current.Accent, 1f) { DashStyle = DashStyle.Dot };
            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }
    }

    // ── 入力 ────────────────────────────────────────
    private enum DragKind { None, Create, Move, Handle, Rubber, Pan, Crop }
    private DragKind _drag;
    /// <summary>
    /// The document as it was at mouse-down. CommitFrom uses it to record a whole drag as one undo
    /// step, and Preview(start) uses it to revert a drag.
    /// </summary>
    private EditDocument? _dragStartDoc;
    private PointD _dragStartPt, _lastPt;
    private Point _panStartClient;
    private PointF _panStart;
    private Guid _creatingId, _handleItem;
    /// <summary>
    /// Index into the selected item's Handles list; −1 when no handle is being dragged.
    /// </summary>
    private int _handleIndex = -1;
    private RectD _rubber;
    /// <summary>
    /// Crop rectangle in image coordinates, shown while dragging; null when no crop drag is active.
    /// </summary>
    private RectD? _cropDraft;
    /// <summary>
    /// Set from outside through SetSpace. While it is true, a left drag pans instead of using the
    /// tool.
    /// </summary>
    private bool _spaceDown;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        // An open text edit is committed first, so the new gesture starts from a document that
        // already contains it.
        if (_inline is not null) CommitInline();

        var p = ToImage(e.Location);
        _dragStartPt = p;
        _lastPt = p;
        _dragStartDoc = Doc;

        // Panning does not take mouse capture and does not depend on the tool. The middle button
        // always pans, and left does so while space is held.
        if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && _spaceDown))
        {
            _drag = DragKind.Pan;
            _panStartClient = e.Location;
            _panStart = _pan;
            Cursor = Cursors.SizeAll;
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        // Capture keeps move and up events coming to the canvas when the pointer leaves it
        // mid-drag.
        Capture = true;
        switch (_tool)
        {
            case EditorTool.Select:
                BeginSelectDrag(e, p);
                break;
            case EditorTool.Crop:
                _drag = DragKind.Crop;
                _cropDraft = new RectD(p.X, p.Y, 0, 0);
                break;
            case EditorTool.Step:
                {
                    var s = new StepItem
                    {
                        X = p.X, Y = p.Y,
                        Number = DocumentOps.NextStepNumber(Doc),
                        Size = Style.StepSize,
                        Fill = Style.Color,
                        TextColor = ContrastText(Style.Color),
                    };
                    // Step markers are placed with one click, so the item is applied straight away
                    // as its own undo step rather than previewed.
                    History.Apply(DocumentOps.Add(Doc, s)); // 連番はドキュメントの最大値から
                    _drag = DragKind.None;
                    break;
                }
            case EditorTool.Text:
                {
                    // Default width is 360 client pixels in image units, at least 120. Example:
                    // Zoom 0.5 at scale 1 gives 720.
                    double w = Math.Max(120, 360 / Zoom * Dpi);
                    var h = AnnotationRenderer.MeasureText("", Style.FontSize, true, w);
                    var t = new TextItem
                    {
                        Rect = new RectD(p.X, p.Y - Style.FontSize / 2, w, h.Height + 12),
                        FontSize = Style.FontSize,
                        Color = Style.Color,
                        Background = Style.TextBackground ? ArgbColor.White.WithAlpha(235) : ArgbColor.Transparent,
                    };
                    // The new text box is only previewed; BeginInline gets the mouse-down
                    // document, so committing or cancelling is measured against the state before
                    // the box existed.
                    History.Preview(DocumentOps.Add(Doc, t));
                    BeginInline(t.Id, _dragStartDoc);
                    _drag = DragKind.None;
                    break;
                }
            default:
                {
                    var item = CreateItem(p);
                    // Tools with no case in CreateItem give null, and then no drag starts.
                    if (item is null) return;
                    _creatingId = item.Id;
                    History.Preview(DocumentOps.Add(Doc, item));
                    _drag = DragKind.Create;
                    break;
                }
        }
    }

    /// <summary>
    /// Hit priority is: a handle of the single selected item, then any item, then empty space,
    /// which starts a rubber-band selection. Handle radius is 7 and item tolerance 5 client pixels,
    /// both converted to image units by dividing by Zoom.
    /// </summary>
    private void BeginSelectDrag(MouseEventArgs e, PointD p)
    {
        var hit = 5 / Zoom * Dpi;
        // 1. 選択中アイテムのハンドル
        if (Selection.Count == 1)
        {
            var sel = SelectedItems.FirstOrDefault();
            if (sel is not null)
            {
                var handles = sel.Handles;
                for (int i = 0; i < handles.Count; i++)
                {
                    if (handles[i].DistanceTo(p) <= 7 / Zoom * Dpi)
                    {
                        _drag = DragKind.Handle;
                        _handleItem = sel.Id;
                        _handleIndex = i;
                        return;
                    }
                }
            }
        }
        // 2. アイテム
        var hitItem = DocumentOps.HitTest(Doc, p, hit);
        bool shift = ModifierKeys.HasFlag(Keys.Shift);
        if (hitItem is not null)
        {
            if (shift)
            {
                // Shift toggles membership. Without shift, clicking an item that is already
                // selected keeps the whole selection, so a multi-selection can be dragged
                // together.
                if (!Selection.Remove(hitItem.Id)) Selection.Add(hitItem.Id);
            }
            else if (!Selection.Contains(hitItem.Id))
            {
                Selection.Clear();
                Selection.Add(hitItem.Id);
            }
            _drag = DragKind.Move;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
            return;
        }
        // 3. 空白 → 範囲選択
        if (!shift) Selection.Clear();
        _drag = DragKind.Rubber;
        _rubber = new RectD(p.X, p.Y, 0, 0);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    private AnnotationItem? CreateItem(PointD p)
    {
        var st = Style;
        // Soft fill is the stroke colour at alpha 60, Solid uses it as is, and any other style
        // means no fill.
        var fill = st.Fill switch { FillStyle.Soft => st.Color.WithAlpha(60), FillStyle.Solid => st.Color, _ => ArgbColor.Transparent };
        var box = new RectD(p.X, p.Y, 0, 0);
        return _tool switch
        {
            EditorTool.Arrow => new LineItem { X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y,
                Head = st.Head == LineHead.None ? LineHead.End : st.Head, Stroke = st.Color, Width = st.Width, Dashed = st.Dashed },
            EditorTool.Line => new LineItem { X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y,
                Head = LineHead.None, Stroke = st.Color, Width = st.Width, Dashed = st.Dashed },
            EditorTool.Rect => new RectItem { Rect = box, Stroke = st.Color, Width = st.Width, Fill = fill, CornerRadius = 4 },
            EditorTool.Ellipse => new EllipseItem { Rect = box, Stroke = st.Color, Width = st.Width, Fill = fill },
            EditorTool.Callout => new CalloutItem { Rect = box, Stroke = st.Color, Width = Math.Max(2, st.Width * 0.75),
                FontSize = st.FontSize * 0.85, TailX = p.X, TailY = p.Y },
            EditorTool.Highlight => new HighlightItem { Rect = box, Color = st.Color == Palette.Red ? Palette.Highlight : st.Color.WithAlpha(102) },
            EditorTool.Pen => new FreehandItem { Points = [p], Stroke = st.Color, Width = st.Width },
            EditorTool.Pixelate => new PixelateItem { Rect = box, BlockSize = st.Block },
            EditorTool.Blur => new BlurItem { Rect = box, Radius = st.BlurRadius },
            EditorTool.Redact => new RedactItem { Rect = box, Color = st.Color == Palette.Red ? Palette.Ink : st.Color },
            _ => null,
        };
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = ToImage(e.Location);
        bool shift = ModifierKeys.HasFlag(Keys.Shift);

        switch (_drag)
        {
            case DragKind.Pan:
                _pan = new(_panStart.X + e.X - _panStartClient.X, _panStart.Y + e.Y - _panStartClient.Y);
                FitToWindow = false;
                ClampPan();
                Invalidate();
                return;
            case DragKind.Create:
                UpdateCreating(p, shift);
                break;
            case DragKind.Move:
                {
                    // Move works in steps from the previous mouse point rather than from the
                    // start, so each preview shifts the current document by only the latest delta.
                    double dx = p.X - _lastPt.X, dy = p.Y - _lastPt.Y;
                    if (dx != 0 || dy != 0)
                        History.Preview(DocumentOps.Move(Doc, Selection, dx, dy));
                    break;
                }
            case DragKind.Handle:
                {
                    if (DocumentOps.Find(Doc, _handleItem) is { } item)
                    {
                        var updated = item.MoveHandle(_handleIndex, p, shift);
                        // Resizing a text item refits its height to the wrapped text.
                        if (updated is TextItem t) updated = FitTextHeight(t);
                        History.Preview(DocumentOps.Replace(Doc, updated));
                    }
                    break;
                }
            case DragKind.Rubber:
                _rubber = RectD.FromPoints(_dragStartPt, p);
                Invalidate();
                break;
            case DragKind.Crop:
                // The crop draft is clamped to the full base image, not the current ImageArea.
                _cropDraft = ClampToImage(Geometry.BoxFromDrag(_dragStartPt, p, shift));
                Invalidate();
                break;
            default:
                UpdateHoverCursor(p);
                break;
        }
        // Not reached for panning, which returns early; every other drag kind records the point
        // for the next delta.
        _lastPt = p;
    }

    /// <summary>
    /// Reshapes the item being created from the drag start to point p. Lines move their end handle,
    /// freehand strokes gain a point, and boxes span the drag. A callout's tail sits 30 client
    /// pixels left of the start and 40 below the lower edge of the drag.
    /// </summary>
    private void UpdateCreating(PointD p, bool shift)
    {
        if (DocumentOps.Find(Doc, _creatingId) is not { } item) return;
        AnnotationItem updated = item switch
        {
            LineItem l => l.MoveHandle(1, p, shift),
            FreehandItem f => f with { Points = [.. f.Points, p] },
            CalloutItem c => c with { Rect = Geometry.BoxFromDrag(_dragStartPt, p, shift),
                TailX = _dragStartPt.X - 30 / Zoom, TailY = Math.Max(_dragStartPt.Y, p.Y) + 40 / Zoom },
            BoxItem b => b with { Rect = Geometry.BoxFromDrag(_dragStartPt, p, shift) },
            _ => item,
        };
        History.Preview(DocumentOps.Replace(Doc, updated));
    }

    /// <summary>
    /// Clamps each edge to the base image separately. Example: X −10 with width 50 becomes X 0 with
    /// width 40.
    /// </summary>
    private RectD ClampToImage(RectD r)
    {
        double x = Math.Clamp(r.X, 0, Doc.Base.Width), y = Math.Clamp(r.Y, 0, Doc.Base.Height);
        return new(x, y, Math.Clamp(r.Right, 0, Doc.Base.Width) - x, Math.Clamp(r.Bottom, 0, Doc.Base.Height) - y);
    }

    private void UpdateHoverCursor(PointD p)
    {
        if (_tool != EditorTool.Select)
        {
            Cursor = _spaceDown ? Cursors.SizeAll : Cursors.Cross;
            return;
        }
        if (Selection.Count == 1 && SelectedItems.FirstOrDefault() is { } sel)
        {
            var handles = sel.Handles;
            for (int i = 0; i < handles.Count; i++)
            {
                if (handles[i].DistanceTo(p) <= 7 / Zoom * Dpi)
                {
                    // Lists with two handles, and index 8, get a cross cursor. Indices 0 and 4 get
                    // NWSE, 2 and 6 NESW, 1 and 5 NS, and the rest WE.
                    Cursor = handles.Count == 2 || i == 8 ? Cursors.Cross
                        : i switch
                        {
                            0 or 4 => Cursors.SizeNWSE,
                            2 or 6 => Cursors.SizeNESW,
                            1 or 5 => Cursors.SizeNS,
                            _ => Cursors.SizeWE,
                        };
                    return;
                }
            }
        }
        Cursor = DocumentOps.HitTest(Doc, p, 5 / Zoom * Dpi) is not null ? Cursors.SizeAll : Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Capture = false;
        var start = _dragStartDoc;
        var wasDrag = _drag;
        // The drag state is cleared before handling, so the tool switch and repaint below see no
        // drag in progress.
        _drag = DragKind.None;

        switch (wasDrag)
        {
            case DragKind.Pan:
                UpdateHoverCursor(ToImage(e.Location));
                return;
            case DragKind.Create:
                FinishCreate(start);
                break;
            case DragKind.Move:
            case DragKind.Handle:
                // Both move and handle drags commit from the mouse-down document as one undo step,
                // however many previews came in between.
                if (start is not null) History.CommitFrom(start);
                break;
            case DragKind.Rubber:
                // Items found inside the rubber band are added to the selection, which may already
                // hold items from a shift-drag.
                foreach (var item in DocumentOps.ItemsInside(Doc, _rubber))
                    Selection.Add(item.Id);
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                break;
            case DragKind.Crop:
                // Crops under 8×8 image pixels count as accidental clicks and are dropped. Larger
                // ones are rounded to whole pixels, applied, and the tool returns to Select.
                if (_cropDraft is { } c && c.Width >= 8 && c.Height >= 8)
                {
                    var rect = new RectI((int)Math.Round(c.X), (int)Math.Round(c.Y),
                        (int)Math.Round(c.Width), (int)Math.Round(c.Height));
                    History.Apply(DocumentOps.SetCrop(Doc, rect));
                    _cropDraft = null;
                    Tool = EditorTool.Select;
                }
                _cropDraft = null;
                break;
        }
        Invalidate();
    }

    /// <summary>
    /// Ends a create drag. A degenerate shape is rolled back to the start document, leaving no undo
    /// step. A callout opens inline editing, and everything else is committed as one step.
    /// </summary>
    private void FinishCreate(EditDocument? start)
    {
        if (start is null || DocumentOps.Find(Doc, _creatingId) is not { } item)
        {
            _creatingId = Guid.Empty;
            return;
        }
        bool degenerate = item switch
        {
            LineItem l => l.IsDegenerate,
            FreehandItem f => f.Points.Count < 2,
            CalloutItem => false,
            BoxItem b => b.IsDegenerate,
            _ => false,
        };
        // 吹き出しはクリックだけでも標準サイズで確定する（尾の位置はクリック点のまま）
        if (item is CalloutItem { IsDegenerate: true } cc)
        {
            // A callout created by a plain click gets a default 240×80 box in client pixels, with
            // the tail placed as in UpdateCreating.
            double w = 240 / Zoom * Dpi, h = 80 / Zoom * Dpi;
            item = cc with { Rect = new RectD(_dragStartPt.X, _dragStartPt.Y, w, h),
                TailX = _dragStartPt.X - 30 / Zoom, TailY = _dragStartPt.Y + h + 40 / Zoom };
            History.Preview(DocumentOps.Replace(Doc, item));
        }
        if (degenerate) History.Preview(start);
        else if (item is CalloutItem) BeginInline(item.Id, start);
        else History.CommitFrom(start);
        _creatingId = Guid.Empty;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (_tool != EditorTool.Select) return;
        var hit = DocumentOps.HitTest(Doc, ToImage(e.Location), 5 / Zoom * Dpi);
        // Passes the current document as the start, so committing records only the text change.
        if (hit is TextItem or CalloutItem) BeginInline(hit.Id, Doc);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Ctrl+wheel zooms one preset step around the pointer. Otherwise the wheel scrolls by half
        // its delta (a 120 notch gives 60 pixels), horizontally when Shift is held.
        if (ModifierKeys.HasFlag(Keys.Control)) { ZoomStep(e.Delta > 0 ? 1 : -1, e.Location); return; }
        FitToWindow = false;
        if (ModifierKeys.HasFlag(Keys.Shift)) _pan.X += e.Delta / 2f;
        else _pan.Y += e.Delta / 2f;
        ClampPan();
        Invalidate();
    }

    // ── テキストボックス内編集 ────────────────────────
    private TextBox? _inline;
    /// <summary>
    /// Id of the item being edited inline, or Guid.Empty when there is none.
    /// </summary>
    private Guid _inlineItem;
    /// <summary>
    /// Document that the commit is measured against, so an edit can include the item's creation in
    /// the same undo step.
    /// </summary>
    private EditDocument? _inlineStartDoc;
    /// <summary>
    /// Owned by the canvas and disposed on every new edit, on commit and in Dispose, since the
    /// TextBox only references it.
    /// </summary>
    private Font? _inlineFont;

    private void BeginInline(Guid id, EditDocument? startDoc)
    {
        var item = DocumentOps.Find(Doc, id);
        if (item is null) return;
        _inlineItem = id;
        _inlineStartDoc = startDoc ?? Doc;
        var (text, size, bold) = item switch
        {
            TextItem t => (t.Text, t.FontSize, t.Bold),
            CalloutItem c => (c.Text, c.FontSize, false),
            _ => ("", 20d, false),
        };
        _inlineFont?.Dispose();
        // The font size is in client pixels (item size times Zoom, at least 8), so the editor text
        // roughly matches the rendered annotation.
        _inlineFont = new Font(AnnotationRenderer.AnnotationFont, (float)Math.Max(8, size * Zoom),
            bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        var box = new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            BorderStyle = BorderStyle.None,
            Text = text,
            WordWrap = true,
            ScrollBars = ScrollBars.None,
            Font = _inlineFont,
            BackColor = Color.White,
            ForeColor = item is TextItem tt ? AnnotationRenderer.ToColor(tt.Color with { A = 255 }) : Color.Black,
        };
        PlaceInline(box, item);
        box.TextChanged += (_, _) => UpdateInline();
        box.KeyDown += (_, e) =>
        {
            // Escape and Ctrl+Enter both commit and return focus to the canvas. Plain Enter
            // inserts a newline.
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CommitInline(); Focus(); }
            else if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; CommitInline(); Focus(); }
        };
        // The commit is deferred to run after the focus change finishes, and it only runs if this
        // box is still the active editor, so a box already committed is skipped.
        box.LostFocus += (_, _) => BeginInvoke(new Action(() => { if (_inline == box) CommitInline(); }));
        _inline = box;
        Controls.Add(box);
        box.Focus();
        box.SelectAll();
        Invalidate();
    }

    /// <summary>
    /// Lays the TextBox over the item's rectangle, inset by 10 image pixels for callouts or 6 for
    /// other items, scaled by Zoom. It is at least 40 pixels wide and one line plus 4 tall.
    /// </summary>
    private void PlaceInline(TextBox box, AnnotationItem item)
    {
        var r = item is BoxItem b ? b.Rect : item.Bounds;
        double pad = (item is CalloutItem ? 10 : 6) * Zoom;
        var loc = ToClient(r);
        box.SetBounds((int)(loc.X + pad), (int)(loc.Y + pad),
            Math.Max(40, (int)(loc.Width - 2 * pad)), Math.Max(box.Font.Height + 4, (int)(loc.Height - 2 * pad)));
    }

    /// <summary>
    /// Every keystroke previews the item with the new text and refitted height, then moves the
    /// TextBox to match.
    /// </summary>
    private void UpdateInline()
    {
        if (_inline is null || DocumentOps.Find(Doc, _inlineItem) is not { } item) return;
        AnnotationItem updated = item switch
        {
            TextItem t => FitTextHeight(t with { Text = _inline.Text }),
            CalloutItem c => FitCalloutHeight(c with { Text = _inline.Text }),
            _ => item,
        };
        History.Preview(DocumentOps.Replace(Doc, updated));
        PlaceInline(_inline, updated);
    }

    /// <summary>文字数に応じて文字ボックスの高さを測り直す。底部アンカーは MoveHandle 側。</summary>
    private static TextItem FitTextHeight(TextItem t)
    {
        var size = AnnotationRenderer.MeasureText(t.Text, t.FontSize, t.Bold, t.Rect.Width - 12);
        return t with { Rect = t.Rect with { Height = size.Height + 12 } };
    }

    /// <summary>吹き出しの高さを文字量に合わせて測り直す。現在の高さより狭くはしない。</summary>
    private static CalloutItem FitCalloutHeight(CalloutItem c)
    {
        double pad = 10;
        var size = AnnotationRenderer.MeasureText(c.Text, c.FontSize, false, c.Rect.Width - 2 * pad);
        // Never shrinks the callout below its current height, so a box the user enlarged keeps its
        // size.
        double h = Math.Max(c.Rect.Height, size.Height + 2 * pad);
        return c with { Rect = c.Rect with { Height = h } };
    }

    /// <summary>入力欄を確定して Undo に積む。空の文字ボックスはアイテムを取り消す。</summary>
    public void CommitInline()
    {
        if (_inline is null) return;
        var box = _inline;
        _inline = null;
        var id = _inlineItem;
        _inlineItem = Guid.Empty;
        Controls.Remove(box);
        box.Dispose();
        _inlineFont?.Dispose();
        _inlineFont = null;

        var start = _inlineStartDoc ?? Doc;
        _inlineStartDoc = null;
        var item = DocumentOps.Find(Doc, id);
        if (item is not null)
        {
            bool empty = item switch
            {
                TextItem t => t.Text.Trim().Length == 0,
                _ => false,
            };
            // A text item left blank is removed. If it already existed in the start document, the
            // removal is committed as an undo step. If it was new, the history falls back to the
            // start state, leaving no trace.
            if (empty)
            {
                History.Preview(DocumentOps.Remove(Doc, [id], true));
                if (!ReferenceEquals(Doc, start) && DocumentOps.Find(start, id) is not null)
                    History.CommitFrom(start);
                else
                    History.Preview(start);
            }
            else
            {
                History.CommitFrom(start);
                Selection.Clear();
                // After a normal commit the edited item becomes the only selection, but only in
                // Select mode.
                if (_tool == EditorTool.Select) Selection.Add(id);
            }
        }
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsEditingText => _inline is not null;

    public void SetSpace(bool down)
    {
        _spaceDown = down;
        // The cursor is left alone during a drag so the drag's own cursor stays in place.
        if (_drag == DragKind.None)
            Cursor = down ? Cursors.SizeAll : _tool == EditorTool.Select ? Cursors.Default : Cursors.Cross;
    }

    // ── コマンド ────────────────────────────────────
    public void DeleteSelection()
    {
        if (Selection.Count == 0) return;
        // All selected items are removed in one undo step.
        History.Apply(DocumentOps.Remove(Doc, [.. Selection], true));
        Selection.Clear();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void NudgeSelection(int dx, int dy)
    {
        if (Selection.Count == 0) return;
        // Each nudge is applied as its own undo step.
        History.Apply(DocumentOps.Move(Doc, Selection, dx, dy));
    }

    public void SelectAll()
    {
        // Switches to Select first, because selection outlines are drawn only in that mode.
        Tool = EditorTool.Select;
        Selection.Clear();
        foreach (var i in Doc.Items) Selection.Add(i.Id);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    public void DuplicateSelection()
    {
        if (Selection.Count == 0) return;
        // Copies are offset by 16 client pixels, converted to image units, and the new copies
        // replace the selection.
        History.Apply(DocumentOps.Duplicate(Doc, [.. Selection], 16 / Zoom, out var created));
        Selection.Clear();
        foreach (var id in created) Selection.Add(id);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void PasteItems(IReadOnlyList<AnnotationItem> items)
    {
        if (items.Count == 0) return;
        Tool = EditorTool.Select;
        // Pasting uses the same 16-client-pixel offset and selects the pasted items.
        History.Apply(DocumentOps.Paste(Doc, items, 16 / Zoom, out var created));
        Selection.Clear();
        foreach (var id in created) Selection.Add(id);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectItems(IEnumerable<Guid> ids)
    {
        Selection.Clear();
        foreach (var id in ids) Selection.Add(id);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    public void ClearSelection()
    {
        if (Selection.Count == 0) return;
        Selection.Clear();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>選択アイテムのスタイルを書き換える（ツールバー変更の反映）。</summary>
    public void ApplyStyleToSelection(Func<AnnotationItem, AnnotationItem> change)
    {
        if (Selection.Count == 0) return;
        // All changed items go in one undo step; text items are refitted because a font change
        // alters their wrapped height.
        var updated = SelectedItems.Select(change)
            .Select(i => i is TextItem t ? FitTextHeight(t) : i).ToList(); // フォント変更に高さを追従
        History.Apply(DocumentOps.ReplaceMany(Doc, updated));
    }

    /// <summary>塗りの濃さから文字色を決める。</summary>
    public static ArgbColor ContrastText(ArgbColor fill)
    {
        // Weighted luma on a 0–255 scale. Pure red gives 76.2, so white text; yellow gives 225.9,
        // above 160, so Palette.Ink.
        double lum = 0.299 * fill.R + 0.587 * fill.G + 0.114 * fill.B;
        return lum > 160 ? Palette.Ink : ArgbColor.White;
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // Arrow keys are treated as input so they reach the key handlers instead of moving focus
        // to another control.
        return key is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the bitmaps, the inline box and the font that the canvas owns.
            _effected.Dispose();
            _scaled?.Dispose();
            _inline?.Dispose();
            _inlineFont?.Dispose();
        }
        base.Dispose(disposing);
    }
}
