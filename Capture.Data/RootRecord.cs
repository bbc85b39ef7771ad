namespace Capture.Data;

/// <summary>One row of the <c>roots</c> table.</summary>
public sealed record RootRecord(long RootId, Guid LibraryId, string Path, bool IsProtected);
