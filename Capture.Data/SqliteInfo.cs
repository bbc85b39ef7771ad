using Microsoft.Data.Sqlite;

namespace Capture.Data;

/// <summary>Result of <see cref="Database.ProbeAsync"/>.</summary>
public sealed record SqliteInfo(string Version, bool HasFts5, bool MeetsMinimum);
