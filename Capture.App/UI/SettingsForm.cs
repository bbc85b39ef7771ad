/*
 * Builds a settings window with a left column of tab buttons and a scrolling content panel on the
 * right. Clicking a tab goes through Select, which disposes the current page, creates a fresh
 * `_flow` panel and runs that page's Build method. The Build methods fill `_flow` through the
 * small helpers (Heading, Note, Check, Choice, Number, Button, Buttons), so the helpers are only
 * meaningful while a build is running. Most edit controls write back at once through Set, which
 * hands a record-copying lambda to `Services.UpdateSettings`; hotkey boxes are the exception and
 * are stored only when 適用 is pressed.
 */
using System.Diagnostics;
using Capture.App.Core;
using Capture.Data;
using Capture.Editing;
using Capture.Storage;
using Capture.Workflow;
using Microsoft.Data.Sqlite;

namespace Capture.App.UI;

/// <summary>設定を記憶して使う画面（一般・撮影・保存先・ホットキー・編集・プライバシー・詳細）。</summary>
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Supplies the services and the hotkey manager. Services below is read through it on every use
    /// rather than cached in a field.
    /// </summary>
    private readonly AppController _app;
    private AppServices Services => _app.Services;
    private readonly Panel _content;
    /// <summary>
    /// Maps each page key to its navigation button so Select can mark only the chosen one as
    /// checked.
    /// </summary>
    private readonly Dictionary<string, FlatButton> _tabs = [];

    public SettingsForm(AppController app)
    {
        _app = app;

        // The fixed sizes below apply to the window frame and navigation column; page contents
        // built later are scaled separately by `Dpi.ScaleNew` in Select.
        Dpi.BeginDesign(this);
        Text = "設定 — Capture";
        Font = Theme.Body;
        Size = new Size(900, 640);
        MinimumSize = new Size(760, 520);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Program.AppIcon;

        // Added before the navigation panel on purpose: WinForms docks in reverse z-order, so the
        // Fill panel added first is laid out last and takes whatever width the Left-docked
        // navigation leaves.
        _content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(28, 22, 28, 22) };
        Controls.Add(_content);

        var nav = new SurfacePanel { Dock = DockStyle.Left, Width = 210, Fill = SurfacePanel.Tone.Alt, BorderRight = true, Padding = new Padding(12, 18, 12, 12) };
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        stack.Controls.Add(new ThemedLabel { Text = "設定", Font = Theme.Title, Margin = new Padding(6, 0, 0, 14) });

        // Each row pairs a page key with an icon character, a tab caption and the method that
        // builds the page; the order of the rows is the order of the tabs.
        var pages = new (string key, string icon, string text, Action build)[]
        {
            ("general", "\uE713", "一般", BuildGeneral),
            ("capture", "\uE722", "キャプチャ", BuildCapture),
            ("storage", "\uE8B7", "保存先", BuildStorage),
            ("hotkeys", "\uE8EE", "ホットキー", BuildHotkeys),
            ("editor", "\uE70F", "編集・書き出し", BuildEditor),
            ("privacy", "\uEA18", "プライバシー", BuildPrivacy),
            ("advanced", "\uE712", "詳細", BuildAdvanced),
        };
        foreach (var (key, icon, text, build) in pages)
        {
            var tab = new FlatButton
            {
                Text = text,
                Icon = icon,
                Kind = ButtonKind.Ghost,
                Size = new Size(184, 40),
                ContentAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 0, 2),
            };
            // The lambda captures this iteration's key and builder, so each tab rebuilds its own
            // page.
            tab.Click += (_, _) => Select(key, build);
            _tabs[key] = tab;
            stack.Controls.Add(tab);
        }
        nav.Controls.Add(stack);
        Controls.Add(nav);
        Dpi.EndDesign(this);
        Dpi.FitToWorkingArea(this);
        // Opens on the General page by the same path a tab click takes, so the first page gets the
        // same scaling and theming.
        Select("general", BuildGeneral);
    }

    /// <summary>
    /// Placeholder only; Select replaces it before every build, and the helper methods always
    /// append to whichever panel is current.
    /// </summary>
    private FlowLayoutPanel _flow = new();

    private void Select(string key, Action build)
    {
        foreach (var (k, v) in _tabs) v.Checked = k == key;
        _content.SuspendLayout();
        // Clear alone would remove the old page without disposing it and leak its window handles.
        // ToList takes a snapshot first because disposing a control also removes it from
        // `_content.Controls` while the loop is running.
        foreach (var control in _content.Controls.Cast<Control>().ToList()) control.Dispose();
        _content.Controls.Clear();
        // Docked to the top with AutoSize, the panel grows to the height of the page, and the
        // AutoScroll on `_content` then provides scrolling for long pages.
        _flow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        build();
        // Scaled while still detached and inside SuspendLayout, so the page is laid out once at
        // its final size.
        Dpi.ScaleNew(_flow, _content);
        _content.Controls.Add(_flow);
        _content.ResumeLayout();
        // Colors are applied after the new controls exist; controls created by the build would
        // otherwise keep default colors.
        Theme.Apply(_content);
    }

    // ---- 組み立て部品 ------------------------------------------------------

    private void Heading(string text, string? description = null)
    {
        // The gap above a heading is left out when it is the first control on the page, so every
        // page starts flush with the top padding.
        _flow.Controls.Add(new ThemedLabel { Text = text, Font = Theme.Heading, Margin = new Padding(0, _flow.Controls.Count == 0 ? 0 : 20, 0, 4) });
        if (description != null) _flow.Controls.Add(new ThemedLabel { Text = description, Muted = true, MaximumSize = new Size(580, 0), Margin = new Padding(0, 0, 0, 8) });
    }

    private void Note(string text)
        => _flow.Controls.Add(new ThemedLabel { Text = text, Muted = true, Font = Theme.Caption, MaximumSize = new Size(580, 0), Margin = new Padding(24, 0, 0, 10) });

    /// <summary>
    /// Returns the box so a caller can read Checked later, as the hotkey page does with its
    /// fallback option. The bottom margin is zero when a note follows, keeping the note close to
    /// its box.
    /// </summary>
    private CheckBox Check(string text, bool value, Action<bool> set, string? note = null)
    {
        var box = new CheckBox { Text = text, Checked = value, AutoSize = true, Margin = new Padding(0, 6, 0, note == null ? 6 : 0) };
        // Attached after Checked is set in the initializer, so building the page does not write
        // the current value back.
        box.CheckedChanged += (_, _) => set(box.Checked);
        _flow.Controls.Add(box);
        if (note != null) Note(note);
        return box;
    }

    private void Choice<T>(string label, (T value, string text)[] options, T current, Action<T> set, string? note = null) where T : struct
    {
        var row = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 6) };
        row.Controls.Add(new ThemedLabel { Text = label, Margin = new Padding(0, 6, 12, 0), AutoSize = false, Width = 170 });
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        foreach (var (_, text) in options) box.Items.Add(text);
        // FindIndex gives -1 when the stored value is not among the options; Math.Max then shows
        // the first option. Because the handler is attached afterwards, the stored value is left
        // as it was until the user picks something.
        box.SelectedIndex = Math.Max(0, Array.FindIndex(options, o => EqualityComparer<T>.Default.Equals(o.value, current)));
        // The position in the combo box matches the position in `options` because the items were
        // added in the same order.
        box.SelectedIndexChanged += (_, _) => set(options[box.SelectedIndex].value);
        row.Controls.Add(box);
        _flow.Controls.Add(row);
        if (note != null) Note(note);
    }

    private void Number(string label, int value, int min, int max, string unit, Action<int> set)
    {
        var row = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 6) };
        // A minimum width rather than a fixed one, so the height follows the text (Mono draws no line that
        // does not fit, as in "JPEG の品質").
        row.Controls.Add(new ThemedLabel { Text = label, Margin = new Padding(0, 6, 12, 0), MinimumSize = new Size(170, 0) });
        // NumericUpDown rejects a Value outside Minimum..Maximum, hence the clamp. For example, a
        // stored 45 with a maximum of 30 is shown as 30, but nothing is written until the user
        // changes the number, since the handler is attached after this.
        var box = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), Width = 90 };
        // Minimum and Maximum are whole numbers and no decimal places are set, so the cast from
        // decimal loses nothing.
        box.ValueChanged += (_, _) => set((int)box.Value);
        row.Controls.Add(box);
        row.Controls.Add(new ThemedLabel { Text = unit, Muted = true, Margin = new Padding(8, 6, 0, 0) });
        _flow.Controls.Add(row);
    }

    /// <summary>
    /// Only creates the button; the caller must pass it to Buttons to place it on the page.
    /// </summary>
    private FlatButton Button(string text, string icon, Action click, ButtonKind kind = ButtonKind.Secondary)
    {
        var b = new FlatButton { Text = text, Icon = icon, Kind = kind, AutoSize = true, Height = 36, Margin = new Padding(0, 6, 8, 6) };
        b.Click += (_, _) => click();
        return b;
    }

    private void Buttons(params FlatButton[] buttons)
    {
        var row = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent };
        row.Controls.AddRange(buttons);
        _flow.Controls.Add(row);
    }

    // ---- 各ページ ----------------------------------------------------------

    private void Set(Func<AppSettings, AppSettings> change) => Services.UpdateSettings(change);

    private void BuildGeneral()
    {
        // A snapshot used only for the initial control values; each handler changes the current
        // settings through the `x` passed to Set.
        var settings = Services.Settings;

        Heading("見た目", "画面の配色。Windows の設定（アプリのモード）に合わせることもできます。");
        Choice(
            "テーマ", [(ThemePreference.System, "Windows に合わせる"), (ThemePreference.Light, "ライト"), (ThemePreference.Dark, "ダーク")],
            settings.Theme,
            value =>
            {
                Set(x => x with { Theme = value });
                // Resolve turns the stored preference (including "follow Windows") into the
                // palette to use, and every open form is repainted so the change shows at once.
                Theme.Set(Theme.Resolve(value));
                foreach (Form form in Application.OpenForms) Theme.Apply(form);
            },
            note: "一部の標準部品（スクロールバーなど）の色は、アプリの再起動後に切り替わります。");

        Heading("起動");
        Check("Windows の起動時に Capture を起動する（トレイに常駐）", settings.StartWithWindows, v =>
        {
            Set(x => x with { StartWithWindows = v });
            // Registration with Windows is changed along with the stored flag, so the two change
            // together whenever the box is toggled.
            StartupRegistration.Set(v);
        });

        Heading("撮影の後", "撮った画像は、どれを選んでも自動で保存されます。");
        Choice("撮影の後に", [(AfterCaptureAction.ShowPreview, "右下に小さなプレビューを出す"), (AfterCaptureAction.OpenEditor, "すぐにエディタを開く"), (AfterCaptureAction.Silent, "何も出さない（保存とコピーだけ）")],
            settings.AfterCapture, v => Set(x => x with { AfterCapture = v }));
        Number("プレビューを出す時間", settings.PreviewSeconds, 2, 30, "秒（マウスが乗っている間は消えません）", v => Set(x => x with { PreviewSeconds = v }));
        Check("撮った画像をクリップボードにもコピーする", settings.CopyToClipboard, v => Set(x => x with { CopyToClipboard = v }));
    }

    private void BuildCapture()
    {
        var settings = Services.Settings;

        Heading("範囲の選択");
        Check("拡大鏡を表示する（座標・大きさ・色コードも表示）", settings.ShowMagnifier, v => Set(x => x with { ShowMagnifier = v }));
        Check("マウスカーソルを画像に含める", settings.IncludeCursor, v => Set(x => x with { IncludeCursor = v }), "操作説明で「どこを押すか」を示したいときに使います。");
        Number("遅延撮影の待ち時間", settings.DelaySeconds, 1, 60, "秒（メニューや一時的な表示を撮るとき）", v => Set(x => x with { DelaySeconds = v }));

        Heading("定型範囲", "決まった位置・大きさを何度も撮るときに登録します。トレイのメニューと［新規キャプチャ］から撮れます。");
        var list = new ListBox { Width = 420, Height = 110, BorderStyle = BorderStyle.FixedSingle };
        // Reads `Services.Settings` again instead of the snapshot above, so the list shows presets
        // added or removed after the page was built.
        void RefreshList()
        {
            list.Items.Clear();
            foreach (var preset in Services.Settings.RegionPresets)
                list.Items.Add($"{preset.Name}　（{preset.Rect.X}, {preset.Rect.Y}）{preset.Rect.Width} × {preset.Rect.Height}");
        }
        RefreshList();
        _flow.Controls.Add(list);

        Buttons(
            Button("前回の範囲を登録…", "\uE710", () =>
            {
                // Requires a stored last region that is also valid; otherwise the user is told to
                // capture a region first and nothing is added.
                if (Services.Settings.LastRegion is not { IsValid: true } last)
                {
                    MessageBox.Show(this, "まだ範囲を撮影していません。一度［範囲を指定して撮影］をしてから登録してください。", "定型範囲", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The suggested name counts the existing presets: with two presets, the default is
                // 範囲3. A blank or cancelled answer stops without saving.
                var name = InputDialog.Ask(this, "定型範囲を登録", "名前", $"範囲{Services.Settings.RegionPresets.Count + 1}");
                if (string.IsNullOrWhiteSpace(name)) return;
                // Builds a new list with the preset added at the end instead of changing the
                // existing list in place.
                Set(x => x with { RegionPresets = [.. x.RegionPresets, new RegionPreset(name, last)] });
                RefreshList();
            }),
            Button("選んだ範囲を削除", "\uE74D", () =>
            {
                // The list box index equals the preset index because RefreshList adds items in
                // preset order. Removal is by position, so presets with the same name are still
                // told apart.
                var index = list.SelectedIndex;
                if (index < 0) return;
                Set(x => x with { RegionPresets = x.RegionPresets.Where((_, i) => i != index).ToList() });
                RefreshList();
            }, ButtonKind.Danger));
    }

    private void BuildStorage()
    {
        // Each root carries a Path and a Problem; a null Problem means the folder can be used.
        var normal = Services.NormalRoot;
        var protectedRoot = Services.ProtectedRoot;

        Heading("保存先", "撮った画像は年・月のフォルダに自動で整理されます（例：2026\\10\\_未分類_00000）。保存は「書きかけを残さない・上書きしない」方式です。");
        _flow.Controls.Add(new ThemedLabel { Text = AppLog.Mask(normal.Path), Font = Theme.BodyBold, MaximumSize = new Size(600, 0) });
        Note(normal.Problem == null ? "使用できます。" : $"使用できません：{normal.Problem}（撮った画像は一時的に {Services.Paths.Fallback} に保存しています）");
        Buttons(Button("フォルダを開く", "\uE838", () => Shell.OpenFolder(normal.Path)),
            Button("保存先を変える…", "\uE8B7", ChangeRoot));

        Heading("機密用の保存先", "トレイのメニューで「次の1枚を機密として保存」を選ぶと、ここに保存します。OneDrive などの同期フォルダの外に置きます。");
        _flow.Controls.Add(new ThemedLabel { Text = AppLog.Mask(protectedRoot.Path), Font = Theme.BodyBold, MaximumSize = new Size(600, 0) });
        Note(protectedRoot.Problem == null ? "使用できます。" : "使用できません：" + protectedRoot.Problem);

        // Zero counts are passed as the value to use when the library cannot be read, so the page
        // still builds.
        var stats = Services.Library.Read(db => db.GetStats(), new LibraryStats(0, 0, 0));
        Heading("容量");
        _flow.Controls.Add(new ThemedLabel { Text = $"キャプチャ {stats.Count} 件（Capture のゴミ箱 {stats.TrashCount} 件）、画像と旧版の合計 {SizeFormat.Bytes(stats.Bytes)}" });
        try
        {
            // GetPathRoot or DriveInfo can fail on an unusual or unreachable path; the exceptions
            // caught below cover this, and the free-space line is then simply left out.
            var drive = new DriveInfo(Path.GetPathRoot(normal.Path)!);
            _flow.Controls.Add(new ThemedLabel { Text = $"ドライブの空き：{SizeFormat.Bytes(drive.AvailableFreeSpace)}（{drive.Name}）", Muted = true });
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        Note("古いキャプチャが自動で消えることはありません。整理するときはライブラリで選んで［ゴミ箱へ移す］を使ってください。");
    }

    private void ChangeRoot()
    {
        using var dlg = new FolderBrowserDialog { Description = "新しい保存先のフォルダ", UseDescriptionForTitle = true, ShowNewFolderButton = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Checks the folder as an ordinary (not protected) root; an unusable folder is rejected
        // with the reason before anything is stored.
        var check = RootSetup.Check(dlg.SelectedPath, isProtected: false, Services.Paths, Services.FileSystem);
        if (!check.Allowed)
        {
            MessageBox.Show(this, "このフォルダは保存先にできません。\n\n" + check.Reason, "保存先", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show(this, $"保存先を次のフォルダに変えます。\n\n{dlg.SelectedPath}\n\nこれまでの画像は移動しません（元の場所に残り、ライブラリからも引き続き開けます）。\n新しい保存先はアプリの再起動後から使います。", "保存先を変える", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        // Only the path is stored. No files are moved, and as the messages say, the running app
        // keeps its current root until restart.
        Set(x => x with { NormalRootPath = dlg.SelectedPath });
        MessageBox.Show(this, "設定しました。トレイのメニューから［終了］し、もう一度起動すると新しい保存先を使います。", "保存先", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void BuildHotkeys()
    {
        Heading("ホットキー", "キーの欄をクリックしてから、割り当てたいキーを押してください（Delete で割り当てなし）。他のアプリが使っているキーは登録できません。");
        // Three columns, filled left to right in the order controls are added: action name, key
        // box and registration status.
        var table = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 8) };
        var boxes = new Dictionary<HotkeyAction, TextBox>();
        var states = new Dictionary<HotkeyAction, ThemedLabel>();

        void RefreshStates(IReadOnlyList<HotkeyResult> results)
        {
            foreach (var result in results)
            {
                // `states` holds an entry for every HotkeyAction value, so any result for one of
                // those actions finds its label.
                var state = states[result.Action];
                state.Text = result.Outcome switch
                {
                    HotkeyOutcome.Active => "使用中（登録済み）",
                    HotkeyOutcome.TakenByOther => $"他のアプリが使用中のため {result.Active} を使用",
                    HotkeyOutcome.Unavailable => "登録できません（他のアプリが使用中）",
                    _ => "割り当てなし",
                };
                state.Danger = result.Outcome is HotkeyOutcome.TakenByOther or HotkeyOutcome.Unavailable;
                // Danger changes the label's colors, so the theme is applied to it again.
                states[result.Action].ApplyTheme(Theme.Current);
            }
        }

        foreach (var action in Enum.GetValues<HotkeyAction>())
        {
            // A fixed width with AutoSize off keeps the height of the default font, and Mono then draws no line
            // that does not fit (the "（OCR）" label); a minimum width keeps the column and lets the height follow.
            var label = new ThemedLabel { Text = HotkeyActionInfo.Label(action), Margin = new Padding(0, 8, 16, 0), MinimumSize = new Size(220, 0) };
            table.Controls.Add(label);
            // ReadOnly keeps typed characters out of the box; the text is set only by the KeyDown
            // handler below. An action with no stored gesture starts empty.
            var box = new TextBox { Text = Services.Settings.Hotkeys.GetValueOrDefault(action, ""), Width = 200, ReadOnly = true, Cursor = Cursors.Hand, BorderStyle = BorderStyle.FixedSingle };
            box.KeyDown += (_, e) =>
            {
                // Suppressed for every key, so presses never insert text or trigger default key
                // handling.
                e.SuppressKeyPress = true;
                if (e.KeyCode is Keys.Back or Keys.Delete) { box.Text = ""; return; }
                // A press of a modifier key alone is ignored, so the box keeps its previous text
                // until a full combination arrives.
                if (e.KeyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin) return;
                var modifiers = KeyModifiers.None;
                if (e.Control) modifiers |= KeyModifiers.Control;
                if (e.Alt) modifiers |= KeyModifiers.Alt;
                if (e.Shift) modifiers |= KeyModifiers.Shift;
                // KeyCode carries only the key itself, without modifier flags, so the modifiers
                // are collected separately above.
                var gesture = new HotkeyGesture(modifiers, (int)e.KeyCode);
                // Keys the gesture type does not support are ignored and the box keeps its
                // previous text.
                if (!HotkeyGesture.IsSupportedKey(gesture.VirtualKey)) return;
                box.Text = gesture.ToString();
            };
            // Marks every key as input so keys like Tab and the arrows reach KeyDown instead of
            // moving focus.
            box.PreviewKeyDown += (_, e) => e.IsInputKey = true;
            table.Controls.Add(box);
            var state = new ThemedLabel { Muted = true, Font = Theme.Caption, Margin = new Padding(12, 8, 0, 0), MaximumSize = new Size(180, 0) };
            table.Controls.Add(state);
            boxes[action] = box;
            states[action] = state;
        }
        _flow.Controls.Add(table);
        // With no hotkey manager there are no results, and the status labels stay empty.
        RefreshStates(_app.Hotkeys?.Results ?? []);

        // The empty handler means toggling this box stores nothing; its value is read only when 適用
        // is pressed.
        var fallback = Check("希望のキーが使えないとき、Ctrl+Alt+数字 のキーで代わりに登録する", Services.Settings.HotkeyFallback, _ => { });
        Buttons(
            Button("適用", "\uE73E", () =>
            {
                // Empty boxes are kept in the map as empty strings.
                var map = boxes.ToDictionary(kv => kv.Key, kv => kv.Value.Text);
                // Text that does not parse, including an empty box, is passed as a default
                // HotkeyGesture.
                var duplicates = HotkeyPlanner.FindDuplicates(map.ToDictionary(kv => kv.Key, kv => HotkeyGesture.TryParse(kv.Value, out var g) ? g : default));
                if (duplicates.Count > 0)
                {
                    // Only the first duplicate is reported, and nothing is stored or registered.
                    MessageBox.Show(this, $"同じキーが複数の操作に割り当てられています：{duplicates[0].Item1}", "ホットキー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Set(x => x with { Hotkeys = map, HotkeyFallback = fallback.Checked });
                // Registration runs against the settings just stored, and its results refresh the
                // status column.
                RefreshStates(_app.ApplyHotkeys(notify: false));
            }, ButtonKind.Primary),
            Button("PrtScn 系に戻す", "\uE777", () =>
            {
                // The presets only fill the boxes. Actions missing from a preset keep their
                // current text, and nothing is stored until 適用.
                foreach (var (action, gesture) in HotkeyPresets.NewCapturePreferred) boxes[action].Text = gesture.ToString();
            }),
            Button("ノートPC向け（Ctrl+Alt+数字）", "\uE8EE", () =>
            {
                foreach (var (action, gesture) in HotkeyPresets.Laptop) boxes[action].Text = gesture.ToString();
            }));
        Note("Windows の「PrtScn キーで画面切り取りを開く」が有効だと、PrtScn を使えないことがあります（Windows の設定 → アクセシビリティ → キーボード）。Screenpresso など他のキャプチャソフトを使っている場合も同様です。");
    }

    private void BuildEditor()
    {
        var settings = Services.Settings;

        Heading("注釈の既定", "エディタで最初に使う色・太さ・文字の大きさ。エディタで変えると、ここにも記憶されます。");
        var swatches = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent };
        foreach (var color in Palette.Swatches)
        {
            var c = color;
            // Marked when the color's string form matches the stored color, ignoring case.
            var button = new SwatchButton(c) { Checked = string.Equals(c.ToString(), settings.Editor.Color, StringComparison.OrdinalIgnoreCase), Margin = new Padding(0, 0, 6, 0) };
            button.Click += (_, _) =>
            {
                Set(x => x with { Editor = x.Editor with { Color = c.ToString() } });
                // Keeps exactly one swatch checked: the one just clicked.
                foreach (var other in swatches.Controls.OfType<SwatchButton>()) other.Checked = other == button;
            };
            swatches.Controls.Add(button);
        }
        _flow.Controls.Add(swatches);
        // Any fractional part of the stored width is dropped for display; for example, 2.5 would
        // show as 2.
        Number("線の太さ", (int)settings.Editor.StrokeWidth, 1, 40, "px", v => Set(x => x with { Editor = x.Editor with { StrokeWidth = v } }));
        Number("文字の大きさ", (int)settings.Editor.FontSize, 8, 200, "px", v => Set(x => x with { Editor = x.Editor with { FontSize = v } }));
        Number("モザイクの粗さ", settings.Editor.PixelateBlock, 8, 64, "px", v => Set(x => x with { Editor = x.Editor with { PixelateBlock = v } }));

        Heading("書き出し", "「書き出し」や複数選択での書き出しに使うファイル名と形式。保存されている元のファイル名は変わりません。");
        var template = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent };
        template.Controls.Add(new ThemedLabel { Text = "ファイル名", Margin = new Padding(0, 6, 12, 0), AutoSize = false, Width = 170 });
        var templateBox = new TextBox { Text = settings.Export.NamingTemplate, Width = 300, BorderStyle = BorderStyle.FixedSingle };
        template.Controls.Add(templateBox);
        _flow.Controls.Add(template);
        var preview = new ThemedLabel { Muted = true, Font = Theme.Caption, Margin = new Padding(182, 2, 0, 6) };
        string UpdatePreview()
        {
            // Sample values for the preview only. The date is taken fresh on each call, so the
            // preview follows the clock.
            var name = ExportNaming.Format(templateBox.Text, new ExportNaming.Fields(DateTime.Now, 1, "請求書の画面", "EXCEL"));
            // Reads the current settings rather than the page snapshot, so after the format choice
            // below is stored, the next preview shows the new extension.
            return "例：" + name + (Services.Settings.Export.Format == ExportFormat.Jpeg ? ".jpg" : ".png");
        }
        // Every keystroke stores the template and refreshes the preview.
        templateBox.TextChanged += (_, _) => { Set(x => x with { Export = x.Export with { NamingTemplate = templateBox.Text } }); preview.Text = UpdatePreview(); };
        preview.Text = UpdatePreview();
        _flow.Controls.Add(preview);
        Note("使える記号：{date} 日付、{time} 時刻、{n} 連番（{n:000} で3桁）、{title} タイトル、{app} 撮影元のアプリ");
        Choice("形式", [(ExportFormat.Png, "PNG（劣化なし）"), (ExportFormat.Jpeg, "JPEG（小さい・写真向け）")], settings.Export.Format,
            v => { Set(x => x with { Export = x.Export with { Format = v } }); preview.Text = UpdatePreview(); });
        // Quality is limited to 30..100 and has no unit label.
        Number("JPEG の品質", settings.Export.JpegQuality, 30, 100, "", v => Set(x => x with { Export = x.Export with { JpegQuality = v } }));
    }

    private void BuildPrivacy()
    {
        var settings = Services.Settings;

        Heading("外部への送信", "Capture は、画像・読み取った文字・利用状況を外部へ送信しません。保存はすべてこのPCの中です。");
        Note("例外：OneDrive などの同期フォルダを保存先にした場合は、その同期の仕組みでクラウドに保存されます。機密の画像は「機密として保存」を使ってください（同期フォルダの外に保存します）。");

        Heading("記録する情報");
        Check("撮影元のアプリ名・ウィンドウ名を記録する（検索に使います）", settings.RecordSourceWindow, v => Set(x => x with { RecordSourceWindow = v }),
            "ライブラリのDB（このPCの中）にだけ記録し、検索と一覧の表示に使います。画像と、書き出すファイルの名前には使いません（手順書の見出しの初期値には使いますが、作る前の画面で確かめて直せます）。ウィンドウ名に個人情報が含まれる場合は、オフにしてください。");
        Check("撮影の後に自動で文字を読み取る（OCR）", settings.AutoOcr, v => Set(x => x with { AutoOcr = v }),
            "Windows 標準の OCR で、端末の中だけで処理します。読み取った文字で検索できるようになります。" + (OcrService.IsAvailable ? "使える言語：" + OcrService.AvailableLanguages : "※この Windows には OCR の言語が入っていません。"));

        Heading("クリップボード");
        Check("コピーした画像を Windows のクリップボードの履歴（Win+V）に残す", settings.ClipboardHistory, v => Set(x => x with { ClipboardHistory = v }),
            "オフにすると、Win+V の一覧に出なくなります（貼り付けはできます）。機密として保存した画像は、この設定にかかわらず残しません。");
        Check("コピーした画像を、クリップボードの同期で他の端末へ送ってもよい", settings.ClipboardCloudSync, v => Set(x => x with { ClipboardCloudSync = v }),
            "Windows の設定で「クリップボードの同期」をオンにしている場合の動きです。既定ではオフ（送らない）。機密の画像は常に送りません。ほかのクリップボード管理ソフトやリモートデスクトップの転送には効きません。");

        Heading("隠す");
        _flow.Controls.Add(new ThemedLabel { Text = "確実に隠すには、エディタの「塗りつぶし」を使ってください（保存した画像では、その部分の元の画素が残りません）。「モザイク」「ぼかし」は、文字の大きさなどの条件によっては元の文字を推測・復元できることが知られています。個人情報や機密を隠す用途には使わないでください。なお、編集しても原本（最初の版）は残ります。", MaximumSize = new Size(580, 0) });
        Note("エディタの［個人情報を隠す］は、メールアドレス・電話番号・郵便番号・マイナンバー・カード番号・「○○様」の氏名・「氏名：」などの項目の値を探します。次の語も探します（顧客名・案件名など。1行に1つ、2文字以上）。");
        var words = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 380, Height = 96, BorderStyle = BorderStyle.FixedSingle, AcceptsReturn = true, Margin = new Padding(0, 4, 0, 8), AccessibleName = "個人情報として探す語" };
        words.Text = string.Join(Environment.NewLine, settings.SensitiveKeywords);
        // Stored on every edit. Lines are split, trimmed and empty ones dropped; for example,
        // "顧客A", an empty line and " 案件B " are stored as two words, "顧客A" and "案件B".
        words.TextChanged += (_, _) => Set(x => x with { SensitiveKeywords = words.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).Where(w => w.Length > 0).ToList() });
        _flow.Controls.Add(words);

        Heading("ログ");
        _flow.Controls.Add(new ThemedLabel { Text = "動作の記録には、操作の種類・時間・エラーの種類だけを書きます。画像の中身、クリップボードの中身、ウィンドウ名は書きません。利用者名の入ったフォルダ名は %USERPROFILE% に置き換えます。", MaximumSize = new Size(580, 0) });
    }

    private void BuildAdvanced()
    {
        Heading("データ", "設定・ライブラリの一覧・縮小画像・ログは " + Services.Paths.Base + " にあります（アプリを入れ替えても残ります）。");
        Buttons(
            Button("データフォルダを開く", "\uE838", () => Shell.OpenFolder(Services.Paths.Base)),
            Button("ログを開く", "\uE8A5", () => Shell.OpenFolder(Services.Paths.Logs)));

        Heading("バックアップ", "ライブラリのDB（タグ・タイトル・検索用の文字）の一貫したコピーを作ります。画像そのものは保存先のフォルダごとバックアップしてください。");
        Buttons(Button("今すぐバックアップを作る", "\uE74E", () =>
        {
            try
            {
                // A null result from Snapshot shows nothing; otherwise the path is reported and
                // the file is revealed in Explorer.
                if (Services.Library.Snapshot(Services.SnapshotsDirectory, "manual") is { } snapshot)
                {
                    MessageBox.Show(this, "作成しました：\n" + AppLog.Mask(snapshot), "バックアップ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Shell.Reveal(snapshot);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or SqliteException)
            {
                MessageBox.Show(this, "作成できませんでした：" + ex.Message, "バックアップ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }));
        Note("復元するときは、Capture を終了してから " + Services.Paths.LibraryDb + " をバックアップのファイルで置き換えます（手順は README）。");

        Heading("検証ツール");
        // Looked for next to the application's own files when the page is built; the button is
        // offered only if the file exists then.
        var launcher = Path.Combine(AppContext.BaseDirectory, "capture-launcher.exe");
        if (File.Exists(launcher))
            Buttons(Button("PoC 検証ランチャーを開く", "\uE712", () =>
                Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = true })?.Dispose()));
        else
            Note("PoC 検証ランチャー（capture-launcher.exe）はこの配布物に含まれていません。");

        Heading("バージョン");
        // Shows the product version, the runtime version and whether the process runs as 64-bit.
        _flow.Controls.Add(new ThemedLabel { Text = $"Capture {Application.ProductVersion}　.NET {Environment.Version}　{(Environment.Is64BitProcess ? "64bit" : "32bit")}", Muted = true });
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Applied once the window handle exists, so the form itself and the navigation column are
        // themed as well as the page content that Select themes.
        Theme.Apply(this);
    }
}
