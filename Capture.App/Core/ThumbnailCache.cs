using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Capture.Data;

namespace Capture.App.Core;

/// <summary>
/// 一覧のサムネイル。作るのは UI スレッドの外で、できたものは thumbs フォルダに残して次からも使う。
/// Get はすぐに返り、まだなければ null。できたら UI スレッドで Ready（キー）を上げる。
/// </summary>
internal sealed class ThumbnailCache : IDisposable
{
    const int MaxSize = 320;
    const int MaxInMemory = 400;

    readonly string _dir;
    readonly SynchronizationContext? _ui;
    readonly object _gate = new();
    readonly Dictionary<string, Image> _images = new();
    readonly Queue<string> _order = new();
    readonly HashSet<string> _pending = new();
    readonly HashSet<string> _missing = new();
    // 2 つまで同時に作る（一覧を開いた直後に全部のスレッドを使わない）。
    readonly SemaphoreSlim _workers = new(2);
    bool _disposed;

    /// <summary>UI スレッドで作る。Ready はその文脈で上がる（文脈がなければ作ったスレッドで）。</summary>
    public ThumbnailCache(string directory)
    {
        _dir = directory;
        _ui = SynchronizationContext.Current;
    }

    public event Action<string>? Ready;

    /// <summary>版が変われば別のキーになる。</summary>
    public static string KeyOf(CaptureRow row) => $"{row.Id.ToFileToken()}_v{row.CurrentVersion}";

    /// <summary>できていれば返す（呼び出し側は破棄しない）。なければ作り始めて null。</summary>
    public Image? Get(CaptureRow row, string? imagePath)
    {
        var key = KeyOf(row);
        lock (_gate)
        {
            if (_disposed) return null;
            if (_images.TryGetValue(key, out var image)) return image;
            if (imagePath is null || _missing.Contains(key) || !_pending.Add(key)) return null;
        }
        _ = Task.Run(() => Make(key, imagePath));
        return null;
    }

    /// <summary>新しい版ができたとき。そのキャプチャの古いサムネイルを捨てる。</summary>
    public void Invalidate(CaptureRow row)
    {
        var prefix = row.Id.ToFileToken() + "_";
        lock (_gate)
        {
            foreach (var key in _images.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            {
                _images[key].Dispose();
                _images.Remove(key);
            }
            _missing.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
        }
        try { foreach (var file in Directory.GetFiles(_dir, prefix + "*.png")) File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    void Make(string key, string imagePath)
    {
        Image? thumb = null;
        _workers.Wait();
        try
        {
            var file = Path.Combine(_dir, key + ".png");
            if (File.Exists(file))
            {
                using var ms = new MemoryStream(File.ReadAllBytes(file));
                using var saved = Image.FromStream(ms);
                thumb = new Bitmap(saved);
            }
            else if (File.Exists(imagePath))
            {
                using (var ms = new MemoryStream(File.ReadAllBytes(imagePath)))
                using (var src = Image.FromStream(ms))
                    thumb = ImageConvert.Thumbnail(src, MaxSize);
                // 書きかけが残らないよう、一時ファイルに書いてから名前を付ける。
                Directory.CreateDirectory(_dir);
                var temp = file + ".tmp";
                thumb.Save(temp, ImageFormat.Png);
                File.Delete(file);
                File.Move(temp, file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or ExternalException or OutOfMemoryException)
        {
            AppLog.Warn("thumbs", $"サムネイルを作れませんでした: {ex.GetType().Name} {AppLog.Mask(ex.Message)}");
        }
        finally { _workers.Release(); }
        if (_ui is null) Store(key, thumb);
        else _ui.Post(_ => Store(key, thumb), null);
    }

    void Store(string key, Image? thumb)
    {
        lock (_gate)
        {
            _pending.Remove(key);
            if (_disposed) { thumb?.Dispose(); return; }
            // 作れなかったものは、Invalidate されるまで作り直さない。
            if (thumb is null) { _missing.Add(key); return; }
            _images[key] = thumb;
            _order.Enqueue(key);
            // 古く入れたものから手放す（また要れば thumbs フォルダから読む）。
            while (_order.Count > MaxInMemory)
            {
                var oldKey = _order.Dequeue();
                if (oldKey != key && _images.TryGetValue(oldKey, out var old)) { _images.Remove(oldKey); old.Dispose(); }
            }
        }
        Ready?.Invoke(key);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            foreach (var image in _images.Values) image.Dispose();
            _images.Clear();
        }
    }
}
