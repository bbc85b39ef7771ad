/*
 * Shows the capture library as a filterable grid with a scope list, filters, a command bar and a
 * details pane, and runs the user's actions on the selected rows. Every filter change goes through
 * Reload, which builds one LibraryQuery from the search box, kind, period, edited-only and tag
 * controls plus the current scope. It fills the grid, then refreshes the tag list, the command
 * states and the details. Actions write through Write, and the grid then refreshes through
 * OnLibraryChanged rather than from the action itself. The command bar is rebuilt on every scope
 * change, because the trash has its own command set.
 */
using Capture.App.Core;
using Capture.Data;
using Capture.Domain;
using Capture.Workflow;

namespace Capture.App.UI;

/// <summary>
/// ライブラリ（撮ったものの一覧）。日付ごとのタイル・一覧、検索、すべて・スター付き・ゴミ箱と絞り込み、
/// 開く・スター・名前・タグ・ゴミ箱・ファイルのコピー、詳細の欄。窓の位置と大きさは設定に残す。
/// </summary>
internal sealed class LibraryForm : Form
{
    /// <summary>一覧の操作。Single は 1 件だけ選んでいるとき、Writes は DB に書けるときだけ使える。</summary>
    sealed record Command(string Text, string Icon, Action Run, bool Single = false, bool Writes = false, bool NeedsSelection = true, ButtonKind Kind = ButtonKind.Ghost);

    /// <summary>
    /// Index-aligned with the _kind combo items. The leading null means no kind filter, so index 0
    /// gives an empty Kinds list in Reload.
    /// </summary>
    static readonly CaptureKind?[] KindChoices = [null, CaptureKind.Region, CaptureKind.Full, CaptureKind.Window, CaptureKind.Scroll];
    /// <summary>
    /// Index-aligned with the _period combo. Days counts today: 7 gives From = Today.AddDays(1 -
    /// 7), midnight six days ago; 1 gives today's midnight; 0 leaves From null, so there is no
    /// lower bound.
    /// </summary>
    static readonly (string Text, int Days)[] PeriodChoices = [("すべての期間", 0), ("今日", 1), ("過去 7 日間", 7), ("過去 30 日間", 30)];

    readonly AppController _app;
    readonly ThumbnailGrid _grid;
    readonly TextBox _search = new() { Width = 320, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "検索" };
    readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    readonly ComboBox _period = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    readonly CheckBox _editedOnly = new() { Text = "編集したものだけ", AutoSize = true, Margin = new Padding(0, 6, 0, 6) };
    readonly ListBox _tags = new() { Width = 170, Height = 180, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
    /// <summary>
    /// One entry per scope button, with null for All. SelectScope checks the button whose scope
    /// matches.
    /// </summary>
    readonly List<(LibraryScope? Scope, FlatButton Button)> _scopes = [];
    readonly FlowLayoutPanel _commandBar = new() { Dock = DockStyle.Top, Height = 46, WrapContents = false, Padding = new Padding(10, 6, 10, 4), BackColor = Color.Transparent };
    readonly ThemedLabel _banner = new() { Dock = DockStyle.Top, AutoSize = false, Height = 34, Danger = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 12, 0), Visible = false };
    readonly ThemedLabel _status = new() { Dock = DockStyle.Fill, AutoSize = false, Muted = true, TextAlign = ContentAlignment.MiddleLeft };
    readonly SurfacePanel _detailsPane = new() { Dock = DockStyle.Right, Width = 280, BorderLeft = true, Padding = new Padding(14) };
    readonly PreviewBox _preview = new() { Size = new Size(250, 160), Margin = new Padding(0, 0, 0, 10) };
    readonly ThemedLabel _detailTitle = new() { MaximumSize = new Size(250, 0), Margin = new Padding(0, 0, 0, 6) };
    readonly ThemedLabel _detailInfo = new() { Muted = true, MaximumSize = new Size(250, 0), Margin = new Padding(0, 0, 0, 10) };
    readonly FlowLayoutPanel _detailTags = new() { AutoSize = true, MaximumSize = new Size(250, 0), BackColor = Color.Transparent, Margin = Padding.Empty };
    readonly FlatButton _detailsToggle = new() { Text = "詳細", Icon = "\uE8A0", Kind = ButtonKind.Ghost, Size = new Size(84, 36) };
    /// <summary>
    /// Debounces the search box: each keystroke restarts this 300 ms timer, and only its tick calls
    /// Reload.
    /// </summary>
    readonly System.Windows.Forms.Timer _searchDelay = new() { Interval = 300 };
    readonly ToolTip _tips = new();
    /// <summary>
    /// Checked once in the constructor. Reload uses it to decide whether long terms go to full-text
    /// matching or every term becomes a LIKE pattern.
    /// </summary>
    readonly bool _hasFts;
    readonly Command[] _normalCommands, _trashCommands;
    /// <summary>
    /// null is the All scope. Trash also swaps in _trashCommands through CurrentCommands.
    /// </summary>
    LibraryScope? _scope;
    /// <summary>
    /// Set only by the tag list's selection handler. null means no tag filter.
    /// </summary>
    string? _tag;
    /// <summary>直前の操作の結果。状態の行に、範囲を替えるまで出す。</summary>
    string? _notice;

    public LibraryForm(AppController app)
    {
        _app = app;
        _grid = new ThumbnailGrid(Services.Thumbnails) { Dock = DockStyle.Fill };
        _hasFts = Services.Library.Read(db => db.GetSqliteInfo().HasFts5, false);
        // Order matters: BuildCommandBar turns the first six into buttons and puts the rest under
        // the More menu. The lambdas read Selection when they run, not when they are built.
        _normalCommands =
        [
            new("開く", "\uE70F", () => Open(Selection[0]), Single: true),
            new("スター", "\uE734", () => ToggleStar(Selection), Writes: true),
            new("名前を変更", "\uE8AC", Rename, Single: true, Writes: true),
            new("タグを付ける", "\uE8EC", AddTag, Writes: true),
            new("ファイルをコピー", "\uE8C8", CopyFiles),
            new("ゴミ箱へ移す", "\uE74D", MoveToTrash, Writes: true),
            new("文字を読み取る", "\uE8E9", () => _ = _app.RunOcrAsync(Selection, this), Writes: true),
            new("書き出し…", "\uEDE1", () => _app.ExportMany(Selection, this)),
            new("手順書・資料を作る…", "\uE8A5", () => _app.BuildGuide(Selection, this)),
            new("保存場所を表示", "\uE838", RevealFile, Single: true),
        ];
        // Used in the Trash scope in place of the normal commands. Empty Trash needs no selection,
        // only rows in the grid (see CanRun).
        _trashCommands =
        [
            new("元に戻す", "\uE7A7", Restore, Writes: true),
            new("完全に削除", "\uE74D", () => Purge(Selection), Writes: true, Kind: ButtonKind.Danger),
            new("ゴミ箱を空にする", "\uE894", EmptyTrash, Writes: true, NeedsSelection: false),
        ];

        // The controls built between Dpi.BeginDesign and Dpi.EndDesign form the initial layout.
        // The command bar buttons and tag chips created later call Dpi.ScaleNew themselves.
        Dpi.BeginDesign(this);
        Text = "ライブラリ — Capture";
        Font = Theme.Body;
        Icon = Program.AppIcon;
        KeyPreview = true;
        Size = new Size(1200, 760);
        MinimumSize = new Size(800, 480);
        StartPosition = FormStartPosition.CenterScreen;
        BuildUi();
        Dpi.EndDesign(this);
        Dpi.FitToWorkingArea(this);
        // Runs after FitToWorkingArea, so a saved placement that still lands on a screen overrides
        // the default size and centring.
        RestorePlacement();

        _grid.SelectionChanged += (_, _) => UpdateSelection();
        _grid.ItemActivated += Open;
        _grid.StarToggled += row => ToggleStar([row]);
        // The Delete request follows the scope: in the trash it purges after a confirmation,
        // elsewhere it moves the selection to the trash.
        _grid.DeleteRequested += (_, _) => { if (_scope == LibraryScope.Trash) Purge(Selection); else MoveToTrash(); };
        // The context menu uses the current scope's commands and appears only when at least one
        // row is selected.
        _grid.ContextRequested += p => { if (Selection.Count > 0) MenuOf(CurrentCommands).Show(_grid, p); };
        _search.TextChanged += (_, _) => { _searchDelay.Stop(); _searchDelay.Start(); };
        // Stopping first makes the tick fire once per pause in typing.
        _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); Reload(); };
        _kind.SelectedIndexChanged += (_, _) => Reload();
        _period.SelectedIndexChanged += (_, _) => Reload();
        _editedOnly.CheckedChanged += (_, _) => Reload();
        // Index 0 is the All tags row, so both it and no selection (-1) mean no tag. Reload runs
        // only when the tag name actually changes.
        _tags.SelectedIndexChanged += (_, _) =>
        {
            var tag = _tags.SelectedIndex > 0 ? ((TagItem)_tags.SelectedItem!).Name : null;
            if (tag != _tag) { _tag = tag; Reload(); }
        };
        Services.Library.Changed += OnLibraryChanged;
        Services.Thumbnails.Ready += OnThumbnailReady;
        _app.HotkeysChanged += OnHotkeysChanged;
        ResizeEnd += (_, _) => SavePlacement();
        FormClosing += (_, _) => SavePlacement();
        // Detaches from the services' events so they stop reaching a closed form. The timer and
        // tooltip are not in Controls, so they are disposed here.
        FormClosed += (_, _) =>
        {
            Services.Library.Changed -= OnLibraryChanged;
            Services.Thumbnails.Ready -= OnThumbnailReady;
            _app.HotkeysChanged -= OnHotkeysChanged;
            _searchDelay.Dispose();
            _tips.Dispose();
        };

        // The first load uses the All scope. SelectScope builds the command bar before its Reload.
        SelectScope(null);
        Theme.Apply(this);
    }

    AppServices Services => _app.Services;
    IReadOnlyList<CaptureRow> Selection => _grid.SelectedRows;
    Command[] CurrentCommands => _scope == LibraryScope.Trash ? _trashCommands : _normalCommands;

    /// <summary>そのキャプチャを選んで見せる。今の絞り込みで見えなければ、絞り込みを外す。</summary>
    public void FocusCapture(long cid)
    {
        // Filters are reset only when the capture is not among the loaded rows. Each reset raises
        // its control's change handler. SelectScope then picks Trash if the row is deleted; a row
        // that cannot be read gives the All scope.
        if (!_grid.Items.Any(r => r.Cid == cid))
        {
            var row = Services.Library.Read(db => db.Get(cid));
            _search.Text = "";
            _kind.SelectedIndex = _period.SelectedIndex = _tags.SelectedIndex = 0;
            _editedOnly.Checked = false;
            SelectScope(row?.DeletedAt is null ? null : LibraryScope.Trash);
        }
        _grid.SelectCid(cid);
        _grid.Focus();
    }

    // ---- 組み立て ------------------------------------------------------------

    void BuildUi()
    {
        var top = new SurfacePanel { Dock = DockStyle.Top, Height = 58, BorderBottom = true, Padding = new Padding(12, 10, 12, 10) };
        var newCapture = new FlatButton { Text = "新規キャプチャ", Icon = "\uE722", Kind = ButtonKind.Primary, Size = new Size(150, 36), Margin = new Padding(0, 0, 16, 0) };
        // Opens the controller's capture menu just below the button.
        newCapture.Click += (_, _) => _app.BuildCaptureMenu().Show(newCapture, new Point(0, newCapture.Height));
        var left = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.Transparent };
        left.Controls.AddRange([newCapture, new ThemedLabel { Text = "検索", Margin = new Padding(0, 9, 6, 0) }, _search]);
        _search.Margin = new Padding(0, 6, 0, 0);
        var right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
        var view = new FlatButton { Text = "一覧", Icon = "\uE8FD", Kind = ButtonKind.Ghost, Size = new Size(84, 36) };
        view.Click += (_, _) =>
        {
            // Toggles between tile and list. The button then names the view it would switch to.
            _grid.View = _grid.View == GridView.Tile ? GridView.List : GridView.Tile;
            (view.Text, view.Icon) = _grid.View == GridView.Tile ? ("一覧", "\uE8FD") : ("タイル", "\uE80A");
        };
        _detailsToggle.Click += (_, _) => ShowDetails(!_detailsPane.Visible);
        var settings = new FlatButton { Text = "設定", Icon = "\uE713", Kind = ButtonKind.Ghost, Size = new Size(84, 36) };
        settings.Click += (_, _) => _app.ShowSettings(this);
        right.Controls.AddRange([view, _detailsToggle, settings]);
        top.Controls.Add(left);
        top.Controls.Add(right);

        var nav = new SurfacePanel { Dock = DockStyle.Left, Width = 200, Fill = SurfacePanel.Tone.Alt, BorderRight = true, Padding = new Padding(12, 12, 8, 12) };
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent };
        foreach (var (scope, text, icon) in new (LibraryScope?, string, string)[] { (null, "すべて", "\uE8B9"), (LibraryScope.Starred, "スター付き", "\uE734"), (LibraryScope.Trash, "ゴミ箱", "\uE74D") })
        {
            var b = new FlatButton { Text = text, Icon = icon, Kind = ButtonKind.Ghost, Size = new Size(174, 38), ContentAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 0, 2) };
            b.Click += (_, _) => SelectScope(scope);
            _scopes.Add((scope, b));
            stack.Controls.Add(b);
        }
        stack.Controls.Add(new ThemedLabel { Text = "絞り込み", Font = Theme.BodyBold, Margin = new Padding(2, 16, 0, 6) });
        // Labels are built in KindChoices order, so the combo index maps straight back to a kind
        // in Reload.
        _kind.Items.AddRange([.. KindChoices.Select(k => k is { } kind ? CaptureTitles.KindLabel(kind) : "すべての種類")]);
        _period.Items.AddRange([.. PeriodChoices.Select(p => p.Text)]);
        // Runs before the constructor attaches the change handlers, so this selection triggers no
        // Reload.
        _kind.SelectedIndex = _period.SelectedIndex = 0;
        _kind.Margin = _period.Margin = new Padding(0, 0, 0, 6);
        stack.Controls.AddRange([_kind, _period, _editedOnly, new ThemedLabel { Text = "タグ", Font = Theme.BodyBold, Margin = new Padding(2, 12, 0, 6) }, _tags]);
        nav.Controls.Add(stack);

        var details = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent };
        _detailTitle.Font = Theme.BodyBold;
        _detailInfo.Font = Theme.Caption;
        details.Controls.AddRange([_preview, _detailTitle, _detailInfo, _detailTags]);
        _detailsPane.Controls.Add(details);
        // The pane's starting visibility comes from settings; ShowDetails writes it back.
        _detailsPane.Visible = Services.Settings.LibraryDetailsVisible;
        _detailsToggle.Checked = _detailsPane.Visible;

        var statusBar = new SurfacePanel { Dock = DockStyle.Bottom, Height = 30, BorderTop = true, Padding = new Padding(12, 0, 12, 0) };
        statusBar.Controls.Add(_status);
        // The banner appears only when the library reports a reason it is unavailable.
        _banner.Text = Services.Library.UnavailableReason ?? "";
        _banner.Visible = _banner.Text.Length > 0;

        // 後から足したものほど内側（Fill の一覧が最後に残りを取る）。
        Controls.Add(_grid);
        Controls.Add(_commandBar);
        Controls.Add(_detailsPane);
        Controls.Add(nav);
        Controls.Add(_banner);
        Controls.Add(top);
        Controls.Add(statusBar);
    }

    ContextMenuStrip MenuOf(IEnumerable<Command> commands)
    {
        // Each item's Enabled is computed once, from CanRun at the moment the menu is built.
        var menu = new ContextMenuStrip { Font = Theme.Body };
        foreach (var c in commands)
            menu.Items.Add(new ToolStripMenuItem(c.Text, null, (_, _) => c.Run()) { Enabled = CanRun(c) });
        // Disposal is posted to the message queue rather than done inside Closed, so the menu is
        // not torn down while its own event is still running.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        return menu;
    }

    /// <summary>一覧の上の操作の列。ゴミ箱では戻す・消すだけ。多いものは［その他］にまとめる。</summary>
    void BuildCommandBar()
    {
        // Disposing each old button also removes it from the panel before the new ones are added.
        foreach (var c in _commandBar.Controls.Cast<Control>().ToList()) c.Dispose();
        // In normal scopes, six of the ten commands become buttons and the remaining four go to
        // the More menu. In the trash, all three commands become buttons and no More button is
        // added.
        var shown = _scope == LibraryScope.Trash ? _trashCommands : _normalCommands.Take(6).ToArray();
        foreach (var c in shown)
        {
            // Tag keeps the Command, so UpdateSelection can re-run CanRun on each button.
            var b = new FlatButton { Text = c.Text, Icon = c.Icon, Kind = c.Kind, AutoSize = true, Height = 34, Margin = new Padding(0, 0, 4, 0), Tag = c, Enabled = CanRun(c) };
            b.Click += (_, _) => c.Run();
            _commandBar.Controls.Add(b);
        }
        if (_scope != LibraryScope.Trash)
        {
            var more = new FlatButton { Text = "その他", Icon = "\uE712", Kind = ButtonKind.Ghost, AutoSize = true, Height = 34, Margin = new Padding(0, 0, 4, 0) };
            more.Click += (_, _) => MenuOf(_normalCommands.Skip(6)).Show(more, new Point(0, more.Height));
            _commandBar.Controls.Add(more);
        }
        foreach (Control c in _commandBar.Controls) Dpi.ScaleNew(c, this);
        Theme.Apply(_commandBar);
    }

    /// <summary>
    /// Example: Rename (Single, Writes) is enabled only with exactly one row selected and the
    /// library available. Empty Trash (NeedsSelection false) needs only one row in the grid,
    /// selected or not.
    /// </summary>
    bool CanRun(Command c) =>
        (c.NeedsSelection ? Selection.Count > 0 : _grid.Items.Count > 0) && (!c.Single || Selection.Count == 1) && (!c.Writes || Services.Library.IsAvailable);

    // ---- 一覧 ---------------------------------------------------------------

    void SelectScope(LibraryScope? scope)
    {
        _scope = scope;
        // Clearing _notice here ends a notice's stay on the status line. The bar is rebuilt before
        // Reload, so UpdateSelection sets the new buttons' enabled state.
        _notice = null;
        foreach (var (s, b) in _scopes) b.Checked = s == scope;
        BuildCommandBar();
        Reload();
    }

    void Reload()
    {
        var q = SearchQuery.Parse(_search.Text);
        // Math.Max maps a combo with no selection (-1) to its first choice.
        int days = PeriodChoices[Math.Max(0, _period.SelectedIndex)].Days;
        var kind = KindChoices[Math.Max(0, _kind.SelectedIndex)];
        // EditedOnly is null rather than false when unchecked, so the query does not filter on it.
        // An empty Kinds list likewise means every kind.
        var query = new LibraryQuery
        {
            Scope = _scope,
            // 3 文字以上は全文検索、短い語は部分一致（全文検索がなければ全部を部分一致で）。
            FtsMatch = _hasFts ? q.ToFtsMatch() : null,
            LikePatterns = [.. (_hasFts ? q.ShortTerms : q.Terms).Select(SearchQuery.ToLikePattern)],
            Kinds = kind is { } k ? [k] : [],
            EditedOnly = _editedOnly.Checked ? true : null,
            From = days == 0 ? null : new DateTimeOffset(DateTime.Today.AddDays(1 - days)),
            Tag = _tag,
        };
        // If the read fails, the grid gets an empty array. Items are set before the tag list and
        // selection refresh, so UpdateSelection counts the new rows.
        _grid.SetItems(Services.Library.Read(db => db.Query(query), Array.Empty<CaptureRow>()));
        ReloadTags();
        UpdateSelection();
    }

    /// <summary>
    /// ToString supplies the shown text, with its count. The All row's empty Name is never read,
    /// because index 0 maps to null in the handler.
    /// </summary>
    sealed record TagItem(string Name, string Text) { public override string ToString() => Text; }

    void ReloadTags()
    {
        var tags = Services.Library.Read(db => db.ListTags(), []);
        // BeginUpdate and EndUpdate hold off redrawing while the list is cleared and refilled.
        _tags.BeginUpdate();
        _tags.Items.Clear();
        _tags.Items.Add(new TagItem("", "すべてのタグ"));
        foreach (var (name, count) in tags) _tags.Items.Add(new TagItem(name, $"{name}（{count}）"));
        // 絞り込み中のタグが消えたら、絞り込みも外れる（次の Reload で）。
        var index = _tag is null ? 0 : tags.ToList().FindIndex(t => t.Name == _tag) + 1;
        // The index is offset by one for the All row. A tag at position 2 of the list gets index
        // 3; a tag that no longer exists gives -1 + 1 = 0.
        _tags.SelectedIndex = index;
        _tags.EndUpdate();
    }

    void UpdateSelection()
    {
        // Re-evaluates every command button against the new selection and library state.
        foreach (var b in _commandBar.Controls.OfType<FlatButton>())
            if (b.Tag is Command c) b.Enabled = CanRun(c);
        var sel = Selection;
        // The hotkey hint is added only when the capture action has a key label.
        var hint = _app.KeyLabelFor(HotkeyAction.Capture) is { Length: > 0 } key ? $"　　{key} で撮影できます" : "";
        _status.Text = $"{_grid.Items.Count} 件" + (sel.Count > 0 ? $"　{sel.Count} 件を選択中" : "") + (_notice is null ? hint : "　　" + _notice);
        UpdateDetails(sel);
    }

    void UpdateDetails(IReadOnlyList<CaptureRow> sel)
    {
        // Old tag chips are disposed on every call, including when no details are shown.
        foreach (var c in _detailTags.Controls.Cast<Control>().ToList()) c.Dispose();
        if (sel.Count != 1)
        {
            _preview.Source = null;
            _detailTitle.Text = sel.Count == 0 ? "選んだキャプチャの詳細がここに出ます" : $"{sel.Count} 件を選んでいます";
            _detailInfo.Text = "";
            return;
        }
        var row = sel[0];
        var path = row.ImagePath ?? EditorForm.FallbackPath(row);
        // The source is a lambda, so the thumbnail is asked for when the preview draws, not now.
        _preview.Source = () => Services.Thumbnails.Get(row, path);
        _detailTitle.Text = (row.IsStarred ? "★ " : "") + CaptureTitles.Display(row.Title, row.SourceTitle, row.Kind);
        // OfType<string> drops the null entries, so lines for a missing app or window, a first
        // version or a live row disappear without leaving blanks. The file line shows the location
        // for "ok", the temporary path for "fallback", and any other state as its raw text.
        _detailInfo.Text = string.Join("\n", new[]
        {
            $"撮影：{row.CreatedAt.LocalDateTime:yyyy/MM/dd HH:mm:ss}",
            $"種類：{CaptureTitles.KindLabel(row.Kind)}" + (row.Classification >= Classification.Confidential ? "（機密）" : ""),
            $"大きさ：{row.Width} × {row.Height} px　{SizeFormat.Bytes(row.Size)}",
            row.SourceApp is null ? null : $"アプリ：{row.SourceApp}",
            row.SourceTitle is null ? null : $"ウィンドウ：{row.SourceTitle}",
            row.CurrentVersion > 1 ? $"版：{row.CurrentVersion}（原本は残っています）" : null,
            row.DeletedAt is { } d ? $"ゴミ箱へ移した日時：{d.LocalDateTime:yyyy/MM/dd HH:mm}" : null,
            row.FileState == "ok" ? $"場所：{path}" : $"ファイル：{(row.FileState == "fallback" ? "一時保存 " + path : row.FileState)}",
        }.OfType<string>());

        var heading = new ThemedLabel { Text = "タグ", Font = Theme.BodyBold, Margin = new Padding(0, 4, 0, 4) };
        _detailTags.Controls.Add(heading);
        // The flow break puts the chips on the line after the heading.
        _detailTags.SetFlowBreak(heading, true);
        // Tag chips and the add button are disabled when the library is unavailable or the row is
        // in the trash.
        var canTag = Services.Library.IsAvailable && row.DeletedAt is null;
        foreach (var tag in Services.Library.Read(db => db.GetTags(row.Cid), []))
        {
            var chip = new FlatButton { Text = tag, Icon = "\uE711", AutoSize = true, Height = 28, Margin = new Padding(0, 0, 4, 4), Enabled = canTag };
            _tips.SetToolTip(chip, "このタグを外す");
            // Each chip removes its own tag. The chips are rebuilt after the resulting reload.
            chip.Click += (_, _) => Write(db => db.RemoveTag(row.Cid, tag, DateTimeOffset.Now));
            _detailTags.Controls.Add(chip);
        }
        var add = new FlatButton { Text = "タグを付ける", Icon = "\uE710", Kind = ButtonKind.Ghost, AutoSize = true, Height = 28, Margin = new Padding(0, 0, 4, 4), Enabled = canTag };
        add.Click += (_, _) => AddTag();
        _detailTags.Controls.Add(add);
        foreach (Control c in _detailTags.Controls) Dpi.ScaleNew(c, this);
        Theme.Apply(_detailTags);
    }

    void ShowDetails(bool visible)
    {
        _detailsPane.Visible = _detailsToggle.Checked = visible;
        // Persisted on every toggle, so the next window opens the same way.
        Services.UpdateSettings(s => s with { LibraryDetailsVisible = visible });
    }

    void OnLibraryChanged(object? sender, EventArgs e) => Reload();

    /// <summary>
    /// Any ready thumbnail repaints the preview; the key is not compared.
    /// </summary>
    void OnThumbnailReady(string key) => _preview.Invalidate();

    void OnHotkeysChanged(object? sender, EventArgs e) => UpdateSelection();

    // ---- 操作 ---------------------------------------------------------------

    /// <summary>DB に書く。書けなければ知らせる。書けたら Changed で一覧が新しくなる。</summary>
    bool Write(Action<LibraryDb> change)
    {
        // Returns true only when the library accepts the change; otherwise the user sees a warning
        // with the reason, if one is known.
        if (Services.Library.Write(change)) return true;
        MessageBox.Show(this, "ライブラリに書き込めませんでした。" + (Services.Library.UnavailableReason is { } why ? "\n\n" + why : ""),
            "ライブラリ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    void Notice(string text)
    {
        // Kept until the next SelectScope, through every reload in between.
        _notice = text;
        UpdateSelection();
    }

    static long[] Cids(IEnumerable<CaptureRow> rows) => [.. rows.Select(r => r.Cid)];

    void Open(CaptureRow row)
    {
        // Opening does nothing in the trash, so activating a trashed row has no effect.
        if (_scope == LibraryScope.Trash) return;
        _app.OpenEditor(row, this);
    }

    void ToggleStar(IReadOnlyList<CaptureRow> rows)
    {
        // 全部にスターがあれば外し、そうでなければ付ける。
        if (rows.Count == 0 || !Services.Library.IsAvailable) return;
        // Example: if two of three rows are starred, not all are, so all three get stars. If all
        // three are starred, all three lose them.
        var starred = !rows.All(r => r.IsStarred);
        Write(db => db.SetStarred(Cids(rows), starred, DateTimeOffset.Now));
    }

    void Rename()
    {
        var row = Selection[0];
        // Starts from the stored title, or from the display title when none is stored.
        var name = InputDialog.Ask(this, "名前を変更", "名前", row.Title ?? CaptureTitles.Display(row.Title, row.SourceTitle, row.Kind));
        // Cancel (null) and blank names leave the title unchanged.
        if (!string.IsNullOrWhiteSpace(name)) Write(db => db.SetTitle(row.Cid, name, DateTimeOffset.Now));
    }

    void AddTag()
    {
        var rows = Selection;
        if (rows.Count == 0) return;
        var name = InputDialog.Ask(this, "タグを付ける", rows.Count == 1 ? "タグ" : $"タグ（{rows.Count} 件に付けます）", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The 50-character limit is measured on the normalized form of the tag.
        if (LibraryDb.NormalizeTag(name!).Length > 50)
        {
            MessageBox.Show(this, "タグは50文字までです。", "タグを付ける", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Write(db => db.AddTag(Cids(rows), name!, DateTimeOffset.Now));
    }

    void CopyFiles()
    {
        // Each row gives its image path or its fallback path. Nulls and files that no longer exist
        // are dropped.
        var paths = Selection.Select(r => r.ImagePath ?? EditorForm.FallbackPath(r)).OfType<string>().Where(File.Exists).ToList();
        if (paths.Count == 0)
            MessageBox.Show(this, "コピーできるファイルがありません（移動・削除された可能性があります）。", "ファイルをコピー", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else if (ClipboardService.SetFiles(paths))
            Notice($"{paths.Count} 件のファイルをクリップボードにコピーしました");
    }

    void RevealFile()
    {
        var row = Selection[0];
        // Uses the same image-or-fallback path as CopyFiles and reveals it only if the file
        // exists.
        if ((row.ImagePath ?? EditorForm.FallbackPath(row)) is { } path && File.Exists(path)) Shell.Reveal(path);
        else MessageBox.Show(this, "画像のファイルが見つかりません（移動・削除された可能性があります）。", "保存場所を表示", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void MoveToTrash()
    {
        var rows = Selection;
        // Nothing happens with an empty selection or a read-only library; there is no
        // confirmation, because the move can be undone.
        if (rows.Count == 0 || !Services.Library.IsAvailable) return;
        if (Write(db => db.MoveToTrash(Cids(rows), DateTimeOffset.Now)))
            Notice($"{rows.Count} 件を Capture のゴミ箱へ移しました（後で元に戻せます）");
    }

    void Restore()
    {
        var rows = Selection;
        // The notice counts the rows that were selected, not the rows the database changed.
        if (Write(db => db.Restore(Cids(rows), DateTimeOffset.Now)))
            Notice($"{rows.Count} 件を元に戻しました");
    }

    /// <summary>
    /// Loads up to 100,000 trashed rows, regardless of the current filters, and hands them to
    /// Purge, which asks for confirmation.
    /// </summary>
    void EmptyTrash() => Purge(Services.Library.Read(db => db.Query(new LibraryQuery { Scope = LibraryScope.Trash, Limit = 100_000 }), []));

    /// <summary>完全に消す。DB の行を消してから、それが指していた画像と編集のファイルを消す。</summary>
    void Purge(IReadOnlyList<CaptureRow> rows)
    {
        if (rows.Count == 0 || !Services.Library.IsAvailable) return;
        // Button2 (Cancel) is the default, so pressing Enter does not confirm the deletion.
        if (MessageBox.Show(this, $"{rows.Count} 件を完全に削除します。画像のファイルも消え、元に戻せません。", "完全に削除",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        IReadOnlyList<string> paths = [];
        // paths is filled inside the write lambda. Files are deleted only after the rows are gone,
        // and a failed write returns before any file is touched.
        if (!Write(db => paths = db.Purge(Cids(rows), Services.Device.DeviceId, DateTimeOffset.Now))) return;
        int failed = 0;
        foreach (var path in paths)
        {
            // IO and permission failures are counted and logged by exception type only. Other
            // exception types are not caught here.
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed++; AppLog.Warn("library", "ファイルを消せませんでした: " + ex.GetType().Name); }
        }
        // Drops cached thumbnails for every purged row, whether or not its file was deleted.
        foreach (var row in rows) Services.Thumbnails.Invalidate(row);
        AppLog.Info("library", $"完全に削除 {rows.Count} 件 files={paths.Count} failed={failed}");
        Notice($"{rows.Count} 件を完全に削除しました" + (failed > 0 ? $"（消せなかったファイル {failed} 件）" : ""));
    }

    // ---- キー・位置 -----------------------------------------------------------

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            // Ctrl+F focuses the search box and selects its text, so typing replaces the old
            // query.
            case Keys.Control | Keys.F: _search.Focus(); _search.SelectAll(); return true;
            case Keys.F5: Reload(); return true;
            // F2 follows Rename's own rules (one row selected, library writable) and is off in the
            // trash.
            case Keys.F2 when Selection.Count == 1 && Services.Library.IsAvailable && _scope != LibraryScope.Trash: Rename(); return true;
            // Ctrl+C copies files only while the grid has focus, so Ctrl+C in the search box still
            // copies text.
            case Keys.Control | Keys.C when _grid.Focused: CopyFiles(); return true;
            // Escape clears a non-empty search box. Otherwise the key falls through to the base
            // handling.
            case Keys.Escape when _search.Focused && _search.Text.Length > 0: _search.Text = ""; return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void RestorePlacement()
    {
        // 前の位置が今のどの画面にも掛からなければ（画面の構成が変わったとき）、中央に出す。
        if (Services.Settings.LibraryWindow is not { } p) return;
        var bounds = new Rectangle(p.X, p.Y, p.Width, p.Height);
        // Leaves StartPosition as CenterScreen when the saved rectangle touches no screen's
        // working area.
        if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds))) return;
        StartPosition = FormStartPosition.Manual;
        // Bounds are set before maximizing, so the saved rectangle becomes the restore size.
        Bounds = bounds;
        if (p.Maximized) WindowState = FormWindowState.Maximized;
    }

    void SavePlacement()
    {
        // When the window is maximized or minimized, RestoreBounds holds the normal rectangle, so
        // the saved size is the one to restore to. A window saved while minimized records
        // Maximized as false.
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        Services.UpdateSettings(s => s with { LibraryWindow = new WindowPlacement(b.X, b.Y, b.Width, b.Height, WindowState == FormWindowState.Maximized) });
    }
}
