/*
 * Axis-aligned rectangle in image coordinates, with union and symmetric inflate helpers.
 */
namespace Capture.Workflow;

/// <summary>画像座標の矩形。</summary>
public readonly record struct BoxD(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;

    public double Bottom => Y + Height;

    public BoxD Union(BoxD o)
    {
        var x = Math.Min(X, o.X);
        var y = Math.Min(Y, o.Y);
        // The union is the smallest box covering both, e.g. (0,0,2,2) with (1,1,3,3) gives
        // (0,0,4,4).
        return new BoxD(x, y, Math.Max(Right, o.Right) - x, Math.Max(Bottom, o.Bottom) - y);
    }

    public BoxD Inflate(double d) => new(X - d, Y - d, Width + 2 * d, Height + 2 * d);
}
