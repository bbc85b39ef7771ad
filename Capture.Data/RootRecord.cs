namespace Capture.Data;

/// <summary>One row of the <c>roots</c> table (docs/library-content-design.md §4.2).</summary>
public sealed record RootRecord(long RootId, Guid LibraryId, string Path, bool IsProtected);
