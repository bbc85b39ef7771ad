/*
 * Runs an annotation editor for one captured image. A canvas draws an EditDocument over the
 * untouched original pixels, and the document is held in an EditHistory that the toolbar, tool
 * strip, property panel and keyboard handler all edit, either through the canvas or by applying
 * new immutable copies. Changes to the history, selection, tool and zoom come back as events that
 * refresh the buttons, the title, the property panel and the status bar. Saving passes the
 * document to EditVersions to make a new version, while export, clipboard copy and OCR flatten it
 * onto the original with AnnotationRenderer. Personal-info hiding OCRs a render, lets the user
 * confirm what it found, and adds redaction items in one history step. Open is the entry point
 * that loads the image and the latest annotation file before building the form.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Capture.App.Core;
using Capture.Data;
using Capture.Domain;
using Capture.Editing;
using Capture.Imaging;
using Capture.Workflow;

namespace Capture.App.UI;

internal sealed class EditorForm : Form
{
    private readonly AppServices _services;
    /// <summary>
    /// Static, so shapes copied with Ctrl+C in one editor window can be pasted with Ctrl+V into
    /// another editor in the same process; each copy clears it and refills it with the current
    /// selection.
    /// </summary>
    private static readonly List<AnnotationItem> ItemClipboard = [];
    /// <summary>
    /// Not readonly: a successful save reads the row again from the library, so the title and the
    /// version shown in the status follow the version just written.
    /// </summary>
    private CaptureRow _row;
    /// <summary>
    /// The unedited pixels. Every render (export, copy, OCR, save, hiding scan) composes the
    /// document over this buffer, so edits never touch it and it stays the base for every version.
    /// </summary>
    private readonly PixelBuffer _original;
    /// <summary>
    /// Shared with the canvas, so edits made by drawing and edits made by this form's buttons land
    /// in one undo sequence; its dirty flag drives the title bullet, the Save button and the close
    /// prompt.
    /// </summary>
    private readonly EditHistory _history;
    private readonly EditorCanvas _canvas;

    /// <summary>
    /// Maps each tool to its strip button so UpdateToolButtons can mark the active tool as checked.
    /// </summary>
    private readonly Dictionary<EditorTool, FlatButton> _toolButtons = [];
    private readonly FlatButton _btnUndo = new();
    private readonly FlatButton _btnRedo = new();
    private readonly FlatButton _btnSave = new();
    private readonly ThemedLabel _lblZoom = new() { Muted = true };
    private readonly ThemedLabel _lblStatus = new() { Muted = true };

    // プロパティパネル
    private readonly FlowLayoutPanel _props = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(16, 12, 12, 12),
    };
    /// <summary>
    /// Filled by Section and read by Show; a key that was never registered is silently ignored.
    /// </summary>
    private readonly Dictionary<string, Control> _sections = [];
    /// <summary>
    /// True while UpdateProperties copies values from the model into the controls, so their change
    /// handlers return early instead of writing the same values back to the style, the selection
    /// and the history.
    /// </summary>
    private bool _updatingProps;
    /// <summary>
    /// Range 1–24. UpdateProperties clamps an item's width into this range, so a wider item shows
    /// as 24 until the slider is actually moved.
    /// </summary>
    private readonly TrackBar _trkWidth = new()
    {
        Minimum = 1,
        Maximum = 24,
        TickStyle = TickStyle.None,
        Width = 200,
        AutoSize = false,
        Height = 32,
    };
    private readonly ThemedLabel _lblWidth = new() { Muted = true };
    /// <summary>
    /// One box serves both text font size and step-number size; which one it edits depends on the
    /// tool and the selection.
    /// </summary>
    private readonly NumericUpDown _numFont = new() { Minimum = 8, Maximum = 200, Width = 90 };
    /// <summary>
    /// Range 8–48 is the pixelate block size; the blur radius is derived from the same value as two
    /// thirds of it.
    /// </summary>
    private readonly TrackBar _trkBlock = new()
    {
        Minimum = 8,
        Maximum = 48,
        TickStyle = TickStyle.None,
        Width = 200,
        AutoSize = false,
        Height = 32,
    };
    private readonly Dictionary<FillStyle, FlatButton> _fillButtons = [];
    private readonly Dictionary<LineHead, FlatButton> _headButtons = [];
    private readonly CheckBox _chkDashed = new() { Text = "破線", AutoSize = true };
    private readonly CheckBox _chkTextBg = new() { Text = "白い背景を付ける", AutoSize = true };
    /// <summary>
    /// Checked by UpdateProperties against the current color, ignoring alpha.
    /// </summary>
    private readonly List<FlatButton> _swatches = [];
    /// <summary>
    /// The ranges of these three boxes match the clamps in UpdateProperties; they must change
    /// together, or setting Value will throw.
    /// </summary>
    private readonly NumericUpDown _numPadding = new() { Minimum = 0, Maximum = 200, Width = 80 };
    private readonly NumericUpDown _numBorder = new() { Minimum = 0, Maximum = 30, Width = 80 };
    private readonly NumericUpDown _numRadius = new() { Minimum = 0, Maximum = 80, Width = 80 };
    private readonly CheckBox _chkShadow = new() { Text = "影を付ける", AutoSize = true };

    private readonly ToolTip _tips = new() { InitialDelay = 400 };
    /// <summary>
    /// Set for the whole of SaveAsync; it blocks a second save, all command keys, closing the
    /// window and the personal-info scan.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Stops a second personal-info scan from starting while one is still waiting for OCR.
    /// </summary>
    private bool _hiding;
    /// <summary>
    /// Set once the user answers No to the close prompt, so a later FormClosing on the same window
    /// closes without asking again.
    /// </summary>
    private bool _discardOnClose;

    public bool IsSaving => _saving;

    public EditorForm(AppServices services, CaptureRow row, PixelBuffer original, EditDocument doc)
    {
        _services = services;
        _row = row;
        _original = original;
        // The canvas is given the same history instance, so both it and this form read the current
        // document from one place.
        _history = new EditHistory(doc, 300);
        _canvas = new EditorCanvas(original, _history) { Dock = DockStyle.Fill };

        // ツールの初期値は設定から（形は前回の、色は前回の色を引き継ぐ）
        var ed = services.Settings.Editor;
        // If the saved color string does not parse, the canvas keeps its own default color.
        if (ArgbColor.TryParse(ed.Color, out var savedColor)) _canvas.Style.Color = savedColor;
        _canvas.Style.Width = ed.StrokeWidth;
        _canvas.Style.FontSize = ed.FontSize;
        _canvas.Style.Block = ed.PixelateBlock;

        // 高 DPI で撮った画像は、線や文字の既定の大きさを撮影時の倍率に合わせる
        double? documentDpi = row.DpiScale;
        // Only captures taken above 1.2× are scaled. Example: DpiScale 1.5 with a saved stroke of
        // 4 and font of 16 gives width 6, font 24 and step size 54. A null or smaller scale keeps
        // the saved values, and the step size keeps the canvas default.
        if (documentDpi is { } scale && scale > 1.2)
        {
            _canvas.Style.Width = Math.Round(ed.StrokeWidth * scale);
            _canvas.Style.FontSize = Math.Round(ed.FontSize * scale);
            _canvas.Style.StepSize = Math.Round(36 * scale);
        }

        // BuildUi runs between these two calls, so the fixed pixel sizes it sets are the ones the
        // Dpi helpers process.
        Dpi.BeginDesign(this);
        Text = WindowTitle();
        Font = Theme.Body;
        KeyPreview = true;
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 820);
        Icon = Program.AppIcon;

        BuildUi();

        Dpi.EndDesign(this);
        Dpi.FitToWorkingArea(this);

        // Undo, redo, apply and MarkSaved all raise Changed; this keeps the undo/redo/save buttons
        // and the dirty bullet in the title in step.
        _history.Changed += (_, _) =>
        {
            UpdateCommands();
            Text = WindowTitle();
        };
        _canvas.SelectionChanged += (_, _) => UpdateProperties();
        _canvas.ToolChanged += (_, _) =>
        {
            UpdateToolButtons();
            UpdateProperties();
        };
        // Zoom is a factor, so 1.25 shows as "125%".
        _canvas.ZoomChanged += (_, _) => _lblZoom.Text = $"{Math.Round(_canvas.Zoom * 100)}%";

        // The events above have not fired yet, so the buttons, panel and status are synced once by
        // hand.
        UpdateCommands();
        UpdateToolButtons();
        UpdateProperties();
        // Runs after FitToWorkingArea so a saved position and size replace the fitted default.
        RestorePlacement();
    }

    /// <summary>
    /// Prefixes "● " while the history has unsaved changes.
    /// </summary>
    private string WindowTitle() =>
        (_history.IsDirty ? "● " : "") + CaptureTitles.Display(_row.Title, _row.SourceTitle, _row.Kind) + " — Capture エディタ";

    // --- UI 構築 ---

    private void BuildUi()
    {
        // 上段：主な操作
        var top = new SurfacePanel
        {
            Dock = DockStyle.Top,
            Height = 56,
            Fill = SurfacePanel.Tone.Surface,
            BorderBottom = true,
            Padding = new Padding(12, 10, 12, 10),
        };

        // Fill-docked and added to the top bar before the right-docked zoom group, so the zoom
        // group claims the right edge first.
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            BackColor = Color.Transparent,
        };
        _btnSave.Text = "保存";
        _btnSave.Icon = "\uE74E";
        _btnSave.Kind = ButtonKind.Primary;
        _btnSave.Width = 96;
        Tip(_btnSave, "新しい版として保存（Ctrl+S）。原本は残ります");
        // The bool result is ignored here; failures are reported inside SaveAsync.
        _btnSave.Click += async (_, _) => await SaveAsync();

        var btnCopy = Cmd("コピー", "\uE8C8", "編集した画像をクリップボードへ（Ctrl+Shift+C）", (_, _) => CopyImage());
        var btnExport = Cmd("書き出し", "\uEDE1", "PNG・JPEG のファイルとして別の場所に保存", (_, _) => Export());
        var btnOcr = Cmd("文字を読む", "\uE8E9", "画像の文字を読み取ってコピー（端末内で処理）", async (_, _) => await RunOcrAsync());
        var btnHide = Cmd(
            "個人情報を隠す",
            "\uEA18",
            "メールアドレス・電話番号・マイナンバー・氏名などを探して塗りつぶす（端末内で処理。Ctrl+Shift+H）",
            async (_, _) => await HidePersonalInfoAsync());
        btnHide.Width = 150;
        _btnUndo.Text = "元に戻す";
        _btnUndo.Icon = "\uE7A7";
        _btnUndo.Kind = ButtonKind.Ghost;
        _btnUndo.Width = 112;
        Tip(_btnUndo, "元に戻す（Ctrl+Z）");
        _btnUndo.Click += (_, _) => _history.Undo();
        _btnRedo.Text = "やり直し";
        _btnRedo.Icon = "\uE7A6";
        _btnRedo.Kind = ButtonKind.Ghost;
        _btnRedo.Width = 112;
        Tip(_btnRedo, "やり直し（Ctrl+Y）");
        _btnRedo.Click += (_, _) => _history.Redo();

        // The 16-pixel spacer separates the file commands from undo and redo; every control in the
        // row gets the same height and right margin.
        foreach (var c in new Control[] { _btnSave, btnCopy, btnExport, btnOcr, btnHide, Spacer(16), _btnUndo, _btnRedo })
        {
            c.Margin = new Padding(0, 0, 8, 0);
            c.Height = 36;
            actions.Controls.Add(c);
        }

        var zoom = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            WrapContents = false,
            BackColor = Color.Transparent,
        };
        var btnZoomOut = IconCmd("\uE71F", "縮小（Ctrl+−）", (_, _) => _canvas.ZoomStep(-1));
        var btnZoomIn = IconCmd("\uE8A3", "拡大（Ctrl++）", (_, _) => _canvas.ZoomStep(+1));
        var btnFit = Cmd("全体", "\uE9A6", "画面に合わせる（Ctrl+0）", (_, _) => _canvas.FitZoom());
        btnFit.Kind = ButtonKind.Ghost;
        btnFit.Width = 84;
        _lblZoom.AutoSize = false;
        _lblZoom.Size = new Size(56, 36);
        _lblZoom.TextAlign = ContentAlignment.MiddleCenter;
        // The zoom label sits between the out and in buttons and is updated by the ZoomChanged
        // handler.
        foreach (var c in new Control[] { btnZoomOut, _lblZoom, btnZoomIn, btnFit })
        {
            c.Margin = new Padding(0, 0, 4, 0);
            zoom.Controls.Add(c);
        }

        // WinForms docks from the end of the control collection backwards, so the later-added
        // right-docked zoom group takes its edge before the fill panel.
        top.Controls.Add(actions);
        top.Controls.Add(zoom);

        // 左段：道具
        var tools = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            Width = 84,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(6, 8, 6, 8),
            Tag = "alt",
        };
        // Each tuple gives the tool, its glyph, its label and the shortcut letter shown in the
        // tooltip. The keys themselves are handled in ProcessCmdKey, so changing a letter here
        // changes only the tooltip.
        foreach (var (tool, icon, label, key) in new (EditorTool Tool, string Icon, string Label, string Key)[]
        {
            (EditorTool.Select, "\uE7C9", "選択", "V"),
            (EditorTool.Arrow, "\uE72A", "矢印", "A"),
            (EditorTool.Line, "\uE738", "直線", "L"),
            (EditorTool.Rect, "\uE739", "四角", "R"),
            (EditorTool.Ellipse, "\uEA3A", "楕円", "E"),
            (EditorTool.Text, "\uE8D2", "文字", "T"),
            (EditorTool.Callout, "\uE8BD", "吹き出し", "B"),
            (EditorTool.Step, "①", "番号", "N"),
            (EditorTool.Highlight, "\uE7E6", "蛍光ペン", "H"),
            (EditorTool.Pen, "\uE76D", "ペン", "P"),
            (EditorTool.Pixelate, "▦", "モザイク", "M"),
            (EditorTool.Blur, "≋", "ぼかし", "U"),
            (EditorTool.Redact, "■", "塗りつぶし", "F"),
            (EditorTool.Crop, "\uE7A8", "切り抜き", "C"),
        })
        {
            var b = new FlatButton
            {
                Icon = icon,
                Text = label,
                Stacked = true,
                Kind = ButtonKind.Ghost,
                Size = new Size(70, 58),
                Margin = new Padding(0, 0, 0, 2),
                IconSize = 15,
            };
            Tip(b, $"{label}（{key}）");
            // The deconstructed tool is a fresh variable on each iteration, so each button's
            // handler sets its own tool.
            b.Click += (_, _) => _canvas.Tool = tool;
            _toolButtons[tool] = b;
            tools.Controls.Add(b);
        }

        // 右段：プロパティ
        var propHost = new SurfacePanel
        {
            Dock = DockStyle.Right,
            Width = 272,
            Fill = SurfacePanel.Tone.Surface,
            BorderLeft = true,
        };
        propHost.Controls.Add(_props);
        // Fills _props after it has been placed inside the right panel.
        BuildProperties();

        // 下段：状態
        var status = new SurfacePanel
        {
            Dock = DockStyle.Bottom,
            Height = 32,
            Fill = SurfacePanel.Tone.Surface,
            BorderTop = true,
            Padding = new Padding(12, 6, 12, 6),
        };
        _lblStatus.Dock = DockStyle.Fill;
        _lblStatus.AutoSize = false;
        _lblStatus.Font = Theme.Caption;
        status.Controls.Add(_lblStatus);
        // Needs _canvas.Doc, which exists because the canvas was created in the constructor.
        UpdateStatus();

        // The fill canvas is added first and the top bar last. Because docking runs from the end
        // of the collection, the top and status bars span the full width and the side panels sit
        // between them.
        Controls.Add(_canvas);
        Controls.Add(tools);
        Controls.Add(propHost);
        Controls.Add(status);
        Controls.Add(top);
    }

    /// <summary>
    /// Icon-only buttons have no visible text, so the tooltip becomes their accessible name unless
    /// one is already set.
    /// </summary>
    private void Tip(Control c, string text)
    {
        _tips.SetToolTip(c, text);
        if (c is FlatButton { IconOnly: true } && string.IsNullOrEmpty(c.AccessibleName))
            c.AccessibleName = text;
    }

    /// <summary>
    /// Builds a secondary text-and-icon button, 112 wide, with a tooltip and click handler.
    /// </summary>
    private FlatButton Cmd(string text, string icon, string tip, EventHandler click)
    {
        var b = new FlatButton { Text = text, Icon = icon, Kind = ButtonKind.Secondary, Width = 112 };
        Tip(b, tip);
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Icon-only buttons get the tooltip as AccessibleName up front; Tip then sees it is set and
    /// leaves it.
    /// </summary>
    private FlatButton IconCmd(string icon, string tip, EventHandler click)
    {
        var b = new FlatButton { Icon = icon, IconOnly = true, Kind = ButtonKind.Ghost, Size = new Size(36, 36), AccessibleName = tip };
        Tip(b, tip);
        b.Click += click;
        return b;
    }

    /// <summary>
    /// An invisible panel that only adds horizontal gap in a flow layout.
    /// </summary>
    private static Control Spacer(int w) => new Panel { Width = w, Height = 1, BackColor = Color.Transparent };

    /// <summary>見出し付きの節を作る。ツールに応じて出し入れする</summary>
    private Control Section(string key, string title, params Control[] content)
    {
        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 14),
            BackColor = Color.Transparent,
        };
        panel.Controls.Add(new ThemedLabel { Text = title, Font = Theme.BodyBold, Margin = new Padding(0, 0, 0, 6) });
        foreach (var c in content) panel.Controls.Add(c);
        // A repeated key would replace the dictionary entry, but both panels would stay in _props
        // and only the newer one would be shown or hidden.
        _sections[key] = panel;
        _props.Controls.Add(panel);
        return panel;
    }

    private void BuildProperties()
    {
        // 色（使いやすい色セットから選べる。好みの色も選べる）
        var swatches = new FlowLayoutPanel { Width = 230, AutoSize = true, MaximumSize = new Size(232, 0), BackColor = Color.Transparent };
        // One button per palette color; a click goes through SetColor like the custom color dialog
        // does.
        foreach (var c in Palette.Swatches)
        {
            var col = c; // クロージャのため
            var sw = new SwatchButton(col) { Margin = new Padding(0, 0, 6, 6) };
            sw.Click += (_, _) => SetColor(col);
            // This relies on the color's string form being at least seven characters long, or the
            // range will throw.
            _tips.SetToolTip(sw, col.ToString()[..7]);
            _swatches.Add(sw);
            swatches.Controls.Add(sw);
        }

        var more = new LinkLabel { Text = "その他の色…", AutoSize = true, Margin = new Padding(0, 2, 0, 0) };
        more.LinkClicked += (_, _) =>
        {
            // The dialog opens on the current style color; the renderer helpers convert between
            // ArgbColor and System.Drawing.Color in both directions.
            using var dlg = new ColorDialog { FullOpen = true, Color = AnnotationRenderer.ToColor(_canvas.Style.Color) };
            if (dlg.ShowDialog(this) == DialogResult.OK) SetColor(AnnotationRenderer.ToArgb(dlg.Color));
        };

        Section("color", "色", swatches, more);

        // 線の太さ
        _trkWidth.ValueChanged += (_, _) =>
        {
            // The label is updated before the guard so it also follows values set by
            // UpdateProperties.
            _lblWidth.Text = $"{_trkWidth.Value} px";
            if (_updatingProps) return;
            _canvas.Style.Width = _trkWidth.Value;
            // The slider sets the width for new shapes and rewrites selected lines, rectangles,
            // ellipses, freehand strokes and callouts; other item types come back unchanged. For a
            // callout, slider 8 gives 6, and slider 1 gives 0.75 raised to 1.
            _canvas.ApplyStyleToSelection(i => i switch
            {
                LineItem l => l with { Width = _trkWidth.Value },
                RectItem r => r with { Width = _trkWidth.Value },
                EllipseItem e => e with { Width = _trkWidth.Value },
                FreehandItem f => f with { Width = _trkWidth.Value },
                // 吹き出しの太さは縁取りの太さ（線の太さより細めにする）
                CalloutItem c => c with { Width = Math.Max(1, _trkWidth.Value * 0.75) },
                _ => i,
            });
        };
        Section("width", "線の太さ", _trkWidth, _lblWidth);

        // 塗り
        var fillRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
        foreach (var (f, label) in new (FillStyle F, string L)[] { (FillStyle.None, "なし"), (FillStyle.Soft, "淡く"), (FillStyle.Solid, "塗る") })
        {
            var fs = f;
            var b = new FlatButton { Text = label, Width = 70, Height = 32, Margin = new Padding(0, 0, 6, 0) };
            // Sets the fill for new shapes and refreshes the panel so this button shows as
            // checked. The fill uses the current style color: Soft is that color at alpha 60,
            // Solid is the full color, None is transparent. UpdateProperties reads alpha back with
            // a threshold of 200, so 60 shows as Soft and 255 as Solid.
            b.Click += (_, _) =>
            {
                _canvas.Style.Fill = fs;
                UpdateProperties();
                var c = _canvas.Style.Color;
                var fill = fs switch
                {
                    FillStyle.Soft => c.WithAlpha(60),
                    FillStyle.Solid => c,
                    _ => ArgbColor.Transparent,
                };
                // Only rectangles and ellipses carry a fill; other selected items are left as they
                // are.
                _canvas.ApplyStyleToSelection(i => i switch
                {
                    RectItem r => r with { Fill = fill },
                    EllipseItem e => e with { Fill = fill },
                    _ => i,
                });
            };
            _fillButtons[fs] = b;
            fillRow.Controls.Add(b);
        }
        Section("fill", "塗り", fillRow);

        // 矢印の形（先端の向き・線の種類）
        var headRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
        foreach (var (h, label) in new (LineHead H, string L)[] { (LineHead.End, "→"), (LineHead.Both, "↔"), (LineHead.None, "―") })
        {
            var head = h;
            var b = new FlatButton { Text = label, Width = 56, Height = 32, Margin = new Padding(0, 0, 6, 0) };
            _tips.SetToolTip(b, head switch { LineHead.End => "片側に矢じり", LineHead.Both => "両側に矢じり", _ => "矢じりなし" });
            // The head style applies to LineItem only, which covers both the Arrow and Line tools.
            b.Click += (_, _) =>
            {
                _canvas.Style.Head = head;
                UpdateProperties();
                _canvas.ApplyStyleToSelection(i => i is LineItem l ? l with { Head = head } : i);
            };
            _headButtons[head] = b;
            headRow.Controls.Add(b);
        }
        // Changes the style used for new lines and the dashed flag of every selected line.
        _chkDashed.CheckedChanged += (_, _) =>
        {
            if (_updatingProps) return;
            _canvas.Style.Dashed = _chkDashed.Checked;
            _canvas.ApplyStyleToSelection(i => i is LineItem l ? l with { Dashed = _chkDashed.Checked } : i);
        };
        Section("arrow", "線の形", headRow, _chkDashed);

        // 文字の大きさ／番号の大きさ・白地
        _numFont.ValueChanged += (_, _) =>
        {
            if (_updatingProps) return;
            var v = (double)_numFont.Value;
            if (_canvas.Tool == EditorTool.Step || _canvas.SelectedItems.Any(i => i is StepItem))
                _canvas.Style.StepSize = v;
            else
                _canvas.Style.FontSize = v;
            _canvas.ApplyStyleToSelection(i => i switch
            {
                TextItem t => t with { FontSize = v },
                CalloutItem c => c with { FontSize = v },
                StepItem s => s with { Size = v },
                _ => i,
            });
        };
        // A text background is white at alpha 235 or fully transparent; UpdateProperties treats
        // any alpha above 0 as checked.
        _chkTextBg.CheckedChanged += (_, _) =>
        {
            if (_updatingProps) return;
            _canvas.Style.TextBackground = _chkTextBg.Checked;
            _canvas.ApplyStyleToSelection(i => i is TextItem t
                ? t with { Background = _chkTextBg.Checked ? ArgbColor.White.WithAlpha(235) : ArgbColor.Transparent }
                : i);
        };
        Section("font", "大きさ", _numFont, _chkTextBg);

        // モザイク・ぼかしの強さ
        _trkBlock.ValueChanged += (_, _) =>
        {
            if (_updatingProps) return;
            _canvas.Style.Block = _trkBlock.Value;
            _canvas.Style.BlurRadius = Math.Max(2, _trkBlock.Value * 2 / 3);
            _canvas.ApplyStyleToSelection(i => i switch
            {
                PixelateItem p => p with { BlockSize = _trkBlock.Value },
                BlurItem b => b with { Radius = Math.Max(2, _trkBlock.Value * 2 / 3) },
                _ => i,
            });
        };
        // Shown under the strength slider in the effect section, which is visible for the pixelate
        // and blur tools and items.
        var effectHint = new ThemedLabel
        {
            Text = "機密情報を確実に隠すには、ぼかしではなく「モザイク」か「塗りつぶし」を使ってください。",
            Muted = true,
            Font = Theme.Caption,
            MaximumSize = new Size(230, 0),
            Margin = new Padding(0, 4, 0, 0),
        };
        Section("effect", "隠す強さ", _trkBlock, effectHint);

        // 並び・削除
        var order = new FlowLayoutPanel { AutoSize = true, MinimumSize = new Size(232, 0), MaximumSize = new Size(232, 0), BackColor = Color.Transparent };
        // Front, back and align build a reordered document from the current selection and apply it
        // as one history step; duplicate and delete are handled by the canvas.
        order.Controls.Add(SmallButton("前面へ", () => _history.Apply(DocumentOps.BringToFront(_canvas.Doc, _canvas.Selection))));
        order.Controls.Add(SmallButton("背面へ", () => _history.Apply(DocumentOps.SendToBack(_canvas.Doc, _canvas.Selection))));
        order.Controls.Add(SmallButton("複製", _canvas.DuplicateSelection));
        var del = SmallButton("削除", _canvas.DeleteSelection);
        del.Kind = ButtonKind.Danger;
        order.Controls.Add(del);
        Section("selection", "選んだ図形", order);

        // 整列
        var align = new FlowLayoutPanel { AutoSize = true, MinimumSize = new Size(232, 0), MaximumSize = new Size(232, 0), BackColor = Color.Transparent };
        // Six alignment buttons; the section appears only when more than one item is selected.
        foreach (var (mode, label) in new (AlignMode M, string L)[]
        {
            (AlignMode.Left, "左"), (AlignMode.CenterHorizontal, "左右中央"), (AlignMode.Right, "右"),
            (AlignMode.Top, "上"), (AlignMode.CenterVertical, "上下中央"), (AlignMode.Bottom, "下"),
        })
        {
            var m = mode;
            align.Controls.Add(SmallButton(label, () => _history.Apply(DocumentOps.Align(_canvas.Doc, _canvas.Selection, m))));
        }
        Section("align", "そろえる", align);

        // 仕上げ（最終画像への効果：枠・角丸・余白・影）
        var finishGrid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, BackColor = Color.Transparent };
        // Adds a label and its control, filling the two columns one row at a time.
        void Row(string label, Control c)
        {
            finishGrid.Controls.Add(new ThemedLabel { Text = label, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6) });
            finishGrid.Controls.Add(c);
        }
        Row("余白", _numPadding);
        Row("枠線", _numBorder);
        Row("角丸", _numRadius);
        // Each change to any finish control calls ApplyFinish, and each call applies one history
        // step.
        foreach (var n in new[] { _numPadding, _numBorder, _numRadius })
            n.ValueChanged += (_, _) => ApplyFinish();
        _chkShadow.CheckedChanged += (_, _) => ApplyFinish();
        var clearCrop = new LinkLabel { Text = "切り抜きを元に戻す", AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        // Removing the crop goes through the history, so Ctrl+Z brings the crop back.
        clearCrop.LinkClicked += (_, _) => _history.Apply(DocumentOps.SetCrop(_canvas.Doc, null));
        Section("finish", "仕上げ（画像全体）", finishGrid, _chkShadow, clearCrop);

        // 操作のヒント
        var hint = new ThemedLabel
        {
            Text = "ヒント：Shift で水平・垂直・正方形。ダブルクリックで文字を直す。Space＋ドラッグで移動。Ctrl＋ホイールで拡大縮小。",
            Muted = true,
            Font = Theme.Caption,
            MaximumSize = new Size(232, 0),
        };
        // Added straight to the panel and not through Section, so Show never hides it.
        _props.Controls.Add(hint);
    }

    /// <summary>
    /// Wraps a parameterless action as the click handler of a small 72×32 button.
    /// </summary>
    private FlatButton SmallButton(string text, Action click)
    {
        var b = new FlatButton { Text = text, Height = 32, Width = 72, Margin = new Padding(0, 0, 6, 6) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Builds a new Finish from the four controls and keeps any other finish fields through `with`.
    /// BorderColor takes the current style color at the moment any finish control changes. The
    /// whole document is applied as one history step.
    /// </summary>
    private void ApplyFinish()
    {
        if (_updatingProps) return;
        var fin = _canvas.Doc.Finish with
        {
            Padding = (int)_numPadding.Value,
            Border = (int)_numBorder.Value,
            CornerRadius = (int)_numRadius.Value,
            Shadow = _chkShadow.Checked,
            BorderColor = _canvas.Style.Color,
        };
        _history.Apply(_canvas.Doc with { Finish = fin });
    }

    /// <summary>
    /// Changes the color for new shapes and recolors every selected item. Rectangle and ellipse
    /// fills keep their alpha but take the new hue, so a fill at alpha 60 becomes the new color at
    /// alpha 60, and a transparent fill stays transparent. Step numbers get a contrasting text
    /// color, and highlights are fixed at alpha 102.
    /// </summary>
    private void SetColor(ArgbColor col)
    {
        _canvas.Style.Color = col;
        _canvas.ApplyStyleToSelection(i => i switch
        {
            LineItem l => l with { Stroke = col },
            RectItem r => r with { Stroke = col, Fill = r.Fill.A == 0 ? r.Fill : col.WithAlpha(r.Fill.A) },
            EllipseItem e => e with { Stroke = col, Fill = e.Fill.A == 0 ? e.Fill : col.WithAlpha(e.Fill.A) },
            TextItem t => t with { Color = col },
            CalloutItem c => c with { Stroke = col },
            StepItem s => s with { Fill = col, TextColor = EditorCanvas.ContrastText(col) },
            HighlightItem h => h with { Color = col.WithAlpha(102) },
            FreehandItem f => f with { Stroke = col },
            RedactItem r => r with { Color = col },
            _ => i,
        });
        // The color is stored in settings as a string, which the constructor parses the next time
        // an editor opens.
        _services.UpdateSettings(s => s with { Editor = s.Editor with { Color = col.ToString() } });
        // Moves the swatch check to the new color.
        UpdateProperties();
    }

    /// <summary>選択やツールに合わせて見出しの出し入れと値の表示を更新する</summary>
    private void UpdateProperties()
    {
        // The try/finally resets the guard even if a control assignment throws, so the handlers
        // are not left disabled.
        _updatingProps = true;
        try
        {
            var sel = _canvas.SelectedItems;
            var tool = _canvas.Tool;
            // True if any item in the list is of type T; used to decide which sections each
            // selection needs.
            bool Any<T>(IReadOnlyList<AnnotationItem> s) where T : AnnotationItem => s.Any(i => i is T);

            // Color is offered for the drawing tools and for any selected item that is not a
            // region effect; the Select, Crop, Pixelate and Blur tools with nothing suitable
            // selected hide it.
            bool hasColorTarget = tool is EditorTool.Arrow or EditorTool.Line or EditorTool.Rect or EditorTool.Ellipse
                or EditorTool.Text or EditorTool.Callout or EditorTool.Step or EditorTool.Highlight or EditorTool.Pen or EditorTool.Redact
                || sel.Any(i => !i.IsRegionEffect);
            Show("color", hasColorTarget);
            Show("width", tool is EditorTool.Arrow or EditorTool.Line or EditorTool.Rect or EditorTool.Ellipse or EditorTool.Pen or EditorTool.Callout
                || Any<LineItem>(sel) || Any<RectItem>(sel) || Any<EllipseItem>(sel) || Any<FreehandItem>(sel)
                || Any<CalloutItem>(sel));
            Show("fill", tool is EditorTool.Rect or EditorTool.Ellipse || Any<RectItem>(sel) || Any<EllipseItem>(sel));
            Show("arrow", tool is EditorTool.Arrow or EditorTool.Line || Any<LineItem>(sel));
            Show("font", tool is EditorTool.Text or EditorTool.Callout or EditorTool.Step || Any<TextItem>(sel) || Any<CalloutItem>(sel) || Any<StepItem>(sel));
            Show("effect", tool is EditorTool.Pixelate or EditorTool.Blur || Any<PixelateItem>(sel) || Any<BlurItem>(sel));
            Show("selection", sel.Count > 0);
            Show("align", sel.Count > 1);
            // && binds tighter than ||, so finish shows for the Select tool with nothing selected,
            // or for the Crop tool regardless of selection.
            Show("finish", tool == EditorTool.Select && sel.Count == 0 || tool == EditorTool.Crop);

            // 値を現在の選択（なければ引き継ぐ初期値）に合わせる
            var first = sel.FirstOrDefault();
            // Callouts are not in this switch, so a selected callout shows the style width and not
            // its own border width.
            double w = first switch
            {
                LineItem l => l.Width,
                RectItem r => r.Width,
                EllipseItem e => e.Width,
                FreehandItem f => f.Width,
                _ => _canvas.Style.Width,
            };
            // TrackBar and NumericUpDown throw when Value is outside Minimum..Maximum, so every
            // value is clamped first; a width of 30 shows as 24.
            _trkWidth.Value = Math.Clamp((int)Math.Round(w), _trkWidth.Minimum, _trkWidth.Maximum);
            _lblWidth.Text = $"{_trkWidth.Value} px";

            double size = first switch
            {
                TextItem t => t.FontSize,
                CalloutItem c => c.FontSize,
                StepItem s => s.Size,
                _ => tool == EditorTool.Step ? _canvas.Style.StepSize : _canvas.Style.FontSize,
            };
            _numFont.Value = (decimal)Math.Clamp(Math.Round(size), (double)_numFont.Minimum, (double)_numFont.Maximum);
            // The background box is shown only for text, even though the font section also appears
            // for callouts and steps.
            _chkTextBg.Visible = tool == EditorTool.Text || Any<TextItem>(sel);
            _chkTextBg.Checked = first is TextItem tt ? tt.Background.A > 0 : _canvas.Style.TextBackground;

            // Converts a blur radius back to slider units with integer math: radius 8 becomes 12,
            // radius 5 becomes 7, which is then clamped to 8.
            int block = first switch
            {
                PixelateItem p => p.BlockSize,
                BlurItem b => b.Radius * 3 / 2,
                _ => _canvas.Style.Block,
            };
            _trkBlock.Value = Math.Clamp(block, _trkBlock.Minimum, _trkBlock.Maximum);

            var head = first is LineItem l2 ? l2.Head : _canvas.Style.Head;
            foreach (var (h, b) in _headButtons) b.Checked = h == head;
            _chkDashed.Checked = first is LineItem l3 ? l3.Dashed : _canvas.Style.Dashed;

            // Alpha 0 means None, alpha 1 to 199 means Soft, and 200 or more means Solid.
            var fillStyle = first switch
            {
                RectItem r => r.Fill.A == 0 ? FillStyle.None : r.Fill.A < 200 ? FillStyle.Soft : FillStyle.Solid,
                EllipseItem e => e.Fill.A == 0 ? FillStyle.None : e.Fill.A < 200 ? FillStyle.Soft : FillStyle.Solid,
                _ => _canvas.Style.Fill,
            };
            foreach (var (fs, b) in _fillButtons) b.Checked = fs == fillStyle;

            var col = first switch
            {
                LineItem l => l.Stroke,
                RectItem r => r.Stroke,
                EllipseItem e => e.Stroke,
                TextItem t => t.Color,
                CalloutItem c => c.Stroke,
                StepItem s => s.Fill,
                FreehandItem f => f.Stroke,
                RedactItem r => r.Color,
                _ => _canvas.Style.Color,
            };
            // Both colors are compared at alpha 255, so a color with reduced alpha still checks
            // the swatch with the same RGB.
            foreach (var sw in _swatches.OfType<SwatchButton>())
            {
                var c = sw.Color.WithAlpha(255);
                var cur = col.WithAlpha(255);
                sw.Checked = c == cur;
            }

            // Finish values come from the document, not the selection, and are clamped to the
            // control ranges.
            var fin = _canvas.Doc.Finish;
            _numPadding.Value = Math.Clamp(fin.Padding, 0, 200);
            _numBorder.Value = Math.Clamp(fin.Border, 0, 30);
            _numRadius.Value = Math.Clamp(fin.CornerRadius, 0, 80);
            _chkShadow.Checked = fin.Shadow;
        }
        finally
        {
            _updatingProps = false;
        }

        // Runs after the guard is cleared; the status also shows the selection count, which
        // changes with the selection.
        UpdateStatus();
    }

    /// <summary>
    /// Sections whose key was never registered are skipped.
    /// </summary>
    private void Show(string key, bool visible)
    {
        if (_sections.TryGetValue(key, out var c)) c.Visible = visible;
    }

    private void UpdateToolButtons()
    {
        foreach (var (tool, b) in _toolButtons) b.Checked = tool == _canvas.Tool;
    }

    /// <summary>
    /// Save is enabled only while no save is running, the document has unsaved changes and the row
    /// can be saved in place.
    /// </summary>
    private void UpdateCommands()
    {
        _btnUndo.Enabled = _history.CanUndo;
        _btnRedo.Enabled = _history.CanRedo;
        _btnSave.Enabled = !_saving && _history.IsDirty && CanSaveInPlace;
        UpdateStatus();
    }

    /// <summary>状態の文言。寸法・注釈の数・選択の数・版を出し、仕上げで寸法が変わるときは仕上げ後の寸法も足す</summary>
    private void UpdateStatus()
    {
        // Shows the image area size and adds the size after finishing only when OutputSize differs
        // from it, followed by the annotation count, the selection count if any, and the row's
        // current version.
        var doc = _canvas.Doc;
        var r = doc.ImageArea;
        var (outW, outH) = doc.OutputSize;
        var sb = new System.Text.StringBuilder();
        sb.Append($"画像 {r.Width} × {r.Height}");
        if (outW != r.Width || outH != r.Height) sb.Append($"（仕上げ後 {outW} × {outH}）");
        sb.Append($"　注釈 {doc.Items.Count} 個");
        if (_canvas.Selection.Count > 0) sb.Append($"　選択 {_canvas.Selection.Count} 個");
        sb.Append($"　版 {_row.CurrentVersion}");
        // Appended whenever the row cannot be saved in place, matching the disabled Save button.
        if (!CanSaveInPlace) sb.Append("　※このキャプチャは一時的な場所にあるため、保存ではなく「書き出し」を使ってください");
        _lblStatus.Text = sb.ToString();
    }

    /// <summary>
    /// Evaluated on every access, so it follows _row after the row is read again following a save.
    /// </summary>
    private bool CanSaveInPlace => EditVersions.CanSaveInPlace(_row);

    /// <summary>
    /// Returns a new Bitmap; every caller disposes it with using.
    /// </summary>
    private Bitmap Render() => AnnotationRenderer.Flatten(_original, _canvas.Doc);

    // --- 保存・書き出し ---

    private async Task<bool> SaveAsync()
    {
        // A second save while one is running reports failure, so the close flow does not close on
        // it.
        if (_saving) return false;
        // 文字入力中の保存でもその文字を注釈に入れる
        _canvas.CommitInline();
        // Nothing to save counts as success, which lets the close flow continue.
        if (!_history.IsDirty) return true;
        if (!CanSaveInPlace)
        {
            // 保存できない場合は元データを動かさず書き出しに回す
            Export();
            // Returns false so a save-then-close does not close after being redirected to export.
            return false;
        }

        // The canvas is disabled and the Save button greyed out before the first await, so the
        // document cannot change while it is being written.
        _saving = true;
        _canvas.Enabled = false;
        UseWaitCursor = true;
        UpdateCommands();

        // This snapshot is the one that is saved and later passed to MarkSaved.
        var doc = _canvas.Doc;
        var sw = Stopwatch.StartNew();
        try
        {
            var outcome = await EditVersions.SaveAsync(_services, _row, _original, doc, $"注釈 {doc.Items.Count} 個");
            // Every failure returns false and leaves the history dirty, so the edits stay on
            // screen and a pending close is abandoned.
            switch (outcome.Failure)
            {
                case EditSaveFailure.None:
                    break;
                case EditSaveFailure.NotInPlace:
                    // 保存できない場合は元データを動かさず書き出しに回す
                    Export();
                    return false;
                case EditSaveFailure.BadFileName:
                    MessageBox.Show(this, "ファイル名が規則外のため、新しい版として保存できません。「書き出し」を使ってください。",
                        "保存できません", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                case EditSaveFailure.NoRoot:
                    MessageBox.Show(this, "この画像の保存先の記録が見つからないため保存できません。「書き出し」を使ってください。",
                        "保存できません", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                case EditSaveFailure.DbFailed:
                    MessageBox.Show(this, "ライブラリへの登録に失敗したため、保存を取り消しました。編集内容はこの画面に残っています。\n"
                        + "「書き出し」で別の場所に保存することもできます（詳しくはログ）。", "保存できません", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                default:
                    MessageBox.Show(this, "保存できませんでした。編集内容はこの画面に残っています。\n「書き出し」で別の場所に保存することもできます。\n\n" + outcome.Error?.Message,
                        "保存できません", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
            }

            _history.MarkSaved(doc);
            // When content was hidden or cropped, the new version's text is read again in the
            // background; the task is not awaited, so the save returns without waiting for OCR.
            if (doc.Items.Any(HidesContent) || doc.Crop.HasValue)
            {
                var px = outcome.Image;
                if (px is not null)
                    _ = RefreshTextAfterHidingAsync(_row.Cid, outcome.Version, px);
            }
            try
            {
                // The second argument and the ?? both fall back to the old row. A failure here is
                // only logged, because the version is already saved.
                _row = _services.Library.Read(db => db.Get(_row.Cid), _row) ?? _row;
                Text = WindowTitle();
            }
            catch (Exception ex)
            {
                AppLog.Warn("editor", $"保存後の更新に失敗: {ex.GetType().Name} {ex.Message}");
            }
            AppLog.Perf("edit-save", sw.Elapsed.TotalMilliseconds, $"v{outcome.Version} items={doc.Items.Count}");
            _lblStatus.Text = doc.Items.Any(HidesContent)
                ? $"版 {outcome.Version} として保存しました。隠した部分は、この版の画像と検索の文字には残りません（原本＝版1はそのまま残っています）"
                : $"版 {outcome.Version} として保存しました（原本はそのまま残っています）";
            return true;
        }
        finally
        {
            _saving = false;
            _canvas.Enabled = true;
            // Focus is returned only if this window is still the active one and has not been
            // disposed.
            if (Form.ActiveForm == this && !IsDisposed) _canvas.Focus();
            UseWaitCursor = false;
            // 保存の結果の文言を、状態の表示で上書きしない
            var shown = _lblStatus.Text;
            UpdateCommands();
            _lblStatus.Text = shown;
        }
    }

    /// <summary>
    /// Redactions and region effects are the items that hide pixels; they trigger the text refresh
    /// after a save and are the only items kept for the hiding scan.
    /// </summary>
    private static bool HidesContent(AnnotationItem i) => i is RedactItem || i.IsRegionEffect;

    /// <summary>隠した（または切り抜いた）版の文字を読み直す。隠した情報が検索で見つからないようにする</summary>
    private async Task RefreshTextAfterHidingAsync(long cid, int version, PixelBuffer px)
    {
        // Nothing is written when the capture never had OCR text and automatic OCR is off.
        var hadText = _services.Library.Read(db => db.GetOcrText(cid)) is not null;
        if (!hadText && !_services.Settings.AutoOcr) return;

        OcrOutcome? ocr = null;
        try
        {
            // If OCR is unavailable or fails, ocr stays null and the empty-text record below is
            // still written.
            if (OcrService.IsAvailable)
                ocr = await OcrService.RecognizeAsync(px);
        }
        catch (Exception ex)
        {
            AppLog.Warn("editor", $"隠した後の文字の読み直しに失敗: {ex.GetType().Name}");
        }

        // 読み直せなかったときも、この版の文字は空として記録する（隠した情報を検索で見つけられなくするため）
        _services.Library.Write(db => db.SaveOcr(cid, version, ocr?.Language,
            ocr is null ? "none" : "Windows.Media.Ocr", ocr?.Text ?? "", ocr?.WordsJson, DateTimeOffset.Now));
        AppLog.Info("editor", $"隠した版の文字を更新 v{version} chars={ocr?.Text.Length ?? 0}");
    }

    /// <summary>キャプチャの直後に自動で個人情報を隠すときの入口（表示を終えてから行う）</summary>
    public void StartHidePersonalInfo()
    {
        // If the window already has a handle, the scan is queued on its message loop; otherwise it
        // starts from the Shown event, so it always runs after the window appears.
        if (IsHandleCreated)
            BeginInvoke(new Action(() => _ = HidePersonalInfoAsync()));
        else
            Shown += (_, _) => _ = HidePersonalInfoAsync();
    }

    /// <summary>文字から個人情報らしい箇所を見つけ、人が確かめて選んだものを塗りつぶす。
    ///
    /// 読み取れなかった文字（小さい文字・画像の中の文字・手書き）は見つけられない。</summary>
    private async Task HidePersonalInfoAsync()
    {
        // Returns without doing anything while a scan or a save is running or the window is gone.
        if (_hiding || _saving || IsDisposed) return;
        _hiding = true;
        try { await HidePersonalInfoCoreAsync(); }
        finally { _hiding = false; }
    }

    private async Task HidePersonalInfoCoreAsync()
    {
        // Text being typed is committed first, so it is part of the document that is scanned and
        // extended.
        _canvas.CommitInline();
        if (!OcrService.IsAvailable)
        {
            MessageBox.Show(this, "この Windows には文字認識（OCR）の言語が入っていないため、自動では探せません。\n"
                + "［塗りつぶし］の道具で、手で隠してください。\n\nOCR の追加：設定 → 時刻と言語 → 言語と地域 →「日本語」の言語オプション",
                "個人情報を隠す", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var doc = _canvas.Doc;
        var area = doc.ImageArea;
        var sw = Stopwatch.StartNew();
        UseWaitCursor = true;
        _lblStatus.Text = "個人情報を探しています（端末の中で処理しています）…";
        IReadOnlyList<SensitiveFinding> found;
        try
        {
            // 判定は隠す注釈だけを乗せた見た目で行う。
            // 仕上げ（枠・余白など）は外す。前に塗った箇所は見つけ直さない
            var forScan = doc with
            {
                Items = doc.Items.Where(HidesContent).ToArray().ToImmutableList(),
                Finish = FinishOptions.None,
            };
            PixelBuffer px;
            // The bitmap is disposed as soon as its pixels have been copied into a PixelBuffer.
            using (var bmp = AnnotationRenderer.Flatten(_original, forScan))
                px = ImageConvert.FromBitmap(bmp);
            var result = await OcrService.RecognizeAsync(px);
            found = SensitiveTextDetector.Find(OcrLayout.Parse(result?.WordsJson), _services.Settings.SensitiveSearch());
        }
        catch (Exception ex)
        {
            AppLog.Error("editor", "個人情報の検出に失敗しました", ex);
            _lblStatus.Text = "個人情報を探せませんでした（詳しくはログ）";
            return;
        }
        finally
        {
            // The wait cursor is restored on every path, unless the window has already been
            // disposed.
            if (!IsDisposed) UseWaitCursor = false;
        }
        if (IsDisposed) return; // 探している間に閉じられた（＝塗らない。確認せずに注釈を足さない）
        AppLog.Perf("sensitive-find", sw.Elapsed.TotalMilliseconds, $"{area.Width}x{area.Height} found={found.Count}");

        if (found.Count == 0)
        {
            _lblStatus.Text = "隠した方がよい情報は見つかりませんでした";
            MessageBox.Show(this,
                "隠した方がよい情報は見つかりませんでした。\n\n読み取れた文字の範囲で探しています。小さい文字・画像の中の文字・手書きは見落とすことがあるので、目でも確かめてください。",
                "個人情報を隠す", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Nothing is painted until the user confirms; cancelling leaves the document unchanged.
        using var dlg = new SensitiveReviewDialog(found);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            _lblStatus.Text = "塗りつぶしませんでした";
            return;
        }

        var selected = dlg.Selected;
        // Findings are converted to boxes using the image area's origin and the base image size.
        var boxes = SensitiveTextDetector.ToImageBoxes(selected, area.X, area.Y, doc.Base.Width, doc.Base.Height);
        // An empty selection adds nothing and shows no message.
        if (boxes.Count == 0) return;
        var current = _canvas.Doc;
        int adding = boxes.Count;
        // All or nothing: if the new boxes would push the item count over EditDocument.MaxItems,
        // none are added.
        if (current.Items.Count + adding > EditDocument.MaxItems)
        {
            MessageBox.Show(this, "注釈の数が上限に達するため、塗りつぶせません。", "個人情報を隠す",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Each box becomes one redaction in Palette.Ink.
        var newItems = boxes.Select(b => (AnnotationItem)new RedactItem { Rect = new RectD(b.X, b.Y, b.Width, b.Height), Color = Palette.Ink }).ToList();
        // All redactions are added in a single Apply, so one Ctrl+Z removes them together.
        _history.Apply(current with { Items = current.Items.AddRange(newItems) });
        // Switching to Select and selecting the new boxes lets the user check and nudge them
        // before saving.
        _canvas.Tool = EditorTool.Select;
        _canvas.SelectItems(newItems.Select(i => i.Id));
        // Reports the confirmed findings and the boxes made from them as two separate counts.
        _lblStatus.Text = $"{selected.Count} 件（{newItems.Count} か所）を塗りつぶしました。位置を確かめてから保存してください（元に戻す：Ctrl+Z）";
    }

    private void CopyImage()
    {
        // Commits inline text so the copied image includes it.
        _canvas.CommitInline();
        using var bmp = Render();
        // The clipboard policy is chosen from the settings and the capture's classification; the
        // status changes only when SetImage returns true.
        if (ClipboardService.SetImage(bmp, ClipboardPolicy.For(_services.Settings, _row.Classification)))
            _lblStatus.Text = "編集した画像をクリップボードにコピーしました";
    }

    private void Export()
    {
        // Also reached from SaveAsync when in-place saving is not possible; the commit keeps text
        // being typed in the export.
        _canvas.CommitInline();
        var export = _services.Settings.Export;
        // The file name comes from the export template, filled with the capture time, its export
        // title and its source app.
        string name = ExportNaming.Format(export.NamingTemplate, new ExportNaming.Fields(
            _row.CreatedAt.LocalDateTime, 1, CaptureTitles.ForExport(_row.Title, _row.Kind), _row.SourceApp));

        using var dlg = new SaveFileDialog
        {
            Title = "書き出し",
            FileName = name,
            Filter = "PNG 画像 (*.png)|*.png|JPEG 画像 (*.jpg)|*.jpg",
            FilterIndex = export.Format == ExportFormat.Jpeg ? 2 : 1,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            using var bmp = Render();
            if (dlg.FilterIndex == 2)
                ImageConvert.SaveJpeg(bmp, dlg.FileName, export.JpegQuality);
            else
                bmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
            _lblStatus.Text = "書き出しました: " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ExternalException)
        {
            // 失敗ははっきり知らせる
            MessageBox.Show(this, "書き出せませんでした: " + ex.Message, "書き出し", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // --- 文字起こし（端末内で実行される OCR）---

    private async Task RunOcrAsync()
    {
        if (!OcrService.IsAvailable)
        {
            MessageBox.Show(this, "この Windows には文字認識（OCR）の言語が入っていません。\n"
                + "設定 → 時刻と言語 → 言語と地域 で「日本語」の言語オプションから OCR を追加してください。",
                "文字を読む", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        UseWaitCursor = true;
        try
        {
            // OCR reads the rendered edited image, so annotations and finishing are part of what
            // is read.
            using var bmp = Render();
            var px = ImageConvert.FromBitmap(bmp);
            var result = await OcrService.RecognizeAsync(px);
            if (result is null || result.Text.Length == 0)
            {
                MessageBox.Show(this, "文字を見つけられませんでした。", "文字を読む", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // 読んだ文字はライブラリの検索対象になる。今の版に結びつける
            _services.Library.Write(db => db.SaveOcr(_row.Cid, _row.CurrentVersion, result.Language, "Windows.Media.Ocr",
                result.Text, result.WordsJson, DateTimeOffset.Now));
            using var dlg = new TextResultDialog("読み取った文字", result.Text,
                $"端末内で読み取りました（{result.Language}・{result.Elapsed.TotalMilliseconds:F0}ms）。間違いを直してからコピーできます。この文字はライブラリの検索にも使われます。");
            dlg.ShowDialog(this);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    // --- キーボード ---

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Every command key is swallowed while a save is running.
        if (_saving) return true;
        // 文字入力中は、文字の入力を優先する（Ctrl+A はテキスト内の全選択 など）
        if (_canvas.IsEditingText || ActiveControl is TextBoxBase || ActiveControl is NumericUpDown)
            return base.ProcessCmdKey(ref msg, keyData);

        // Separates the key from its modifiers so one switch can serve plain and modified keys.
        var key = keyData & Keys.KeyCode;
        bool ctrl = (keyData & Keys.Control) != 0;
        bool shift = (keyData & Keys.Shift) != 0;
        bool alt = (keyData & Keys.Alt) != 0;

        if (ctrl)
        {
            switch (key)
            {
                // Ctrl+Shift+Z must come before the plain Ctrl+Z case, which would otherwise match
                // first.
                case Keys.Z when shift: _history.Redo(); return true;
                case Keys.Z: _history.Undo(); return true;
                case Keys.Y: _history.Redo(); return true;
                case Keys.S: _ = SaveAsync(); return true;
                case Keys.C when shift: CopyImage(); return true;
                case Keys.C:
                    // 選択中の図形があれば図形として取る（別のキャプチャへ重ねられる）。
                    // 選んでいない時は画像として
                    if (_canvas.Selection.Count > 0)
                    {
                        ItemClipboard.Clear();
                        ItemClipboard.AddRange(_canvas.SelectedItems);
                    }
                    else
                        CopyImage();
                    return true;
                case Keys.H when shift: _ = HidePersonalInfoAsync(); return true;
                // Ctrl+V is handled only when shapes have been copied; otherwise it falls through
                // to default handling.
                case Keys.V when ItemClipboard.Count > 0: _canvas.PasteItems(ItemClipboard.ToArray()); return true;
                case Keys.A: _canvas.SelectAll(); return true;
                case Keys.D: _canvas.DuplicateSelection(); return true;
                // D0 and D1 are the top-row digit keys: Ctrl+0 fits the view and Ctrl+1 shows 100
                // %.
                case Keys.D0: _canvas.FitZoom(); return true;
                case Keys.D1: _canvas.SetZoom(1.0); return true;
                // Both the main-keyboard and the numeric-keypad plus and minus keys zoom.
                case Keys.Oemplus:
                case Keys.Add: _canvas.ZoomStep(+1); return true;
                case Keys.OemMinus:
                case Keys.Subtract: _canvas.ZoomStep(-1); return true;
            }
            // Other Ctrl combinations go to the default handling.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Alt combinations, such as Alt+F4, are left to the default handling.
        if (alt)
            return base.ProcessCmdKey(ref msg, keyData);

        // 矢印キーは、選択した図形を 1 ピクセルずつ動かす。Shift を押すと 10 ピクセルずつ動く。
        int step = shift ? 10 : 1;
        switch (key)
        {
            // Delete and Backspace are always consumed; the canvas decides what to delete.
            case Keys.Delete:
            case Keys.Back:
                _canvas.DeleteSelection();
                return true;
            // Arrow keys are consumed only when something is selected; otherwise they keep their
            // normal meaning, such as moving focus.
            case Keys.Left:
                if (_canvas.Selection.Count > 0) { _canvas.NudgeSelection(-step, 0); return true; }
                break;
            case Keys.Right:
                if (_canvas.Selection.Count > 0) { _canvas.NudgeSelection(+step, 0); return true; }
                break;
            case Keys.Up:
                if (_canvas.Selection.Count > 0) { _canvas.NudgeSelection(0, -step); return true; }
                break;
            case Keys.Down:
                if (_canvas.Selection.Count > 0) { _canvas.NudgeSelection(0, +step); return true; }
                break;
            // The first Escape clears the selection; the next one returns to the Select tool.
            case Keys.Escape:
                if (_canvas.Selection.Count > 0) _canvas.ClearSelection();
                else _canvas.Tool = EditorTool.Select;
                return true;
            // Single letters switch tools and must match the letters in the tool tooltips; Shift
            // is not checked, so Shift+letter switches too.
            case Keys.V:
                _canvas.Tool = EditorTool.Select;
                return true;
            case Keys.A:
                _canvas.Tool = EditorTool.Arrow;
                return true;
            case Keys.L:
                _canvas.Tool = EditorTool.Line;
                return true;
            case Keys.R:
                _canvas.Tool = EditorTool.Rect;
                return true;
            case Keys.E:
                _canvas.Tool = EditorTool.Ellipse;
                return true;
            case Keys.T:
                _canvas.Tool = EditorTool.Text;
                return true;
            case Keys.B:
                _canvas.Tool = EditorTool.Callout;
                return true;
            case Keys.N:
                _canvas.Tool = EditorTool.Step;
                return true;
            case Keys.H:
                _canvas.Tool = EditorTool.Highlight;
                return true;
            case Keys.P:
                _canvas.Tool = EditorTool.Pen;
                return true;
            case Keys.M:
                _canvas.Tool = EditorTool.Pixelate;
                return true;
            case Keys.U:
                _canvas.Tool = EditorTool.Blur;
                return true;
            case Keys.F:
                _canvas.Tool = EditorTool.Redact;
                return true;
            case Keys.C:
                _canvas.Tool = EditorTool.Crop;
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Space turns on pan mode unless text is being edited.
        if (e.KeyCode == Keys.Space && !_canvas.IsEditingText && ActiveControl is not TextBoxBase)
        {
            _canvas.SetSpace(true);
            e.Handled = true;
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Key-up always clears pan mode, even while editing, so it cannot stay on.
        if (e.KeyCode == Keys.Space) _canvas.SetSpace(false);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The theme is applied once the window handle exists.
        Theme.Apply(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _canvas.Focus();
        // Fitting waits until the window is shown, when the canvas has its final size.
        _canvas.FitZoom();
    }

    /// <summary>閉じるときの確認で「保存して閉じる」を選び、その保存の途中かどうか</summary>
    public bool ClosingAfterSave { get; private set; }

    /// <summary>保存して閉じようとしたが、保存できずに閉じなかった</summary>
    public event EventHandler? CloseAbandoned;

    /// <summary>
    /// This handler is async void, so e.Cancel has to be set before the first await; the framework
    /// reads it as soon as the handler reaches that await.
    /// </summary>
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        if (_saving)
        {
            e.Cancel = true; // 保存中は閉じない
            return;
        }
        // 文字入力中のまま閉じても文字を取りこぼさない
        _canvas.CommitInline();
        // Only user, application-exit and shutdown closes prompt; other close reasons, or a close
        // after the user chose No, skip the question.
        if (_history.IsDirty
            && e.CloseReason is CloseReason.UserClosing or CloseReason.ApplicationExitCall or CloseReason.WindowsShutDown
            && !_discardOnClose)
        {
            var r = MessageBox.Show(this,
                "編集内容を保存しますか？\n（保存すると新しい版になります。原本は残ります）",
                "Capture エディタ", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            if (r == DialogResult.Yes)
            {
                // This close is cancelled. After a successful save Close is called again, and that
                // second pass finds the history clean, so it does not ask again.
                e.Cancel = true;
                ClosingAfterSave = true;
                // SaveAsync also returns false when it redirected to export, so that case is
                // reported as an abandoned close as well.
                if (await SaveAsync() && !_history.IsDirty)
                    Close();
                else
                {
                    ClosingAfterSave = false;
                    CloseAbandoned?.Invoke(this, EventArgs.Empty);
                }
                return;
            }
            // No discards the changes; the flag makes any later close on this window skip the
            // prompt.
            _discardOnClose = true;
        }
        // Placement is stored only when the close actually goes ahead.
        SavePlacement();
        base.OnFormClosing(e);
    }

    // --- 窓の位置（次に開くときに復元する）---

    private void RestorePlacement()
    {
        var p = _services.Settings.EditorWindow;
        // A saved placement must be larger than 400×300 to be used. Without one, the window opens
        // maximized.
        if (p is not null && p.Width > 400 && p.Height > 300)
        {
            var rect = new Rectangle(p.X, p.Y, p.Width, p.Height);
            // The saved bounds are used only if they overlap the working area of some screen; the
            // maximized flag is applied either way.
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(rect)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = rect;
            }
            if (p.Maximized) WindowState = FormWindowState.Maximized;
        }
        else
        {
            WindowState = FormWindowState.Maximized;
        }
    }

    private void SavePlacement()
    {
        // When maximized or minimized, RestoreBounds is stored so the next normal-size window gets
        // its previous size.
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _services.UpdateSettings(s => s with
        {
            EditorWindow = new WindowPlacement(b.X, b.Y, b.Width, b.Height, WindowState == FormWindowState.Maximized),
        });
    }

    /// <summary>原本の画像を読み、注釈ファイルから直近の版を復元してエディタを開く</summary>
    public static EditorForm? Open(AppServices services, CaptureRow row, IWin32Window owner)
    {
        try
        {
            // 開いただけではライブラリに何も書かない。表示は原本の実在するパスから
            var original = services.Library.Read(db => db.GetOriginal(row.Cid));
            string? path = original?.FullPath ?? FallbackPath(row) ?? row.ImagePath;
            if (path is null || !File.Exists(path))
            {
                MessageBox.Show(owner, "画像のファイルが見つかりません（移動・削除された可能性があります）。", "開けません", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            var px = ImageConvert.Load(path);
            // The original's hash is stored as lowercase hex; it stays null when there is no
            // original record.
            string? sha = original is null ? null : Convert.ToHexString(original.Sha256).ToLowerInvariant();

            // 直近の注釈ファイルを版の記録から開く（無ければ注釈なし）
            EditDocument doc;
            // An annotation file is looked up only for versions above 1, since version 1 is the
            // original; if it is missing on disk, editing starts from an empty document.
            var annFile = row.CurrentVersion > 1 ? services.Library.Read(db => db.GetEditDoc(row.Cid, row.CurrentVersion)) : null;
            if (annFile is not null && File.Exists(annFile.FullPath))
            {
                doc = EditDocumentJson.Deserialize(File.ReadAllBytes(annFile.FullPath));
                // A document whose base size differs from the loaded image is rejected; the catch
                // below turns that into a message and a null return.
                if (doc.Base.Width != px.Width || doc.Base.Height != px.Height)
                    throw new InvalidDataException("注釈ファイルと原本の大きさが一致しません。");
            }
            else
            {
                doc = EditDocument.ForImage(row.Id.ToFileToken(), px.Width, px.Height, sha);
            }

            var w = new EditorForm(services, row, px, doc);
            // The form is shown without an owner and brought to the front; the caller receives it,
            // or null if opening failed.
            w.Show();
            w.Activate();
            return w;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or OutOfMemoryException)
        {
            AppLog.Error("editor", "開けませんでした", ex);
            MessageBox.Show(owner, "エディタで開けませんでした: " + ex.Message, "開けません", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
    }

    /// <summary>原本の記録が無い行の代わりのパスをメタの "fallback_path" から引く。
    /// JSON メタが不正なら null</summary>
    public static string? FallbackPath(CaptureRow row)
    {
        // Returns null when there is no metadata, when the property is absent, or when the JSON
        // does not parse.
        if (row.CaptureMetaJson is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(row.CaptureMetaJson);
            return doc.RootElement.TryGetProperty("fallback_path", out var p) ? p.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
