/*
 * Runs a measurement session: opens the app's library database, resolves this machine's identity,
 * sets up a normal root and a "-private" protected root, then saves each grab through
 * CaptureSaver, registers it in the database and appends one timed CSV row. The constructor runs
 * first, then InitializeRoots, because Saver throws until the saver exists. After that,
 * SaveAndRegister and WriteNote can be called in any order. Every row is flushed at once, so the
 * CSV stays readable if the run stops midway, and Dispose closes the CSV and the database.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Capture.Data;
using Capture.Domain;
using Capture.Imaging;
using Capture.Storage;

namespace Capture.Poc;

/// <summary>
/// PoCの後片づけと計測CSV。保存経路は CaptureSaver を通る（本物と同じ）。
/// PoCはアプリのDBを直接自分で持たず、Capture.Data 経由で同じスキーマを書く。
/// </summary>
internal sealed class PocSession : IDisposable
{
    /// <summary>
    /// One measured capture: grab timings, the save result, the time spent on database work alone,
    /// and that work's outcome text.
    /// </summary>
    public sealed record Row(
        string Command, string Method, MonitorInfo Monitor, Grab Grab,
        SaveResult Save, TimeSpan Db, string DbResult);

    /// <summary>
    /// Header and column order of the CSV. Write emits cells in this same order and WriteNote finds
    /// the note cell by name, so renaming or reordering here must be matched there.
    /// </summary>
    private static readonly string[] Columns =
    [
        "time", "command", "method", "monitor", "width", "height",
        "setup_ms", "first_frame_ms", "acquire_ms", "attempts",
        "encode_ms", "flush_ms", "move_ms", "save_total_ms",
        "db_ms", "db_result", "bytes", "saved_to", "note", "relative_path"
    ];

    private readonly StreamWriter _csv;
    /// <summary>
    /// Stays null until InitializeRoots succeeds.
    /// </summary>
    private CaptureSaver? _saver;
    private Guid _normalLibrary;
    private Guid _protectedLibrary;

    public PocSession(string? rootOverride)
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        NormalRoot = Path.GetFullPath(rootOverride ?? Path.Combine(profile, "capture-poc"));
        ProtectedRoot = NormalRoot + "-private";
        App = new AppPaths(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptureApp-PoC"));
        FileSystem = OperatingSystem.IsWindows() ? new WindowsFileSystem() : new PortableFileSystem();

        // アプリのDBをそのまま使う。機体IDも同じものを返すので、台帳が他の
        // 道具で別人に化けない。
        Db = LibraryDb.Open(App.LibraryDb, Path.Combine(App.Base, "snapshots"));
        // The database is opened before the identity is resolved because any device already
        // recorded there is offered to DeviceIdentity.Resolve; the resolved identity is then
        // written back with EnsureSelfDevice.
        var self = Db.TryGetSelfDevice();
        Device = DeviceIdentity.Resolve(
            App, FileSystem,
            self is { } id ? new DeviceIdentity(id.DeviceId, id.DeviceCode) : null,
            out DeviceIdentity.Source source, out string? repairNote);
        // Records how the identity was obtained, with the repair note in brackets when one was
        // given.
        DeviceNote = repairNote is null ? source.ToString() : $"{source}（{repairNote}）";
        Db.EnsureSelfDevice(Device.DeviceId, Device.DeviceCode, "poc");
        UnclassifiedProjectId = Db.EnsureUnclassifiedProject(DateTimeOffset.Now);

        Directory.CreateDirectory(App.Logs);
        CsvPath = Path.Combine(App.Logs, $"poc-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        // UTF8Encoding(true) writes a byte order mark, and append: false starts a new file named
        // by the second the session began.
        _csv = new StreamWriter(CsvPath, append: false, new UTF8Encoding(true));
        _csv.WriteLine(string.Join(',', Columns));
    }

    public string NormalRoot { get; }
    public string ProtectedRoot { get; }
    public AppPaths App { get; }
    public IPlatformFileSystem FileSystem { get; }
    public DeviceIdentity Device { get; }
    public string DeviceNote { get; }
    public LibraryDb Db { get; }
    public Guid UnclassifiedProjectId { get; }
    public string CsvPath { get; }

    /// <summary>
    /// Throws rather than returning null, so a save before InitializeRoots fails with a clear
    /// message.
    /// </summary>
    public CaptureSaver Saver => _saver ?? throw new InvalidOperationException("先に InitializeRoots を呼んでください。");

    /// <summary>
    /// 標準と保護の両方で Setup してから saver を作る（RootSetup.id はここで生まれる）。
    /// </summary>
    public string? InitializeRoots()
    {
        try
        {
            // Both roots must initialize. If the protected one fails after the normal one
            // succeeded, no saver is created and Saver keeps throwing.
            _normalLibrary = RootSetup.Initialize(NormalRoot, Device.DeviceCode, isProtected: false,
                App, FileSystem).LibraryId;
            _protectedLibrary = RootSetup.Initialize(ProtectedRoot, Device.DeviceCode, isProtected: true,
                App, FileSystem).LibraryId;
        }
        catch (Exception ex) when (ex is RootNotAllowedException or InvalidDataException or IOException
                                       or UnauthorizedAccessException)
        {
            // Only the four listed exception types become a note row and a returned message; any
            // other exception propagates to the caller.
            WriteNote("setup", "", "保存先を選べない: " + ex.Message);
            return ex.Message;
        }
        _saver = new CaptureSaver(new SaveContext(
            NormalRoot: new RootBinding(NormalRoot, _normalLibrary),
            ProtectedRoot: new RootBinding(ProtectedRoot, _protectedLibrary),
            Device.DeviceCode, App, FileSystem));
        // Null means success; a non-null string is the reason the roots could not be set up.
        return null;
    }

    public Row SaveAndRegister(string command, ICapturer capturer, MonitorInfo monitor, Grab grab,
                               CaptureKind kind, PngOptions png)
    {
        var captured = DateTimeOffset.Now; // ファイル名・DBに使う日時と合わせる（同秒の別連番を防ぐ）
        SaveResult save = Saver.Save(new SaveRequest(grab.Image, kind, ProjectRef.Unclassified,
            Classification.Normal, captured, png));

        // The stopwatch starts after Save returns, so db_ms covers only the metadata serialization
        // and the database calls.
        var sw = Stopwatch.StartNew();
        string dbResult;
        try
        {
            string settings = JsonSerializer.Serialize(new
            {
                capturer = capturer.Name,
                monitor = monitor.DeviceName,
                dpi = monitor.Dpi,
                attempts = grab.Attempts,
                note = grab.Note,
                fallback_reason = save.FallbackReason
            });
            // A fallback save has no root row, so rootId stays 0 and the capture is registered as
            // a fallback.
            long rootId = 0;
            if (!save.IsFallback)
            {
                // The root is recorded as "onedrive" when the file system reports the path inside
                // a sync root, otherwise as "local".
                rootId = Db.EnsureRoot(_normalLibrary, save.RootPath,
                    FileSystem.IsInsideSyncRoot(save.RootPath) ? "onedrive" : "local",
                    isProtected: false, captured);
            }

            Db.Register(new RegisterCapture(
                Id: save.Id, CreatedAt: captured, Kind: kind,
                DeviceId: Device.DeviceId, ProjectId: UnclassifiedProjectId,
                Classification: Classification.Normal,
                Width: grab.Image.Width, Height: grab.Image.Height,
                RootId: rootId,
                RelativeDirectory: save.RelativeDirectory, FileName: save.FileName.ToString(),
                Size: save.Size, Sha256: save.Sha256, IsFallback: save.IsFallback,
                CaptureMetaJson: settings, FileLastWriteUtc: save.LastWriteUtc));
            dbResult = save.IsFallback ? "ok（退避中：ファイルの行なし）" : "ok";
        }
        catch (Exception ex)
        {
            // PoCは止めない（決めの気になる点に答えられるか計る道具なので）。記録する。
            dbResult = "失敗: " + ex.GetType().Name + ": " + ex.Message;
            // Any database failure becomes the row's db_result, and the file already written by
            // Save stays where it is.
            Console.WriteLine("  （DB登録に失敗。保存は完了している）" + ex.Message);
        }

        // sw.Elapsed is read here, so after a failure db_ms includes the time spent up to the
        // exception.
        var row = new Row(command, capturer.Name, monitor, grab, save, sw.Elapsed, dbResult);
        Write(row);
        return row;
    }

    /// <summary>出力に現れる絶対パスから利用者名を消す（公開版では profile 配下がほぼ全行に載る）。</summary>
    public static string Mask(string? s) =>
        string.IsNullOrEmpty(s) || Profile.Length == 0
            ? s ?? ""
            : s.Replace(Profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Read once per process. When this folder path is empty, Mask returns its input unchanged,
    /// with null turned into an empty string.
    /// </summary>
    private static readonly string Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Milliseconds with one decimal and a dot separator regardless of culture, e.g. 12.36 ms
    /// becomes 12.4.
    /// </summary>
    private static string Ms(TimeSpan t) => t.TotalMilliseconds.ToString("F1", CultureInfo.InvariantCulture);
    /// <summary>
    /// Masks the profile path, doubles inner quotes and wraps the cell in quotes, e.g. a"b becomes
    /// "a""b".
    /// </summary>
    private static string Q(string? s) => "\"" + Mask(s).Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Picks the root a saved file is reported against and returns the path relative to it, setting
    /// savedTo to fallback, protected or normal.
    /// </summary>
    private string Relative(SaveResult s, out string savedTo)
    {
        string root;
        if (s.IsFallback)
        {
            savedTo = "fallback";
            root = App.Fallback;
        }
        else if (s.FinalPath.StartsWith(ProtectedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // The protected test adds a trailing separator because the protected root's name
            // begins with the normal root's. Anything neither fallback nor protected is reported
            // as normal.
            savedTo = "protected";
            root = ProtectedRoot;
        }
        else
        {
            savedTo = "normal";
            root = NormalRoot;
        }
        return Path.GetRelativePath(root, s.FinalPath);
    }

    private void Write(Row r)
    {
        string rel = Relative(r.Save, out string savedTo);
        string note = r.Grab.Note;
        // For a fallback save the reason is appended to the grab note, joined by " / " when the
        // note is not empty.
        if (r.Save.IsFallback) note = (note.Length > 0 ? note + " / " : "") + "退避: " + r.Save.FallbackReason;

        // Numbers and fixed words are written unquoted. The monitor name, db_result, note and
        // relative path go through Q because they may contain commas, quotes or the profile path.
        _csv.WriteLine(string.Join(',', [
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
            r.Command, r.Method, Q(r.Monitor.DeviceName),
            r.Grab.Image.Width, r.Grab.Image.Height,
            Ms(r.Grab.Setup), Ms(r.Grab.FirstFrame), Ms(r.Grab.Acquire), r.Grab.Attempts,
            Ms(r.Save.Timings.EncodeAndWrite), Ms(r.Save.Timings.Flush), Ms(r.Save.Timings.Move),
            Ms(r.Save.Timings.Total), Ms(r.Db), Q(r.DbResult),
            r.Save.Size, savedTo, Q(note), Q(rel)
        ]));
        // Flushed per row so the file is complete up to the last capture if the process ends.
        _csv.Flush();
    }

    /// <summary>保存を伴わない行（「退避ディレクトリを作れない」「文字を書くPCがない」など）を記録する。</summary>
    public void WriteNote(string command, string method, string note)
    {
        // Only time, command, method and note are filled; the other cells stay empty so the row
        // still matches the header's column count.
        var cells = new string[Columns.Length];
        Array.Fill(cells, "");
        cells[0] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        cells[1] = command;
        cells[2] = method;
        cells[Array.IndexOf(Columns, "note")] = Q(note);
        _csv.WriteLine(string.Join(',', cells));
        _csv.Flush();
    }

    public void Dispose()
    {
        // The CSV writer is closed first, then the database opened in the constructor.
        _csv.Dispose();
        Db.Dispose();
    }
}
