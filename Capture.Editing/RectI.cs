namespace Capture.Editing;

/// <summary>画素の矩形（画像座標）。</summary>
public readonly record struct RectI(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Right and Bottom are one past the last pixel, so a rect at X=5 with Width=10 covers 5..14
    /// and has Right 15.
    /// </summary>
    public int Right => X + Width;   // 排他端
    public int Bottom => Y + Height; // 排他端
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public RectI Intersect(RectI r)
    {
        int x = Math.Max(X, r.X), y = Math.Max(Y, r.Y);
        int right = Math.Min(Right, r.Right), bottom = Math.Min(Bottom, r.Bottom);
        // No overlap, including edges that only touch, gives default (all zero), which IsEmpty
        // reports as empty.
        return right > x && bottom > y ? new RectI(x, y, right - x, bottom - y) : default;
    }
}
