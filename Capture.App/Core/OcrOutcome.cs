namespace Capture.App.Core;

/// <summary>OCRの実施結果。</summary>
/// <param name="WordsJson">語ごとの位置つき本文（JSON配列）。</param>
internal sealed record OcrOutcome(string Text, string Language, string WordsJson, TimeSpan Elapsed);
