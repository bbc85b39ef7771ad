using Capture.Domain;

namespace Capture.Workflow;

/// <summary>
/// <para>
/// Detected information suitable for collective descriptions
/// </para>
/// <para>
/// One image's report. What description content was found in the OCR text and is worth warning about when making it public (it does not delete, and only warns)
/// </para>
/// </summary>
public sealed record ShareIssue(
    /// <summary>No. (the identifier)</summary>
    int No,
    /// <summary>Name. (the title)</summary>
    string Title,
    /// <summary>How many are there for each information category. (the number)</summary>
    IReadOnlyList<(SensitiveKind Kind, int Count)> Kinds,
    /// <summary>Is it an image saved as Confidential (the secret)?. (the concealment)</summary>
    bool Confidential)
{
    /// <summary>
    /// <para>
    /// One-line explanation
    /// </para>
    /// <para>
    /// The lead text shown/logged for this entry
    /// </para>
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>();
        // The confidential note always comes before the kind counts.
        if (Confidential) parts.Add("機密として保存した画像");
        parts.AddRange(Kinds.Select(k => $"{SensitiveKindInfo.Label(k.Kind)} {k.Count}件"));
        return $"{No}. {Title}：{string.Join("・", parts)}";
    }
}

/// <summary>
/// <para>
/// The report of the whole distribution candidate
/// </para>
/// </summary>
public sealed record ShareReport(IReadOnlyList<ShareIssue> Issues, int NotRead, int Total)
{
    /// <summary>Is there anything to complain? (the warning flag)</summary>
    public bool HasIssues => Issues.Count > 0;

    /// <summary>
    /// <para>
    /// A summary text for logging and display (up to maxLines lines)
    /// </para>
    /// </summary>
    public string Summary(int maxLines = 8)
    {
        var lines = Issues.Take(maxLines).Select(i => i.Describe()).ToList();
        // With 11 issues and maxLines 8, eight entries are shown and the extra line reports the
        // remaining 3.
        if (Issues.Count > maxLines) lines.Add($"ほか {Issues.Count - maxLines} 件");
        // Added even when there are no issues, so a summary can consist of this note alone.
        if (NotRead > 0) lines.Add($"（文字を読み取っていない画像が {NotRead} 枚あり、その画像は確かめていません）");
        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// <para>
/// The distribution-candidate inspection (we only warn, we don't delete them unconditionally)
/// </para>
/// </summary>
public static class ShareCheck
{
    /// <summary>
    /// <para>
    /// Find the information suitable for the image group (Layout search for long sentences + OCR mistake correction + stratified search)
    /// </para>
    /// </summary>
    public static ShareReport Evaluate(
        IReadOnlyCollection<ShareItem> items,
        SensitiveOptions? options = null)
    {
        var issues = new List<ShareIssue>();
        var notRead = 0;

        foreach (var item in items)
        {
            var kinds = new List<(SensitiveKind Kind, int Count)>();
            if (!item.TextRead)
            {
                // An unread image is only counted, never scanned; it can still be reported below
                // when it is saved as confidential, with no kinds.
                notRead++;
            }
            else
            {
                // Restore words from fragmented boxes in order to search for redundant information (long sentences such as email/address/path are actually discovered).
                var findings = SensitiveTextDetector.Find(
                    OcrLayout.Parse(item.WordsJson), options);
                // One entry per kind, ordered by the kind's priority, so Describe lists kinds in
                // that order.
                kinds.AddRange(findings
                    .GroupBy(f => f.Kind)
                    .OrderBy(g => SensitiveKindInfo.Priority(g.Key))
                    .Select(g => (g.Key, g.Count())));
            }

            // Relies on the enum order, so Confidential and every level above it count as
            // confidential.
            var confidential = item.Classification >= Classification.Confidential;
            // Images with no findings that are not confidential are left out, so Issues holds only
            // images worth a warning.
            if (kinds.Count > 0 || confidential)
            {
                issues.Add(new ShareIssue(item.No, item.Title, kinds, confidential));
            }
        }

        // Total counts every item, including clean and unread ones.
        return new ShareReport(issues, notRead, items.Count);
    }
}
