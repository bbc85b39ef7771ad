namespace Capture.Data;

/// <summary>Library size figures: the live (non-trashed) item count, their total byte footprint,
/// and the number of trashed items.</summary>
public sealed record LibraryStats(int Count, long Bytes, int TrashCount);
