/*
 * Decides which global hotkeys end up registered. Plan first tries every requested gesture through
 * the caller's tryRegister callback. If fallback is allowed, it then retries each failed action
 * with its laptop preset and then Ctrl+Alt+1 through Ctrl+Alt+0, recording which one worked. Label
 * supplies menu text, and FindDuplicates reports gestures shared by several actions.
 */
namespace Capture.Workflow;

/// <summary>ホットキーを登録した結果。Unassigned は割り当てなし。</summary>
public enum HotkeyOutcome { Active, TakenByOther, Unavailable, Unassigned }

/// <summary>操作ごとの登録結果。Active は実際に登録できた組（TakenByOther なら代わりの組）。</summary>
public sealed record HotkeyResult(HotkeyAction Action, HotkeyOutcome Outcome, HotkeyGesture? Requested, HotkeyGesture? Active);

/// <summary>操作の表示名（トレイのメニューと同じ言葉）。</summary>
public static class HotkeyActionInfo
{
    /// <summary>
    /// Unknown values fall back to the enum name.
    /// </summary>
    public static string Label(this HotkeyAction action) => action switch
    {
        HotkeyAction.Capture => "範囲を指定して撮影",
        HotkeyAction.FullScreen => "全画面（カーソルのある画面）",
        HotkeyAction.Window => "ウィンドウを撮影",
        HotkeyAction.RepeatLast => "前回と同じ範囲",
        HotkeyAction.Delayed => "時間をおいて撮影",
        HotkeyAction.Text => "文字だけ読み取る（OCR）",
        HotkeyAction.Scroll => "スクロールして撮影",
        HotkeyAction.StepRecord => "手順を記録",
        HotkeyAction.OpenLibrary => "ライブラリを開く",
        _ => action.ToString(),
    };
}

/// <summary>PURE. ホットキーの登録の決まり。</summary>
public static class HotkeyPlanner
{
    /// <summary>
    /// 希望の組をすべて登録してから、登録できなかった操作に代わりの組（ノートPC向けの組、次に Ctrl+Alt+数字）を試す。
    /// 代わりの組は、どれかの操作が希望している組を取らない。結果は操作ごとに 1 つ。
    /// </summary>
    public static IReadOnlyList<HotkeyResult> Plan(IReadOnlyDictionary<HotkeyAction, HotkeyGesture> requested,
        Func<HotkeyAction, HotkeyGesture, bool> tryRegister, bool allowFallback)
    {
        var actions = Enum.GetValues(typeof(HotkeyAction)).Cast<HotkeyAction>().ToList();
        // Actions missing from requested get the empty default gesture and come out Unassigned.
        var wanted = actions.Select(a => requested.TryGetValue(a, out var g) ? g : default).ToList();
        // Results follow enum order, one per action, so index i always matches actions[i].
        var results = actions.Select((a, i) => wanted[i].IsEmpty
            ? new HotkeyResult(a, HotkeyOutcome.Unassigned, null, null)
            : tryRegister(a, wanted[i])
                ? new HotkeyResult(a, HotkeyOutcome.Active, wanted[i], wanted[i])
                : new HotkeyResult(a, HotkeyOutcome.Unavailable, wanted[i], null)).ToList();
        if (!allowFallback) return results;

        // used starts with every requested gesture, including failed ones, so a fallback never
        // takes a combination another action asked for. Add returning false also stops two
        // fallbacks from picking the same one.
        var used = new HashSet<HotkeyGesture>(wanted.Where(g => !g.IsEmpty));
        for (int i = 0; i < results.Count; i++)
        {
            if (results[i].Outcome != HotkeyOutcome.Unavailable) continue;
            var action = actions[i];
            // For Capture, the laptop preset Ctrl+Alt+1 is tried first. If it fails, the digit
            // pass skips '1' because used already holds it. The char digits convert to their
            // matching virtual-key codes.
            var candidates = new[] { HotkeyPresets.Laptop.TryGetValue(action, out var l) ? l : default }
                .Concat("1234567890".Select(c => new HotkeyGesture(KeyModifiers.Control | KeyModifiers.Alt, c)));
            foreach (var g in candidates)
            {
                if (g.IsEmpty || !used.Add(g)) continue;
                if (!tryRegister(action, g)) continue;
                // A successful fallback is marked TakenByOther, keeps Requested and sets Active to
                // the substitute; an action with no working candidate stays Unavailable.
                results[i] = results[i] with { Outcome = HotkeyOutcome.TakenByOther, Active = g };
                break;
            }
        }
        return results;
    }

    /// <summary>2 つ以上の操作に割り当てた組（割り当てなしは数えない）。</summary>
    public static IReadOnlyList<(HotkeyGesture Gesture, IReadOnlyList<HotkeyAction> Actions)> FindDuplicates(
        IReadOnlyDictionary<HotkeyAction, HotkeyGesture> map) =>
        map.Where(kv => !kv.Value.IsEmpty)
            .GroupBy(kv => kv.Value, kv => kv.Key)
            .Where(g => g.Count() > 1)
            .Select(g => (g.Key, (IReadOnlyList<HotkeyAction>)g.ToList()))
            .ToList();
}
