using Microsoft.Data.Sqlite;

namespace Capture.Data;

/// <summary>Result of <see cref="LibraryDb.GetSqliteInfo"/>.</summary>
public sealed record SqliteInfo(string Version, bool HasFts5, bool MeetsMinimum);
