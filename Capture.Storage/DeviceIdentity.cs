/*
 * Resolves this device's persistent identity, a GUID plus a device code, from a local JSON file,
 * from a copy held in the database, or from newly generated values. The chosen identity is written
 * back to the file whenever the file's contents were not used as they were.
 */
namespace Capture.Storage;

using System.Text.Json;
using System.Text.Json.Serialization;
using Capture.Domain;

/// <summary>端末識別。状態はDBではなく端末側に置く。</summary>
public sealed record DeviceIdentity(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("device_code")] string DeviceCode)
{
    /// <summary>
    /// Used for both reading and writing; output is indented and property names are fixed by the
    /// JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public enum Source { File, RestoredFromDatabase, Created }

    /// <summary>
    /// 読む順はファイル→DB復元→新規。
    /// source と問題の内容は呼び手がログに残す（黙って差し替えない）。
    /// </summary>
    public static DeviceIdentity Resolve(AppPaths app, IPlatformFileSystem fs,
        DeviceIdentity? fromDatabase, out Source source, out string? problem)
    {
        problem = null;
        // Remembered so the final write replaces an existing file, even an invalid one, and
        // creates a new file only when none existed.
        bool hadFile = File.Exists(app.DeviceFile);

        if (hadFile)
        {
            try
            {
                // Only JsonException is caught; an error while reading the file itself propagates
                // to the caller.
                var loaded = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(app.DeviceFile), Json);
                if (loaded is not null && loaded.DeviceId != Guid.Empty && CrockfordCode.IsValidDeviceCode(loaded.DeviceCode))
                {
                    source = Source.File;
                    return loaded;
                }
                problem = "device.json の中身が規則外です";
            }
            catch (JsonException ex)
            {
                problem = "device.json が読めません: " + ex.Message;
            }
        }

        DeviceIdentity identity;
        // The database copy is used when its device code passes the same check as the file's. If
        // problem is still null at this point, no file existed.
        if (fromDatabase is not null && CrockfordCode.IsValidDeviceCode(fromDatabase.DeviceCode))
        {
            identity = fromDatabase;
            source = Source.RestoredFromDatabase;
        }
        else
        {
            // A version 7 GUID is time-ordered.
            identity = new DeviceIdentity(Guid.CreateVersion7(), CrockfordCode.NewDeviceCode());
            source = Source.Created;
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(identity, Json);
        if (hadFile)
            AtomicFile.Replace(app.DeviceFile, bytes, fs);
        else
            AtomicFile.CreateNew(app.DeviceFile, bytes, fs);
        return identity;
    }
}
