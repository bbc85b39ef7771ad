/*
 * Builds a step-by-step guide from chosen capture records. The user orders the steps, edits each
 * heading and description beside a preview, picks Word, PowerPoint, Excel or HTML, and saves. Each
 * row is wrapped in a StepDraft held in _steps, which the list box mirrors, and edits flow back
 * into the selected draft through TextChanged handlers. Pressing create first runs the pre-share
 * check, which reads or produces OCR words for each image's current version and asks ShareCheck
 * about personal-data or classification issues. Only after that does Create ask for a path,
 * re-encode every image as PNG and call the chosen builder.
 */
using System.Windows.Forms;
using Capture.App.Core;
using Capture.Data;
using Capture.Imaging;
using Capture.Workflow;

namespace Capture.App.UI;

/// <summary>
/// 記録から「手順書」を組む。選んだ記録の順序を決め、見出しと説明を添え、
/// Word・PowerPoint・Excel・HTML のファイルとして書き出す（画像は注釈を入れた最新の版を使う）。
/// </summary>
internal sealed class GuideDialog : ThemedDialog
{
    private readonly AppController _app;
    /// <summary>
    /// Export order lives here, and _list.Items must stay in the same order because handlers index
    /// both collections with the same SelectedIndex.
    /// </summary>
    private readonly List<StepDraft> _steps;
    private readonly ListBox _list = new() { Width = 260, Height = 360, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _docTitle = new() { Width = 640, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _stepTitle = new() { Width = 370, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _caption = new()
    {
        Width = 370,
        Height = 140,
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.FixedSingle,
    };
    private readonly PreviewBox _preview = new() { Width = 370, Height = 170 };
    private readonly RadioButton _docx = new() { Text = "Word（手順書）", AutoSize = true, Checked = true };
    private readonly RadioButton _pptx = new() { Text = "PowerPoint（1手順1枚）", AutoSize = true };
    private readonly RadioButton _xlsx = new() { Text = "Excel（証跡・台帳）", AutoSize = true };
    private readonly RadioButton _html = new() { Text = "HTML（1ファイル）", AutoSize = true };
    private readonly CheckBox _sheetPerItem = new()
    {
        Text = "Excel は1件ごとにシートを分ける（台帳のシートから各シートへ移れます）",
        AutoSize = true,
        Margin = new Padding(0, 6, 0, 0),
    };
    /// <summary>
    /// True while LoadCurrent fills the text boxes, so their TextChanged handlers do not write a
    /// draft's own values back into it.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only while the pre-share check runs, so MoveStep and RemoveCurrent do nothing during
    /// that await.
    /// </summary>
    private bool _creating;

    private GuideDialog(AppController app, IReadOnlyList<CaptureRow> rows, string? docTitle, bool keepOrder) : base("手順書・資料を作る")
    {
        _app = app;
        // Without keepOrder the rows are sorted by CreatedAt ascending, so the oldest capture
        // becomes step 1; with it, the caller's order is kept.
        _steps = (keepOrder ? rows.AsEnumerable() : rows.OrderBy(r => r.CreatedAt))
            .Select(r => new StepDraft(r)).ToList();

        _docTitle.Text = docTitle ?? $"操作手順（{DateTime.Now:yyyy年M月d日}）";
        Body.Controls.Add(new ThemedLabel { Text = "手順書のタイトル" });
        Body.Controls.Add(_docTitle);

        // 左＝手順の一覧（順序）、右＝選んでいる手順の見出し・説明・見本。
        var side = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        side.Controls.Add(new ThemedLabel { Text = "手順（上から順に並びます）" });
        side.Controls.Add(_list);
        var arrows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Margin = new Padding(6, 24, 6, 0) };
        var up = new FlatButton { Text = "上へ", Icon = "\uE70E", Size = new Size(88, 34), Margin = new Padding(0, 0, 0, 6) };
        var down = new FlatButton { Text = "下へ", Icon = "\uE70D", Size = new Size(88, 34), Margin = new Padding(0, 0, 0, 6) };
        var drop = new FlatButton { Text = "外す", Icon = "\uE8BB", Size = new Size(88, 34), Kind = ButtonKind.Danger };
        up.Click += (_, _) => MoveStep(-1);
        down.Click += (_, _) => MoveStep(1);
        drop.Click += (_, _) => RemoveCurrent();
        arrows.Controls.AddRange([up, down, drop]);

        var editor = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        editor.Controls.Add(_preview);
        editor.Controls.Add(new ThemedLabel { Text = "見出し", Margin = new Padding(0, 8, 0, 2) });
        editor.Controls.Add(_stepTitle);
        editor.Controls.Add(new ThemedLabel { Text = "説明（操作の内容・注意点など）", Margin = new Padding(0, 8, 0, 2) });
        editor.Controls.Add(_caption);

        var middle = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        middle.Controls.Add(side, 0, 0);
        middle.Controls.Add(arrows, 1, 0);
        middle.Controls.Add(editor, 2, 0);
        Body.Controls.Add(middle);

        var formats = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
        formats.Controls.AddRange(
        [
            new ThemedLabel { Text = "形式：", Margin = new Padding(0, 4, 8, 0) },
            _docx, _pptx, _xlsx, _html,
        ]);
        Body.Controls.Add(formats);
        Body.Controls.Add(_sheetPerItem);
        _sheetPerItem.Enabled = false;
        // CheckedChanged also fires when another radio button clears _xlsx, so the per-sheet
        // option is enabled only while Excel is selected.
        _xlsx.CheckedChanged += (_, _) => _sheetPerItem.Enabled = _xlsx.Checked;

        Body.Controls.Add(new ThemedLabel
        {
            Text = "画像は注釈を入れた最新の版を使います。Excel には撮影日時と、原本の SHA-256（ファイルが変わっていないかの確認用）も入ります。作ったファイルは選んだ場所にだけ保存され、外部へは送信しません。",
            Muted = true,
            Font = Theme.Caption,
            MaximumSize = new Size(640, 0),
        });

        AddButton("キャンセル", DialogResult.Cancel, ButtonKind.Secondary);
        // DialogResult.None keeps the button from closing the dialog; Create closes it itself only
        // after a successful save.
        var create = AddButton("作成", DialogResult.None, ButtonKind.Primary);
        create.Icon = "\uE8A5";
        create.Click += async (_, _) => await CreateAsync();

        foreach (var s in _steps) _list.Items.Add(s);
        _list.SelectedIndexChanged += (_, _) => LoadCurrent();
        _app.Services.Thumbnails.Ready += OnThumbnailReady;
        // Unsubscribing on close stops the shared thumbnail service from calling into a closed
        // dialog.
        FormClosed += (_, _) => _app.Services.Thumbnails.Ready -= OnThumbnailReady;
        _stepTitle.TextChanged += (_, _) =>
        {
            if (_loading) return;
            var current = Current;
            if (current is null) return;
            current.Title = _stepTitle.Text;
            // Assigning the same object back to its slot makes the ListBox read ToString again, so
            // the entry shows the edited heading right away.
            _list.Items[_list.SelectedIndex] = current;
        };
        _caption.TextChanged += (_, _) =>
        {
            if (_loading) return;
            var current = Current;
            if (current is not null) current.Caption = _caption.Text;
        };
        // Selecting the first entry raises SelectedIndexChanged, which runs LoadCurrent to fill
        // the editor.
        if (_steps.Count > 0) _list.SelectedIndex = 0;
    }

    private StepDraft? Current => _list.SelectedItem as StepDraft;

    /// <summary>
    /// サムネイルができたら、今の手順のものなら描き直す。
    /// </summary>
    private void OnThumbnailReady(string key)
    {
        var current = Current;
        // Thumbnails for other rows are ignored; only the row shown in the preview is redrawn.
        if (current is not null && ThumbnailCache.KeyOf(current.Row) == key) _preview.Invalidate();
    }

    private void LoadCurrent()
    {
        var current = Current;
        if (current is null) return;
        _loading = true;
        _stepTitle.Text = current.Title;
        _caption.Text = current.Caption;
        var row = current.Row;
        var fallback = row.ImagePath ?? EditorForm.FallbackPath(row);
        // Source is a delegate, so each repaint asks the cache again and can pick up a thumbnail
        // that was not ready at first.
        _preview.Source = () => _app.Services.Thumbnails.Get(row, fallback);
        _loading = false;
    }

    /// <summary>
    /// dir is -1 for up and +1 for down; the selected step swaps with its neighbour, and the list
    /// is rebuilt from _steps. For example, i = 0 with dir = -1 gives j = -1, so nothing moves.
    /// </summary>
    private void MoveStep(int dir)
    {
        var i = _list.SelectedIndex;
        var j = i + dir;
        if (_creating || i < 0 || j < 0 || j >= _steps.Count) return;
        (_steps[i], _steps[j]) = (_steps[j], _steps[i]);
        _list.Items.Clear();
        foreach (var s in _steps) _list.Items.Add(s);
        _list.SelectedIndex = j;
    }

    private void RemoveCurrent()
    {
        var i = _list.SelectedIndex;
        // The last remaining step cannot be removed, so the guide never ends up empty.
        if (_creating || i < 0 || _steps.Count <= 1) return;
        _steps.RemoveAt(i);
        _list.Items.RemoveAt(i);
        // Selection stays at the same index, or moves to the new last entry. For example, removing
        // index 2 of 3 leaves 2 steps, and Math.Min(2, 1) selects index 1.
        _list.SelectedIndex = Math.Min(i, _steps.Count - 1);
    }

    private async Task CreateAsync()
    {
        // _creating blocks a second click, and moving or removing steps, while the check awaits.
        // It is cleared before the save dialog, so a cancelled save lets the user try again.
        if (_creating) return;
        _creating = true;
        try
        {
            if (!await ConfirmBeforeSharingAsync()) return;
        }
        finally { _creating = false; }
        // The dialog may have been closed while the check awaited.
        if (IsDisposed) return;
        Create();
    }

    private void Create()
    {
        // A blank or all-space title falls back to the default, and the same value names both the
        // document and the suggested file.
        var title = _docTitle.Text.Trim().Length > 0 ? _docTitle.Text.Trim() : "操作手順";
        // Word is the default when none of the other three buttons is checked.
        var ext = _pptx.Checked ? ".pptx" : _xlsx.Checked ? ".xlsx" : _html.Checked ? ".html" : ".docx";
        using var dialog = new SaveFileDialog
        {
            Title = "保存先",
            FileName = ExportNaming.Sanitize(title) + ext,
            Filter = _pptx.Checked
                ? "PowerPoint (*.pptx)|*.pptx"
                : _xlsx.Checked
                    ? "Excel ブック (*.xlsx)|*.xlsx"
                    : _html.Checked ? "HTML (*.html)|*.html" : "Word 文書 (*.docx)|*.docx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            UseWaitCursor = true;
            var built = new List<GuideStep>();
            // Excel 向けには、手順ごとに撮影日時・元のアプリ・原本のファイル名と SHA-256 も積む。
            var evidence = new List<EvidenceItem>();
            foreach (var s in _steps)
            {
                var path = s.Row.ImagePath ?? EditorForm.FallbackPath(s.Row);
                // Steps whose image file is missing are skipped without notice, so the output can
                // hold fewer steps than the list.
                if (path is null || !File.Exists(path)) continue;
                var buffer = ImageConvert.Load(path);
                byte[] png;
                // Every image is re-encoded as PNG whatever its stored format, and the size comes
                // from the loaded buffer.
                using (var bmp = ImageConvert.ToBitmap(buffer))
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    png = ms.ToArray();
                }
                built.Add(new GuideStep(s.Title, s.Caption, png, buffer.Width, buffer.Height));
                if (!_xlsx.Checked) continue;
                var original = _app.Services.Library.Read(db => db.GetOriginal(s.Row.Cid));
                // The hash is lowercase hex, or an empty string when the library has no original
                // for this record.
                var hash = original is null ? "" : Convert.ToHexString(original.Sha256).ToLowerInvariant();
                // built.Count numbers the evidence rows by exported steps only, so numbers stay
                // consecutive when steps are skipped.
                evidence.Add(new EvidenceItem(built.Count, s.Row.CreatedAt.LocalDateTime, s.Title, s.Caption,
                    s.Row.SourceApp ?? "", original?.FileName ?? s.Row.FileName ?? "", hash, png, buffer.Width, buffer.Height, ""));
            }
            var created = DateTime.Now;
            var outputPath = dialog.FileName;
            if (_pptx.Checked) File.WriteAllBytes(outputPath, SlideDeckBuilder.BuildPptx(title, built, created));
            else if (_xlsx.Checked) File.WriteAllBytes(outputPath, EvidenceWorkbook.Build(title, evidence, created, _sheetPerItem.Checked ? EvidenceLayout.SheetPerItem : EvidenceLayout.Single));
            else if (_html.Checked) File.WriteAllText(outputPath, GuideBuilder.BuildHtml(title, built, created), new System.Text.UTF8Encoding(false));
            else File.WriteAllBytes(outputPath, GuideBuilder.BuildDocx(title, built, created));
            AppLog.Info("guide", $"作成 {ext} steps={built.Count}");
            // The dialog closes before the saved file is revealed, so the owner regains control
            // first.
            DialogResult = DialogResult.OK;
            Close();
            Shell.Reveal(outputPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException)
        {
            // Only I/O, access, argument, memory and external (GDI+) errors reach this message
            // box, and the dialog stays open so the user can retry.
            MessageBox.Show(this, "作成できませんでした: " + ex.Message, "手順書", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs whether saving succeeded, failed or threw.
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// 作成の直前に、個人情報の候補や「機密」の画像が含まれていないかを確かめる。
    /// 文字を読み取れていない画像は、確かめられなかったものとして数え、その旨を知らせる。
    /// </summary>
    private async Task<bool> ConfirmBeforeSharingAsync()
    {
        var services = _app.Services;
        UseWaitCursor = true;
        var items = new List<ShareItem>();
        try
        {
            for (var i = 0; i < _steps.Count; i++)
            {
                var s = _steps[i];
                var found = services.Library.Read(db => db.GetOcrWords(s.Row.Cid));
                // Stored OCR words count only when they belong to the row's current version;
                // results from an earlier version are not used.
                var current = found is { Version: var v } && v == s.Row.CurrentVersion;
                string? json = current ? found!.Value.WordsJson : null;
                // 今の版の読み取り結果がないときは、ここで読み取って保存する。
                // 読めなかったものは「読めていない」として数える。
                if (!current && OcrService.IsAvailable)
                {
                    var path = s.Row.ImagePath ?? EditorForm.FallbackPath(s.Row);
                    if (path is not null && File.Exists(path))
                    {
                        try
                        {
                            // The image is loaded on the thread pool so the dialog stays
                            // responsive during the check.
                            var buffer = await Task.Run(() => ImageConvert.Load(path));
                            var outcome = await OcrService.RecognizeAsync(buffer);
                            // If the dialog closed during recognition, the check stops and
                            // creation does not continue.
                            if (IsDisposed) return false;
                            // A result is saved even when recognition returns nothing, with engine
                            // "none" and empty text, so a later check finds a current entry and
                            // does not recognize the image again.
                            services.Library.Write(db => db.SaveOcr(s.Row.Cid, s.Row.CurrentVersion,
                                outcome?.Language, outcome is null ? "none" : "Windows.Media.Ocr",
                                outcome?.Text ?? "", outcome?.WordsJson, DateTimeOffset.Now), notify: false);
                            // A null outcome becomes an empty word list, so the image counts as
                            // read with no words rather than unread.
                            json = outcome?.WordsJson ?? "[]";
                            current = true;
                        }
                        catch (Exception ex)
                        {
                            // Only the exception type is logged; current stays false, so this
                            // image is counted as not read.
                            AppLog.Warn("guide", "確認のための読み取りに失敗: " + ex.GetType().Name);
                        }
                    }
                }
                // The number is the 1-based position in _steps, which can differ from Create's
                // numbering when steps are skipped there.
                items.Add(new ShareItem(i + 1, s.Title, s.Row.Classification, current, json));
            }
        }
        finally
        {
            // Controls cannot be touched once the dialog is disposed.
            if (!IsDisposed) UseWaitCursor = false;
        }
        var check = ShareCheck.Evaluate(items, services.Settings.SensitiveSearch());
        AppLog.Info("guide", $"渡す前の確認 issues={check.Issues.Count} unread={check.NotRead}");
        // The user is asked only when ShareCheck found issues or some image could not be read.
        if (!check.HasIssues && check.NotRead == 0) return true;
        // When both apply, the message about issues is shown rather than the one about unread
        // images.
        var topics = (check.HasIssues
            ? "渡す前に確かめてください。次の画像に、個人情報の候補か機密の画像があります。"
            : "渡す前の確認：文字を読み取れなかった画像があり、個人情報が写っていないかを"
              + "自動では確かめられませんでした。目で確かめてください。");
        // The default button is No, so pressing Enter stops creation.
        var answer = MessageBox.Show(this,
            $"{topics}\n\n{check.Summary(8)}\n\n" +
            "［はい］このまま作る\u3000［いいえ］やめて確かめる（エディタの［個人情報を隠す］）",
            "渡す前の確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        return answer == DialogResult.Yes;
    }

    /// <param name="bringToFront">
    /// 表示したときに最前面に持って来る。タスクバーにも出す。
    /// </param>
    public static void Run(AppController app, IReadOnlyList<CaptureRow> rows, IWin32Window? owner,
        string? docTitle = null, bool keepOrder = false, bool bringToFront = false)
    {
        // With no rows, no dialog is shown.
        if (rows.Count == 0) return;
        using var dialog = new GuideDialog(app, rows, docTitle, keepOrder);
        if (bringToFront)
        {
            dialog.ShowInTaskbar = true;
            // Setting TopMost and then clearing it brings the dialog to the front once without
            // leaving it always on top.
            dialog.Shown += (_, _) =>
            {
                dialog.TopMost = true;
                dialog.Activate();
                dialog.TopMost = false;
            };
        }
        dialog.ShowDialog(owner);
    }

    /// <summary>手順ごとの、文書に入る題・説明と元の記録。</summary>
    private sealed class StepDraft
    {
        public StepDraft(CaptureRow row)
        {
            Row = row;
            // 書き出し用の題を付ける（記録の題そのものは変えない）。
            Title = CaptureTitles.ForExport(row.Title, row.Kind);
            // The description starts empty; only the heading is filled in from the record.
            Caption = "";
        }
        public CaptureRow Row { get; }
        public string Title { get; set; }
        public string Caption { get; set; }
        /// <summary>
        /// The ListBox shows this text, so it always displays the current heading.
        /// </summary>
        public override string ToString() => Title;
    }
}
