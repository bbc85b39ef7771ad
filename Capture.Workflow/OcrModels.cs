namespace Capture.Workflow;

/// <summary>
/// OCR の検出語（テキストと、その外接矩形の X/Y/W/H）。
/// </summary>
public sealed record OcrWord(string Text, double X, double Y, double W, double H);

/// <summary>
/// OCR 結果の行（検出語の束）。
/// </summary>
public sealed record OcrLine(IReadOnlyList<OcrWord> Words);
