/*
 * Checks a stored file against its recorded size and SHA-256 and reports Missing, CloudOnly,
 * Mismatch, Unreadable or Match. Verify first runs metadata checks, then streams the content
 * through an incremental hash. IO and access errors in either step become Unreadable, carrying the
 * exception type name instead of propagating.
 */
using System.Security.Cryptography;

namespace Capture.Storage;

/// <summary>
/// Detail is null for Match, Missing and CloudOnly. Mismatch carries a reason, and Unreadable
/// carries the exception type name.
/// </summary>
public sealed record VerifyResult(VerifyOutcome Outcome, string? Detail = null);

/// <summary>検算。大きさ→sha256。クラウドにしかない実体は開かない（実体化しない）。</summary>
public static class FileVerifier
{
    // クラウド側にしかない実体（オンデマンド）。開くと実体化されるので、開く前に属性で見分ける
    private const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000;

    /// <summary>
    /// Any single flag is enough, so a file with only Offline set counts as cloud-only.
    /// </summary>
    public static bool IsCloudOnly(FileAttributes attributes) =>
        (attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;

    public static VerifyResult Verify(string path, long expectedSize, ReadOnlySpan<byte> expectedSha256,
        CancellationToken ct = default)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return new(VerifyOutcome.Missing);
            // Order matters: existence, then attributes before any open, so cloud-only files are
            // never recalled, then size before the full hash read.
            if (IsCloudOnly(info.Attributes)) return new(VerifyOutcome.CloudOnly);
            if (info.Length != expectedSize) return new(VerifyOutcome.Mismatch, $"大きさが違う（記録 {expectedSize}、今 {info.Length}）");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(VerifyOutcome.Unreadable, ex.GetType().Name);
        }

        try
        {
            // 撮影PCが開いている可能性がある。ロックで止めない（共有開放）
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1 << 16];
            int n;
            while ((n = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is checked per 64 KiB block. The resulting
                // OperationCanceledException is not caught here.
                ct.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, n);
            }
            // SHA-256 yields 32 bytes, so the expected span must also be exactly 32 bytes to
            // match.
            var actual = hash.GetHashAndReset();
            // An expected hash of the wrong length never matches.
            return actual.AsSpan().SequenceEqual(expectedSha256)
                ? new(VerifyOutcome.Match)
                : new(VerifyOutcome.Mismatch, "中身が違う");
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // The file can vanish between the metadata check and the open. FileNotFoundException
            // is itself an IOException, so this filter must come before the Unreadable one, or it
            // would never be reached.
            return new(VerifyOutcome.Missing);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(VerifyOutcome.Unreadable, ex.GetType().Name);
        }
    }
}
