/*
 * Runs the PoC's console subcommands. Each one reports to the console and appends notes through a
 * PocSession built from the --root option. The session owns the save roots, staging folders,
 * database and CSV log. Commands that save call InitializeRoots first and stop with exit code 1
 * when it returns a reason. Each capture goes from an ICapturer's CaptureMonitor into
 * SaveAndRegister, whose Row carries the grab, save and database timings that the bench statistics
 * and hotkey latency lines are built from. The return value is the process exit code: 0 for
 * success, 1 for a refusal, a failure or an unmet requirement.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Capture.Domain;
using Capture.Imaging;
using Capture.Poc;
using Capture.Storage;
using Microsoft.Win32;
using static Capture.Poc.Native;

/// <summary>
/// 検証用のコマンド。保存先は既定で<c>%USERPROFILE%\capture-poc</c>（本番のフォルダとは別）。
/// 記録は<c>%LOCALAPPDATA%\CaptureApp-PoC\logs</c>に書く。
/// </summary>
static class Commands
{
    /// <summary>
    /// Only prints the usage text; it reads no options and returns no exit code of its own.
    /// </summary>
    public static void Help()
    {
        // The raw string literal strips the indentation shared with its closing quotes, so the
        // text prints flush left.
        Console.WriteLine("""
            capture-poc <コマンド> [オプション]

              env      環境を調べる（OS・モニタ・DPI・WGCの対応・PrtScnの設定・保存先とステージングの判定・SQLite）
              bench    撮影と保存を繰り返して時間を測る   --method all|wgc|dda|gdi  --count 10  --monitor <番号>
                                                        --filter up|sub|none  --level fastest|optimal  --root <パス>
              border   WGCの黄色い枠を消せるか確かめる   --monitor <番号>  --hold 5（秒。枠を目で確かめる時間）
              hotkey   既定キーの登録を試し、押したら撮る --preset A|B  --method wgc|dda|gdi（Ctrl+Cで終了）
              recover  ステージングの書きかけと退避中の画像を数える（消さない・移さない）

            --monitor の番号は env の一覧の番号（0から）。省略時はカーソルのあるモニタ。hotkey は常にカーソルのあるモニタ。

            保存先は既定で %USERPROFILE%\capture-poc（本番のフォルダとは別）。記録は %LOCALAPPDATA%\CaptureApp-PoC\logs。
            """);
    }

    /// <summary>
    /// Returns 0 only when SQLite has FTS5 and meets the minimum version; a root that cannot be
    /// chosen is reported and logged but does not change the exit code.
    /// </summary>
    public static int Env(Options o)
    {
        Console.WriteLine("== OS");
        // OpenSubKey gives null for a missing key, and the null-conditional calls then print empty
        // fields instead of throwing.
        using (var nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            Console.WriteLine($"  {nt?.GetValue("ProductName")} {nt?.GetValue("DisplayVersion")} ビルド {nt?.GetValue("CurrentBuild")}.{nt?.GetValue("UBR")}（ProductNameは Windows 11 でも「Windows 10」と出ることがある。ビルド22000以上が11）");
        }
        // Process bitness and OS architecture are printed separately, so a 32-bit process on a
        // 64-bit OS shows up here.
        Console.WriteLine($"  .NET {Environment.Version}、{(Environment.Is64BitProcess ? "x64" : "x86")}、{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");

        Console.WriteLine("== モニタ（物理画素）");
        // The position in this list is the index that --monitor accepts in PickMonitor.
        foreach (var m in Monitors.All()) { Console.WriteLine($"  {m}"); }

        Console.WriteLine("== Windows.Graphics.Capture");
        Console.WriteLine($"  対応: {WgcCapturer.IsSupported}  枠を消すAPI: {WgcCapturer.CanDisableBorder}  カーソル切替: {WgcCapturer.CanToggleCursor}");

        Console.WriteLine("== PrtScn");
        using (var kb = Registry.CurrentUser.OpenSubKey(@"Control Panel\Keyboard"))
        {
            // GetValue returns null when the value is absent, and that case is printed as the OS
            // default.
            var v = kb?.GetValue("PrintScreenKeyForSnippingEnabled");
            Console.WriteLine($"  PrintScreenKeyForSnippingEnabled = {(v == null ? "（値なし＝OSの既定）" : v)}（1ならSnipping ToolがPrtScnを使う。仕様書 16.1）");
        }

        // The session is disposed when the method returns, after the last log line is written.
        using var s = new PocSession(o.Root);
        Console.WriteLine("== 保存先（PoC用）と、選べるかの判定（仕様書 4.6・8.1・8.5）");
        // Each tuple is a label, a root path and the protect flag passed to RootSetup.Check.
        var roots = new[] { ("通常", s.NormalRoot, false), ("保護", s.ProtectedRoot, true) };
        foreach (var (name, path, protect) in roots)
        {
            var volume = s.FileSystem.GetVolumeRoot(path);
            Console.WriteLine($"  {name}: {PocSession.Mask(path)}  ボリューム {volume} {s.FileSystem.GetFileSystemName(volume)}  ACL {s.FileSystem.SupportsAcl(volume)}  ネットワーク {s.FileSystem.IsNetworkPath(path)}  同期フォルダ内 {s.FileSystem.IsInsideSyncRoot(path)}");
            // When Allowed is true, Staging is dereferenced with the null-forgiving operator;
            // otherwise Reason is printed instead.
            var check = RootSetup.Check(path, protect, s.App, s.FileSystem);
            Console.WriteLine(check.Allowed
                ? $"        選べる。ステージング: {PocSession.Mask(check.Staging!.Directory)}（{check.Staging.Reason}）"
                : $"        選べない: {PocSession.Mask(check.Reason!)}");
            // The verdict also goes to the CSV log, so it survives after the console output is
            // gone.
            s.WriteNote("env", name, check.Allowed ? $"allowed staging={check.Staging!.Reason}" : $"not allowed: {check.Reason}");
        }
        // Builds a desktop path inside a sync folder under the user profile, only to show what
        // IsInsideSyncRoot says about it.
        var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive", "Desktop", "capture");
        Console.WriteLine($"  参考: {PocSession.Mask(desktop)} は同期フォルダ内 = {s.FileSystem.IsInsideSyncRoot(desktop)}（仕様書 23.3の1・2の判断材料）");

        Console.WriteLine("== SQLite");
        var sqlite = s.Db.GetSqliteInfo();
        Console.WriteLine($"  版 {sqlite.Version}  FTS5(trigram・contentless_delete) {sqlite.HasFts5}  3.43以上 {sqlite.MeetsMinimum}");

        // Prints the device code with its note and the masked database path with the schema
        // version the session reports.
        Console.WriteLine($"  端末コード {s.Device.DeviceCode}（{s.DeviceNote}）  DB {PocSession.Mask(s.App.LibraryDb)}（版{s.Db.Version}）");
        s.WriteNote("env", "", $"sqlite={sqlite.Version} fts5={sqlite.HasFts5}");
        Console.WriteLine($"記録: {s.CsvPath}");
        return sqlite.HasFts5 && sqlite.MeetsMinimum ? 0 : 1;
    }

    // ---- bench -------------------------------------------------------

    private static List<ICapturer> CapturersFor(string method) => method switch
    {
        "wgc" => [new WgcCapturer(false)],                       // 枠を消さない
        "dda" => [new DdaCapturer()],
        "gdi" => [new GdiCapturer()],
        _ => [new WgcCapturer(false), new DdaCapturer(), new GdiCapturer()],
    };

    /// <summary>
    /// An explicit --monitor index selects from Monitors.All; otherwise the monitor under the
    /// cursor is used. With two monitors, --monitor 2 throws a usage error that names the range
    /// 0〜1.
    /// </summary>
    private static MonitorInfo PickMonitor(Options o)
    {
        var all = Monitors.All();
        // The property pattern matches only when the nullable index has a value, and binds it to
        // n.
        if (o.Monitor is { } n)
        {
            if (n >= all.Count) { throw new Options.UsageException($"モニタ #{n} はありません（0〜{all.Count - 1}）。"); }
            return all[n];
        }
        return Monitors.UnderCursor();
    }

    /// <summary>測定：撮影→保存を<c>count</c>回繰り返す。</summary>
    public static int Bench(Options o)
    {
        // The monitor is chosen before the session exists, so an invalid index fails before any
        // folder or database is touched.
        var monitor = PickMonitor(o);
        using var s = new PocSession(o.Root);
        // A non-null result is the reason the roots were refused; nothing is captured in that
        // case.
        var refused = s.InitializeRoots();
        if (refused is not null) { Console.WriteLine($"保存先を選べません: {PocSession.Mask(refused)}"); return 1; }
        Console.WriteLine($"モニタ: {monitor}");
        Console.WriteLine($"保存先: {PocSession.Mask(s.NormalRoot)}  PNG: {o.Filter}/{o.Level}  回数: {o.Count}");
        // Counts every failed attempt across all capturers; any failure makes the exit code 1,
        // even if other paths succeeded.
        var failed = 0;
        foreach (var capturer in CapturersFor(o.Method))
        {
            // Each capturer is disposed at the end of its round, before the next path is created.
            using (capturer)
            {
                var rows = new List<PocSession.Row>();
                for (var i = 0; i < o.Count; i++)
                {
                    try
                    {
                        var grab = capturer.CaptureMonitor(monitor);
                        rows.Add(s.SaveAndRegister("bench", capturer, monitor, grab, CaptureKind.Full, o.Png));
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Console.WriteLine($"  {capturer.Name} #{i + 1} 失敗: {ex.GetType().Name}: {ex.Message}");
                        s.WriteNote("bench", capturer.Name, $"失敗: {ex.Message}");
                        // If the first attempt fails, the rest of that round is skipped and the
                        // path adds 1 to failed; a later failure is counted and the loop goes on.
                        if (i == 0) { break; }   // 対応していない経路は1回で分かる
                    }
                }
                // A path with no successful rows prints no statistics. This also guarantees Stat
                // never receives an empty sequence.
                if (rows.Count == 0) { continue; }
                // The resolution is taken from the first row only.
                Console.WriteLine($"[{capturer.Name}] {rows.Count}件  {rows[0].Grab.Image.Width}x{rows[0].Grab.Image.Height}");
                Console.WriteLine($"  準備(ms)       " + Stat(rows.Select(r => r.Grab.Setup.TotalMilliseconds)));
                Console.WriteLine($"  最初の画像(ms) " + Stat(rows.Select(r => r.Grab.FirstFrame.TotalMilliseconds)) + "（経路の比較にはこれを使う）");
                Console.WriteLine($"  取得(ms)       " + Stat(rows.Select(r => r.Grab.Acquire.TotalMilliseconds)) + "（DDAで新しいフレームを待った分を含む）");
                Console.WriteLine($"  保存完了(ms)   " + Stat(rows.Select(r => r.Save.Timings.Total.TotalMilliseconds)) + "（目標：4Kで500以内。仕様書 4.6）");
                Console.WriteLine($"    うちPNG+書込 " + Stat(rows.Select(r => r.Save.Timings.EncodeAndWrite.TotalMilliseconds)));
                Console.WriteLine($"    うちflush    " + Stat(rows.Select(r => r.Save.Timings.Flush.TotalMilliseconds)));
                Console.WriteLine($"  DB登録(ms)     " + Stat(rows.Select(r => r.Db.TotalMilliseconds)));
                // Bytes divided by 1024.0; a 2,048,000-byte file shows as 2000.0 KB.
                Console.WriteLine($"  サイズ(KB)     " + Stat(rows.Select(r => r.Save.Size / 1024.0)));
                if (rows.Any(r => r.Save.IsFallback))
                {
                    // Only the first fallback row's reason is shown, together with the number of
                    // fallback rows.
                    Console.WriteLine($"  退避保存: {rows.Count(r => r.Save.IsFallback)}件（{PocSession.Mask(rows.First(r => r.Save.IsFallback).Save.FallbackReason!)}）");
                }
                // A database result counts as a failure whenever its text does not start with
                // "ok", compared ordinally.
                if (rows.Any(r => !r.DbResult.StartsWith("ok", StringComparison.Ordinal)))
                {
                    Console.WriteLine($"  DB登録の失敗: {rows.Count(r => !r.DbResult.StartsWith("ok", StringComparison.Ordinal))}件");
                }
                // Identical notes from repeated grabs are collapsed, and empty notes are dropped.
                var notes = rows.Select(r => r.Grab.Note).Where(n => n.Length > 0).Distinct().ToList();
                if (notes.Count > 0) { Console.WriteLine("  注記: " + string.Join(" / ", notes)); }
            }
        }
        Console.WriteLine($"記録: {s.CsvPath}");
        Console.WriteLine("画像: " + PocSession.Mask(s.NormalRoot) + "（確認後は手で消してよい。README「後片付け」）");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// WGCの黄色い枠を消せるかを確かめる。枠を消す設定で撮影中の状態を<c>--hold</c>秒保ち、
    /// 枠が出たかを目で見て答えてもらい、その答えを記録する。
    /// </summary>
    public static int Border(Options o)
    {
        var monitor = PickMonitor(o);
        using var s = new PocSession(o.Root);
        var refused = s.InitializeRoots();
        if (refused is not null) { Console.WriteLine($"保存先を選べません: {PocSession.Mask(refused)}"); return 1; }

        // Without WGC support, nothing is captured: the method logs a note and returns 1.
        if (!WgcCapturer.IsSupported)
        {
            Console.WriteLine("WGCに対応していません。DDAを主経路にします（仕様書 4.1）。");
            s.WriteNote("border", "wgc", "WGC非対応");
            return 1;
        }
        string access;
        // A failed access request becomes text with the HResult as eight hex digits, so the test
        // goes on and the outcome is logged instead of aborting.
        try { access = WgcCapturer.RequestBorderlessAccess(); }
        catch (Exception ex) { access = $"例外 {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}"; }
        Console.WriteLine("枠なしの同意（RequestAccessAsync）: " + access);
        s.WriteNote("border", "wgc-borderless", "access=" + access);

        Console.WriteLine($"これから {o.HoldSeconds} 秒間、{monitor.DeviceName} を撮影中の状態にします。画面の縁に黄色い枠が出るか見てください。");
        // Passing true builds the capturer with the border-disabling setting; --hold 5 keeps the
        // capture active for 5000 ms while the user watches the screen edge.
        using var capturer = new WgcCapturer(true) { HoldMilliseconds = o.HoldSeconds * 1000 };
        PocSession.Row row;
        try
        {
            var grab = capturer.CaptureMonitor(monitor);
            row = s.SaveAndRegister("border", capturer, monitor, grab, CaptureKind.Full, o.Png);
        }
        catch (Exception ex)
        {
            s.WriteNote("border", capturer.Name, $"撮影に失敗: {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}");
            Console.WriteLine("撮影に失敗しました: " + ex.Message);
            return 1;
        }

        Console.Write("黄色い枠は出ましたか？ [y/n] ");
        // A null from ReadLine (end of input) becomes an empty string and is recorded as
        // unanswered.
        var answer = (Console.ReadLine() ?? "").Trim().ToLowerInvariant();
        // Only the first character counts: " Yes" trims and lowercases to "yes" and gives 枠あり,
        // while an empty answer gives 未回答.
        var seen = answer.StartsWith('y') ? "枠あり" : answer.StartsWith('n') ? "枠なし" : "未回答";
        s.WriteNote("border", capturer.Name, $"access={access} canDisable={WgcCapturer.CanDisableBorder} 目視={seen} 注記={row.Grab.Note}");
        // Only the file name of the saved image is printed, not its full path.
        Console.WriteLine("記録しました（" + seen + "）。画像: " + Path.GetFileName(row.Save.FinalPath));
        Console.WriteLine("枠が出た場合の次の確認：外部の場所を使うパッケージでIDを付けて同じことを試す（23.3の表）。消せなければDDAが主経路（4.1）。");
        return 0;
    }

    // ---- hotkey ------------------------------------------------------

    private sealed record Key(string Label, uint Mods, uint Vk);

    /// <summary>
    /// Preset "B" uses Ctrl+Alt with digits and letters; any other value, including an unknown one,
    /// falls back to the PrtScn set. Digit and uppercase letter characters convert to their
    /// virtual-key codes because those codes equal the ASCII values.
    /// </summary>
    private static List<Key> KeysFor(string preset) => preset switch
    {
        "B" => [
            new Key("指定領域 Ctrl+Alt+1", MOD_CONTROL | MOD_ALT, '1'),
            new Key("全画面 Ctrl+Alt+2", MOD_CONTROL | MOD_ALT, '2'),
            new Key("ウィンドウ Ctrl+Alt+3", MOD_CONTROL | MOD_ALT, '3'),
            new Key("前回と同じ領域 Ctrl+Alt+4", MOD_CONTROL | MOD_ALT, '4'),
            new Key("遅延 Ctrl+Alt+5", MOD_CONTROL | MOD_ALT, '5'),
            new Key("録画 Ctrl+Alt+6", MOD_CONTROL | MOD_ALT, '6'),
            new Key("文字だけ Ctrl+Alt+7", MOD_CONTROL | MOD_ALT, '7'),
            new Key("プロジェクト切替 Ctrl+Alt+P", MOD_CONTROL | MOD_ALT, 'P'),
            new Key("Workspace Ctrl+Alt+W", MOD_CONTROL | MOD_ALT, 'W'),
        ],
        _ => [
            new Key("指定領域 PrtScn", 0, VK_SNAPSHOT),
            new Key("全画面 Ctrl+PrtScn", MOD_CONTROL, VK_SNAPSHOT),
            new Key("ウィンドウ Alt+PrtScn", MOD_ALT, VK_SNAPSHOT),
            new Key("前回と同じ領域 Shift+PrtScn", MOD_SHIFT, VK_SNAPSHOT),
            new Key("遅延 Ctrl+Shift+PrtScn", MOD_CONTROL | MOD_SHIFT, VK_SNAPSHOT),
            new Key("録画 Ctrl+Alt+PrtScn", MOD_CONTROL | MOD_ALT, VK_SNAPSHOT),
            new Key("文字だけ Ctrl+Alt+O", MOD_CONTROL | MOD_ALT, 'O'),
            new Key("プロジェクト切替 Ctrl+Alt+P", MOD_CONTROL | MOD_ALT, 'P'),
            new Key("Workspace Ctrl+Alt+W", MOD_CONTROL | MOD_ALT, 'W'),
        ],
    };

    /// <summary>RegisterHotKey＋MOD_NOREPEAT。撮影キーを押すとカーソルのあるモニタをすぐ撮る。</summary>
    public static int Hotkey(Options o)
    {
        // 既定キーのOSへの登録は、このコマンドでだけ行う。
        var method = o.Method == "all" ? "wgc" : o.Method;
        // The session is disposed only after the message loop ends and the hotkeys are
        // unregistered.
        using var s = new PocSession(o.Root);
        var refused = s.InitializeRoots();
        if (refused is not null) { Console.WriteLine($"保存先を選べません: {PocSession.Mask(refused)}"); return 1; }

        // A key's hotkey id is its list position plus one, so ids start at 1.
        var keys = KeysFor(o.Preset);
        var ids = new Dictionary<int, Key>();
        Console.WriteLine($"プリセット{o.Preset}のキーを登録します（RegisterHotKey＋MOD_NOREPEAT。仕様書 16.1）。");
        for (var i = 0; i < keys.Count; i++)
        {
            // With a zero window handle, WM_HOTKEY is posted to this thread's queue. MOD_NOREPEAT
            // stops a held key from firing again.
            var ok = RegisterHotKey(IntPtr.Zero, i + 1, keys[i].Mods | MOD_NOREPEAT, keys[i].Vk);
            // The error code is read right after the call, before another platform call can
            // overwrite it.
            var err = ok ? 0 : Marshal.GetLastPInvokeError();
            Console.WriteLine($"  {(ok ? "OK  " : "失敗")} {keys[i].Label}{(ok ? "" : $"（エラー {err}：他のアプリが使用中）")}");
            s.WriteNote("hotkey-register", keys[i].Label, ok ? "ok" : $"failed {err}");
            // Only keys that registered are stored, so the cleanup loop unregisters exactly those
            // ids.
            if (ok) { ids[i + 1] = keys[i]; }
        }
        // When no key registered, there is nothing to listen for or unregister, and the method
        // returns 1.
        if (ids.Count == 0) { return 1; }

        // The thread id is captured here because the Ctrl+C handler runs on another thread.
        // Cancelling termination lets the posted WM_QUIT end the loop and the finally block
        // unregister the keys.
        var thread = GetCurrentThreadId();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; PostThreadMessageW(thread, WM_QUIT, UIntPtr.Zero, 0); };
        Console.WriteLine($"キーを押すと、カーソルのあるモニタを {method} で撮って保存します。Ctrl+C で終了。");

        // 撮る経路は一度だけ作る。押すたびに作ると撮るまでが遅れる。
        using var capturer = CapturersFor(method)[0];
        try
        {
            // GetMessageW returns 0 for WM_QUIT and -1 on error, and both end the loop.
            while (GetMessageW(out var msg, 0, 0, 0) > 0)
            {
                if (msg.message != WM_HOTKEY) { continue; }
                // wParam carries the hotkey id; an id not in the table is ignored.
                if (!ids.TryGetValue(unchecked((int)msg.wParam), out var key)) { continue; }
                // キーが押されてからメッセージを受け取るまでの時間。
                var keyToMessage = (uint)Environment.TickCount - msg.time;
                // Both later timings are measured from when the message was received.
                var sw = Stopwatch.StartNew();
                try
                {
                    // The cursor's monitor is looked up on every press, so the target follows the
                    // mouse between presses.
                    var monitor = Monitors.UnderCursor();
                    var grab = capturer.CaptureMonitor(monitor);
                    var toAcquire = sw.Elapsed.TotalMilliseconds;
                    var row = s.SaveAndRegister($"hotkey:{key.Label}", capturer, monitor, grab, CaptureKind.Full, o.Png);
                    Console.WriteLine($"  {key.Label}: キー→受信 {keyToMessage}ms、受信→取得 {toAcquire:F0}ms、受信→保存完了 {sw.Elapsed.TotalMilliseconds:F0}ms  {Path.GetFileName(row.Save.FinalPath)}");
                    s.WriteNote("hotkey-latency", capturer.Name, $"{key.Label} key_to_msg={keyToMessage} msg_to_acquire={toAcquire:F0} msg_to_saved={sw.Elapsed.TotalMilliseconds:F0}");
                }
                catch (Exception ex)
                {
                    // A failed press is printed and logged, and the loop keeps waiting for the
                    // next key.
                    Console.WriteLine($"  {key.Label}: 失敗 {ex.Message}");
                    s.WriteNote("hotkey", capturer.Name, $"失敗: {ex.Message}");
                }
            }
        }
        finally
        {
            // Runs even if the loop throws, so registered keys are always released.
            foreach (var id in ids.Keys) { UnregisterHotKey(IntPtr.Zero, id); }
        }
        Console.WriteLine($"記録: {s.CsvPath}");
        return 0;
    }

    // ---- recover -----------------------------------------------------

    /// <summary>
    /// ステージングの書きかけと退避中の画像を数える。
    /// <b>消さない・移さない</b>。
    /// </summary>
    public static int Recover(Options o)
    {
        using var s = new PocSession(o.Root);
        // Scans the app's own staging folder plus the staging of each root that passes Check.
        // Distinct ignores case, so one folder is scanned only once.
        var roots = new List<string> { s.App.Staging };
        foreach (var (root, protect) in new[] { (s.NormalRoot, false), (s.ProtectedRoot, true) })
        {
            var check = RootSetup.Check(root, protect, s.App, s.FileSystem);
            if (check.Allowed) { roots.Add(check.Staging!.Directory); }
        }

        var leftovers = 0;
        foreach (var dir in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The callback tells Scan whether a file with name n exists anywhere under the normal,
            // protected or fallback roots; roots that do not exist are skipped, and n's text is
            // used as the search pattern.
            var found = StagingRecovery.Scan(dir, n => new[] { s.NormalRoot, s.ProtectedRoot, s.App.Fallback }
                .Where(Directory.Exists).Any(d => Directory.EnumerateFiles(d, n.ToString(), SearchOption.AllDirectories).Any()));
            foreach (var l in found) { Console.WriteLine($"  書きかけ {l.State,-12} {PocSession.Mask(l.PartialPath)}"); }
            leftovers += found.Count;
        }
        // Fallback PNGs are counted recursively; a missing fallback folder gives an empty list
        // rather than an exception.
        var fallback = Directory.Exists(s.App.Fallback)
            ? Directory.EnumerateFiles(s.App.Fallback, "*.png", SearchOption.AllDirectories).ToList()
            : new List<string>();
        foreach (var f in fallback) { Console.WriteLine($"  退避中     {PocSession.Mask(f)}"); }
        Console.WriteLine($"書きかけ {leftovers}件、退避中 {fallback.Count}件（自動では消さず、移しもしていません）");
        // Only the counts are logged; the listed paths appear on the console alone.
        s.WriteNote("recover", "", $"partial={leftovers} fallback={fallback.Count}");
        return 0;
    }

    /// <summary>中央値・p95・最大を並べた文字列。</summary>
    private static string Stat(IEnumerable<double> values)
    {
        // The values are sorted ascending so that percentiles can be read off by position.
        var xs = values.OrderBy(x => x).ToArray();
        // Nearest-rank percentile: the index is ceil(q·n)−1, capped at the last element. For n=10,
        // the median is element 4 (the fifth smallest) and p95 is element 9, the maximum; for n=1
        // every percentile is the single value.
        double P(double q) => xs[Math.Min(xs.Length - 1, (int)Math.Ceiling(q * xs.Length) - 1)];
        // xs[^1] is the largest value after sorting.
        return $"中央 {P(0.5),7:F1}  p95 {P(0.95),7:F1}  最大 {xs[^1],7:F1}";
    }
}
