#nullable enable
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Capture.App.UI;
using Capture.Data;
using Capture.Domain;
using Capture.Editing;
using Capture.Imaging;
using Capture.Storage;
using Capture.Workflow;

namespace Capture.App.Core;

/// <summary>
/// The application's lifetime: owns the tray icon, hotkeys, and forms.
/// One instance, for the whole process.
/// 世界の所有者。アプリ全体にひとつ。
/// </summary>
internal sealed class AppController : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly SynchronizationContext _ui;
    private LibraryForm? _library;
    private SettingsForm? _settingsForm;
    private bool _busy;

    /// <summary>Next capture to the confidential tree. Cleared the moment it is captured.</summary>
    private bool _nextConfidential;

    /// <summary>The tray pop-up that is currently showing a capture - so that a title or a finding
    /// found afterwards is written into it, not into the one that replaced it.</summary>
    private long? _toastCid;

    /// <summary>
    /// Each of these two flags keeps its wait from being set up twice when the exit is retried.
    /// </summary>
    private bool _exitWaitingForEditors;
    private bool _exitWaitingForSteps;

    public AppController(AppServices services, bool background)
    {
        Services = services;
        // Kept so that disposals and exit retries raised from event handlers or pool threads are
        // posted back here.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        Theme.Set(Theme.Resolve(services.Settings.Theme));

        _tray = new NotifyIcon
        {
            Icon = Program.AppIcon,
            Text = "Capture",
            Visible = true,
            ContextMenuStrip = BuildTrayMenu(),
        };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowLibrary();
        };

        Hotkeys = new HotkeyManager();
        Hotkeys.Pressed += action => _ = OnHotkey(action);
        ApplyHotkeys(notify: true);

        Services.SettingsChanged += (_, _) => RefreshTrayMenu();
        StartupRegistration.Sync(services.Settings.StartWithWindows);

        foreach (var d in services.StartupNotices)
            Notify("Capture", d, warning: true);

        if (!background) ShowLibrary();

        if (!services.Settings.FirstRunCompleted)
        {
            // With no active capture hotkey, the notice points to the tray icon instead.
            var cap = Hotkeys.ActiveFor(HotkeyAction.Capture)?.ToString() ?? "トレイのアイコン";
            Notify("Capture を起動しました",
                $"{cap} で撮影できます。撮った画像は自動で保存され、クリップボードにも入ります。",
                warning: false);
            // Marked done right after the notice, so the first-run balloon appears once.
            services.UpdateSettings(s => s with { FirstRunCompleted = true });
        }

        AppLog.Info("app", $"起動 v{Application.ProductVersion} 保存先={AppLog.Mask(services.NormalRoot.Path)} DB={(services.Library.IsAvailable ? "ok" : "なし")}");
    }

    public AppServices Services { get; }
    public HotkeyManager Hotkeys { get; }

    /// <summary>Raised after every <see cref="ApplyHotkeys"/>, on the application context; the
    /// settings screen uses it to refresh what is shown next to each command.</summary>
    public event EventHandler? HotkeysChanged;

    /// <summary>Names every action whose key is not (or no longer) the one remembered, so the
    /// settings screen can say so. The rule itself is <see cref="HotkeyManager.Apply"/>'s.</summary>
    public IReadOnlyList<HotkeyResult> ApplyHotkeys(bool notify)
    {
        var results = Hotkeys.Apply(Services.Settings.ParsedHotkeys(), Services.Settings.HotkeyFallback);

        _tray.Text = Hotkeys.ActiveFor(HotkeyAction.Capture) is { } c
            ? $"Capture（{c} で撮影）"
            : "Capture";
        RefreshTrayMenu();

        if (notify)
        {
            var taken = results.Where(r => r.Outcome == HotkeyOutcome.TakenByOther).ToList();
            var rejected = results.Where(r => r.Outcome == HotkeyOutcome.Unavailable).ToList();
            // At most three lines are listed, and Notify cuts the whole text to 250 characters.
            if (taken.Count > 0 || rejected.Count > 0)
                Notify("一部のキーを置き換えました",
                    string.Join("\n", taken.Select(r => $"{r.Action.Label()}：{r.Requested} は他のアプリが使用中のため {r.Active}")
                        .Concat(rejected.Select(r => $"{r.Action.Label()}：{r.Requested} は使えません")).Take(3))
                    + "\n（設定 → ホットキー で変更できます）",
                    warning: true);
        }

        HotkeysChanged?.Invoke(this, EventArgs.Empty);
        return results;
    }

    /// <summary>
    /// AllScreens has no hotkey, and any other action does nothing.
    /// </summary>
    private Task OnHotkey(HotkeyAction a) => a switch
    {
        HotkeyAction.Capture => CaptureAsync(CaptureMode.Region),
        HotkeyAction.FullScreen => CaptureAsync(CaptureMode.FullScreen),
        HotkeyAction.Window => CaptureAsync(CaptureMode.Window),
        HotkeyAction.RepeatLast => CaptureAsync(CaptureMode.LastRegion),
        HotkeyAction.Delayed => CaptureAsync(CaptureMode.Delayed),
        HotkeyAction.Text => CaptureAsync(CaptureMode.TextOnly),
        HotkeyAction.Scroll => CaptureAsync(CaptureMode.Scroll),
        HotkeyAction.StepRecord => ToggleStepRecordingAsync(),
        HotkeyAction.OpenLibrary => Run(() => ShowLibrary()),
        _ => Task.CompletedTask,
    };

    /// <summary>
    /// Wraps a synchronous call so that it fits the switch of tasks.
    /// </summary>
    private static Task Run(Action a)
    {
        a();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Hotkeys is still null while the constructor builds the first tray menu, because the tray
    /// initializer runs before Hotkeys is assigned. The ?. gives empty shortcut labels until
    /// ApplyHotkeys rebuilds the menu.
    /// </summary>
    private string KeyLabel(HotkeyAction a) => Hotkeys?.ActiveFor(a)?.ToString() ?? "";

    internal string KeyLabelFor(HotkeyAction a) => KeyLabel(a);

    /// <summary>Replace the tray menu now that the hotkeys or settings have changed.</summary>
    internal void RefreshTrayMenu()
    {
        // A new menu is assigned before the old one is disposed, so the tray never holds a
        // disposed menu.
        var old = _tray.ContextMenuStrip;
        _tray.ContextMenuStrip = BuildTrayMenu();
        if (old is null) return;
        if (old.Visible)
        {
            // It is on screen (e.g. it was open when the setting was saved) - dispose it once it
            // has closed rather than while it is mid-show (which throws).
            old.Closed += (_, _) => _ui.Post(_ => old.Dispose(), null);
        }
        else old.Dispose();
    }

    private ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip { Font = Theme.Body };
        AddCaptureItems(menu.Items);
        menu.Items.Add(new ToolStripSeparator());

        var conf = new ToolStripMenuItem("次の1枚を機密として保存（OneDrive の外へ）")
        {
            Checked = _nextConfidential,
            CheckOnClick = true,
        };
        // The menu is rebuilt on every refresh, so the check box is re-seeded from
        // _nextConfidential each time.
        conf.CheckedChanged += (_, _) => _nextConfidential = conf.Checked;
        menu.Items.Add(conf);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("ライブラリを開く", null, (_, _) => ShowLibrary())
            { ShortcutKeyDisplayString = KeyLabel(HotkeyAction.OpenLibrary), Font = Theme.BodyBold });
        menu.Items.Add("保存先を開く", null, (_, _) => Shell.OpenFolder(Services.NormalRoot.Path));
        menu.Items.Add("設定", null, (_, _) => ShowSettings(null));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("終了", null, (_, _) => ExitThread());
        return menu;
    }

    /// <summary>A menu with the capture commands only, shown at the cursor when capture mode starts.</summary>
    public ContextMenuStrip BuildCaptureMenu()
    {
        var menu = new ContextMenuStrip { Font = Theme.Body };
        AddCaptureItems(menu.Items);
        // Dispose it once it has closed, so each showing does not leave its handle behind.
        menu.Closed += (_, _) => _ui.Post(_ => menu.Dispose(), null);
        return menu;
    }

    private void AddCaptureItems(ToolStripItemCollection items)
    {
        // The delay label and the shortcut labels are read when the menu is built. They stay
        // current only because settings and hotkey changes rebuild the menu.
        var modes = new (CaptureMode mode, string label, HotkeyAction? key)[]
        {
            (CaptureMode.Region,     "範囲を指定して撮影",          HotkeyAction.Capture),
            (CaptureMode.Window,     "ウィンドウを撮影",            HotkeyAction.Window),
            (CaptureMode.FullScreen, "全画面（カーソルのある画面）", HotkeyAction.FullScreen),
            (CaptureMode.AllScreens, "すべての画面",                null),
            (CaptureMode.LastRegion, "前回と同じ範囲",              HotkeyAction.RepeatLast),
            (CaptureMode.Scroll,     "スクロールして撮影（縦に長いページ）", HotkeyAction.Scroll),
            (CaptureMode.Delayed,    $"{Services.Settings.DelaySeconds}秒後に撮影（メニューを撮るとき）", HotkeyAction.Delayed),
            (CaptureMode.TextOnly,   "文字だけ読み取る（OCR）",     HotkeyAction.Text),
        };
        var stepItem = new ToolStripMenuItem(
            StepRecorder.Active is null ? "手順を記録（クリックごとに撮影）" : "手順の記録を完了する",
            null, async (_, _) =>
        {
            // The same 180 ms wait as the capture items, so the recorder does not start under the
            // closing menu.
            await Task.Delay(180);   // let the context menu close and release its mouse capture
            await ToggleStepRecordingAsync(fromTray: true);
        })
        { ShortcutKeyDisplayString = KeyLabel(HotkeyAction.StepRecord) };

        foreach (var (mode, label, key) in modes)
        {
            var item = new ToolStripMenuItem(label, null, async (_, _) =>
            {
                // Let the tray context menu close (and release its mouse capture) before the
                // full-screen overlay opens, so that it cannot come up stuck under a click.
                await Task.Delay(180);
                await CaptureAsync(mode);
            });
            if (key is { } k) item.ShortcutKeyDisplayString = KeyLabel(k);
            // Disabled until a region has been remembered.
            if (mode == CaptureMode.LastRegion) item.Enabled = Services.Settings.LastRegion is not null;
            items.Add(item);
            // The step-record item sits directly after the scroll capture in the menu.
            if (mode == CaptureMode.Scroll) items.Add(stepItem);
        }

        foreach (var preset in Services.Settings.RegionPresets)
        {
            items.Add(new ToolStripMenuItem("定型範囲：" + preset.Name, null, async (_, _) =>
            {
                await Task.Delay(180);
                // Presets skip the overlay and go through CaptureFixedAsync, which grabs the
                // screen directly.
                await CaptureFixedAsync(Rect32.From(preset.Rect), CaptureKind.Region);
            }));
        }
    }

    public Task ToggleStepRecordingAsync(bool fromTray = false)
    {
        // A second toggle during recording finishes it. A toggle while a finish is still running
        // is ignored.
        if (StepRecorder.Active is { } r) return r.FinishAsync(fromTray);
        if (StepRecorder.Busy is not null) return Task.CompletedTask;   // finishing one already
        PreviewToast.CloseCurrent();   // don't photograph a still-open pop-up into the series
        var cls = _nextConfidential ? Classification.Confidential : Classification.Normal;
        // The confidential flag is consumed only when a recording actually started.
        if (StepRecorder.Start(this, cls) is not null && _nextConfidential)
            _nextConfidential = false;
        // Rebuilt so that the step item's label matches the new recording state.
        RefreshTrayMenu();
        return Task.CompletedTask;
    }

    // ---- Capture -------------------------------------------------------------

    public async Task CaptureAsync(CaptureMode mode)
    {
        // A second capture request while one is running (countdown, overlay, or save) is dropped,
        // not queued. CaptureFixedAsync shares the same flag.
        if (_busy) return;
        _busy = true;
        try
        {
            // Clear the previous pop-up first, including any direction menu still open on it:
            // the next screen must contain only the overlay, selection, and finish UI.
            PreviewToast.CloseCurrent();
            var settings = Services.Settings;

            // A cancelled countdown ends the capture. Otherwise the delayed mode goes on to the
            // region overlay, and the screen is frozen only after the countdown.
            if (mode == CaptureMode.Delayed && !await CountdownAsync(settings.DelaySeconds))
                return;

            // "Repeat last region" never asks: it goes straight from the hotkey to freeze+save.
            // 直前と同じ範囲は、オーバーレイを開かない。
            if (mode == CaptureMode.LastRegion && settings.LastRegion is { IsValid: true } lr)
            {
                await CaptureCoreAsync(null, Rect32.From(lr), CaptureKind.Region, mode, null);
                return;
            }

            // Record the originating window when the user asked for provenance.
            var source = settings.RecordSourceWindow ? ScreenCapture.Foreground() : null;
            var sw = Stopwatch.StartNew();

            // ① Freeze the desktop FIRST. Every later phase reads this bitmap.
            // ① まず画面を凍らせる。ここから先はずっとこの絵を見る。
            var frozen = ScreenCapture.GrabVirtualScreen(settings.IncludeCursor);
            var monitors = ScreenCapture.Monitors();

            Rect32 rect;
            CaptureKind kind = CaptureKind.Region;

            if (mode is CaptureMode.FullScreen)
            {
                var cursor = ScreenCapture.CursorPosition();
                // The monitor under the cursor, cut to the frozen area so the crop stays inside
                // the bitmap.
                rect = RegionMath.MonitorAt(cursor, monitors).Bounds.Intersect(frozen.Bounds);
                kind = CaptureKind.Full;
            }
            else if (mode is CaptureMode.AllScreens)
            {
                rect = frozen.Bounds;
                kind = CaptureKind.Full;
            }
            else
            {
                var windows = ScreenCapture.Windows(frozen.Bounds);
                var overlayMode = mode switch
                {
                    CaptureMode.Window => OverlayMode.Window,
                    CaptureMode.TextOnly => OverlayMode.Text,
                    CaptureMode.Scroll => OverlayMode.Scroll,
                    _ => OverlayMode.Any,
                };
                AppLog.Perf("freeze", sw.Elapsed.TotalMilliseconds, $"{frozen.Bounds.Width}x{frozen.Bounds.Height} windows={windows.Count}");

                using var overlay = new OverlayForm(frozen, windows, monitors, settings.ShowMagnifier, overlayMode);
                // Cancel or no result ends here. The finally still clears _busy.
                if (overlay.ShowDialog() != DialogResult.OK || overlay.Result is null) return;

                var r = overlay.Result;
                rect = r.Rect;
                kind = r.Pick switch
                {
                    OverlayPick.Window => CaptureKind.Window,
                    OverlayPick.Monitor => CaptureKind.Full,
                    _ => CaptureKind.Region,
                };
                // A window picked during the overlay is the real origin (overrides the
                // foreground snapshot).
                if (r.Window is { } win) source = new SourceWindow(win.ProcessName, win.Title);
                // Restarted so that the logged grab time leaves out the time the user spent
                // selecting.
                sw.Restart();
            }

            if (mode == CaptureMode.TextOnly)
            {
                // OCR runs on the frozen pixels, so the menu / hover state that was there at the
                // moment of the click comes through as it was - not the live desktop afterwards.
                await ReadTextAsync(frozen.Crop(rect), rect);
                return;
            }

            if (mode == CaptureMode.Scroll)
            {
                // Scrolling capture runs entirely on its own captures; the freeze above is
                // discarded.
                await ScrollCaptureAsync(rect, source);
                return;
            }

            await CaptureCoreAsync(frozen, rect, kind, mode, source, sw);
        }
        catch (Exception ex)
        {
            AppLog.Error("capture", "撮影に失敗しました", ex);
            Notify("撮影できませんでした", ex.Message, warning: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Scroll, capture, stitch, and save one tall picture.</summary>
    /// <remarks>
    /// <see cref="ScrollCaptureSession.RunAsync"/> does the scrolling and stitching; this saves
    /// the result through the same path as any other capture, as a scroll capture, with the
    /// frame count and the stop reason in its metadata.
    /// 撮影と継ぎ合わせはセッションが持ち、ここは結果を正しい場所へ送るだけにする。
    /// </remarks>
    private async Task ScrollCaptureAsync(Rect32 rect, SourceWindow? source)
    {
        var virt = ScreenCapture.VirtualScreen();
        // Clamped first, then checked. A selection partly off-screen can fall below 32×64 only
        // after clamping.
        rect = RegionMath.ClampTo(rect, virt);
        if (rect.Width < 32 || rect.Height < 64)
        {
            Notify("スクロールして撮影できません",
                "範囲が小さすぎます（幅32px・高さ64px以上で選んでください）。", warning: true);
            return;
        }

        var result = await ScrollCaptureSession.RunAsync(rect);
        // A null result ends quietly, with no balloon.
        if (result is null) return;
        var sw = Stopwatch.StartNew();

        // Scroll captures never remember their region. The grab time is zero because the frames
        // were taken by the session.
        if ((await StoreCaptureAsync(result.Image, rect, CaptureKind.Scroll, CaptureMode.Scroll.ToString(),
                source, sw, TimeSpan.Zero, new StoreOptions(
                    Services.Settings.CopyToClipboard, true, false,
                    ExtraMeta: new Dictionary<string, object?>
                    {
                        ["frames"] = result.Frames,
                        ["stop"] = result.StopReason,
                    }, AllowAutoOcr: true))).Row is not null)
        {
            AppLog.Info("scroll", $"保存 {result.Image.Width}x{result.Image.Height} frames={result.Frames}");
        }
        // This balloon is shown even when the library write failed. The stop reason is appended as
        // it is.
        Notify("スクロールして撮影しました",
            $"{result.Image.Width} × {result.Image.Height} px（{result.Frames} 枚をつなぎました）。" +
            result.StopReason, warning: false);
    }

    /// <summary>A fixed region: freeze the screen and save the crop, no question asked.</summary>
    private async Task CaptureFixedAsync(Rect32 rect, CaptureKind kind)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await CaptureCoreAsync(null, rect, kind, CaptureMode.Region, null);
        }
        catch (Exception ex)
        {
            AppLog.Error("capture", "撮影に失敗しました（定型範囲）", ex);
            Notify("撮影できませんでした", ex.Message, warning: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Freeze-then-crop. <paramref name="frozen"/> is null for a fixed region or a repeat.</summary>
    private async Task CaptureCoreAsync(
        FrozenScreen? frozen, Rect32 rect, CaptureKind kind, CaptureMode mode, SourceWindow? source,
        Stopwatch? sw = null)
    {
        sw ??= Stopwatch.StartNew();
        var settings = Services.Settings;

        // A chosen region survives a screen unplug only partially. Never crash.
        var virt = ScreenCapture.VirtualScreen();
        // For example, a remembered rect at x=3000 after the second monitor is unplugged, leaving
        // a virtual screen 1920 wide, clamps to empty.
        rect = RegionMath.ClampTo(rect, virt);
        if (rect.IsEmpty)
        {
            Notify("撮影できませんでした", "範囲が画面の外です（画面の構成が変わった可能性があります）。", warning: true);
            return;
        }
        // For a fixed region / repeat (no overlay), record the foreground at capture time.
        if (frozen is null && settings.RecordSourceWindow) source = ScreenCapture.Foreground();

        // Crop from the frozen bitmap when the overlay ran (so the menu / hover / cursor & magnifier
        // visible at overlay time come through as they were); otherwise grab.
        // 重ね表示の時は、凍らせた画面をそのまま切る（操作中の見え方がそのまま写る）。それ以外は撮る。
        var pixels = frozen?.Crop(rect) ?? ScreenCapture.Grab(rect, settings.IncludeCursor);
        // Only Region and Window captures are remembered. A full-screen capture leaves the
        // previous "last region" in place.
        await StoreCaptureAsync(pixels, rect, kind, mode.ToString(), source, sw, sw.Elapsed,
            new StoreOptions(
                settings.CopyToClipboard, ShowAfterCapture: true,
                RememberRegion: kind is CaptureKind.Region or CaptureKind.Window));
    }

    /// <summary>
    /// The capture's back half: save (off the UI thread), clipboard, library rows, OCR, and the
    /// pop-up - shared by a freeze, a scroll, and an editor's re-capture. Returns the new row and
    /// the save result; the row is null when the library write failed.
    /// </summary>
    internal async Task<(CaptureRow? Row, SaveResult Save)> StoreCaptureAsync(
        PixelBuffer px, Rect32 rect, CaptureKind kind, string modeName,
        SourceWindow? source, Stopwatch sw, TimeSpan grabbed, StoreOptions options)
    {
        var settings = Services.Settings;
        // An explicit classification wins over the one-shot confidential flag.
        var classification = options.Classification
            ?? (_nextConfidential ? Classification.Confidential : Classification.Normal);
        var now = DateTimeOffset.Now;

        // Save (and fallback on first failure) runs off the UI thread.
        // 保存は UI スレッドの外で。失敗したら置き場を変えて保存し、使った場所を返す。
        var saveTask = Task.Run(() => Services.Saver.Save(new SaveRequest(
            px, kind, ProjectRef.Unclassified, classification, now)));

        // The clipboard follows the policy for this classification.
        var copied = false;
        var clipSw = Stopwatch.StartNew();
        // With copying off, SetImage is never called. On failure, copied stays false, so the
        // pop-up does not claim the picture was copied.
        try { copied = options.CopyToClipboard && ClipboardService.SetImage(px, ClipboardPolicy.For(settings, classification)); }
        catch (Exception ex) { AppLog.Warn("clipboard", "コピーに失敗: " + ex.GetType().Name + " " + ex.Message); }
        var clipMs = clipSw.Elapsed.TotalMilliseconds;

        // The scale is metadata: the pixel size alone does not tell at which display scale the
        // picture was taken.
        // 倍率も残す。
        double scale = 1.0;
        try
        {
            var monitors = ScreenCapture.Monitors();
            // Scale comes from the monitor under the centre of the rect. For example,
            // (100,200,800,600) gives the point (500,500). It stays 1.0 when the lookup fails.
            scale = RegionMath.MonitorAt(
                new PointI(rect.X + rect.Width / 2, rect.Y + rect.Height / 2), monitors).Scale;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            AppLog.Warn("capture", "モニタの倍率を取得できませんでした: " + ex.Message);
        }

        // The one-shot flag is consumed only when the caller did not fix the classification. It is
        // cleared before the await below, so only this capture uses it, and the menu is rebuilt to
        // drop the check mark.
        if (_nextConfidential && options.Classification is null)
        {
            _nextConfidential = false;
            RefreshTrayMenu();
        }

        var save = await saveTask;

        // Library write. A failure here must never lose the file, which is already safe.
        var dbSw = Stopwatch.StartNew();
        var root = Services.RootFor(classification);
        var fields = new Dictionary<string, object?>
        {
            ["method"] = "gdi",
            ["mode"] = modeName,
            ["rect"] = new[] { rect.X, rect.Y, rect.Width, rect.Height },
            ["scale"] = scale,
            ["cursor"] = settings.IncludeCursor,
            ["fallback_reason"] = save.FallbackReason is null ? null : AppLog.Mask(save.FallbackReason),
            ["fallback_path"] = save.IsFallback ? save.FinalPath : null,
        };
        // The caller's own keys (frames, stop …) override anything they share.
        if (options.ExtraMeta is not null)
            foreach (var (k, v) in options.ExtraMeta) fields[k] = v;
        var meta = JsonSerializer.Serialize(fields);
        var recordSource = settings.RecordSourceWindow;
        // A null id means the library write failed. The file is kept, but there is then no row: no
        // auto OCR, no editor, and no Edit/Hide actions on the pop-up.
        var capId = Services.Library.WriteResult(db =>
        {
            var id = db.Register(new RegisterCapture(
                save.Id, now, kind,
                Services.Device.DeviceId, Services.UnclassifiedProjectId,
                classification,
                px.Width, px.Height,
                save.IsFallback ? 0 : root.RootId, save.RelativeDirectory, save.FileName.ToString(),
                save.Size, save.Sha256, save.IsFallback, meta,
                save.LastWriteUtc,
                Title: string.IsNullOrWhiteSpace(options.Title) ? null : options.Title,
                SourceApp: recordSource && !string.IsNullOrEmpty(source?.ProcessName) ? source!.ProcessName : null,
                SourceTitle: recordSource && !string.IsNullOrEmpty(source?.Title) ? source!.Title : null,
                DpiScale: scale));
            // The tag is added in the same write as the capture, keyed by its new id.
            if (!string.IsNullOrEmpty(options.Tag)) db.AddTag([id], options.Tag, now);
            return id;
        });
        var dbMs = dbSw.Elapsed.TotalMilliseconds;

        // The region is remembered even when the library write failed.
        if (options.RememberRegion)
            Services.UpdateSettings(s => s with { LastRegion = rect.ToRegion() });

        // One greppable line per capture, with every number that tells where the time went.
        // 測定値は 1 行に全部。
        AppLog.Perf("capture", sw.Elapsed.TotalMilliseconds,
            $"{kind} {px.Width}x{px.Height} grab={grabbed.TotalMilliseconds:F0} " +
            $"save={save.Timings.Total.TotalMilliseconds:F0} clip={clipMs:F0} db={dbMs:F0} " +
            $"fallback={save.IsFallback} dbok={(capId is null ? "失敗" : "ok")}");
        AppLog.Memory("capture");

        // The row is re-read after the write, so the editor and OCR see the stored Cid and
        // CurrentVersion.
        var row = capId is { } cidv ? Services.Library.Read(db => db.Get(cidv)) : null;

        // OCR runs in the background from pixels still in hand; the result is saved as-is and
        // never edited.
        if (row is not null && settings.AutoOcr && options.AllowAutoOcr)
            _ = AutoOcrAsync(row, px);

        // When no pop-up was asked for, one still appears if the file went to the fallback place.
        if (!options.ShowAfterCapture)
        {
            if (save.IsFallback) ShowSavedToast(px, save, copied, row, rect);
            return (row, save);
        }

        // OpenEditor needs a row. Without one it falls to the default and shows the pop-up
        // instead. Silent still shows the pop-up when the file went to the fallback place.
        switch (settings.AfterCapture)
        {
            case AfterCaptureAction.OpenEditor when row is not null:
                OpenEditor(row, null);
                break;
            case AfterCaptureAction.Silent when save.IsFallback:
                ShowSavedToast(px, save, copied, row, rect);
                break;
            case AfterCaptureAction.Silent:
                break;
            default:
                ShowSavedToast(px, save, copied, row, rect);
                break;
        }
        return (row, save);
    }

    private void ShowSavedToast(
        PixelBuffer px, SaveResult save, bool copied, CaptureRow? row, Rect32 rect)
    {
        using var bmp = ImageConvert.ToBitmap(px);
        // Only the full-size bitmap is disposed. The thumbnail is handed to the pop-up.
        var thumb = ImageConvert.Thumbnail(bmp, 240);

        var humanTitle = save.IsFallback ? "一時的な場所に保存しました" : "保存しました";
        var humanDetail = save.IsFallback
            ? "保存先が使えないため、一時的な場所（" + Services.Paths.Fallback + "）に保存しました。設定 → 保存先 を確認してください。"
            : $"{px.Width} × {px.Height}" + (copied ? "\u3000クリップボードにもコピーしました" : "");

        var actions = new List<ToastAction>();
        if (row is not null)
        {
            actions.Add(new ToastAction("\uE70F", "編集", () => OpenEditor(row, null)));
            actions.Add(new ToastAction("\uEA18", "隠す", () => OpenEditorToHide(row)));
        }
        actions.Add(new ToastAction("\uE838", "場所", () => Shell.Reveal(save.FinalPath)));

        // OCR findings are written only into the pop-up for this Cid. A null Cid (no row) matches
        // no finding.
        _toastCid = row?.Cid;
        PreviewToast.Show(thumb, humanTitle, humanDetail, save.IsFallback, save.FinalPath,
            row is null ? null : () => OpenEditor(row, null), actions,
            Services.Settings.PreviewSeconds, new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
    }

    private static async Task<bool> CountdownAsync(int seconds)
    {
        var tcs = new TaskCompletionSource<bool>();
        var dlg = new CountdownForm(seconds);
        // The result is taken when the form closes, and is true only for an OK close. The form is
        // disposed after the await.
        dlg.FormClosed += (_, _) => tcs.TrySetResult(dlg.DialogResult == DialogResult.OK);
        dlg.Show();
        var ok = await tcs.Task;
        dlg.Dispose();
        // Give the countdown form time to be fully gone before the overlay opens, so it cannot bleed into the shot.
        await Task.Delay(60);
        return ok;
    }

    private async Task ReadTextAsync(PixelBuffer px, Rect32 rect)
    {
        if (!OcrService.IsAvailable)
        {
            Notify("文字を読み取れません",
                "Windows に OCR の言語が入っていません（設定 → 時刻と言語 → 言語と地域 → 日本語 → 言語のオプション）。",
                warning: true);
            return;
        }

        var result = await OcrService.RecognizeAsync(px);
        if (result is null || result.Text.Length == 0)
        {
            Notify("文字が見つかりませんでした", "範囲を広げるか、文字の大きい部分で試してください。", warning: true);
            return;
        }

        ClipboardService.SetText(result.Text);
        AppLog.Perf("ocr", result.Elapsed.TotalMilliseconds, $"{px.Width}x{px.Height} chars={result.Text.Length}");

        using var bmp = ImageConvert.ToBitmap(px);
        var thumb = ImageConvert.Thumbnail(bmp, 240);
        // Trim also removes a trailing \r when the text uses \r\n line ends.
        var firstLine = result.Text.Split('\n')[0].Trim();
        PreviewToast.Show(thumb, "文字をコピーしました",
            $"{result.Text.Length} 文字：{firstLine}", false, null, null,
            [new("\uE8E9", "全文を見る", () => new TextResultDialog("読み取った文字", result.Text,
                "端末内で読み取りました。修正してからコピーできます。").Show())],
            // At least 6 seconds, to leave time to read the line.
            Math.Max(6, Services.Settings.PreviewSeconds),
            new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
    }

    /// <summary>Saves under the exact version being read.</summary>
    private async Task AutoOcrAsync(CaptureRow row, PixelBuffer px)
    {
        try
        {
            if (!OcrService.IsAvailable) return;
            var result = await OcrService.RecognizeAsync(px);
            // An empty result is not saved here, unlike RunOcrAsync, which saves whatever text
            // comes back.
            if (result is null || result.Text.Length == 0) return;

            // Stored against the version the row had when it was read.
            Services.Library.Write(db =>
                db.SaveOcr(row.Cid, row.CurrentVersion, result.Language, "Windows.Media.Ocr",
                    result.Text, result.WordsJson, DateTimeOffset.Now));

            // A finding appears on the pop-up only while it still shows this capture.
            // 見えているポップアップだけに出す。
            var layout = OcrLayout.Parse(result.WordsJson);
            var findings = SensitiveTextDetector.Find(layout, Services.Settings.SensitiveSearch());
            if (findings.Count > 0 && _toastCid == row.Cid)
            {
                var kinds = string.Join("・", findings
                    .Select(f => f.Kind.Label()).Distinct().Take(2));
                PreviewToast.UpdateDetail($"個人情報の候補 {findings.Count} 件（{kinds}）。［隠す］で確かめられます",
                    warning: true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or COMException)
        {
            AppLog.Warn("ocr", "自動OCRに失敗: " + ex.GetType().Name);
        }
    }

    /// <summary>文字を読み取る: one row or a selection. Reads from the saved file.</summary>
    public async Task RunOcrAsync(IReadOnlyList<CaptureRow> rows, IWin32Window? owner)
    {
        if (!OcrService.IsAvailable)
        {
            MessageBox.Show(owner,
                "この Windows には文字認識（OCR）の言語が入っていません。" +
                "\n設定 → 時刻と言語 → 言語と地域 で「日本語」の言語オプションから OCR を追加してください。",
                "文字を読み取る", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var done = 0;
        string? lastText = null;
        foreach (var row in rows)
        {
            // The saved image, or the fallback copy when there is none.
            var path = row.ImagePath ?? EditorForm.FallbackPath(row);
            // Rows with no file on disk are skipped without a message, and are not counted in
            // done.
            if (path is null || !File.Exists(path)) continue;

            try
            {
                var result = await OcrService.RecognizeAsync(ImageConvert.Load(path));
                // An empty text is still saved and counted.
                if (result is null) continue;

                Services.Library.Write(db => db.SaveOcr(
                    row.Cid, row.CurrentVersion, result.Language, "Windows.Media.Ocr",
                    result.Text, result.WordsJson, DateTimeOffset.Now));
                lastText = result.Text;
                done++;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or COMException)
            {
                AppLog.Warn("ocr", "読み取りに失敗: " + ex.GetType().Name);
            }
        }

        // A single row whose read failed falls to the count message, which then reports 0.
        if (rows.Count == 1 && lastText is not null)
        {
            using var dlg = new TextResultDialog("読み取った文字", lastText,
                "端末内で読み取りました。修正してからコピーできます。この文字は検索にも使われます。");
            dlg.ShowDialog(owner);
        }
        else
        {
            MessageBox.Show(owner, $"{done} 件の文字を読み取りました。検索できるようになりました。",
                "文字を読み取る", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // ---- Forms ---------------------------------------------------------------

    public void ShowLibrary(long? focusCid = null)
    {
        if (_library is null || _library.IsDisposed)
        {
            _library = new LibraryForm(this);
            _library.FormClosed += (_, _) => _library = null;
            _library.Show();
        }
        // Restored first, because Activate alone leaves a minimized window minimized.
        if (_library.WindowState == FormWindowState.Minimized) _library.WindowState = FormWindowState.Normal;
        _library.Activate();
        if (focusCid is { } cid) _library.FocusCapture(cid);
    }

    public void OpenEditor(CaptureRow row, IWin32Window? owner) => OpenEditorCore(row, owner);

    /// <summary>Open the editor and switch straight to the private-data tool (the toast's ［隠す］).</summary>
    public void OpenEditorToHide(CaptureRow row) =>
        OpenEditorCore(row, null)?.StartHidePersonalInfo();

    private EditorForm? OpenEditorCore(CaptureRow row, IWin32Window? owner)
    {
        // Only one editor per capture. Its Tag holds the Cid, and an existing one is brought
        // forward instead of opening another.
        foreach (var f in Application.OpenForms.OfType<EditorForm>())
            if (f.Tag is long cid && cid == row.Cid) { f.Activate(); return f; }

        // Re-read so the editor opens on the stored row. If the read gives nothing, the passed row
        // is used.
        var fresh = Services.Library.Read(db => db.Get(row.Cid)) ?? row;
        var form = EditorForm.Open(Services, fresh, owner);
        // Open can return null. OpenEditorToHide then does nothing.
        if (form is not null) form.Tag = fresh.Cid;
        return form;
    }

    public void ShowSettings(IWin32Window? owner)
    {
        if (_settingsForm is null || _settingsForm.IsDisposed)
        {
            _settingsForm = new SettingsForm(this);
            _settingsForm.FormClosed += (_, _) => _settingsForm = null;
            _settingsForm.Show();
        }
        _settingsForm.Activate();
    }

    /// <summary>PDF・AI用資料 の入口（複数選択・全画面表示・設定済みのライブラリリストから）。</summary>
    public void ExportMany(IReadOnlyList<CaptureRow> rows, IWin32Window? owner) =>
        ExportDialog.Run(this, rows, owner);

    public void BuildGuide(IReadOnlyList<CaptureRow> rows, IWin32Window? owner) =>
        GuideDialog.Run(this, rows, owner);

    /// <summary>Delivered by <see cref="Program"/> when a second copy is started with args.</summary>
    public void HandleCommandLine(string[] args)
    {
        // Posted to the UI context, since the captures and forms started here must run there.
        _ui.Post(_ =>
        {
            // Only the verb is lowercased, and the second word is compared case-insensitively.
            // --capture with no or an unknown second word takes a region. No arguments at all open
            // the library.
            var verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (verb)
            {
                case "--capture" when args.Length > 1 && string.Equals(args[1], "full", StringComparison.OrdinalIgnoreCase):
                    _ = CaptureAsync(CaptureMode.FullScreen);
                    break;
                case "--capture" when args.Length > 1 && string.Equals(args[1], "all", StringComparison.OrdinalIgnoreCase):
                    _ = CaptureAsync(CaptureMode.AllScreens);
                    break;
                case "--capture" when args.Length > 1 && string.Equals(args[1], "window", StringComparison.OrdinalIgnoreCase):
                    _ = CaptureAsync(CaptureMode.Window);
                    break;
                case "--capture" when args.Length > 1 && string.Equals(args[1], "last", StringComparison.OrdinalIgnoreCase):
                    _ = CaptureAsync(CaptureMode.LastRegion);
                    break;
                case "--capture" when args.Length > 1 && string.Equals(args[1], "delayed", StringComparison.OrdinalIgnoreCase):
                    _ = CaptureAsync(CaptureMode.Delayed);
                    break;
                case "--capture" when args.Length > 1 && string.Equals(args[1], "text", StringComparison.OrdinalIgnoreCase):
                    _ = CaptureAsync(CaptureMode.TextOnly);
                    break;
                case "--capture" when args.Length > 1 && string.Equals(args[1], "scroll", StringComparison.OrdinalIgnoreCase):
                    _ = CaptureAsync(CaptureMode.Scroll);
                    break;
                case "--capture":
                    _ = CaptureAsync(CaptureMode.Region);
                    break;
                case "--settings":
                    ShowSettings(null);
                    break;
                case "--steps":
                    _ = ToggleStepRecordingAsync();
                    break;
                case "--exit":
                    AppLog.Info("app", "--exit で終了");
                    ExitThread();
                    break;
                // Accepted and ignored, so an already-running copy does not open the library.
                case "--background":
                    break;
                default:
                    ShowLibrary();
                    break;
            }
        }, null);
    }

    /// <summary>Tray balloon. (Toast notifications need a package identity; a balloon does not.)</summary>
    public void Notify(string title, string text, bool warning)
    {
        _tray.BalloonTipTitle = title;
        // Cut to 250 characters. The balloon is asked to stay 6 s.
        _tray.BalloonTipText = text.Length > 250 ? text[..250] : text;
        _tray.BalloonTipIcon = warning ? ToolTipIcon.Warning : ToolTipIcon.Info;
        _tray.ShowBalloonTip(6000);
        AppLog.Info("notify", title);
    }

    protected override void ExitThreadCore()
    {
        // ① Closing an editor can veto when a save is still in flight. Ask them all first and
        //    stay alive until they have closed - never exit around an unsaved edit.
        // ① 保存中の編集があれば消えないように、全部に話して待つ。
        foreach (var ed in Application.OpenForms.OfType<EditorForm>().ToList())
            ed.Close();
        // A Close can be vetoed, so the editors still open are counted again.
        var stillOpen = Application.OpenForms.OfType<EditorForm>().ToList();
        if (stillOpen.Count > 0)
        {
            // The wait starts only when every remaining editor is closing after a save. If one
            // vetoed outright, exit returns here with no retry, and Capture keeps running.
            if (!_exitWaitingForEditors
                && stillOpen.All(e => e.ClosingAfterSave))
            {
                // They accepted the close and are saving in the background - re-attempt once the
                // last one is gone, and accept the user's veto if one of them abandons the close.
                // 閉じるのを許可して保存中のものがあったら、消えた時点で終了を再試行する。
                _exitWaitingForEditors = true;
                foreach (var ed in stillOpen)
                {
                    ed.FormClosed += (_, _) =>
                    {
                        // These handlers stay attached after an abandon or a retry. The flag makes
                        // any later firing do nothing.
                        if (!_exitWaitingForEditors) return;
                        // The closing editor can still be listed in OpenForms during its own
                        // FormClosed, so it is excluded. Exit is retried only when it was the last
                        // editor.
                        if (Application.OpenForms.OfType<EditorForm>().Any(x => !x.IsDisposed && x != ed)) return;
                        _exitWaitingForEditors = false;
                        // Posted so that ExitThread runs after this FormClosed has finished, not
                        // inside it.
                        _ui.Post(_ => ExitThread(), null);
                    };
                    ed.CloseAbandoned += (_, _) =>
                    {
                        if (!_exitWaitingForEditors) return;
                        // Resetting the flag lets a later exit request start a fresh wait.
                        _exitWaitingForEditors = false;
                        Notify("終了を取りやめました",
                            "保存できなかった編集があるため、Capture は動いたままです。", warning: true);
                    };
                }
            }
            return;
        }

        // ② A step recording in progress is stopped; its pending saves get up to 20 seconds
        //    before the exit goes on.
        var rec = StepRecorder.Busy;
        if (rec is not null)
        {
            rec.Abort();
            // The wait happens only once. When the posted retry re-enters, _exitWaitingForSteps is
            // already set, so exit goes on whether or not the saves finished or the 20 s ran out.
            if (!rec.SavesDone && !_exitWaitingForSteps)
            {
                _exitWaitingForSteps = true;
                // The continuation runs on the thread pool, so the retry is posted back to the UI
                // context.
                rec.WaitForSavesAsync(TimeSpan.FromSeconds(20)).ContinueWith(_ =>
                    _ui.Post(_ => ExitThread(), null), TaskScheduler.Default);
                return;
            }
        }

        // The library window is closed first so that it keeps its placement.
        _library?.Close();
        // Hidden before disposal so the icon leaves the tray, then hotkeys and services are
        // released before the base exit.
        _tray.Visible = false;
        _tray.Dispose();
        Hotkeys?.Dispose();
        Services.Dispose();
        AppLog.Info("app", "終了");
        base.ExitThreadCore();
    }

    /// <summary>
    /// The defaults allow auto OCR, pick neither a title nor a tag, and leave the classification to
    /// the one-shot flag.
    /// </summary>
    internal sealed record StoreOptions(
        bool CopyToClipboard, bool ShowAfterCapture, bool RememberRegion,
        string? Title = null, string? Tag = null, IReadOnlyDictionary<string, object?>? ExtraMeta = null,
        bool AllowAutoOcr = true, Classification? Classification = null);
}
