namespace Capture.Editing;

/// <summary>矩形（画像座標）。default は空。</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;

    public double Bottom => Y + Height;

    public PointD Center => new(X + Width / 2, Y + Height / 2);

    /// <summary>辺の上も内側。</summary>
    public bool Contains(PointD p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;

    /// <summary>辺が接するだけなら重ならない。</summary>
    public bool IntersectsWith(RectD o) => X < o.Right && o.X < Right && Y < o.Bottom && o.Y < Bottom;

    /// <summary>
    /// Smallest box covering both; e.g. (0,0,2,2) with (1,1,3,3) gives (0,0,4,4).
    /// </summary>
    public RectD Union(RectD o)
    {
        var x = Math.Min(X, o.X);
        var y = Math.Min(Y, o.Y);
        return new RectD(x, y, Math.Max(Right, o.Right) - x, Math.Max(Bottom, o.Bottom) - y);
    }

    /// <summary>
    /// A negative d shrinks the box on every side.
    /// </summary>
    public RectD Inflate(double d) => new(X - d, Y - d, Width + 2 * d, Height + 2 * d);

    public RectD Offset(double dx, double dy) => this with { X = X + dx, Y = Y + dy };

    /// <summary>二点を対角とする矩形。どちら向きに引いても幅と高さは 0 以上。</summary>
    public static RectD FromPoints(PointD a, PointD b)
        => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>この矩形を覆う画素の矩形（左上は切り捨て、右下は切り上げ）。</summary>
    public RectI ToOuterRectI()
    {
        int l = (int)Math.Floor(X), t = (int)Math.Floor(Y);
        return new RectI(l, t, (int)Math.Ceiling(Right) - l, (int)Math.Ceiling(Bottom) - t);
    }
}
