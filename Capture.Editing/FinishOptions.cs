using System.Text.Json.Serialization;

namespace Capture.Editing;

/// <summary>
/// The framing applied around the cropped, annotated image. <see cref="None"/> is the raw capture.
/// </summary>
public sealed record FinishOptions
{
    public int Padding { get; init; }
    public int Border { get; init; }
    public int CornerRadius { get; init; }
    public bool Shadow { get; init; }
    public ArgbColor Background { get; init; } = ArgbColor.White;
    public ArgbColor BorderColor { get; init; } = Palette.Navy;

    [JsonIgnore]
    public int ShadowMargin => Shadow ? 16 : 0;

    [JsonIgnore]
    public bool IsNone => Padding == 0 && Border == 0 && CornerRadius == 0 && !Shadow;

    public static FinishOptions None { get; } = new();
}
