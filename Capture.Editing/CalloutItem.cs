/*
 * A boxed callout whose tail runs from the box center to a separate tip point stored as
 * TailX/TailY. Translating, bounds, hit testing and handle editing each handle that tip as well as
 * the box inherited from BoxItem.
 */
using System.Text.Json.Serialization;

namespace Capture.Editing;

/// <summary>
/// 四角い本体に、指す向きへ小さな尻尾がついた吹き出し。指している箇所の説明に使います。
/// </summary>
public sealed record CalloutItem : BoxItem
{
    /// <summary>本文です。</summary>
    public string Text { get; init; } = "";

    /// <summary>文字の大きさです。</summary>
    public double FontSize { get; init; } = 20;

    public ArgbColor TextColor { get; init; } = Palette.Ink;
    public ArgbColor Fill { get; init; } = ArgbColor.White;
    public ArgbColor Stroke { get; init; } = Palette.Red;
    public double Width { get; init; } = 3;

    /// <summary>指している先（ソース座標）。ここへ尻尾の先端が伸びます。</summary>
    public double TailX { get; init; }
    public double TailY { get; init; }

    /// <summary>
    /// Ignored by JSON, so only TailX and TailY are serialized and the point is rebuilt from them.
    /// </summary>
    [JsonIgnore] public PointD Tail => new(TailX, TailY);

    public override string DisplayName => "吹き出し";
    protected override double StrokePadding => Width / 2.0;

    /// <summary>尻尾の先端まで入ります。</summary>
    public override RectD Bounds => Rect.Union(new RectD(TailX, TailY, 0, 0)).Inflate(Width + 1);

    /// <summary>
    /// Shifts the tip along with the box so the tail keeps pointing at the same spot relative to
    /// it.
    /// </summary>
    public override AnnotationItem Translate(double dx, double dy)
        => this with { Rect = Rect.Offset(dx, dy), TailX = TailX + dx, TailY = TailY + dy };

    /// <summary>本体と尻尾の短い方。尻尾の細い線だけを狙って取りにくくしないよう、尻尾は太さ分を引きます。</summary>
    public override double HitDistance(PointD p)
    {
        double body = Geometry.DistanceToRect(p, Rect);
        // The segment starts at Rect.Center, so its inner part lies inside the body. For example,
        // a point 5 from the segment with Width 3 scores 2.
        double tail = Geometry.DistanceToSegment(p, Rect.Center, Tail) - Width;
        return Math.Max(0, Math.Min(body, tail));
    }

    // 四角のハンドルの後ろに、尻尾の先を 8 番として足します。
    public override IReadOnlyList<PointD> Handles => Geometry.BoxHandles(Rect).Append(Tail).ToArray();

    /// <summary>
    /// Index 8 places the tip exactly where dragged and ignores constrain. Every other index goes
    /// to the box handles.
    /// </summary>
    public override AnnotationItem MoveHandle(int index, PointD to, bool constrain)
        => index == 8 ? this with { TailX = to.X, TailY = to.Y } : base.MoveHandle(index, to, constrain);
}
