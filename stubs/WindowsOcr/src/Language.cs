// 代役: Windows.Globalization.Language。言語の名前（BCP-47）と、その言語自身での表示名。
using System.Globalization;

namespace Windows.Globalization;

public sealed class Language(string languageTag)
{
    public string LanguageTag { get; } = languageTag;
    public string DisplayName => new CultureInfo(LanguageTag).NativeName;
}
