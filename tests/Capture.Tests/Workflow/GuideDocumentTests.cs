/*
 * Checks that the guide builders produce the same three steps in the same order in Word,
 * PowerPoint, HTML and Excel, and that export names follow their template. Each Open XML test
 * reopens the returned bytes read-only. It flattens the body into text paragraphs and "imgN"
 * tokens and compares the result with Expected. A picture is identified by matching the bytes of
 * its embedded part against each step's PNG, so part names and relationship IDs never matter.
 */
using System.Globalization;
using Capture.Imaging;
using Capture.Workflow;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Capture.Tests.Workflow;

public class GuideDocumentTests
{
    /// <summary>
    /// Fixed creation time, so the date line in every output is known in advance; the Excel items
    /// add one minute per step to it.
    /// </summary>
    private static readonly DateTime Created = new(2025, 3, 4, 9, 30, 0);

    // 大きさと色の違う3枚。説明は2行・空・記号入り。
    private static readonly GuideStep[] Steps =
    [
        new("ログイン画面", "ID を入れる\r\n［次へ］を押す", Png(40, 30, 0x40), 40, 30),
        new("メニュー", "", Png(50, 20, 0x80), 50, 20),
        new("保存 <完了>", "a & b", Png(30, 60, 0xC0), 30, 60),
    ];

    /// <summary>
    /// Encodes a w by h image filled with one repeated value. The different sizes and values keep
    /// the three step PNGs byte-distinct, which Img depends on.
    /// </summary>
    private static byte[] Png(int w, int h, byte v)
    {
        var px = PixelBuffer.Create(w, h);
        for (var i = 0; i < px.Pixels.Length; i++) px.Pixels[i] = i % 4 == 3 ? (byte)255 : v;
        var ms = new MemoryStream();
        PngEncoder.Encode(px, ms, null);
        return ms.ToArray();
    }

    // 文書の中身を順に並べたもの：文字の段落と、画像（何番目の手順の PNG か）。
    private static readonly string[] Expected =
    [
        "手順 1　ログイン画面", "img0", "ID を入れる", "［次へ］を押す",
        "手順 2　メニュー", "img1",
        "手順 3　保存 <完了>", "img2", "a & b",
    ];

    /// <summary>
    /// Returns "img" plus the index of the step whose PNG equals the embedded bytes, or "img-1"
    /// when none match. The ID is looked up on owner, so owner must be the part that holds the
    /// relationship: the main document part, the slide part or the drawings part.
    /// </summary>
    private static string Img(OpenXmlPart owner, A.Blip blip) =>
        "img" + Array.FindIndex(Steps, s => ReadAll(owner.GetPartById(blip.Embed!.Value!)).SequenceEqual(s.Png));

    private static byte[] ReadAll(OpenXmlPart part) { using var s = part.GetStream(); var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); }

    [Fact]
    public void Export_names_follow_the_template_and_never_overwrite()
    {
        // With n formatted as 000, 7 becomes 007. The colon and slash in the title become
        // underscores while the space stays, and the null app leaves nothing after the last
        // underscore.
        var name = ExportNaming.Format("{date}_{time}_{n:000}_{title}_{app}", new ExportNaming.Fields(Created, 7, "請求書: 3/4", null));
        Assert.Equal("2025-03-04_093000_007_請求書_ 3_4_", name);
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid())).FullName;
        File.WriteAllText(Path.Combine(dir, name + ".png"), "");
        var reserved = new HashSet<string>();
        Assert.Equal(Path.Combine(dir, name + " (2).png"), ExportNaming.MakeUnique(dir, name, ".png", reserved));
        // No file was ever written for (2), so getting (3) shows that MakeUnique records every
        // name it hands out in reserved.
        Assert.Equal(Path.Combine(dir, name + " (3).png"), ExportNaming.MakeUnique(dir, name, ".png", reserved));
        Assert.Equal("無題", ExportNaming.Sanitize(" ..."));
    }

    [Fact]
    public void Word_guide_has_title_steps_in_order_images_and_captions()
    {
        using var doc = WordprocessingDocument.Open(new MemoryStream(GuideBuilder.BuildDocx("経費精算の手順", Steps, Created)), false);
        var main = doc.MainDocumentPart!;
        // A paragraph holding a picture maps to its image token and its text is ignored; every
        // other paragraph maps to its plain text.
        var seq = main.Document!.Body!.Elements<W.Paragraph>().Select(p =>
            p.Descendants<A.Blip>().FirstOrDefault() is { } b ? Img(main, b) : p.InnerText).ToList();
        // The two-line caption splits into two paragraphs and the empty caption adds none. Each
        // heading joins the step number and the title with a full-width space.
        Assert.Equal(["経費精算の手順", "作成日：2025年3月4日 09:30", .. Expected], seq);
        Assert.Equal("Heading1", main.Document.Body.Elements<W.Paragraph>().ElementAt(2).ParagraphProperties!.ParagraphStyleId!.Val!.Value);
    }

    [Fact]
    public void PowerPoint_guide_has_a_title_slide_then_one_slide_per_step()
    {
        using var doc = PresentationDocument.Open(new MemoryStream(SlideDeckBuilder.BuildPptx("経費精算の手順", Steps, Created)), false);
        var pres = doc.PresentationPart!;
        // Slides are taken in SlideIdList order, which is the display order, and are then resolved
        // through their relationship IDs.
        var slides = pres.Presentation!.SlideIdList!.Elements<P.SlideId>().Select(id => (SlidePart)pres.GetPartById(id.RelationshipId!.Value!)).ToList();
        Assert.Equal(4, slides.Count);
        // Pictures become tokens and other shapes contribute their non-empty paragraph texts, so
        // the step slides must read exactly like the Word body after its two title lines.
        var seq = slides.Skip(1).SelectMany(s => s.Slide!.CommonSlideData!.ShapeTree!.Elements().SelectMany(e =>
            e is P.Picture pic ? [Img(s, pic.BlipFill!.Blip!)] : e.Descendants<A.Paragraph>().Select(p => p.InnerText).Where(t => t.Length > 0))).ToList();
        Assert.Equal(Expected, seq);
        Assert.Equal(["経費精算の手順", "作成日：2025年3月4日 09:30"], slides[0].Slide!.Descendants<A.Paragraph>().Select(p => p.InnerText));
    }

    [Fact]
    public void Html_guide_is_one_file_with_escaped_text_and_inline_images()
    {
        var html = GuideBuilder.BuildHtml("経費 & 精算", Steps, Created);
        Assert.Contains("<title>経費 &amp; 精算</title>", html);
        // Images are searched for as Base64 text, so they must be embedded in the page itself.
        var order = new[] { "<h2>手順 1　ログイン画面</h2>", Convert.ToBase64String(Steps[0].Png), "<p>［次へ］を押す</p>",
            "<h2>手順 2　メニュー</h2>", Convert.ToBase64String(Steps[1].Png),
            "<h2>手順 3　保存 &lt;完了&gt;</h2>", Convert.ToBase64String(Steps[2].Png), "<p>a &amp; b</p>" }.Select(t => html.IndexOf(t, StringComparison.Ordinal)).ToList();
        Assert.DoesNotContain(-1, order);
        // Every needle must be found and the positions must ascend, which keeps headings, images
        // and captions in step order.
        Assert.Equal(order.OrderBy(i => i), order);
    }

    [Theory]
    [InlineData(EvidenceLayout.Single)]
    [InlineData(EvidenceLayout.SheetPerItem)]
    public void Excel_evidence_lists_every_item_with_its_columns_and_image(EvidenceLayout layout)
    {
        // One evidence item per step, numbered from 1, taken one minute apart, with a 64-character
        // hash string and an empty remark.
        var items = Steps.Select((s, i) => new EvidenceItem(i + 1, Created.AddMinutes(i), s.Title, s.Caption, "EXCEL", $"f{i}.png", new string('a', 64), s.Png, s.Width, s.Height, "")).ToList();
        using var doc = SpreadsheetDocument.Open(new MemoryStream(EvidenceWorkbook.Build("証跡", items, Created, layout)), false);
        var book = doc.WorkbookPart!;
        var sheets = book.Workbook!.Sheets!.Elements<Sheet>().ToList();
        Assert.Equal(layout == EvidenceLayout.Single ? ["台帳"] : ["台帳", "手順1", "手順2", "手順3"], sheets.Select(s => s.Name!.Value));
        var ledger = (WorksheetPart)book.GetPartById(sheets[0].Id!.Value!);
        // Reads inline strings from their text and other cells from the cell value; Single throws
        // if the reference is missing or appears twice.
        string Cell(WorksheetPart part, string r) => part.Worksheet!.Descendants<Cell>().Single(c => c.CellReference == r) is var c && c.DataType?.Value == CellValues.InlineString ? c.InnerText : c.CellValue!.Text;
        // The headers sit in row 4, so the third item lands in row 7.
        Assert.Equal(["No.", "撮影日時", "見出し", "説明", "撮影元のアプリ", "原本のファイル名", "原本の SHA-256", "備考"], "ABCDEFGH".Select(c => Cell(ledger, c + "4")));
        Assert.Equal(["3", "保存 <完了>", "a & b", "EXCEL", "f2.png", new string('a', 64)], new[] { "A7", "C7", "D7", "E7", "F7", "G7" }.Select(r => Cell(ledger, r)));
        // The capture time is stored as an OLE Automation date number and is parsed with the
        // invariant culture.
        Assert.Equal(Created.AddMinutes(2), DateTime.FromOADate(double.Parse(Cell(ledger, "B7"), CultureInfo.InvariantCulture)));
        // 画像は Single なら台帳に、SheetPerItem なら各シートに1枚ずつ、手順の順に入る。
        var pictureSheets = layout == EvidenceLayout.Single ? [ledger] : sheets.Skip(1).Select(s => (WorksheetPart)book.GetPartById(s.Id!.Value!)).ToList();
        // Blips are resolved on the drawings part because that part owns the image relationships.
        Assert.Equal(["img0", "img1", "img2"], pictureSheets.SelectMany(p => p.DrawingsPart!.WorksheetDrawing!.Descendants<A.Blip>().Select(b => Img(p.DrawingsPart, b))));
        // Each ledger hyperlink targets cell A1 of its item sheet, with the sheet name quoted.
        if (layout == EvidenceLayout.SheetPerItem)
            Assert.Equal(["'手順1'!A1", "'手順2'!A1", "'手順3'!A1"], ledger.Worksheet!.Descendants<Hyperlink>().Select(h => h.Location!.Value));
    }
}
