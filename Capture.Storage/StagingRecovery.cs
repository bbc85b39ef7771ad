/*
 * Lists the .partial leftovers in a staging folder and classifies each one without moving or
 * deleting anything. A name that does not parse becomes Unknown. A name the callback reports at
 * the destination becomes Duplicate, and any other name becomes Orphan. A missing staging folder
 * yields an empty list.
 */
using Capture.Domain;

namespace Capture.Storage;

/// <summary>ステージングに残った .partial 1件。名前が読めなければ Name は null。</summary>
public sealed record Leftover(string PartialPath, LeftoverState State, CaptureFileName? Name);

/// <summary>ステージングに残っている .partial を調べる。</summary>
public static class StagingRecovery
{
    /// <summary>ステージングの .partial を列挙し、転送先に同じ名前があるかで分ける。</summary>
    public static IReadOnlyList<Leftover> Scan(
        string stagingDirectory,
        Func<CaptureFileName, bool> existsAtDestination)
    {
        if (!Directory.Exists(stagingDirectory))
        {
            return [];
        }
        var snapshot = new List<Leftover>();
        CaptureFileName? parsed = null;
        foreach (var path in Directory.EnumerateFiles(stagingDirectory, "*" + CaptureSaver.PartialSuffix))
        {
            var file = Path.GetFileName(path);
            // Dropping PartialSuffix.Length characters from the end leaves the stem that TryParse
            // checks.
            var stem = file[..^CaptureSaver.PartialSuffix.Length];
            // The null check also treats a true result with a null output as unparseable.
            if (!CaptureFileName.TryParse(stem, out parsed) || parsed is null)
            {
                snapshot.Add(new Leftover(path, LeftoverState.Unknown, null));
            }
            else
            {
                // The callback runs once for each parseable file.
                snapshot.Add(new Leftover(path, existsAtDestination(parsed) ? LeftoverState.Duplicate : LeftoverState.Orphan, parsed));
            }
        }
        return snapshot;
    }
}
