/*
 * Computes hit-testing distances and drag geometry in image coordinates. The distance functions
 * give small values near a shape, for a caller to compare against a tolerance. SnapAngle,
 * BoxFromDrag and ResizeBox turn a pointer position into a shape, with optional Shift constraints.
 * BoxHandles and ResizeBox share the same 0–7 handle numbering.
 */
namespace Capture.Editing;

/// <summary>注釈の当たり判定と、ドラッグ中に出す形の数。画像座標で計算する。</summary>
public static class Geometry
{
    /// <summary>p から線分 A–B までの距離。</summary>
    public static double DistanceToSegment(PointD p, PointD a, PointD b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // A degenerate segment is treated as the point a, which avoids dividing by zero.
        if (len2 < 1e-9)
        {
            return p.DistanceTo(a);
        }
        // t is the projection of p onto the segment, clamped so that points beyond an end measure
        // to that end.
        var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        return p.DistanceTo(new PointD(a.X + t * dx, a.Y + t * dy));
    }

    /// <summary>p から矩形までの距離（内側なら 0）。枠線や図形の当たり判定に使う。</summary>
    public static double DistanceToRect(PointD p, RectD r)
    {
        // Each axis gap is zero when p lies between those edges, so an inside point yields 0.
        var dx = Math.Max(Math.Max(r.X - p.X, 0), p.X - r.Right);
        var dy = Math.Max(Math.Max(r.Y - p.Y, 0), p.Y - r.Bottom);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>矩形の内側なら内側にいる深さ、外側なら外との距離。枠線だけを掴めるようにするのに使う。</summary>
    public static double DistanceToRectEdge(PointD p, RectD r)
    {
        if (!r.Contains(p))
        {
            return DistanceToRect(p, r);
        }
        // Inside, the result is the distance to the nearest edge, so points deep in the middle
        // score high and only points near the outline score low.
        return Math.Min(Math.Min(p.X - r.X, r.Right - p.X), Math.Min(p.Y - r.Y, r.Bottom - p.Y));
    }

    /// <summary>楕円までの距離。楕円の式で計り、楕円の縁からの隔たりに直して返す。</summary>
    public static double DistanceToEllipse(PointD p, RectD r, bool filled)
    {
        // Half-axes are at least 0.5, so a flat ellipse does not divide by zero.
        var a = Math.Max(r.Width / 2, 0.5);
        var b = Math.Max(r.Height / 2, 0.5);
        var c = r.Center;
        var u = (p.X - c.X) / a;
        var v = (p.Y - c.Y) / b;
        var e = Math.Sqrt(u * u + v * v);
        if (filled && e <= 1)
        {
            return 0;
        }
        // e is 1 on the outline, and scaling its gap by the shorter half-axis gives an approximate
        // distance: for a radius-10 circle, a point 15 from the centre gives e 1.5 and distance 5.
        return Math.Abs(e - 1) * Math.Min(a, b);
    }

    /// <summary>始点からの向きを 45° 刻みに揃えた点（Shift）。</summary>
    public static PointD SnapAngle(PointD origin, PointD to)
    {
        var dx = to.X - origin.X;
        var dy = to.Y - origin.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-9)
        {
            return to;
        }
        var angle = Math.Atan2(dy, dx);
        var step = Math.PI / 4;
        // Rounding to the nearest multiple of 45° keeps the length, so a drag from the origin to
        // (10, 9) snaps to 45°.
        var snapped = Math.Round(angle / step) * step;
        return new PointD(origin.X + len * Math.Cos(snapped), origin.Y + len * Math.Sin(snapped));
    }

    /// <summary>つまみの位置。0 左上、1 上辺の真ん中、2 右上、3 右辺の真ん中、4 右下、5 下辺の真ん中、6 左下、7 左辺の真ん中。</summary>
    public static IReadOnlyList<PointD> BoxHandles(RectD r)
    {
        var mx = r.X + r.Width / 2;
        var my = r.Y + r.Height / 2;
        return
        [
            new(r.X, r.Y), new(mx, r.Y), new(r.Right, r.Y),
            new(r.Right, my), new(r.Right, r.Bottom), new(mx, r.Bottom),
            new(r.X, r.Bottom), new(r.X, my),
        ];
    }

    /// <summary>つまみを to まで動かした矩形。constrain（Shift）は角のつまみで対角を固定した正方形にする。</summary>
    public static RectD ResizeBox(RectD r, int handle, PointD to, bool constrain)
    {
        var left = r.X;
        var top = r.Y;
        var right = r.Right;
        var bottom = r.Bottom;
        switch (handle)
        {
            case 0: left = to.X; top = to.Y; break;
            case 1: top = to.Y; break;
            case 2: right = to.X; top = to.Y; break;
            case 3: right = to.X; break;
            case 4: right = to.X; bottom = to.Y; break;
            case 5: bottom = to.Y; break;
            case 6: left = to.X; bottom = to.Y; break;
            case 7: left = to.X; break;
            default: throw new ArgumentOutOfRangeException(nameof(handle), handle, "つまみの番号は0〜7です。");
        }

        // Only corner handles square the box; edge handles ignore constrain.
        if (constrain && handle is 0 or 2 or 4 or 6)
        {
            // The side is the larger new extent and is measured from the fixed opposite corner;
            // dragging past that corner flips the sign and mirrors the square. For example, box
            // (0,0,100,50) with handle 4 moved to (80,120) gives side 120 and a square from (0,0)
            // to (120,120).
            var side = Math.Max(Math.Abs(right - left), Math.Abs(bottom - top));
            var ax = handle is 0 or 6 ? r.Right : r.X;
            var ay = handle is 0 or 2 ? r.Bottom : r.Y;
            var sx = ((handle is 0 or 6) ? left : right) < ax ? -1 : 1;
            var sy = ((handle is 0 or 2) ? top : bottom) < ay ? -1 : 1;
            return RectD.FromPoints(new PointD(ax, ay), new PointD(ax + sx * side, ay + sy * side));
        }
        return RectD.FromPoints(new PointD(left, top), new PointD(right, bottom));
    }

    /// <summary>始点から伸ばした矩形。constrain は正方形／正円（長い辺に合わせる）。</summary>
    public static RectD BoxFromDrag(PointD start, PointD current, bool constrain)
    {
        if (!constrain)
        {
            return RectD.FromPoints(start, current);
        }
        // The square's side follows the longer drag axis and keeps the drag direction on each
        // axis.
        var side = Math.Max(Math.Abs(current.X - start.X), Math.Abs(current.Y - start.Y));
        var sx = current.X < start.X ? -1 : 1;
        var sy = current.Y < start.Y ? -1 : 1;
        return RectD.FromPoints(start, new PointD(start.X + sx * side, start.Y + sy * side));
    }
}
