/*
 * Computes the three corners of an arrowhead and the point where the shaft should stop. The head
 * is scaled from the stroke width and shrinks on short arrows.
 */
namespace Capture.Editing;

/// <summary>矢印の頭の形。線の太さから決まる（頭の長さと広がりは線の太さの定数倍 + 下限）。</summary>
public static class ArrowGeometry
{
    /// <summary>頭の長さ（矢の根元から先端まで）。</summary>
    public static double HeadLength(double width) => Math.Max(12, width * 3.6);

    /// <summary>頭の根元の半幅。</summary>
    public static double HeadHalfWidth(double width) => Math.Max(7, width * 2.0);

    /// <summary>先端 to、根元の左右の点、矢の描画交点（根元から先端側。線はここで止める）。</summary>
    public static (PointD Tip, PointD Left, PointD Right, PointD LineEnd) Head(PointD from, PointD to, double width)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length arrow returns the tip for every point, which avoids dividing by zero.
        if (len < 1e-9)
        {
            return (to, to, to, to);
        }
        var ux = dx / len;
        var uy = dy / len;
        // The head takes at most 60% of the arrow, and its width shrinks by the same ratio: width
        // 2 on a 10-unit arrow gives length 6 instead of 12 and half-width 3.5 instead of 7.
        var headLen = Math.Min(HeadLength(width), len * 0.6);
        var headHalf = HeadHalfWidth(width) * (headLen / HeadLength(width));
        var baseX = to.X - ux * headLen;
        var baseY = to.Y - uy * headLen;
        var left = new PointD(baseX - uy * headHalf, baseY + ux * headHalf);
        var right = new PointD(baseX + uy * headHalf, baseY - ux * headHalf);
        // The shaft stops 80% of the head length back from the tip, inside the head triangle.
        var end = new PointD(to.X - ux * headLen * 0.8, to.Y - uy * headLen * 0.8);
        return (to, left, right, end);
    }
}
