using Capture.Domain;

namespace Capture.Data;

/// <summary>Everything needed to register one capture row and mirror it into FTS.</summary>
/// <remarks>The device and project ids are explicit — sync (later) applies pulled
/// captures and the BAT fallback stamps its own identity, so neither can assume the operator's
/// envelope. <c>CaptureMetaJson</c> is the analyzer's meta.json verbatim; the store stores it
/// opaquely (order, CRC stamps, the lot).</remarks>
public sealed record RegisterCapture(
    CaptureId Id,
    DateTimeOffset CreatedAt,
    CaptureKind Kind,
    Guid DeviceId,
    Guid ProjectId,
    Classification Classification,
    int Width,
    int Height,
    long RootId,
    string RelativeDirectory,
    string FileName,
    long Size,
    byte[]? Sha256,
    bool IsFallback,
    string CaptureMetaJson,
    DateTime? FileLastWriteUtc = null,
    string? Title = null,
    string? SourceApp = null,
    string? SourceTitle = null,
    double? DpiScale = null);
