/*
 * Turns OCR JSON into lines of words. Each array element holding a "words" array becomes one line,
 * and only words with non-empty text are kept. Malformed JSON, blank input or a non-array root
 * yields an empty list.
 */
using System.Text.Json;

namespace Capture.Workflow;

/// <summary>OCR が返す <c>[{words:[{t,x,y,w,h}]}]</c> を画像座標の行に変換する。</summary>
public static class OcrLayout
{
    public static IReadOnlyList<OcrLine> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<OcrLine>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return Array.Empty<OcrLine>();
            var lines = new List<OcrLine>();
            foreach (var line in doc.RootElement.EnumerateArray())
            {
                // Elements without a "words" array are skipped rather than failing the whole
                // parse.
                if (!line.TryGetProperty("words", out var ws) || ws.ValueKind != JsonValueKind.Array) continue;
                var words = new List<OcrWord>();
                foreach (var w in ws.EnumerateArray())
                {
                    var text = w.TryGetProperty("t", out var t) ? t.GetString() ?? "" : "";
                    // Words whose "t" is missing, null or empty are dropped, and a line left with
                    // no words is not added.
                    if (text.Length == 0) continue;
                    words.Add(new OcrWord(text, Num(w, "x"), Num(w, "y"), Num(w, "w"), Num(w, "h")));
                }
                if (words.Count > 0) lines.Add(new OcrLine(words));
            }
            return lines;
        }
        catch (JsonException)
        {
            return Array.Empty<OcrLine>();
        }
    }

    /// <summary>
    /// Missing or non-numeric coordinates become 0, so a word without "h" gets zero height.
    /// </summary>
    private static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
}
