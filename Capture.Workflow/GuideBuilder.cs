/*
 * Builds a step guide from one GuideStep list in two forms: a .docx package assembled in memory,
 * and a single HTML string with each PNG inlined as base64. Both start with the title and a date
 * line. Each step then adds a numbered heading, its image, and each non-empty caption line as its
 * own paragraph. DateLine, Lines, Fit, Xfrm and Rect are internal, and EvidenceWorkbook reuses
 * them.
 */
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Capture.Workflow;

/// <summary>PURE. 手順書を Word（.docx）と HTML（画像を埋め込んだ1ファイル）で組む。</summary>
public static class GuideBuilder
{
    /// <summary>タイトル・作成日、続いて手順ごとに「手順 n　見出し」・画像・説明。見出しは見出し1（ナビゲーションに出る）。</summary>
    public static byte[] BuildDocx(string title, IReadOnlyList<GuideStep> steps, DateTime created)
    {
        using var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            doc.PackageProperties.Title = title;
            var main = doc.AddMainDocumentPart();
            // Sizes count half-points, so 21 is 10.5 pt, and spacing counts twentieths of a point,
            // so 120 is 6 pt. Title is 18 pt and Heading1 is 14 pt at outline level 0, which puts
            // steps in the navigation pane.
            main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(
                new W.DocDefaults(
                    new W.RunPropertiesDefault(new W.RunPropertiesBaseStyle(
                        new W.RunFonts { Ascii = Font, HighAnsi = Font, EastAsia = Font },
                        new W.FontSize { Val = "21" }, new W.Languages { Val = "en-US", EastAsia = "ja-JP" })),
                    new W.ParagraphPropertiesDefault(new W.ParagraphPropertiesBaseStyle(new W.SpacingBetweenLines { After = "120" }))),
                HeadingStyle("Title", "Title", "36", null),
                HeadingStyle("Heading1", "heading 1", "28", 0));
            var body = new W.Body(Para(title, "Title"), Para(DateLine(created), null));
            for (var i = 0; i < steps.Count; i++)
            {
                var s = steps[i];
                // Steps are numbered from 1 by position, with a full-width space before the title.
                body.Append(Para($"手順 {i + 1}　{s.Title}", "Heading1"));
                // Each step adds its own image part, and the relationship id from GetIdOfPart ties
                // the picture's blip to it.
                var image = main.AddImagePart(ImagePartType.Png);
                using (var png = new MemoryStream(s.Png)) image.FeedData(png);
                // The box is 5,760,000 × 5,040,000 EMU, about 160 × 140 mm; a 1920×1080 image
                // comes out at 5,760,000 × about 3,240,000 EMU.
                var (cx, cy) = Fit(s.Width, s.Height, 5_760_000, 5_040_000);
                // The drawing id is i+1, so each picture gets a distinct non-zero id.
                body.Append(new W.Paragraph(new W.Run(WordPicture(main.GetIdOfPart(image), (uint)i + 1, s.Title, cx, cy))));
                foreach (var line in Lines(s.Caption)) body.Append(Para(line, null));
            }
            // A4 縦、余白 25.4mm。
            body.Append(new W.SectionProperties(new W.PageSize { Width = 11906, Height = 16838 },
                new W.PageMargin { Top = 1440, Right = 1440, Bottom = 1440, Left = 1440, Header = 720, Footer = 720, Gutter = 0 }));
            // The section properties are appended after all steps because they belong at the end
            // of the body.
            main.Document = new W.Document(body);
        }
        // ToArray runs after the using block so the package is closed and fully written to the
        // stream.
        return ms.ToArray();
    }

    /// <summary>1ファイルで完結する HTML（画像は data: URI で埋め込む）。</summary>
    public static string BuildHtml(string title, IReadOnlyList<GuideStep> steps, DateTime created)
    {
        var sb = new StringBuilder()
            .Append("<!DOCTYPE html>\n<html lang=\"ja\">\n<head>\n<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<title>").Append(Enc(title)).Append("</title>\n")
            .Append("<style>body{font-family:\"Yu Gothic UI\",\"Meiryo\",sans-serif;max-width:960px;margin:2em auto;padding:0 1em;line-height:1.7;color:#222}")
            .Append("section{margin:2.5em 0}img{max-width:100%;height:auto;border:1px solid #ccc}.date{color:#666}</style>\n</head>\n<body>\n")
            .Append("<h1>").Append(Enc(title)).Append("</h1>\n<p class=\"date\">").Append(Enc(DateLine(created))).Append("</p>\n");
        for (var i = 0; i < steps.Count; i++)
        {
            var s = steps[i];
            // The title passes through Enc for both the heading and the alt attribute; width and
            // height are pixels, and the CSS max-width rule scales wider images down.
            sb.Append("<section>\n<h2>手順 ").Append(i + 1).Append('　').Append(Enc(s.Title)).Append("</h2>\n")
              .Append("<img src=\"data:image/png;base64,").Append(Convert.ToBase64String(s.Png))
              .Append($"\" width=\"{s.Width}\" height=\"{s.Height}\" alt=\"").Append(Enc(s.Title)).Append("\">\n");
            // Each non-empty caption line becomes its own paragraph, with blank lines dropped.
            foreach (var line in Lines(s.Caption)) sb.Append("<p>").Append(Enc(line)).Append("</p>\n");
            sb.Append("</section>\n");
        }
        return sb.Append("</body>\n</html>\n").ToString();
    }

    internal const string Font = "Yu Gothic";

    /// <summary>
    /// The invariant culture keeps the digits ASCII; M and d print without leading zeros, while
    /// HH:mm keeps them.
    /// </summary>
    internal static string DateLine(DateTime created) => created.ToString("作成日：yyyy年M月d日 HH:mm", CultureInfo.InvariantCulture);

    /// <summary>説明を行に分ける（空の行は除く）。</summary>
    internal static IEnumerable<string> Lines(string text) =>
        text.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0);

    /// <summary>96 dpi のピクセルを EMU にし、縦横比を保って枠に収める（拡大はしない）。</summary>
    internal static (long Cx, long Cy) Fit(int width, int height, long maxCx, long maxCy)
    {
        // 9525 EMU per pixel is 914,400 EMU per inch divided by 96 dpi.
        const double emuPerPx = 9525;
        // The smaller ratio wins so both sides fit, and the 1.0 cap stops enlargement; a 100×50 px
        // image stays at 952,500 × 476,250 EMU.
        var scale = Math.Min(1.0, Math.Min(maxCx / (width * emuPerPx), maxCy / (height * emuPerPx)));
        return ((long)(width * emuPerPx * scale), (long)(height * emuPerPx * scale));
    }

    /// <summary>
    /// Ampersands are replaced first so the entities added later are not escaped twice; single
    /// quotes stay, and the only attribute filled here uses double quotes.
    /// </summary>
    private static string Enc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    private static W.Paragraph Para(string text, string? style)
    {
        var p = new W.Paragraph();
        // A null style leaves the paragraph on the document defaults.
        if (style is not null) p.Append(new W.ParagraphProperties(new W.ParagraphStyleId { Val = style }));
        // Preserve keeps leading and trailing spaces in the run text.
        p.Append(new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        return p;
    }

    private static W.Style HeadingStyle(string id, string name, string halfPoints, int? outline)
    {
        // KeepNext keeps a heading on the same page as the paragraph after it, which for steps is
        // the image; the spacing is 18 pt before and 6 pt after.
        var pPr = new W.StyleParagraphProperties(new W.KeepNext(), new W.SpacingBetweenLines { Before = "360", After = "120" });
        // Only Heading1 passes a level, so Title stays out of the outline.
        if (outline is int level) pPr.Append(new W.OutlineLevel { Val = level });
        return new W.Style(new W.StyleName { Val = name }, new W.PrimaryStyle(), pPr,
            new W.StyleRunProperties(new W.Bold(), new W.Color { Val = "1F3864" }, new W.FontSize { Val = halfPoints }))
        { Type = W.StyleValues.Paragraph, StyleId = id };
    }

    /// <summary>
    /// The same cx and cy go into both the inline extent and the shape transform, so the image is
    /// drawn at the fitted size without distortion.
    /// </summary>
    private static W.Drawing WordPicture(string relId, uint id, string alt, long cx, long cy) => new(
        new DW.Inline(
            new DW.Extent { Cx = cx, Cy = cy },
            new DW.DocProperties { Id = id, Name = $"図 {id}", Description = alt },
            new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
            new A.Graphic(new A.GraphicData(
                new PIC.Picture(
                    new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = $"step{id}.png" },
                        new PIC.NonVisualPictureDrawingProperties()),
                    new PIC.BlipFill(new A.Blip { Embed = relId }, new A.Stretch(new A.FillRectangle())),
                    new PIC.ShapeProperties(Xfrm(0, 0, cx, cy), Rect())))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
        { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });

    /// <summary>
    /// Shared with EvidenceWorkbook's sheet pictures.
    /// </summary>
    internal static A.Transform2D Xfrm(long x, long y, long cx, long cy) =>
        new(new A.Offset { X = x, Y = y }, new A.Extents { Cx = cx, Cy = cy });

    internal static A.PresetGeometry Rect() => new(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle };
}
