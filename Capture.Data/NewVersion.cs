namespace Capture.Data;

/// <summary>The data a new complete version of an existing capture should carry: the new image
/// file, the edit sidecar facts, the lineage pointers, the image dimensions, and an optional
/// summary.</summary>
public sealed record NewVersion(
    long Cid,                          // the base capture whose image was copied
    int VersionNo,                     // version number of the new version
    int ParentVersion,                 // version this was edited from
    Guid DeviceId,                     // this machine's install GUID
    DateTimeOffset CreatedAt,
    long RootId,                       // storage root the new files live under
    string RelativeDirectory,          // folder relative to the root — base's folder
    string ImageFileName,
    long ImageSize,
    byte[] ImageSha256,
    DateTime ImageLastWriteUtc,
    string VersionsRelativeDirectory,  // versions folder relative to the root
    string EditFileName,
    long EditSize,
    byte[] EditSha256,
    DateTime EditLastWriteUtc,
    bool PreviousImageMovedToVersions, // base file now lives in the versions folder
    int Width,
    int Height,
    string? Summary);
