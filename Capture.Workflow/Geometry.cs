/*
 * Pure geometry for a screen-capture overlay, kept free of OS and drawing APIs. Rect32 uses
 * exclusive right and bottom edges, and the hit tests, clamps and intersections here rely on that
 * convention. OS results arrive as plain window and monitor records. WindowFilter drops helper and
 * overlay windows by extended style. RegionMath turns pointer and key input into selections,
 * front-most hits, clamped nudges, magnifier sources and label positions.
 */
namespace Capture.Workflow;

/// <summary>
/// 矩形（スクリーンピクセル座標）。
/// System.Drawing.Rectangle は System.Drawing.Common 依存のため避け、計算層は自前型で持つ。
/// </summary>
public readonly record struct Rect32(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;   // 排他端
    public int Bottom => Y + Height; // 排他端
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(PointI p) => p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom;

    public Rect32 Intersect(Rect32 r)
    {
        int x = Math.Max(X, r.X), y = Math.Max(Y, r.Y);
        int right = Math.Min(Right, r.Right), bottom = Math.Min(Bottom, r.Bottom);
        // Overlap keeps the larger origins and the smaller exclusive edges, e.g. (0,0,10,10) with
        // (5,5,10,10) gives (5,5,5,5); touching or disjoint rectangles yield default, which
        // IsEmpty reports as empty.
        return right > x && bottom > y ? new Rect32(x, y, right - x, bottom - y) : default;
    }

    public Rect32 Offset(int dx, int dy) => this with { X = X + dx, Y = Y + dy };

    public RegionRect ToRegion() => new(X, Y, Width, Height);

    public static Rect32 From(RegionRect r) => new(r.X, r.Y, r.Width, r.Height);
}

/// <summary>
/// OS / フレームワーク API 非依存の窓候補（OS の窓列挙結果の入れ物。スナップ候補の素材）。
/// </summary>
public sealed record WindowCandidate(nint Handle, Rect32 Bounds, string Title, string ProcessName);

/// <summary>
/// 窓列挙の候補フィルタ（Win32 拡張スタイル値で判定する純計算）。
/// スナップ候補に入れない窓（tool 窓・透明オーバーレイ・常駐の不可視窓など）を
/// 判定する処理を分離してテスト容易にする。
/// </summary>
public static class WindowFilter
{
    /// <summary>
    /// Bit masks ANDed against the extended style value in IsExcluded, so a window is judged only
    /// by which of these bits are set.
    /// </summary>
    public const long ExTopmost = 0x00000008L;      // WS_EX_TOPMOST
    public const long ExTransparent = 0x00000020L;  // WS_EX_TRANSPARENT（クリックスルー常駐窓）
    public const long ExToolWindow = 0x00000080L;    // WS_EX_TOOLWINDOW（タスクバー非表示の補助窓）
    public const long ExAppWindow = 0x00040000L;     // WS_EX_APPWINDOW（明示のタスクバー窓）
    public const long ExLayered = 0x00080000L;       // WS_EX_LAYERED
    public const long ExNoActivate = 0x08000000L;    // WS_EX_NOACTIVATE

    /// <summary>
    /// 次のいずれかに当たる窓を常駐・補助窓として除外する：
    /// WS_EX_TRANSPARENT（クリックスルー窓）／
    /// WS_EX_APPWINDOW 無しで WS_EX_TOOLWINDOW か WS_EX_NOACTIVATE を持つ窓（タスクバー非表示の補助窓）／
    /// タイトル無しで WS_EX_LAYERED か WS_EX_TOPMOST を持つ窓（透明・常駐のオーバーレイ窓）。
    /// </summary>
    public static bool IsExcluded(long exStyle, int titleLength) =>
        (exStyle & ExTransparent) != 0
        || (exStyle & ExAppWindow) == 0 && (exStyle & (ExToolWindow | ExNoActivate)) != 0
        || titleLength == 0 && (exStyle & (ExLayered | ExTopmost)) != 0;
}

/// <summary>モニタ候補（OS 結果の入れ物）。Scale は物理→DIP の比係数。</summary>
public sealed record MonitorCandidate(int Index, Rect32 Bounds, bool IsPrimary, double Scale);

/// <summary>
/// オーバーレイの状態機械を支える純計算（ドラッグ領域・1px 矢印ナッジ・
/// Z順ヒット・拡大鏡・寸法ラベル配置）。
/// </summary>
public static class RegionMath
{
    /// <summary>
    /// 二点（始点・終点）から選択領域を作る。両端とも内包：始点自体が土台になるため
    /// <c>+1</c>（高さも同様）する。
    /// 始点==終点のときは空の矩形（default）を返す。
    /// </summary>
    public static Rect32 FromDrag(PointI a, PointI b)
        => a == b
            ? default
            : new Rect32(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                Math.Abs(a.X - b.X) + 1, Math.Abs(a.Y - b.Y) + 1);

    /// <summary>短い移動は点選択扱いにし、領域化を拒む（DPI 依存の誤差は呼び手の係数でスケール）。</summary>
    public static bool IsClick(PointI down, PointI up, int threshold = 3)
        => Math.Abs(down.X - up.X) < threshold && Math.Abs(down.Y - up.Y) < threshold;

    /// <summary>
    /// Z 順候補からの窓ヒット。zOrdered は前面優先。候補なしは null。
    /// </summary>
    public static WindowCandidate? WindowAt(PointI p, IReadOnlyList<WindowCandidate> zOrdered)
        => zOrdered.FirstOrDefault(w => w.Bounds.Contains(p));

    /// <summary>
    /// Resolves the monitor under a point, throwing on an empty list so that a monitor is always
    /// returned otherwise.
    /// </summary>
    public static MonitorCandidate MonitorAt(PointI p, IReadOnlyList<MonitorCandidate> monitors)
    {
        if (monitors.Count == 0)
        {
            throw new ArgumentException("モニタがありません。", nameof(monitors));
        }
        // A point in no monitor's bounds, such as one in a gap between displays, falls back to the
        // primary monitor and then to the first entry.
        return monitors.FirstOrDefault(m => m.Bounds.Contains(p))
               ?? monitors.FirstOrDefault(m => m.IsPrimary)
               ?? monitors[0];
    }

    /// <summary>矢印キーの 1px 微調整（領域内にクランプ。下端は排他的）。</summary>
    public static PointI Nudge(PointI p, int dx, int dy, Rect32 bounds)
        => new(Math.Clamp(p.X + dx, bounds.X, bounds.Right - 1),
            Math.Clamp(p.Y + dy, bounds.Y, bounds.Bottom - 1));

    /// <summary>拡大鏡の取り込み矩形（奇数に丸め、カーソル位置を中心に置く）。</summary>
    public static Rect32 MagnifierSource(PointI center, int cells)
    {
        // Even sizes are bumped to the next odd one so the cursor pixel sits exactly in the
        // middle, e.g. cells 10 gives n 11, half 5, and a square starting 5 pixels up and left of
        // the center.
        int n = cells % 2 == 0 ? cells + 1 : cells;
        int half = n / 2;
        return new Rect32(center.X - half, center.Y - half, n, n);
    }

    public static Rect32 ClampTo(Rect32 r, Rect32 bounds) => r.Intersect(bounds);

    /// <summary>バッジ（寸法ラベル）配置：選択矩形の左上外側。画面外なら内側に逃がす。</summary>
    public static PointI LabelPosition(Rect32 selection, int labelWidth, int labelHeight, Rect32 screen,
        int gap = 6)
    {
        // The upper limit keeps the whole label on screen, and Math.Max keeps that limit no lower
        // than screen.X so Math.Clamp still gets a valid range when the label is wider than the
        // screen.
        int x = Math.Clamp(selection.X, screen.X, Math.Max(screen.X, screen.Right - labelWidth));
        int y = selection.Y - labelHeight - gap;
        // A label that would rise above the screen top moves just inside the selection instead,
        // e.g. screen.Y 0, selection.Y 4, height 20, gap 6 gives -22, so y becomes 10.
        if (y < screen.Y)
        {
            y = selection.Y + gap;
        }
        return new PointI(x, y);
    }
}
