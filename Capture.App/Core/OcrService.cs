/*
 * Runs on-device OCR on a PixelBuffer and returns the joined text, the recognizer's language tag,
 * the word boxes as JSON and the elapsed time. The engine is created once, on first use, from the
 * user's profile languages. When none of them is supported, every call returns null.
 */
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using Capture.Imaging;
using Capture.Workflow;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Capture.App.Core;

/// <summary>端末の中だけで文字を読む（Windows.Media.Ocr）。ユーザーの言語のうち OCR で読める最初の言語を使う。</summary>
internal static class OcrService
{
    /// <summary>
    /// The lookup is deferred until the first IsAvailable or RecognizeAsync call, and a null result
    /// is cached just like an engine.
    /// </summary>
    private static readonly Lazy<OcrEngine?> Engine = new(OcrEngine.TryCreateFromUserProfileLanguages);

    /// <summary>OCR の言語が入っている。</summary>
    public static bool IsAvailable => Engine.Value is not null;

    /// <summary>入っている OCR の言語の表示名（「、」区切り）。</summary>
    public static string AvailableLanguages =>
        string.Join("、", OcrEngine.AvailableRecognizerLanguages.Select(l => l.DisplayName));

    /// <summary>
    /// 画像の文字を読む。文字は行ごとに改行し、かな・漢字どうしの間には空白を入れない。
    /// 語の位置は <c>[{words:[{t,x,y,w,h}]}]</c>（画像の画素）で、<see cref="OcrLayout.Parse"/> が読む。
    /// 言語がなければ null。
    /// </summary>
    public static async Task<OcrOutcome?> RecognizeAsync(PixelBuffer image)
    {
        if (Engine.Value is not { } engine) return null;
        // The elapsed time covers packing, recognition and JSON serialization, since it is read
        // last in the return expression.
        var sw = Stopwatch.StartNew();
        // Rows are packed without stride padding, because the bitmap is built from a tightly
        // packed Width*4 buffer.
        var packed = new byte[image.Width * image.Height * 4];
        for (var y = 0; y < image.Height; y++)
            Buffer.BlockCopy(image.Pixels, y * image.Stride, packed, y * image.Width * 4, image.Width * 4);
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(packed.AsBuffer(), BitmapPixelFormat.Bgra8,
            image.Width, image.Height, BitmapAlphaMode.Premultiplied);
        // Word rectangles come back in the bitmap's pixel coordinates, which are the image's own.
        var result = await engine.RecognizeAsync(bitmap);

        var text = new StringBuilder();
        var lines = new List<object>();
        foreach (var line in result.Lines)
        {
            if (text.Length > 0) text.Append("\r\n");
            var lineStart = text.Length;
            foreach (var w in line.Words)
            {
                // A space goes between words unless the previous character and the next word's
                // first character are both CJK. For example, "Hello" + "World" gives "Hello
                // World", but "日本" + "語" gives "日本語".
                if (text.Length > lineStart && !(OcrText.IsCjk(text[text.Length - 1]) && OcrText.IsCjk(w.Text[0])))
                    text.Append(' ');
                text.Append(w.Text);
            }
            // Each recognized line becomes one JSON object holding its words in the order the
            // engine returned them.
            lines.Add(new
            {
                words = line.Words.Select(w => new
                {
                    t = w.Text,
                    x = w.BoundingRect.X,
                    y = w.BoundingRect.Y,
                    w = w.BoundingRect.Width,
                    h = w.BoundingRect.Height,
                }),
            });
        }
        return new OcrOutcome(text.ToString(), engine.RecognizerLanguage.LanguageTag, JsonSerializer.Serialize(lines), sw.Elapsed);
    }
}
