/*
 * A numbered round stamp positioned by its center X,Y and sized by Size. It can be moved but
 * exposes no handles.
 */
using System.Text.Json.Serialization;

namespace Capture.Editing;

/// <summary>
/// 赤い丸に連番を入れた番号スタンプ。大きさは <see cref="Size"/> です。
/// </summary>
public sealed record StepItem : AnnotationItem
{
    public double X { get; init; }
    public double Y { get; init; }
    public int Number { get; init; } = 1;
    public double Size { get; init; } = 36;
    public ArgbColor Fill { get; init; } = Palette.Red;
    public ArgbColor TextColor { get; init; } = ArgbColor.White;

    [JsonIgnore] public PointD Center => new(X, Y);

    public override string DisplayName => "番号";
    /// <summary>
    /// Square of side Size centered on the point, padded by 2. Size 36 at (100,100) gives
    /// (80,80,40,40).
    /// </summary>
    public override RectD Bounds => new RectD(X - Size / 2, Y - Size / 2, Size, Size).Inflate(2);

    public override AnnotationItem Translate(double dx, double dy) => this with { X = X + dx, Y = Y + dy };
    /// <summary>
    /// Distance to the circle's edge, which is 0 anywhere inside it.
    /// </summary>
    public override double HitDistance(PointD p) => Math.Max(0, Center.DistanceTo(p) - Size / 2);

    // 番号スタンプにはハンドルを置きません。
    public override IReadOnlyList<PointD> Handles => Array.Empty<PointD>();
    /// <summary>
    /// Having no handles, the stamp is returned unchanged for any index.
    /// </summary>
    public override AnnotationItem MoveHandle(int index, PointD to, bool constrain) => this;
}
