namespace Capture.Storage;

using Capture.Domain;

/// <summary>1枚の保存結果の実体。</summary>
public sealed record SaveResult(
    CaptureId Id, CaptureFileName FileName, string FinalPath, string RootPath, string RelativeDirectory,
    byte[] Sha256, long Size, DateTime LastWriteUtc, bool IsFallback, string? FallbackReason, SaveTimings Timings);
