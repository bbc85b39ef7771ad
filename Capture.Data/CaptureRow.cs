using Capture.Domain;

namespace Capture.Data;

/// <summary>
/// Projection of one <c>captures</c> row with file-derived path fields resolved from the current
/// <c>capture_file</c> and its storage root — the unit re-indexing reads.
/// </summary>
/// <param name="Cid">The local integer id (not a domain value — only Data knows it).</param>
/// <param name="RootId">
/// The root the path fields are relative to, or <c>null</c> when the capture was imported but its
/// content has not been placed yet (metadata-first import) — such a capture appears in
/// <c>Items</c>, <c>Snapshot</c>, <c>ItemInfo</c>, and <c>DeletedItems</c>, and carries no
/// <see cref="CaptureFile"/> until the content is adopted into a root.
/// </param>
public sealed record CaptureRow(
    long Cid,
    CaptureId Id,
    DateTimeOffset CreatedAt,
    CaptureKind Kind,
    string? Title,
    string? Description,
    string? SourceApp,
    string? SourceTitle,
    int Width,
    int Height,
    double? DpiScale,
    bool IsStarred,
    int CurrentVersion,
    string FileState,
    Classification Classification,
    /// <summary>The raw <c>captures.meta</c> JSON column — see <see cref="CaptureRecord.Meta"/>.</summary>
    string? CaptureMetaJson,
    /// <summary>
    /// The capture's project id — <see cref="Capture.Domain.ProjectScope.General"/> for
    /// General-project captures.
    /// </summary>
    Guid ProjectId,
    /// <summary>
    /// The project's current name at read time (joined from <c>projects.name</c>) — a display
    /// convenience, NOT a stored field on the capture; renaming a project updates it implicitly.
    /// </summary>
    string? ProjectName,
    /// <summary>
    /// Non-null if the capture is in the trash (<c>captures.state = 'deleted'</c>); this is the
    /// deletion timestamp. Live queries (<see cref="ICaptureIndex.Items"/>, <see cref="ICaptureIndex.Snapshot"/>,
    /// <see cref="ICaptureIndex.ItemInfo"/>) filter <c>state = 'live'</c> and therefore always see
    /// <c>DeletedAt = null</c>; <see cref="ICaptureIndex.DeletedItems"/> filters <c>state = 'deleted'</c>
    /// and therefore always has a non-null <c>DeletedAt</c>.
    /// </summary>
    DateTimeOffset? DeletedAt,
    long? RootId,
    string? RootPath,
    string? RelativeDirectory,
    string? FileName,
    long Size)
{
    /// <summary>
    /// Absolute image path — <c>Path.Combine(RootPath, RelativeDirectory, FileName)</c> — or
    /// <c>null</c> for a metadata-first row (<see cref="RootId"/> is <c>null</c>): no path is
    /// derivable until the content is adopted into a root.
    /// </summary>
    public string? ImagePath => RootPath is null || RelativeDirectory is null || FileName is null
        ? null
        : Path.Combine(RootPath, RelativeDirectory.Replace('/', Path.DirectorySeparatorChar), FileName);
}
