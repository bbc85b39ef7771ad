/*
 * Writes daily text logs and a daily performance CSV under the directory passed to Initialize.
 * Until Initialize runs, _dir is null and every write does nothing. Info, Warn and Error all go
 * through Write, while Perf and the background Memory snapshot append CSV rows. Both writers hold
 * the same Gate lock, so lines from different threads are appended whole, and both pass text
 * through Mask before writing. I/O and permission failures during a write are swallowed, so
 * logging never throws into the caller.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Capture.Workflow;

namespace Capture.App.Core;

/// <summary>
/// アプリのログ（日付ごとのファイル）と、計測・メモリ診断の CSV。
/// </summary>
internal static class AppLog
{
    static readonly object Gate = new();
    // UserProfile の長い名と短い名を覚え、ログに残す文字列から隠す。
    static readonly ProfileMask Masker = CreateMask();
    static string? _dir;

    /// <summary>
    /// Collects the profile path and, on Windows, its short form. dos stays null when the path is
    /// empty, when not on Windows, or when the native call cannot be found.
    /// </summary>
    static ProfileMask CreateMask()
    {
        string full = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string? dos = null;
        try
        { if (full.Length > 0 && OperatingSystem.IsWindows()) dos = Native.Win32.ShortPath(full); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        return new ProfileMask(new[] { full, dos });
    }

    public static void Initialize(string directory)
    {
        _dir = directory;
        // A failed create is ignored. _dir stays set, so later writes still try and silently drop
        // their lines if they fail.
        try { Directory.CreateDirectory(directory); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static void Info(string area, string message) => Write("INFO", area, message);
    public static void Warn(string area, string message) => Write("WARN", area, message);

    /// <summary>
    /// With an exception, the message gets the exception type name in brackets, its message, and
    /// then the stack trace on a new line.
    /// </summary>
    public static void Error(string area, string message, Exception? ex = null)
        => Write("ERROR", area, ex is null ? message : $"{message} [{ex.GetType().Name}] {ex.Message}{Environment.NewLine}{ex.StackTrace}");

    /// <summary>
    /// ひとまとまりの仕事にかかった時間を、CSV 1 行にして落とす。
    /// 日付ごとに 1 枚。ログ本体と違うのは、1 行ずつ追記するだけの、数字だけのファイルであること。
    /// detail の列は利用者のフォルダ名を覆ってから書く。
    /// </summary>
    public static void Perf(string operation, double milliseconds, string detail = "")
    {
        if (_dir is null) return;
        // Only detail is quoted, with inner quotes doubled, so a"b becomes "a""b". Invariant
        // culture writes ms such as 12.3 with a dot whatever the locale.
        string line = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff},{operation},{milliseconds:F1},\"{Mask(detail).Replace("\"", "\"\"")}\"{Environment.NewLine}");
        lock (Gate)
        {
            try
            {
                string path = Path.Combine(_dir, $"perf-{DateTime.Now:yyyyMMdd}.csv");
                bool isNew = !File.Exists(path);
                // The header line and the UTF-8 BOM are requested only when the file does not
                // exist yet, so each daily file starts with them once.
                File.AppendAllText(path, (isNew ? "time,operation,ms,detail" + Environment.NewLine : "") + line, new UTF8Encoding(isNew));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>ログに残す文字列から、利用者のフォルダ名を隠す。表示・動作は変えない。</summary>
    public static string Mask(string s) => Masker.Apply(s);

    /// <summary>
    /// 常駐メモリの診断ログ。GC ヒープに加えて Private (commit) と GDI/USER ハンドル数も出す ーー ネイティブ
    /// 側のメモリは、GC の数字には現れない。
    /// ログの出力先がないときは何もしない。取得と書き込みは ThreadPool に渡す。
    /// </summary>
    public static void Memory(string when)
    {
        if (_dir is null) return;
        // Fire and forget: the expected failures while reading process figures are filtered inside
        // WriteMemory.
        _ = Task.Run(() => WriteMemory(when));
    }

    static void WriteMemory(string when)
    {
        try
        {
            using Process self = Process.GetCurrentProcess();
            var gc = GC.GetGCMemoryInfo();
            int gdi = 0, user = 0;
            if (OperatingSystem.IsWindows())
            {
                gdi = (int)Native.Win32.GetGuiResources(-1, 0);
                user = (int)Native.Win32.GetGuiResources(-1, 1);
            }
            // Recorded as a perf row named memory with 0 ms, with the figures packed into detail
            // by PerfDetail.Memory.
            Perf("memory", 0, PerfDetail.Memory(when,
                self.PrivateMemorySize64, GC.GetTotalMemory(false), gc.TotalCommittedBytes, gdi, user, self.HandleCount));
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { }
    }

    static void Write(string level, string area, string message)
    {
        if (_dir is null) return;
        // The level is left-aligned in five characters, so INFO and ERROR line up.
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} [{area}] {Mask(message)}{Environment.NewLine}";
        lock (Gate)
        {
            try { File.AppendAllText(Path.Combine(_dir, $"app-{DateTime.Now:yyyyMMdd}.log"), line, Encoding.UTF8); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
