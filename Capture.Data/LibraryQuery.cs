using System.Data.Common;
using Capture.Domain;

namespace Capture.Data;

/// <summary>One screenshot-library search. Built by the UI from the filter bar plus the active
/// sidebar scope; the repository turns it into SQL. All filters AND together.</summary>
public sealed record LibraryQuery
{
    /// <summary>The active <c>scope</c> (save location) folder to restrict to, or <c>null</c> for
    /// <c>All</c> (every folder).</summary>
    public LibraryScope? Scope { get; init; }

    /// <summary>An FTS5 MATCH expression over the captions and OCR text (terms + <c>*</c> prefix).</summary>
    public string? FtsMatch { get; init; }

    /// <summary>Quoted fallback LIKE patterns OR'd across the caption and image-text columns — used
    /// when the typed terms carry no FTS token, so no image text is silently dropped.</summary>
    public IReadOnlyList<string> LikePatterns { get; init; } = Array.Empty<string>();

    /// <summary>Restrict to these capture kinds; empty means no kind filter.</summary>
    public IReadOnlyList<CaptureKind> Kinds { get; init; } = Array.Empty<CaptureKind>();

    /// <summary>Restrict to edited (<c>true</c>) or unedited (<c>false</c>) captures; null means both.</summary>
    public bool? EditedOnly { get; init; }

    /// <summary>Lower bound on capture time (offset-relative); null means unbounded.</summary>
    public DateTimeOffset? From { get; init; }

    /// <summary>Upper bound on capture time (offset-relative); null means unbounded.</summary>
    public DateTimeOffset? To { get; init; }

    /// <summary>Restrict to captures assigned to this project, or <c>null</c> for all of them.</summary>
    public Guid? ProjectId { get; init; }

    /// <summary>Restrict to captures carrying this tag, or <c>null</c> for no tag filter.</summary>
    public string? Tag { get; init; }

    /// <summary>Newest captures first when true (default); oldest first otherwise.</summary>
    public bool NewestFirst { get; init; } = true;

    /// <summary>Maximum rows to return (display cap).</summary>
    public int Limit { get; init; } = 5000;

    /// <summary>Rows to skip before returning (pagination window start).</summary>
    public int Offset { get; init; }
}
