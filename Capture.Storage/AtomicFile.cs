/*
 * Writes a whole file by putting the bytes in a uniquely named temporary file beside the target,
 * flushing it, then moving it onto the target. CreateNew moves without replacing and Replace
 * overwrites; if either move throws, the temporary file is deleted where possible and the
 * exception is rethrown.
 */
namespace Capture.Storage;

/// <summary>
/// 一時ファイルへの書き込み → flush → 原子的な移動／置換。
/// 一時ファイル名は対象と同ディレクトリに作り、障害で残っても一覧/走査で除外できるようにする。
/// </summary>
public static class AtomicFile
{
    /// <summary>対象が存在しない状態でのみ原子的に作成する。</summary>
    public static void CreateNew(string path, ReadOnlySpan<byte> content, IPlatformFileSystem fs)
    {
        var tmp = WriteTemp(path, content, fs);
        try
        {
            fs.MoveNoReplace(tmp, path);   // 既存なら失敗（上書きしない）
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>既存を置き換える。</summary>
    public static void Replace(string path, ReadOnlySpan<byte> content, IPlatformFileSystem fs)
    {
        var tmp = WriteTemp(path, content, fs);
        try
        {
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>同一ディレクトリに一時ファイルを書いて flush する。</summary>
    private static string WriteTemp(string path, ReadOnlySpan<byte> content, IPlatformFileSystem fs)
    {
        // Resolving the full path keeps the temporary file in the target's own directory, so the
        // final move is a rename within one folder.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);

        // For target "a.png" the name is ".a.png." plus 32 hex digits plus ".tmp"; the CreateNew
        // mode below makes any name clash fail.
        var tmp = Path.Combine(
            dir,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");

        using (var fileStream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            fileStream.Write(content);
            fs.FlushToDisk(fileStream);
        }

        return tmp;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
