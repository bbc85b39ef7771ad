namespace Capture.Data;

/// <summary>The on-disk schema is newer than this build understands — refuse to open rather
/// than risk corrupting it, and ask the user to upgrade the app (data §2.3).</summary>
public sealed class DatabaseNewerThanAppException : Exception
{
    /// <summary>The schema version found in the database.</summary>
    public int DbVersion { get; }
}
