namespace Capture.Editing;

/// <summary>Identity of the document's base image: which capture, which pixel version, and a checksum.</summary>
public sealed record BaseImageRef(string CaptureId, int Version, int Width, int Height, string? Sha256);
