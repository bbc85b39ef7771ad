namespace Capture.Editing;

/// <summary>
/// 四角。Fill の A が 0 なら枠だけで、枠線のまわりでだけ掴めます。
/// </summary>
public sealed record RectItem : BoxItem
{
    public ArgbColor Stroke { get; init; } = Palette.Red;
    public double Width { get; init; } = 4;
    public ArgbColor Fill { get; init; } = ArgbColor.Transparent;
    public double CornerRadius { get; init; }

    public override string DisplayName => "四角";
    protected override double StrokePadding => Width / 2;

    public override double HitDistance(PointD p) => Fill.A > 0
        ? Geometry.DistanceToRect(p, Rect)
        : Math.Max(0, Geometry.DistanceToRectEdge(p, Rect) - Width / 2);
}

/// <summary>
/// 楕円。Fill の A が 0 なら輪だけで、輪のまわりでだけ掴めます。
/// </summary>
public sealed record EllipseItem : BoxItem
{
    public ArgbColor Stroke { get; init; } = Palette.Red;
    public double Width { get; init; } = 4;
    public ArgbColor Fill { get; init; } = ArgbColor.Transparent;

    public override string DisplayName => "楕円";
    protected override double StrokePadding => Width / 2;

    public override double HitDistance(PointD p) => Math.Max(0, Geometry.DistanceToEllipse(p, Rect, Fill.A > 0) - Width / 2);
}

/// <summary>
/// 文字。Rect の幅で折り返します。Background の A が 0 なら背景なし。
/// </summary>
public sealed record TextItem : BoxItem
{
    public string Text { get; init; } = "";
    public double FontSize { get; init; } = 24;
    public bool Bold { get; init; } = true;
    public ArgbColor Color { get; init; } = Palette.Red;
    public ArgbColor Background { get; init; } = ArgbColor.Transparent;

    public override string DisplayName => "文字";
}
