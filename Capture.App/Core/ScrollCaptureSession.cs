/*
 * Takes a scrolling capture. The cursor is parked in the middle of the region and the wheel is
 * sent repeatedly, and each settled frame goes to ScrollStitcher, which finds how far the content
 * moved by comparing per-row hashes and appends only the new rows. The run stops when a frame
 * shows no movement, when no overlap is found, or at 40 frames or 20000 pixels of height. The
 * cursor is put back in every case.
 */
using Capture.App.Native;
using Capture.Imaging;
using Capture.Workflow;

namespace Capture.App.Core;

/// <summary>スクロール撮影の結果。StopReason は止めた理由（そのまま通知と meta "stop" に出す文）。</summary>
internal sealed record ScrollCaptureResult(PixelBuffer Image, int Frames, string StopReason);

/// <summary>
/// 範囲の下にあるウィンドウをホイールで送りながら撮り、重なりでつないで縦に長い一枚にする。
/// ページの終わり（動かなくなった）・つなぎ目が見つからない・枚数や高さの上限で止める。
/// </summary>
internal static class ScrollCaptureSession
{
    private const int MaxFrames = 40;
    private const int MaxHeight = 20000;

    public static async Task<ScrollCaptureResult?> RunAsync(Rect32 rect)
    {
        // Saved so the finally block can restore the cursor even when a grab throws.
        var back = Cursor.Position;
        // ホイールはカーソルの下の窓に届く。1 ノッチはおよそ 3 行なので、枠の高さ 200px ごとに 1 ノッチ送る（重なりを残す）。
        Cursor.Position = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        // Example: a 650px-high region sends 3 notches per step, and anything under 400px sends 1.
        var notches = Math.Max(1, rect.Height / 200);
        try
        {
            var stitch = new ScrollStitcher(await SettledGrabAsync(rect));
            while (true)
            {
                // Limits are checked before each scroll, so the image can pass 20000px by up to
                // one frame's worth of new rows.
                if (stitch.Frames >= MaxFrames) return Result(stitch, $"上限の {MaxFrames} 枚に達したので止めました。");
                if (stitch.Height >= MaxHeight) return Result(stitch, $"高さが上限（{MaxHeight}px）に達したので止めました。");
                Win32.mouse_event(Win32.MOUSEEVENTF_WHEEL, 0, 0, -Win32.WHEEL_DELTA * notches, 0);
                // Any positive return means rows were added, and the loop scrolls again.
                switch (stitch.Add(await SettledGrabAsync(rect)))
                {
                    case 0: return Result(stitch, "ページの終わりまで撮りました。");
                    case null: return Result(stitch, "前の画面とのつなぎ目が見つからないので止めました（動きのある表示や、大きく進む画面では止まります）。");
                }
            }
        }
        finally
        {
            Cursor.Position = back;
        }
    }

    private static ScrollCaptureResult Result(ScrollStitcher s, string reason) => new(s.ToImage(), s.Frames, reason);

    /// <summary>なめらかなスクロールが止まるまで（続けて撮った二枚が同じになるまで、最大 5 回）待って撮る。</summary>
    private static async Task<PixelBuffer> SettledGrabAsync(Rect32 rect)
    {
        // Waits at most 150 + 5*120 = 750ms plus grab time; if the picture never settles, the last
        // grab is used.
        await Task.Delay(150);
        var frame = ScreenCapture.Grab(rect, false);
        for (var i = 0; i < 5; i++)
        {
            await Task.Delay(120);
            var next = ScreenCapture.Grab(rect, false);
            if (next.Pixels.AsSpan().SequenceEqual(frame.Pixels)) break;
            frame = next;
        }
        return frame;
    }
}

/// <summary>
/// 縦にスクロールしながら撮った同じ大きさの枠を、前の枠との重なりでつなぐ。
/// 両方の枠で同じ位置・同じ中身の上下の帯（固定のヘッダー・フッター）は一度だけ入れる。
/// 重なりの途中から先が合わない（中身の変わるフッターや動く表示）ときは、合った所までを前の枠から取る。
/// </summary>
internal sealed class ScrollStitcher(PixelBuffer first)
{
    /// <summary>これより少ない行しか続けて重ならないずれは、つなぎ目として信じない。</summary>
    private const int MinOverlap = 8;

    /// <summary>
    /// Finished rows, packed at Width*4 bytes each.
    /// </summary>
    private readonly MemoryStream _done = new();
    private PixelBuffer _last = first;
    private long[] _lastRows = RowHashes(first);
    /// <summary>
    /// First row of _last not yet written; every row above it is already in _done or repeats a row
    /// that is.
    /// </summary>
    private int _from;

    public int Frames { get; private set; } = 1;

    /// <summary>
    /// Example: 300 rows written, a 600-row frame and _from 250 give 650.
    /// </summary>
    public int Height => (int)(_done.Length / (_last.Width * 4)) + _last.Height - _from;

    /// <summary>
    /// 次の枠を足し、前の枠から何行進んだかを返す。0 は動いていない、null は重なりが見つからない（どちらも足さない）。
    /// </summary>
    public int? Add(PixelBuffer next)
    {
        var a = _lastRows;
        var b = RowHashes(next);
        int h = a.Length, top = 0, bottom = 0;
        while (top < h && a[top] == b[top]) top++;
        // If every row matches, the page did not move.
        if (top == h) return 0;
        while (a[h - 1 - bottom] == b[h - 1 - bottom]) bottom++;
        var band = h - top - bottom;
        // ずれ s ごとに、重なりの頭から続けて一致する行数 k を数え、いちばん長く続くずれを取る。
        int best = 0, run = 0;
        // Shifts run from 1 up to band-8, so every shift leaves room for at least MinOverlap
        // overlapping rows.
        for (var s = 1; s <= band - MinOverlap; s++)
        {
            var k = 0;
            while (k < band - s && a[top + s + k] == b[top + k]) k++;
            // Only a strictly longer run replaces the best one, so ties keep the smaller shift.
            if (k > run) (best, run) = (s, k);
        }
        // 変わったのが一部の帯だけで、どのずれでも合わない: 表示の一部が変わっただけで、動いていない。
        if (run < MinOverlap) return band <= h / 4 ? 0 : null;
        // 前の枠は一致が続いた所まで確定し、次の枠はそこに続く行から持つ。
        var end = Math.Max(_from, top + best + run);
        Write(_last, _from, end);
        (_last, _lastRows, _from) = (next, b, end - best);
        Frames++;
        return best;
    }

    public PixelBuffer ToImage()
    {
        // Writes the rest of the last frame, and setting _from to its height makes Height equal
        // the number of written rows.
        Write(_last, _from, _last.Height);
        _from = _last.Height;
        return new PixelBuffer(_last.Width, Height, _last.Width * 4, _done.ToArray());
    }

    private void Write(PixelBuffer f, int from, int to)
    {
        // Only Width*4 bytes per row are copied, which drops any stride padding.
        for (var y = from; y < to; y++) _done.Write(f.Pixels, y * f.Stride, f.Width * 4);
    }

    private static long[] RowHashes(PixelBuffer f)
    {
        var rows = new long[f.Height];
        for (var y = 0; y < f.Height; y++)
        {
            // FNV-1a（64 ビット）
            var hash = unchecked((long)14695981039346656037UL);
            // Hashes cover only the pixel bytes, and the stitcher treats rows with equal hashes as
            // equal.
            for (int i = y * f.Stride, e = i + f.Width * 4; i < e; i++) hash = (hash ^ f.Pixels[i]) * 1099511628211L;
            rows[y] = hash;
        }
        return rows;
    }
}
