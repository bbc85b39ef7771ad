/*
 * In-process tests through AppHarness.Run with a _modals list: the harness closes each modal form
 * it sees and records its type name, and tests assert on those names. Store skips the capture UI
 * and hands a generated image to StoreCaptureAsync. The tests read private fields and call
 * protected handlers by reflection. They press FlatButtons by calling OnClick with the button's
 * text, and find controls with All, which walks every nested control.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Capture.App.Core;
using Capture.App.Native;
using Capture.App.UI;
using Capture.Data;
using Capture.Domain;
using Capture.Editing;
using Capture.Imaging;
using Capture.Workflow;
using Xunit;
using static Capture.Tests.App.AppHarness;

namespace Capture.Tests.App;

/// <summary>A15–A25：動いているアプリ（AppController とその画面）を、利用者が始めるとおりに通す。</summary>
public sealed class AppJobTests2 : IDisposable
{
    /// <summary>
    /// Used for every test here unless a test passes its own settings.
    /// </summary>
    static readonly AppSettings Quiet = new() { Hotkeys = [], FirstRunCompleted = true, PreviewSeconds = 30 };
    readonly string _dir = Path.Combine(Path.GetTempPath(), "capture-jobs2-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Filled by the harness's timer on the UI thread.
    /// </summary>
    readonly List<string> _modals = [];   // 開いたモーダルの画面の型名

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void A15_a_taken_hotkey_is_replaced_and_announced_and_its_press_starts_the_capture() => Run(async app =>
    {
        var wanted = new HotkeyGesture(KeyModifiers.Control | KeyModifiers.Shift, 0x76 /* F7 */);
        // Registers the same gesture first, so the app's own registration finds it taken; using
        // releases it when the test ends.
        using var other = new HotkeyManager();   // 先に取っている別のアプリ
        other.Apply(new Dictionary<HotkeyAction, HotkeyGesture> { [HotkeyAction.Capture] = wanted }, false);
        app.Services.UpdateSettings(s => s with { Hotkeys = new() { [HotkeyAction.Capture] = wanted.ToString() }, HotkeyFallback = true });

        var capture = app.ApplyHotkeys(notify: true).Single(r => r.Action == HotkeyAction.Capture);

        Assert.Equal(HotkeyOutcome.TakenByOther, capture.Outcome);
        var tray = (NotifyIcon)typeof(AppController).GetField("_tray", Any)!.GetValue(app)!;
        Assert.Contains($"{wanted} は他のアプリが使用中のため {capture.Active}", tray.BalloonTipText);
        // Presses the replacement key through X with xdotool, which takes the key names in lower
        // case.
        using (var key = Process.Start(new ProcessStartInfo("xdotool", $"key {capture.Active}".ToLowerInvariant()) { UseShellExecute = false }))
            key!.WaitForExit();
        // The overlay is modal, so the harness records it; its appearance shows the key press
        // started a capture.
        await Until(() => _modals.Contains(nameof(OverlayForm)));
    });

    [Fact]
    public void A16_A17_library_searches_titles_and_read_text_stars_trashes_and_restores() => Run(async app =>
    {
        // Only quote holds text, and only quote is read below, so the digits can match it alone.
        var quote = await Store(app, TextImage("お問い合わせ 03-1234-5678"), "見積書 A社");
        var bill = await Store(app, PixelBuffer.Create(40, 30), "請求書 B社");
        await app.RunOcrAsync([quote], null);   // ［文字を読み取る］
        app.ShowLibrary();
        var form = Application.OpenForms.OfType<LibraryForm>().Single();
        var grid = All(form).OfType<ThumbnailGrid>().Single();
        var search = All(form).OfType<TextBox>().Single(t => t.AccessibleName == "検索");
        // The grid's cids are sorted but the arguments are not, so they must be passed in
        // ascending order.
        Task Shows(params long[] cids) => Until(() => grid.Items.Select(r => r.Cid).OrderBy(c => c).SequenceEqual(cids));

        await Shows(quote.Cid, bill.Cid);
        grid.SelectCid(quote.Cid);   // 選んでいないタイルを右クリックすると、選択も詳細もそちらに替わる
        // Uses the private BoundsOf to press the middle of bill's tile.
        var tile = (Rectangle)typeof(ThumbnailGrid).GetMethod("BoundsOf", Any)!.Invoke(grid, [grid.Items.ToList().FindIndex(r => r.Cid == bill.Cid)])!;
        typeof(Control).GetMethod("OnMouseDown", Any)!.Invoke(grid, [new MouseEventArgs(MouseButtons.Right, 1, tile.X + tile.Width / 2, tile.Y + tile.Height / 2, 0)]);
        Assert.Contains(All(form).OfType<Label>(), l => l.Text.Contains("請求書 B社"));
        typeof(ToolStripManager).GetMethod("FireAppClicked", Any)!.Invoke(null, null);   // 出たメニューは、ほかの所のクリックと同じく閉じる

        search.Text = "5678";   // 読み取った文字（全文検索）
        await Shows(quote.Cid);
        search.Text = "請求";   // 題の短い語（部分一致）
        await Shows(bill.Cid);
        // Each triple is a command, whether bill still shows in the current view afterwards, and
        // the scope that shows it again: after the star it stays and Starred shows it; after the
        // trash it leaves and Trash shows it; after the restore it leaves Trash and All shows it.
        foreach (var (command, stays, scope) in new[] { ("スター", true, "スター付き"), ("ゴミ箱へ移す", false, "ゴミ箱"), ("元に戻す", false, "すべて") })
        {
            grid.SelectCid(bill.Cid);
            Click(form, command);
            await Shows(stays ? new[] { bill.Cid } : []);
            Click(form, scope);
            await Shows(bill.Cid);
        }
    });

    [Fact]
    public void A25_A22_auto_ocr_points_out_personal_information_and_hide_saves_it_blacked_out() => Run(async app =>
    {
        // showAfter opens the toast, and AutoOcr in this test's settings makes it name personal
        // information candidates.
        var row = await Store(app, TextImage("電話番号　03-1234-5678"), null, showAfter: true);
        Form Toast() => Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "ToastForm");
        await Until(() => All(Toast()).OfType<Label>().Any(l => l.Text.StartsWith("個人情報の候補")));
        Assert.Contains("03-1234-5678", app.Services.Library.Read(db => db.GetOcrText(row.Cid)));

        Click(Toast(), "隠す");   // 確かめる画面では、選んである候補のまま［塗りつぶす］
        var editor = Application.OpenForms.OfType<EditorForm>().Single();
        var canvas = All(editor).OfType<EditorCanvas>().Single();
        // The editor is ready to save once the redactions from the review are in its document.
        await Until(() => canvas.Doc.Items.OfType<RedactItem>().Any());
        Click(editor, "保存");
        // Version 2 exists after the save, and its OCR words are those of the blacked-out image.
        await Until(() => app.Services.Library.Read(db => db.GetOcrWords(row.Cid))?.Version == 2);

        var doc = app.Services.Library.Read(db => db.GetEditDoc(row.Cid, 2))!;
        Assert.Contains(EditDocumentJson.Deserialize(File.ReadAllBytes(doc.FullPath)).Items, i => i is RedactItem);
        // The current OCR text, read again from the redacted image, no longer holds the number.
        Assert.DoesNotContain("5678", app.Services.Library.Read(db => db.GetOcrText(row.Cid)));
    }, Quiet with { AutoOcr = true });

    [Fact]
    public void A23_settings_are_saved_hotkeys_reregistered_and_the_db_backed_up() => Run(async app =>
    {
        app.ShowSettings(null);
        var form = Application.OpenForms.OfType<SettingsForm>().Single();
        All(form).OfType<CheckBox>().Single(c => c.Text == "撮った画像をクリップボードにもコピーする").Checked = false;
        Click(form, "ホットキー");
        All(form).OfType<TextBox>().First(t => t.ReadOnly).Text = "Ctrl+Shift+F8";   // 最初の行が［範囲を指定して撮影］
        Click(form, "適用");
        Click(form, "詳細");
        Click(form, "今すぐバックアップを作る");

        // Read back from disk, so this proves the settings were saved, not just held in memory.
        var saved = SettingsStore.Load(app.Services.SettingsDirectory).Settings;
        Assert.Equal((false, "Ctrl+Shift+F8"), (saved.CopyToClipboard, saved.Hotkeys[HotkeyAction.Capture]));
        Assert.Equal("Ctrl+Shift+F8", app.Hotkeys.ActiveFor(HotkeyAction.Capture).ToString());
        // The manual backup left at least one file in the snapshots folder.
        Assert.NotEmpty(Directory.GetFiles(app.Services.SnapshotsDirectory));
        // Keeps the lambda asynchronous although it awaits nothing.
        await Task.CompletedTask;
    });

    [Fact]
    public void A24_each_click_is_saved_as_a_step_with_its_numbered_marker_and_the_guide_opens() => Run(async app =>
    {
        await app.ToggleStepRecordingAsync();
        // Reads the private static hook delegate so that clicks can be fed without real mouse
        // input.
        var hook = (Win32.LowLevelMouseProc)typeof(StepRecorder).GetField("HookCallback", Any)!.GetValue(null)!;
        // Unmanaged memory for the hook structure, reused for both points and freed after the
        // loop.
        var data = Marshal.AllocHGlobal(Marshal.SizeOf<Win32.MSLLHOOKSTRUCT>());
        foreach (var (x, y) in new[] { (40, 300), (400, 420) })   // フックのスレッドに届くのと同じ形で
        {
            Marshal.StructureToPtr(new Win32.MSLLHOOKSTRUCT { pt = new Win32.POINT { X = x, Y = y } }, data, false);
            // Called from a pool thread, not the UI thread; each point gets a button down followed
            // by a button up.
            await Task.Run(() => { hook(0, Win32.WM_LBUTTONDOWN, data); hook(0, Win32.WM_LBUTTONUP, data); });
        }
        Marshal.FreeHGlobal(data);
        await app.ToggleStepRecordingAsync();   // 完了

        var lib = app.Services.Library;
        // The recording is tagged with a name starting with this text.
        var tag = lib.Read(db => db.ListTags())!.Single(t => t.Name.StartsWith("手順の記録")).Name;
        var rows = lib.Read(db => db.Query(new LibraryQuery { Tag = tag }))!.OrderBy(r => r.Cid).ToList();
        Assert.Equal(2, rows.Count);
        foreach (var (row, n) in rows.Select((r, i) => (r, i + 1)))
        {
            Assert.Contains("クリックします", row.Title);   // 「手順 N」から説明に
            // Version 2 of each step holds the edit document with its numbered marker, so the
            // steps are numbered 1 and 2 in cid order.
            var marker = EditDocumentJson.Deserialize(File.ReadAllBytes(lib.Read(db => db.GetEditDoc(row.Cid, 2))!.FullPath));
            Assert.Equal(n, marker.Items.OfType<StepItem>().Single().Number);
        }
        // The guide opened as a modal dialog after recording finished, so the harness recorded it.
        Assert.Contains(nameof(GuideDialog), _modals);
    });

    void Run(Func<AppController, Task> job, AppSettings? settings = null) => AppHarness.Run(_dir, job, settings ?? Quiet, _modals);

    /// <summary>撮影の後半（保存・ライブラリ・自動 OCR・ポップアップ）。</summary>
    static async Task<CaptureRow> Store(AppController app, PixelBuffer px, string? title, bool showAfter = false)
        => (await app.StoreCaptureAsync(px, new Rect32(0, 0, px.Width, px.Height), CaptureKind.Region, "Region", null,
            Stopwatch.StartNew(), TimeSpan.Zero, new AppController.StoreOptions(false, showAfter, false, title))).Row!;

    /// <summary>
    /// Black text at 20 pixels on a white 420 by 60 image, drawn at 10, 18, for OCR to read.
    /// </summary>
    static PixelBuffer TextImage(string text)
    {
        using var bmp = new Bitmap(420, 60);
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font("IPAPGothic", 20, GraphicsUnit.Pixel))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.DrawString(text, font, Brushes.Black, 10, 18, StringFormat.GenericTypographic);
        }
        return ImageConvert.FromBitmap(bmp);
    }

    /// <summary>
    /// Depth-first, with each control ahead of its descendants.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>その文字のボタンを押す（押されたときと同じ OnClick）。</summary>
    static void Click(Control root, string text) => typeof(Control).GetMethod("OnClick", Any)!
        .Invoke(All(root).OfType<FlatButton>().Single(b => b.Text == text), [EventArgs.Empty]);
}
