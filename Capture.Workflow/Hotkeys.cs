/*
 * Defines the hotkey vocabulary: the actions, modifier flags with Win32 values, a gesture value
 * type that converts to and from text such as "Ctrl+Shift+S", and two preset tables. KeyName is
 * the one mapping that ToString, TryParse and IsSupportedKey all use. Any key it names round-trips
 * through text, and any key it cannot name is rejected.
 */
namespace Capture.Workflow;

/// <summary>ホットキーで始める操作。並び順が設定画面の行の順。</summary>
public enum HotkeyAction { Capture, FullScreen, Window, RepeatLast, Delayed, Text, Scroll, StepRecord, OpenLibrary }

/// <summary>修飾キー。値は Win32 の MOD_ALT・MOD_CONTROL・MOD_SHIFT と同じ（RegisterHotKey にそのまま渡す）。</summary>
[Flags]
public enum KeyModifiers { None = 0, Alt = 1, Control = 2, Shift = 4 }

/// <summary>
/// キーの組（修飾キー＋仮想キーコード）。文字列の形は "PrintScreen"、"Ctrl+Shift+S"。
/// VirtualKey 0（default）は割り当てなしで、文字列は ""。
/// </summary>
public readonly record struct HotkeyGesture(KeyModifiers Modifiers, int VirtualKey)
{
    /// <summary>
    /// This order fixes how modifiers are written: Ctrl, then Alt, then Shift, whatever order the
    /// flags were combined in.
    /// </summary>
    private static readonly (KeyModifiers Mod, string Name)[] ModifierNames =
        [(KeyModifiers.Control, "Ctrl"), (KeyModifiers.Alt, "Alt"), (KeyModifiers.Shift, "Shift")];

    // 英数字・テンキー・F1〜F24 のほかに登録できるキー。
    private static readonly Dictionary<string, int> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PrintScreen"] = 0x2C, ["Pause"] = 0x13, ["Space"] = 0x20, ["Tab"] = 0x09, ["Insert"] = 0x2D,
        ["Home"] = 0x24, ["End"] = 0x23, ["PageUp"] = 0x21, ["PageDown"] = 0x22,
        ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
    };

    /// <summary>
    /// Modifiers are ignored here, so a gesture with modifiers but key 0 also counts as empty.
    /// </summary>
    public bool IsEmpty => VirtualKey == 0;

    public static bool IsSupportedKey(int virtualKey) => KeyName(virtualKey) != null;

    /// <summary>
    /// Digits 0x30 to 0x39 and letters 0x41 to 0x5A are their own ASCII characters, 0x60 to 0x69
    /// become NumPad0 to NumPad9, and 0x70 to 0x87 become F1 to F24. Any other code is looked up by
    /// value in Named, which gives null when it is absent.
    /// </summary>
    private static string? KeyName(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => "NumPad" + (vk - 0x60),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        _ => Named.FirstOrDefault(kv => kv.Value == vk).Key,
    };

    public override string ToString()
    {
        var mods = Modifiers;
        // For example, Control|Shift with 0x53 gives "Ctrl+Shift+S"; a key KeyName cannot name
        // prints as its decimal code.
        return IsEmpty ? "" : string.Concat(ModifierNames.Where(m => (mods & m.Mod) != 0).Select(m => m.Name + "+"))
            + (KeyName(VirtualKey) ?? VirtualKey.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>ToString の形を読む（大文字小文字は問わない）。空は割り当てなしとして true。</summary>
    public static bool TryParse(string? text, out HotkeyGesture gesture)
    {
        gesture = default;
        // Blank text yields the default gesture, which is the unassigned value.
        if (string.IsNullOrWhiteSpace(text)) return true;
        // The last part is the key and all earlier parts must be modifier names; "Ctrl+" leaves an
        // empty last part that names no key, so it fails.
        var parts = text!.Split('+').Select(p => p.Trim()).ToArray();
        var mods = KeyModifiers.None;
        foreach (var p in parts.Take(parts.Length - 1))
        {
            // A miss returns the default tuple, whose Name is null; repeating a modifier just ORs
            // the same flag again.
            var m = ModifierNames.FirstOrDefault(x => x.Name.Equals(p, StringComparison.OrdinalIgnoreCase));
            if (m.Name == null) return false;
            mods |= m.Mod;
        }
        // Tries each code from 1 to 254 through KeyName, ignoring case, so "f5" finds 0x74; a
        // result of 0 means no key matched.
        var vk = Enumerable.Range(1, 0xFE).FirstOrDefault(k => string.Equals(KeyName(k), parts[^1], StringComparison.OrdinalIgnoreCase));
        if (vk == 0) return false;
        gesture = new(mods, vk);
        return true;
    }
}

/// <summary>ホットキーの組み合わせの既定（capture-poc の表 A・B と同じキー）。</summary>
public static class HotkeyPresets
{
    /// <summary>
    /// The char literals convert to their ASCII codes, which equal the virtual-key codes for
    /// uppercase letters and digits.
    /// </summary>
    private const KeyModifiers CtrlAlt = KeyModifiers.Control | KeyModifiers.Alt;
    /// <summary>
    /// The same code as PrintScreen in HotkeyGesture's Named table.
    /// </summary>
    private const int PrintScreen = 0x2C;

    /// <summary>PrtScn 系（表 A）。AppSettings の既定。</summary>
    public static IReadOnlyDictionary<HotkeyAction, HotkeyGesture> NewCapturePreferred { get; } = new Dictionary<HotkeyAction, HotkeyGesture>
    {
        [HotkeyAction.Capture] = new(KeyModifiers.None, PrintScreen),
        [HotkeyAction.FullScreen] = new(KeyModifiers.Control, PrintScreen),
        [HotkeyAction.Window] = new(KeyModifiers.Alt, PrintScreen),
        [HotkeyAction.RepeatLast] = new(KeyModifiers.Shift, PrintScreen),
        [HotkeyAction.Delayed] = new(KeyModifiers.Control | KeyModifiers.Shift, PrintScreen),
        [HotkeyAction.Text] = new(CtrlAlt, 'O'),
        [HotkeyAction.Scroll] = default,
        [HotkeyAction.StepRecord] = new(CtrlAlt, PrintScreen),
        [HotkeyAction.OpenLibrary] = new(CtrlAlt, 'W'),
    };

    /// <summary>ノートPC向け Ctrl+Alt+数字（表 B）。</summary>
    public static IReadOnlyDictionary<HotkeyAction, HotkeyGesture> Laptop { get; } = new Dictionary<HotkeyAction, HotkeyGesture>
    {
        [HotkeyAction.Capture] = new(CtrlAlt, '1'),
        [HotkeyAction.FullScreen] = new(CtrlAlt, '2'),
        [HotkeyAction.Window] = new(CtrlAlt, '3'),
        [HotkeyAction.RepeatLast] = new(CtrlAlt, '4'),
        [HotkeyAction.Delayed] = new(CtrlAlt, '5'),
        [HotkeyAction.Text] = new(CtrlAlt, '7'),
        [HotkeyAction.Scroll] = default,
        [HotkeyAction.StepRecord] = new(CtrlAlt, '6'),
        [HotkeyAction.OpenLibrary] = new(CtrlAlt, 'W'),
    };
}
