namespace Capture.Editing;

/// <summary>点（画像座標）。</summary>
public readonly record struct PointD(double X, double Y)
{
    public PointD Offset(double dx, double dy) => new(X + dx, Y + dy);

    public double DistanceTo(PointD o)
    {
        var dx = o.X - X;
        var dy = o.Y - Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
