using System.Text.Json.Serialization;

namespace Capture.Editing;

/// <summary>矢じりの付け方。End は終点（X2, Y2）の側だけ。</summary>
public enum LineHead { None, End, Both }

/// <summary>
/// 直線と矢印。始点 X1, Y1 から終点 X2, Y2 へ引きます。
/// </summary>
public sealed record LineItem : AnnotationItem
{
    public double X1 { get; init; }
    public double Y1 { get; init; }
    public double X2 { get; init; }
    public double Y2 { get; init; }
    public LineHead Head { get; init; } = LineHead.End;
    public ArgbColor Stroke { get; init; } = Palette.Red;
    public double Width { get; init; } = 4;
    public bool Dashed { get; init; }

    [JsonIgnore] public PointD P1 => new(X1, Y1);
    [JsonIgnore] public PointD P2 => new(X2, Y2);

    /// <summary>クリックだけで長さが 3 px に満たない線。</summary>
    [JsonIgnore] public bool IsDegenerate => P1.DistanceTo(P2) < 3;

    public override string DisplayName => Head == LineHead.None ? "線" : "矢印";

    /// <summary>矢じりの広がりまで入ります。</summary>
    public override RectD Bounds => RectD.FromPoints(P1, P2)
        .Inflate((Head == LineHead.None ? Width / 2 : ArrowGeometry.HeadHalfWidth(Width)) + 1);

    public override AnnotationItem Translate(double dx, double dy)
        => this with { X1 = X1 + dx, Y1 = Y1 + dy, X2 = X2 + dx, Y2 = Y2 + dy };

    public override double HitDistance(PointD p) => Math.Max(0, Geometry.DistanceToSegment(p, P1, P2) - Width / 2);

    // 0 番が始点、1 番が終点です。
    public override IReadOnlyList<PointD> Handles => [P1, P2];

    /// <summary>constrain（Shift）は反対の端からの向きを 45° 刻みに揃えます。</summary>
    public override AnnotationItem MoveHandle(int index, PointD to, bool constrain)
    {
        if (index is not (0 or 1)) return this;
        var p = constrain ? Geometry.SnapAngle(index == 0 ? P2 : P1, to) : to;
        return index == 0 ? this with { X1 = p.X, Y1 = p.Y } : this with { X2 = p.X, Y2 = p.Y };
    }
}
