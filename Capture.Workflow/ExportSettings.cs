namespace Capture.Workflow;

/// <summary>Export template + format are configurable; default is PNG.</summary>
public sealed record ExportSettings
{
    public string NamingTemplate { get; init; } = "{date}_{n:000}_{title}";
    public ExportFormat Format { get; init; } = ExportFormat.Png;
    public int JpegQuality { get; init; } = 90;
}
