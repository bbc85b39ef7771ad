// 代役: Windows.Media.Ocr（OcrEngine・OcrResult・OcrLine・OcrWord）。認識は Debian の tesseract
// （tesseract-ocr・tesseract-ocr-jpn）に任せる。ユーザーの言語は、Windows の言語の一覧の代わりに
// UI のカルチャ（設定がなければ日本語）。
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

public sealed class OcrEngine
{
    private static readonly Lazy<IReadOnlyList<(string Code, Language Language)>> Installed = new(ListInstalled);
    private readonly string _codes;

    private OcrEngine(Language language, string codes)
    {
        RecognizerLanguage = language;
        _codes = codes;
    }

    public Language RecognizerLanguage { get; }

    public static IReadOnlyList<Language> AvailableRecognizerLanguages => Installed.Value.Select(x => x.Language).ToList();

    /// <summary>ユーザーの言語で読めるエンジン。その言語のデータがなければ null。</summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages()
    {
        var ui = CultureInfo.CurrentUICulture;
        var wanted = ui.Name.Length == 0 ? "ja" : ui.TwoLetterISOLanguageName;
        var installed = Installed.Value;
        var hit = installed.FirstOrDefault(x => x.Language.LanguageTag == wanted);
        if (hit.Language is null) return null;
        // Windows の日本語の認識は英数字も読む。tesseract では英語のデータを添えて同じにする
        var codes = hit.Code == "eng" || !installed.Any(x => x.Code == "eng") ? hit.Code : hit.Code + "+eng";
        return new OcrEngine(hit.Language, codes);
    }

    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
        new TaskOperation<OcrResult>(Task.Run(() => Recognize(bitmap)));

    private OcrResult Recognize(SoftwareBitmap bitmap)
    {
        // 画面の文字は tesseract には小さいので、3 倍までにしてから読む（位置は元の画素に戻す）
        var scale = Math.Clamp(12000 / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight), 1, 3);
        var tsv = Run($"stdin stdout -l {_codes} tsv", Gray(bitmap, scale));
        var lines = new List<OcrLine>();
        string? lineKey = null;
        // 列: level page block par line word left top width height conf text。level 5 が語
        foreach (var row in tsv.Split('\n'))
        {
            var f = row.TrimEnd('\r').Split('\t');
            if (f.Length < 12 || f[0] != "5" || f[11].Trim().Length == 0) continue;
            var key = $"{f[1]}/{f[2]}/{f[3]}/{f[4]}";
            if (key != lineKey) lines.Add(new OcrLine(new List<OcrWord>()));
            lineKey = key;
            double N(int i) => int.Parse(f[i], CultureInfo.InvariantCulture) / (double)scale;
            ((List<OcrWord>)lines[lines.Count - 1].Words).Add(new OcrWord(f[11].Trim(), new Rect(N(6), N(7), N(8), N(9))));
        }
        return new OcrResult(lines);
    }

    /// <summary>白地に重ねた灰色の PGM。scale 倍に双一次で広げる。</summary>
    private static byte[] Gray(SoftwareBitmap b, int scale)
    {
        int w = b.PixelWidth, h = b.PixelHeight;
        var px = b.Pixels;
        var g = new double[w * h];
        for (var i = 0; i < g.Length; i++)
        {
            int p = i * 4, white = 255 - px[p + 3];
            g[i] = (px[p + 2] + white) * 0.299 + (px[p + 1] + white) * 0.587 + (px[p] + white) * 0.114;
        }
        double At(int x, int y) => g[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];
        var header = Encoding.ASCII.GetBytes($"P5\n{w * scale} {h * scale}\n255\n");
        var pgm = new byte[header.Length + w * h * scale * scale];
        header.CopyTo(pgm, 0);
        var o = header.Length;
        for (var y = 0; y < h * scale; y++)
        {
            var sy = (y + 0.5) / scale - 0.5;
            int y0 = (int)Math.Floor(sy);
            var ty = sy - y0;
            for (var x = 0; x < w * scale; x++)
            {
                var sx = (x + 0.5) / scale - 0.5;
                int x0 = (int)Math.Floor(sx);
                var tx = sx - x0;
                var v = (At(x0, y0) * (1 - tx) + At(x0 + 1, y0) * tx) * (1 - ty) + (At(x0, y0 + 1) * (1 - tx) + At(x0 + 1, y0 + 1) * tx) * ty;
                pgm[o++] = (byte)Math.Round(v);
            }
        }
        return pgm;
    }

    /// <summary>入っている言語のデータ。tesseract の 3 文字の名前を言語の名前に直せるものだけ。</summary>
    private static IReadOnlyList<(string, Language)> ListInstalled()
    {
        string text;
        try { text = Run("--list-langs", null); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { return []; }
        var neutral = CultureInfo.GetCultures(CultureTypes.NeutralCultures).Where(c => c.Name.Length > 0).ToList();
        return [.. text.Split('\n').Skip(1).Select(s => s.Trim())
            .Select(code => (code, culture: neutral.FirstOrDefault(c => c.ThreeLetterISOLanguageName == code)))
            .Where(x => x.culture is not null)
            .Select(x => (x.code, new Language(x.culture!.Name)))];
    }

    private static string Run(string arguments, byte[]? input)
    {
        var psi = new ProcessStartInfo("tesseract", arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = input is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        using var p = Process.Start(psi)!;
        var error = p.StandardError.ReadToEndAsync();
        var write = input is null ? Task.CompletedTask : Task.Run(() =>
        {
            using var s = p.StandardInput.BaseStream;
            s.Write(input, 0, input.Length);
        });
        var output = p.StandardOutput.ReadToEnd();
        write.Wait();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + error.Result.Trim());
        return output;
    }
}

public sealed class OcrResult
{
    internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;
    public IReadOnlyList<OcrLine> Lines { get; }
}

public sealed class OcrLine
{
    internal OcrLine(IReadOnlyList<OcrWord> words) => Words = words;
    public IReadOnlyList<OcrWord> Words { get; }
}

public sealed class OcrWord
{
    internal OcrWord(string text, Rect boundingRect)
    {
        Text = text;
        BoundingRect = boundingRect;
    }

    public string Text { get; }
    public Rect BoundingRect { get; }
}
