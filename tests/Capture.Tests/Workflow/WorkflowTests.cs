/*
 * Tests the pure helpers behind the capture workflow with literal data, so every expected value
 * can be traced by hand. It covers sensitive-text detection and mapping its boxes into the image,
 * and search query splitting. It also covers step descriptions, turning mouse events into steps,
 * region geometry, step markers and OCR JSON parsing. The pre-share check, settings sanitising and
 * hotkey text round it out.
 */
using Capture.Domain;
using Capture.Workflow;
using Xunit;

namespace Capture.Tests.Workflow;

public class WorkflowTests
{
    /// <summary>
    /// The "abc社" case shows the full-width, upper-case keyword still matches, so keyword matching
    /// ignores width and case.
    /// </summary>
    private static readonly SensitiveOptions Options = new() { Keywords = ["極秘案件", "ＡＢＣ社"], Urls = true };

    /// <summary>
    /// Builds one OCR line holding a single word at x, top 0, width w and height 20.
    /// </summary>
    private static OcrLine Line(string text, double x = 0, double w = 100) => new([new OcrWord(text, x, 0, w, 20)]);

    [Theory]
    [InlineData("1234 5678 9018", SensitiveKind.MyNumber, "1234 5678 9018", "**** **** 9018")]
    [InlineData("4111 1111 1111 1111", SensitiveKind.CreditCard, "4111 1111 1111 1111", "**** **** **** 1111")]
    [InlineData("taro.yamada@example.co.jp", SensitiveKind.Email, "taro.yamada@example.co.jp", "ta*********@example.co.jp")]
    [InlineData("090-1234-5678", SensitiveKind.Phone, "090-1234-5678", "***-****-5678")]
    [InlineData("〒100-0001", SensitiveKind.PostalCode, "〒100-0001", "〒***-0001")]
    [InlineData("192.168.10.20", SensitiveKind.IpAddress, "192.168.10.20", "***.***.10.20")]
    [InlineData("山田太郎様", SensitiveKind.PersonName, "山田太郎", "山***")]
    [InlineData("住所：東京都千代田区", SensitiveKind.LabeledField, "東京都千代田区", "東******")]
    [InlineData("極秘案件の資料", SensitiveKind.Keyword, "極秘案件", "極***")]
    [InlineData("abc社の件", SensitiveKind.Keyword, "abc社", "a***")]
    [InlineData("https://example.com/a", SensitiveKind.Url, "https://example.com/a", "h********************")]
    [InlineData("電話番号：090-1234-5678", SensitiveKind.Phone, "090-1234-5678", "***-****-5678")]
    [InlineData("https://example.com/?to=taro@example.com", SensitiveKind.Email, "https://example.com/?to=taro@example.com", null)]
    public void Sensitive_text_is_found_once_with_the_strongest_kind(string text, SensitiveKind kind, string found, string? preview)
    {
        // Single means overlapping matches merge into one finding. A number after a phone label is
        // reported as Phone rather than as a labelled field. A URL containing an address becomes
        // one Email finding that spans the whole URL, and its preview is not checked.
        var f = Assert.Single(SensitiveTextDetector.Find([Line(text)], Options));
        Assert.Equal((kind, found), (f.Kind, f.Text));
        if (preview != null) Assert.Equal(preview, f.Preview);
    }

    [Fact]
    public void Sensitive_boxes_cover_the_word_slice_and_are_clipped_to_the_image()
    {
        // 15 文字の語のうち 3 文字目からが電話番号 → 語の 2/15 から右端まで。余白は高さ 20 の 12%。
        var f = Assert.Single(SensitiveTextDetector.Find([Line("連絡090-1234-5678", 0, 150)]));
        var b = Assert.Single(f.Boxes);
        // 150 over 15 characters is 10 per character, so the number runs from x 20 to 150. Adding
        // 2.4 of margin on each side gives x 17.6, y -2.4, width 134.8 and height 24.8.
        Assert.Equal((17.6, -2.4, 134.8, 24.8), (Math.Round(b.X, 6), Math.Round(b.Y, 6), Math.Round(b.Width, 6), Math.Round(b.Height, 6)));
        // Adding the -20 offset moves the box to x -2.4 through 132.4. Clipping to the 100 by 100
        // image leaves x 0 to 100 and y 0 to 22.4.
        var image = Assert.Single(SensitiveTextDetector.ToImageBoxes([f], -20, 0, 100, 100));
        Assert.Equal((0, 0, 100, 22.4), (image.X, image.Y, image.Width, Math.Round(image.Height, 6)));
        // A box moved wholly outside the image is dropped rather than shrunk to nothing.
        Assert.Empty(SensitiveTextDetector.ToImageBoxes([f], -200, 0, 100, 100));
    }

    [Theory]
    [InlineData("abc \"de f\" ab ABC", "\"abc\" AND \"de f\"", "ab")]
    [InlineData("ｆｏｏ　ba\"r", "\"foo\"", "ba|r")]
    [InlineData("𠮷野 東京都", "\"東京都\"", "𠮷野")]
    [InlineData("  ", null, "")]
    public void Search_query_splits_terms_between_fts_and_like(string query, string? fts, string shortTerms)
    {
        // Terms of three or more characters go to the FTS match, quoted and joined with AND, and
        // shorter terms go to ShortTerms. A later term equal to an earlier one ignoring case is
        // dropped. Full-width letters and spaces are normalised and a stray quote splits a word.
        // The surrogate-pair term counts as two characters, so it stays a short term.
        var q = SearchQuery.Parse(query);
        Assert.Equal(fts, q.ToFtsMatch());
        Assert.Equal(shortTerms, string.Join("|", q.ShortTerms));
        Assert.Equal(fts == null && shortTerms == "", q.IsEmpty);
    }

    /// <summary>
    /// The term is wrapped in % signs, and each %, _ and backslash inside it gets a backslash in
    /// front.
    /// </summary>
    [Fact]
    public void Like_pattern_escapes_wildcards() => Assert.Equal(@"%50\%\_a\\%", SearchQuery.ToLikePattern(@"50%_a\"));

    /// <summary>
    /// A typed phrase gets a generic sentence, and the access-key ampersand and the tab-separated
    /// shortcut are removed from names. A doubled ampersand prints as one ampersand, and a password
    /// field is described without its name. An unnamed pane takes the app name passed in, and a
    /// long name is cut to 39 characters plus an ellipsis.
    /// </summary>
    [Theory]
    [InlineData(StepAction.TypePhrase, 0, "x", false, "この画面を確認します。")]
    [InlineData(StepAction.Click, StepDescriber.PushButton, "保存(&S)...\tCtrl+S", false, "［保存...］ボタンをクリックします。")]
    [InlineData(StepAction.RightClick, StepDescriber.PushButton, "OK", false, "［OK］ボタンを右クリックします。")]
    [InlineData(StepAction.DoubleClick, StepDescriber.ListItem, "report.docx", false, "「report.docx」をダブルクリックして開きます。")]
    [InlineData(StepAction.Drag, StepDescriber.TitleBar, "メモ帳", false, "ウィンドウのタイトルバーをドラッグして、ウィンドウを動かします。")]
    [InlineData(StepAction.Click, StepDescriber.Text, "secret", true, "パスワードの入力欄をクリックします。")]
    [InlineData(StepAction.Click, StepDescriber.CheckButton, "&&自動保存", false, "［&自動保存］のチェックを切り替えます。")]
    [InlineData(StepAction.Click, StepDescriber.Pane, "", false, "メモ帳の画面をクリックします。")]
    [InlineData(StepAction.DoubleClick, StepDescriber.ComboBox, "", false, "一覧をダブルクリックします。")]
    [InlineData(StepAction.Click, StepDescriber.Link, "0123456789012345678901234567890123456789X", false, "リンク「012345678901234567890123456789012345678…」をクリックします。")]
    public void Steps_are_described(StepAction action, int role, string name, bool password, string expected)
        => Assert.Equal(expected, StepDescriber.Describe(action, new StepElement(role, name, password, null), "メモ帳"));

    /// <summary>
    /// Each event is written as time,x followed by L or R, with + for press and - for release; S
    /// inserts a screen step. A second click close in time and place becomes a double-click, while
    /// one 600 ms later or 5 px away starts a new step. 9 px of travel makes a drag but 8 px does
    /// not, and a release of the other button changes nothing.
    /// </summary>
    [Theory]
    [InlineData("0,0,L+ 40,0,L-", "NewStep:0 None:0")]
    [InlineData("0,0,L+ 40,0,L- 200,3,L+ 240,3,L-", "NewStep:0 None:0 BecameDoubleClick:0 None:0")]
    [InlineData("0,0,L+ 40,0,L- 600,0,L+", "NewStep:0 None:0 NewStep:1")]
    [InlineData("0,0,L+ 40,0,L- 100,5,L+", "NewStep:0 None:0 NewStep:1")]
    [InlineData("0,0,L+ 300,9,L-", "NewStep:0 BecameDrag:0@9")]
    [InlineData("0,0,L+ 300,8,L-", "NewStep:0 None:0")]
    [InlineData("0,0,R+ 40,20,R- 100,0,L+", "NewStep:0 None:0 NewStep:1")]
    [InlineData("0,0,L+ 10,0,R- 20,0,L-", "NewStep:0 None:0 None:0")]
    [InlineData("0,0,L+ 40,0,L- S 100,0,L+", "NewStep:0 None:0 Screen:1 NewStep:2")]
    public void Clicks_become_steps(string events, string expected)
    {
        var seq = new ClickSequencer();
        var got = events.Split(' ').Select(e =>
        {
            // AddScreen returns the index of the step it adds, which is why the next click becomes
            // step 2.
            if (e == "S") return $"Screen:{seq.AddScreen()}";
            var p = e.Split(',');
            var r = seq.OnEvent(new StepMouseEvent(long.Parse(p[0]), int.Parse(p[1]), 0,
                p[2][0] == 'L' ? StepMouseButton.Left : StepMouseButton.Right, p[2][1] == '+'));
            return $"{r.Change}:{r.StepIndex}" + (r.Change == SequenceChange.BecameDrag ? $"@{r.EndX}" : "");
        });
        Assert.Equal(expected, string.Join(" ", got));
    }

    [Fact]
    public void Region_maths()
    {
        // A reversed drag is normalised and both end pixels are included: x 10 to 5 gives width 6,
        // and y 20 to 30 gives height 11.
        Assert.Equal(new Rect32(5, 20, 6, 11), RegionMath.FromDrag(new(10, 20), new(5, 30)));
        // A drag that never moves gives an empty rectangle.
        Assert.True(RegionMath.FromDrag(new(3, 3), new(3, 3)).IsEmpty);
        // Up to 2 px of travel on each axis still counts as a click, and 3 px does not.
        Assert.True(RegionMath.IsClick(new(0, 0), new(2, -2)) && !RegionMath.IsClick(new(0, 0), new(3, 0)));
        var screen = new Rect32(0, 0, 1920, 1080);
        // Nudging past the right and top edges of the screen leaves the point where it was.
        Assert.Equal(new PointI(1919, 0), RegionMath.Nudge(new(1919, 0), 1, -1, screen));
        Assert.Equal(new Rect32(98, 98, 5, 5), RegionMath.MagnifierSource(new(100, 100), 4));
        // Rectangles that only share an edge do not intersect.
        Assert.True(new Rect32(0, 0, 10, 10).Intersect(new Rect32(10, 0, 5, 5)).IsEmpty);
        // 上に余白がなければ選択範囲の内側へ、右端では画面内へ寄せる。
        Assert.Equal(new PointI(1800, 6), RegionMath.LabelPosition(new Rect32(1900, 0, 10, 10), 120, 20, screen));
        var monitors = new[] { new MonitorCandidate(0, new(1920, 0, 1280, 1024), false, 1), new MonitorCandidate(1, screen, true, 1.5) };
        Assert.Equal(0, RegionMath.MonitorAt(new(2000, 10), monitors).Index);
        Assert.Equal(1, RegionMath.MonitorAt(new(-50, -50), monitors).Index);
        var windows = new[] { new WindowCandidate(1, new(0, 0, 100, 100), "前", "a"), new WindowCandidate(2, new(0, 0, 500, 500), "後", "b") };
        // Both windows contain the point and the first candidate wins; a point inside no window
        // gives null.
        Assert.Equal((nint)1, RegionMath.WindowAt(new(50, 50), windows)!.Handle);
        Assert.Null(RegionMath.WindowAt(new(600, 50), windows));
    }

    [Fact]
    public void Step_marker_boxes_the_clicked_element_else_the_click()
    {
        // The rectangle fits on the screen, so it becomes the crop. One that hangs off the right
        // edge makes the crop the whole screen.
        var crop = StepMarkers.CropFor(new Rect32(0, 0, 1920, 1080), new Rect32(100, 100, 800, 600));
        Assert.Equal(new Rect32(100, 100, 800, 600), crop);
        Assert.Equal(new Rect32(0, 0, 1920, 1080), StepMarkers.CropFor(new Rect32(0, 0, 1920, 1080), new Rect32(1900, 0, 100, 100)));
        var onButton = StepMarkers.Place(crop, new(150, 150), new Rect32(140, 140, 80, 30));
        // The click lies inside the element, so the box is the element relative to the crop,
        // padded by 4. For example, 140 minus 100 minus 4 gives 36, and 80 plus 8 gives 88.
        Assert.Equal((true, 36.0, 36.0, 88.0, 38.0), (onButton.HasElementBox, onButton.BoxX, onButton.BoxY, onButton.BoxW, onButton.BoxH));
        var outside = StepMarkers.Place(crop, new(400, 400), new Rect32(140, 140, 80, 30), 2);
        // Outside the element, the box is 88 wide and centred on the click: 400 minus 100 minus 44
        // gives 256.
        Assert.Equal((false, 256.0, 256.0, 88.0, 68.0), (outside.HasElementBox, outside.BoxX, outside.BoxY, outside.BoxW, outside.BadgeSize));
    }

    /// <summary>
    /// Words with missing or empty text are dropped, and lines without words are dropped. A quoted
    /// or missing coordinate reads as 0. A non-array root, broken JSON or null gives no lines at
    /// all.
    /// </summary>
    [Theory]
    [InlineData("""[{"words":[{"t":"a","x":1,"y":2,"w":3,"h":4},{"t":""},{"x":5}]},{"words":[]},{"no":1},{"words":[{"t":"b","x":"9"},{"t":"c"}]}]""", "a@1,2,3,4|b@0,0,0,0 c@0,0,0,0")]
    [InlineData("""{"words":[]}""", "")]
    [InlineData("[{", "")]
    [InlineData(null, "")]
    public void Ocr_json_becomes_lines(string? json, string expected)
        => Assert.Equal(expected, string.Join("|", OcrLayout.Parse(json).Select(l => string.Join(" ", l.Words.Select(w => $"{w.Text}@{w.X},{w.Y},{w.W},{w.H}")))));

    [Fact]
    public void Share_check_reports_confidential_and_found_kinds_and_counts_unread()
    {
        // Builds OCR JSON with one line per argument, each line holding a single word.
        static string Json(params string[] lines) => "[" + string.Join(",", lines.Select(t => $$"""{"words":[{"t":"{{t}}","x":0,"y":0,"w":100,"h":20}]}""")) + "]";
        var report = ShareCheck.Evaluate([
            new ShareItem(1, "A", Classification.Confidential, false, null),
            new ShareItem(2, "B", Classification.Normal, true, Json("こんにちは")),
            new ShareItem(3, "C", Classification.Normal, true, Json("090-1234-5678", "a@example.com", "03-1234-5678")),
            new ShareItem(4, "D", Classification.Personal, true, Json("ok")),
            new ShareItem(5, "E", Classification.Normal, false, null),
        ]);
        // Items 1 and 5 carry no OCR text and make up NotRead. Item 1 is still reported because of
        // its classification, and item 2 finds nothing and is left out.
        Assert.Equal((2, 5), (report.NotRead, report.Total));
        // Item 4 is classified Personal yet gets the same line as Confidential. Item 3's findings
        // are counted per kind, with email listed before phone.
        Assert.Equal(string.Join(Environment.NewLine,
            "1. A：機密として保存した画像", "3. C：メールアドレス 1件・電話番号 2件", "4. D：機密として保存した画像",
            "（文字を読み取っていない画像が 2 枚あり、その画像は確かめていません）"), report.Summary());
    }

    [Fact]
    public void Settings_sanitize_clamps_and_merges_hotkeys_over_the_defaults()
    {
        var s = new AppSettings
        {
            Theme = (ThemePreference)9, AfterCapture = (AfterCaptureAction)9, DelaySeconds = 0, PreviewSeconds = 90,
            Editor = new EditorDefaults { Color = " ", StrokeWidth = double.NaN, FontSize = 500, PixelateBlock = 2 },
            Export = new ExportSettings { NamingTemplate = "", Format = (ExportFormat)9, JpegQuality = 5 },
            LastRegion = new RegionRect(0, 0, 0, 5),
            RegionPresets = [new("ok", new(0, 0, 10, 10)), new(" ", new(0, 0, 10, 10)), new("bad", new(0, 0, -1, 10)), null!],
            SensitiveKeywords = [" 社外秘 ", "社外秘", "x", null!],
            Hotkeys = new() { [HotkeyAction.Capture] = "ctrl+shift+s", [HotkeyAction.Window] = "bogus", [HotkeyAction.Scroll] = "", [(HotkeyAction)99] = "F1" },
        }.Sanitize();
        // Unknown enum values fall back to their defaults. The delay and preview seconds are
        // clamped, so 0 rises to 1 and 90 falls to 30.
        Assert.Equal((ThemePreference.System, AfterCaptureAction.ShowPreview, 1, 30), (s.Theme, s.AfterCapture, s.DelaySeconds, s.PreviewSeconds));
        // The blank colour and the NaN width revert to their defaults; font size 500 clamps to 200
        // and block size 2 becomes 8.
        Assert.Equal(new EditorDefaults { FontSize = 200, PixelateBlock = 8 }, s.Editor);
        // The blank template and the unknown format revert to their defaults, and quality 5 clamps
        // to 30.
        Assert.Equal(new ExportSettings { JpegQuality = 30 }, s.Export);
        Assert.Null(s.LastRegion);
        Assert.Equal(new[] { "ok" }, s.RegionPresets.Select(p => p.Name));
        // Keywords are trimmed and de-duplicated, and the one-character entry and the null entry
        // are dropped.
        Assert.Equal(new[] { "社外秘" }, s.SensitiveKeywords);
        // The unknown action 99 is dropped and missing actions are filled from the defaults, which
        // gives nine entries.
        Assert.Equal(9, s.Hotkeys.Count);
        // Valid text is kept as typed and unparsable text is replaced by the action's default. An
        // empty string stays empty, which leaves that action unassigned.
        Assert.Equal(("ctrl+shift+s", "Alt+PrintScreen", "", "Ctrl+PrintScreen"),
            (s.Hotkeys[HotkeyAction.Capture], s.Hotkeys[HotkeyAction.Window], s.Hotkeys[HotkeyAction.Scroll], s.Hotkeys[HotkeyAction.FullScreen]));
        Assert.Equal(new HotkeyGesture(KeyModifiers.Control | KeyModifiers.Shift, 'S'), s.ParsedHotkeys()[HotkeyAction.Capture]);
        Assert.True(s.ParsedHotkeys()[HotkeyAction.Scroll].IsEmpty);
    }

    [Theory]
    [InlineData("PrintScreen", true, 0, 0x2C, "PrintScreen")]
    [InlineData("ctrl+shift+s", true, 6, 0x53, "Ctrl+Shift+S")]
    [InlineData("Shift + Alt + F12", true, 5, 0x7B, "Alt+Shift+F12")]
    [InlineData("Ctrl+Alt+1", true, 3, 0x31, "Ctrl+Alt+1")]
    [InlineData("", true, 0, 0, "")]
    [InlineData("Ctrl+", false, 0, 0, "")]
    [InlineData("Win+S", false, 0, 0, "")]
    [InlineData("Ctrl+Shift", false, 0, 0, "")]
    public void Hotkey_gestures_parse_and_print(string text, bool ok, int modifiers, int vk, string printed)
    {
        // Parsing ignores case and spaces around +, and printing always uses the order Ctrl, Alt,
        // Shift. Empty text parses as the empty gesture. A trailing +, a Win modifier or modifiers
        // alone fail and leave the default gesture, which prints as empty.
        Assert.Equal(ok, HotkeyGesture.TryParse(text, out var g));
        Assert.Equal(new HotkeyGesture((KeyModifiers)modifiers, vk), g);
        Assert.Equal(printed, g.ToString());
        Assert.Equal(vk != 0, HotkeyGesture.IsSupportedKey(vk));
    }
}
