/*
 * A freehand stroke stored as a polyline of points. Bounds and hit distance are recomputed from
 * those points on each call. The stroke has no handles, so it changes only as a whole through
 * Translate.
 */
using System.Text.Json.Serialization;

namespace Capture.Editing;

/// <summary>
/// ドラッグした通りの線。文字の取り消し線や小さな印に使います。
/// </summary>
public sealed record FreehandItem : AnnotationItem
{
    public IReadOnlyList<PointD> Points { get; init; } = Array.Empty<PointD>();
    public ArgbColor Stroke { get; init; } = Palette.Red;
    public double Width { get; init; } = 4;

    public override string DisplayName => "ペン";

    /// <summary>折れ線からできる今の大きさ。</summary>
    public override RectD Bounds
    {
        get
        {
            // An empty stroke returns a default rectangle instead of one built from the untouched
            // MaxValue/MinValue seeds.
            if (Points.Count == 0) return default;
            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            foreach (var p in Points)
            {
                left = Math.Min(left, p.X); top = Math.Min(top, p.Y);
                right = Math.Max(right, p.X); bottom = Math.Max(bottom, p.Y);
            }
            // Padding is half the pen width plus 1, so Width 4 gives 3.
            return new RectD(left, top, right - left, bottom - top).Inflate(Width / 2 + 1);
        }
    }

    public override AnnotationItem Translate(double dx, double dy)
        => this with { Points = Points.Select(p => p.Offset(dx, dy)).ToArray() };

    public override double HitDistance(PointD p)
    {
        // Returning MaxValue means an empty stroke is never the nearest item.
        if (Points.Count == 0) return double.MaxValue;
        // A single point is measured as a round dot of the pen width.
        if (Points.Count == 1) return Math.Max(0, Points[0].DistanceTo(p) - Width / 2);
        double best = double.MaxValue;
        // Takes the closest of all consecutive segments before subtracting half the width.
        for (int i = 1; i < Points.Count; i++) best = Math.Min(best, Geometry.DistanceToSegment(p, Points[i - 1], Points[i]));
        return Math.Max(0, best - Width / 2);
    }

    public override IReadOnlyList<PointD> Handles => Array.Empty<PointD>();
    public override AnnotationItem MoveHandle(int index, PointD to, bool constrain) => this;
}
