/*
 * Sensitive-data kinds get display labels and a numeric priority. The options record holds default
 * settings, and a finding pairs the matched text and a preview with the image boxes it covers.
 */
namespace Capture.Workflow;

public static class SensitiveKindInfo
{
    /// <summary>
    /// Kinds without a case fall back to the enum member name.
    /// </summary>
    public static string Label(this SensitiveKind k) => k switch
    {
        SensitiveKind.MyNumber => "マイナンバー（個人番号）",
        SensitiveKind.CreditCard => "クレジットカード番号",
        SensitiveKind.Email => "メールアドレス",
        SensitiveKind.Phone => "電話番号",
        SensitiveKind.PostalCode => "郵便番号",
        SensitiveKind.IpAddress => "IPアドレス",
        SensitiveKind.PersonName => "氏名（「様」「さん」の前）",
        SensitiveKind.LabeledField => "項目の値（氏名・住所・生年月日など）",
        SensitiveKind.Keyword => "登録した語",
        SensitiveKind.Url => "URL",
        _ => k.ToString()
    };

    /// <summary>
    /// Priority is the enum's numeric value, so reordering SensitiveKind members changes it.
    /// </summary>
    internal static int Priority(this SensitiveKind k) => (int)k;
}

/// <summary>検知の判定軸。</summary>
public sealed record SensitiveOptions
{
    /// <summary>
    /// Default is one shared instance, and its properties are init-only, so callers build variants
    /// with a with expression.
    /// </summary>
    public static SensitiveOptions Default { get; } = new();

    /// <summary>登録した語。種類は <see cref="SensitiveKind.Keyword"/>。</summary>
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();

    /// <summary>氏名（「様」「さん」の前）。</summary>
    public bool PersonNames { get; init; } = true;

    /// <summary>項目の値（氏名・住所・生年月日など）。</summary>
    public bool LabeledFields { get; init; } = true;

    /// <summary>IPアドレス。</summary>
    public bool IpAddresses { get; init; } = true;

    /// <summary>URL。</summary>
    public bool Urls { get; init; } = false;
}

public sealed record SensitiveFinding(SensitiveKind Kind, string Text, string Preview, IReadOnlyList<BoxD> Boxes);
