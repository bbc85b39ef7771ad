/*
 * Assembles an .xlsx evidence ledger in memory from a list of items and returns its bytes. Build
 * writes a ledger sheet with a title, a date line, a header row at row 4 and one row per item from
 * row 5. In Single layout each row's image sits in a ninth column; in SheetPerItem layout each
 * item gets its own sheet, with links both ways. SheetBuilder gathers rows, column widths,
 * in-sheet links and pictures, and writes them into its worksheet part only on Save. RowBuilder
 * makes cells whose style indexes point into the embedded stylesheet. Picture sizing and the
 * drawing helpers come from GuideBuilder through the static import.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using static Capture.Workflow.GuideBuilder;
using A = DocumentFormat.OpenXml.Drawing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace Capture.Workflow;

/// <summary>証跡の1件。Sha256Hex は原本の SHA-256（小文字16進、記録がなければ空）。</summary>
public sealed record EvidenceItem(int No, DateTime CapturedAt, string Title, string Caption, string SourceApp, string FileName,
    string Sha256Hex, byte[] Png, int Width, int Height, string Note);

/// <summary>Single＝台帳のシートに画像も並べる。SheetPerItem＝1件1シート、台帳の各行からそのシートへ移れる。</summary>
public enum EvidenceLayout { Single, SheetPerItem }

/// <summary>PURE. 証跡・台帳を Excel（.xlsx）で組む。</summary>
public static class EvidenceWorkbook
{
    /// <summary>
    /// Column order for the ledger and for each item sheet's label column; the per-item values
    /// array in Build must follow the same order.
    /// </summary>
    private static readonly string[] Headers = ["No.", "撮影日時", "見出し", "説明", "撮影元のアプリ", "原本のファイル名", "原本の SHA-256", "備考"];
    /// <summary>
    /// Widths in character units, one per header; Build appends a ninth width for the image or link
    /// column.
    /// </summary>
    private static readonly double[] Widths = [6, 19, 28, 40, 16, 36, 68, 20];
    // セルの書式（Stylesheet の cellXfs の順）。
    private const uint TitleStyle = 1, HeaderStyle = 2, TextStyle = 3, DateStyle = 4, LinkStyle = 5;

    /// <summary>
    /// Row 1 holds the title, row 2 the date, row 3 stays empty, row 4 holds headers and items
    /// start at row 5; an empty list yields just these rows on the ledger sheet.
    /// </summary>
    public static byte[] Build(string title, IReadOnlyList<EvidenceItem> items, DateTime created, EvidenceLayout layout)
    {
        using var ms = new MemoryStream();
        // The package must be disposed before the stream is read, which is why ToArray comes after
        // this block.
        using (var doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
        {
            doc.PackageProperties.Title = title;
            var book = doc.AddWorkbookPart();
            var styles = book.AddNewPart<WorkbookStylesPart>();
            // The stylesheet comes from StylesXml, so the style index constants refer to its
            // cellXfs entries in order.
            using (var xml = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(StylesXml))) styles.FeedData(xml);
            var sheets = new Sheets();
            book.Workbook = new Workbook(sheets);
            // The layout choice decides the last ledger column and whether item sheets are made.
            var perItem = layout == EvidenceLayout.SheetPerItem;

            // 台帳：表題・作成日時、見出し行、1件1行。最後の列は画像（Single）か各シートへの移動（SheetPerItem）。
            var ledger = new SheetBuilder("台帳", book);
            ledger.Row(1).Text(0, title, TitleStyle);
            // Style 0 is the plain default format, with no border.
            ledger.Row(2).Text(0, DateLine(created), 0);
            var head = ledger.Row(4);
            for (var c = 0; c < Headers.Length; c++) head.Text(c, Headers[c], HeaderStyle);
            // The extra column sits at index Headers.Length, which is 8, or column I.
            head.Text(Headers.Length, perItem ? "シート" : "画像", HeaderStyle);
            ledger.Widths([.. Widths, perItem ? 12 : 46]);
            var r = 5;
            foreach (var item in items)
            {
                var row = ledger.Row(r);
                // Cells are appended in call order, so the chain must run in ascending column
                // order.
                row.Number(0, item.No, TextStyle).Date(1, item.CapturedAt).Text(2, item.Title, TextStyle).Text(3, item.Caption, TextStyle)
                   .Text(4, item.SourceApp, TextStyle).Text(5, item.FileName, TextStyle).Text(6, item.Sha256Hex, TextStyle).Text(7, item.Note, TextStyle);
                if (perItem)
                {
                    // The sheet name and the link target share this string; for example, item No 3
                    // gets sheet 手順3 and link text 手順3へ.
                    var name = $"手順{item.No}";
                    row.Text(Headers.Length, name + "へ", LinkStyle);
                    ledger.Link(r, Headers.Length, name);
                    var sheet = new SheetBuilder(name, book);
                    // Row 1, column A links back to the ledger sheet by its fixed name.
                    sheet.Row(1).Text(0, "← 台帳へ", LinkStyle);
                    sheet.Link(1, 0, "台帳");
                    object[] values = [item.No, item.CapturedAt, item.Title, item.Caption, item.SourceApp, item.FileName, item.Sha256Hex, item.Note];
                    for (var i = 0; i < Headers.Length; i++)
                    {
                        // Labels go in rows 3 to 10 of column A, and values go beside them in
                        // column B.
                        var line = sheet.Row(i + 3).Text(0, Headers[i], HeaderStyle);
                        // The runtime type picks the cell kind: the int No becomes a number, the
                        // timestamp a styled date, and everything else text.
                        _ = values[i] switch { int n => line.Number(1, n, TextStyle), DateTime d => line.Date(1, d), var v => line.Text(1, (string)v, TextStyle) };
                    }
                    sheet.Widths([18, 100]);
                    // Anchored at column A, zero-based row 11, one blank row below the last label,
                    // and fitted into a 9,144,000 EMU square, which is 10 inches a side.
                    sheet.Picture(item.Png, item.Width, item.Height, 0, Headers.Length + 3, 9_144_000, 9_144_000, item.Title);
                    sheet.Save(sheets);
                }
                else
                {
                    // The anchor row is r-1 because anchors count from zero, so the image lands on
                    // the item's own row in column I, boxed at 3,000,000 × 2,286,000 EMU.
                    var (_, cy) = ledger.Picture(item.Png, item.Width, item.Height, Headers.Length, r - 1, 3_000_000, 2_286_000, item.Title);
                    // Points are EMU divided by 12,700, plus 6 points of padding; a 2,286,000 EMU
                    // image gives 186 pt. Fit only raises the height, so a taller text row keeps
                    // its height.
                    row.Fit(cy / 12_700.0 + 6);
                }
                r++;
            }
            // Saved after the item sheets but prepended, so the ledger is still the first tab.
            ledger.Save(sheets, first: true);
        }
        return ms.ToArray();
    }

    /// <summary>組み立て中の1シート。行・列幅・シート内リンク・画像を集め、最後にブックへ加える。</summary>
    private sealed class SheetBuilder(string name, WorkbookPart book)
    {
        /// <summary>
        /// The part is created when the builder is made, so Build creates the ledger's part before
        /// any item sheet's part.
        /// </summary>
        private readonly WorksheetPart _part = book.AddNewPart<WorksheetPart>();
        /// <summary>
        /// Sorted by row number, so SheetData receives rows in ascending order whatever order Row
        /// was called in.
        /// </summary>
        private readonly SortedDictionary<int, RowBuilder> _rows = new();
        private readonly Hyperlinks _links = new();
        private Columns? _cols;
        private DrawingsPart? _drawings;

        /// <summary>
        /// Repeated calls for the same number return the same builder, so cells accumulate on one
        /// row.
        /// </summary>
        public RowBuilder Row(int r) => _rows.TryGetValue(r, out var row) ? row : _rows[r] = new RowBuilder(r);

        /// <summary>
        /// Replaces any earlier widths; index i becomes 1-based column i+1.
        /// </summary>
        public void Widths(double[] widths) =>
            _cols = new Columns(widths.Select((w, i) => new Column { Min = (uint)i + 1, Max = (uint)i + 1, Width = w, CustomWidth = true }));

        public void Link(int r, int c, string sheet) =>
            _links.Append(new Hyperlink { Reference = RowBuilder.Ref(c, r), Location = $"'{sheet}'!A1", Display = sheet });

        /// <summary>画像を (col,row) の左上に置く（0 始まり）。大きさは枠に収めた EMU。</summary>
        public (long Cx, long Cy) Picture(byte[] png, int width, int height, int col, int row, long maxCx, long maxCy, string alt)
        {
            // The drawing part and its root are made on the first picture only, so sheets without
            // images get no drawing.
            _drawings ??= _part.AddNewPart<DrawingsPart>();
            _drawings.WorksheetDrawing ??= new Xdr.WorksheetDrawing();
            var image = _drawings.AddImagePart(ImagePartType.Png);
            using (var s = new MemoryStream(png)) image.FeedData(s);
            var (cx, cy) = Fit(width, height, maxCx, maxCy);
            // Ids count the anchors already placed; the first picture gets id 1, a drawing Id of 2
            // and the name 画像 1.
            var id = (uint)_drawings.WorksheetDrawing.ChildElements.Count + 1;
            // A one-cell anchor fixes the top-left corner with a 38,100 EMU (3 pt) inset each way
            // and takes its size from Extent, so the image does not stretch when cells resize.
            _drawings.WorksheetDrawing.Append(new Xdr.OneCellAnchor(
                new Xdr.FromMarker(new Xdr.ColumnId(col.ToString(CultureInfo.InvariantCulture)), new Xdr.ColumnOffset("38100"),
                    new Xdr.RowId(row.ToString(CultureInfo.InvariantCulture)), new Xdr.RowOffset("38100")),
                new Xdr.Extent { Cx = cx, Cy = cy },
                new Xdr.Picture(
                    new Xdr.NonVisualPictureProperties(new Xdr.NonVisualDrawingProperties { Id = id + 1, Name = $"画像 {id}", Description = alt },
                        new Xdr.NonVisualPictureDrawingProperties(new A.PictureLocks { NoChangeAspect = true })),
                    new Xdr.BlipFill(new A.Blip { Embed = _drawings.GetIdOfPart(image) }, new A.Stretch(new A.FillRectangle())),
                    new Xdr.ShapeProperties(Xfrm(0, 0, cx, cy), Rect())),
                new Xdr.ClientData()));
            // Build uses the returned height to size the ledger row.
            return (cx, cy);
        }

        /// <summary>
        /// Call once per sheet, after all rows, links and pictures are added, because the Worksheet
        /// is built only from what has been gathered by then.
        /// </summary>
        public void Save(Sheets sheets, bool first = false)
        {
            // 印刷は横向き、幅を1ページに収める。
            var ws = new Worksheet(new SheetProperties(new PageSetupProperties { FitToPage = true }));
            // Children are appended in the order the worksheet schema sets: sheetPr, cols,
            // sheetData, hyperlinks, pageSetup, drawing.
            if (_cols is not null) ws.Append(_cols);
            ws.Append(new SheetData(_rows.Values.Select(r => r.Row)));
            if (_links.HasChildren) ws.Append(_links);
            // FitToWidth 1 with FitToHeight 0 squeezes the columns onto one page width while
            // leaving the page count in height open; this takes effect together with FitToPage in
            // the sheet properties.
            ws.Append(new PageSetup { Orientation = OrientationValues.Landscape, FitToWidth = 1U, FitToHeight = 0U });
            if (_drawings is not null) ws.Append(new Drawing { Id = _part.GetIdOfPart(_drawings) });
            _part.Worksheet = ws;
            // The sheet entry points to its part through the relationship id.
            var sheet = new DocumentFormat.OpenXml.Spreadsheet.Sheet { Name = name, Id = book.GetIdOfPart(_part) };
            if (first) sheets.PrependChild(sheet); else sheets.Append(sheet);
            // シートの番号は並びの順に振り直す。
            uint n = 1;
            // SheetId is renumbered 1..n in tab order after every save, so prepending the ledger
            // shifts the item sheets' numbers up by one.
            foreach (var s in sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>()) s.SheetId = n++;
        }
    }

    private sealed class RowBuilder(int r)
    {
        public Row Row { get; } = new() { RowIndex = (uint)r };

        /// <summary>
        /// Yields single letters A to Z only, so col must stay in 0 to 25; for example, (8, 5)
        /// gives I5.
        /// </summary>
        public static string Ref(int col, int row) => $"{(char)('A' + col)}{row}";

        public RowBuilder Text(int c, string text, uint style)
        {
            // 複数行の説明が見えるように行を高くする（開いた時に高さは合わせ直されない）。
            Fit(text.Split('\n').Length * 15.0);
            // Inline strings keep text in the cell itself, so no shared string table part is
            // needed.
            return Add(new Cell
            {
                CellReference = Ref(c, (int)Row.RowIndex!.Value), DataType = CellValues.InlineString, StyleIndex = style,
                InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve }),
            });
        }

        /// <summary>行の高さ（ポイント）を、今より高い時だけ変える。</summary>
        public void Fit(double points)
        {
            // An unset height counts as 15 pt. One text line asks for 15 pt and changes nothing,
            // while three lines ask for 45 pt and set it.
            if (points <= (Row.Height?.Value ?? 15)) return;
            Row.Height = points;
            Row.CustomHeight = true;
        }

        /// <summary>
        /// With no DataType set, the value is read as a number.
        /// </summary>
        public RowBuilder Number(int c, double value, uint style) =>
            Add(new Cell { CellReference = Ref(c, (int)Row.RowIndex!.Value), StyleIndex = style, CellValue = new CellValue(value) });

        /// <summary>
        /// Stored as an OLE Automation serial number and shown through DateStyle's yyyy/mm/dd
        /// hh:mm:ss format.
        /// </summary>
        public RowBuilder Date(int c, DateTime value) => Number(c, value.ToOADate(), DateStyle);

        private RowBuilder Add(Cell cell) { Row.Append(cell); return this; }
    }

    /// <summary>0 既定、1 表題、2 見出し行、3 本文（枠・折り返し・上揃え）、4 日時、5 シート内リンク。</summary>
    private const string StylesXml = """
        <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
        <styleSheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main">
        <numFmts count="1"><numFmt numFmtId="164" formatCode="yyyy/mm/dd hh:mm:ss"/></numFmts>
        <fonts count="4"><font><sz val="11"/><name val="Yu Gothic"/><family val="3"/><charset val="128"/></font><font><b/><sz val="14"/><name val="Yu Gothic"/><family val="3"/><charset val="128"/></font>
        <font><b/><sz val="11"/><name val="Yu Gothic"/><family val="3"/><charset val="128"/></font><font><u/><sz val="11"/><color rgb="FF0563C1"/><name val="Yu Gothic"/><family val="3"/><charset val="128"/></font></fonts>
        <fills count="3"><fill><patternFill patternType="none"/></fill><fill><patternFill patternType="gray125"/></fill><fill><patternFill patternType="solid"><fgColor rgb="FFD9E1F2"/><bgColor indexed="64"/></patternFill></fill></fills>
        <borders count="2"><border><left/><right/><top/><bottom/><diagonal/></border><border><left style="thin"><color rgb="FFA6A6A6"/></left><right style="thin"><color rgb="FFA6A6A6"/></right><top style="thin"><color rgb="FFA6A6A6"/></top><bottom style="thin"><color rgb="FFA6A6A6"/></bottom><diagonal/></border></borders>
        <cellStyleXfs count="1"><xf numFmtId="0" fontId="0" fillId="0" borderId="0"/></cellStyleXfs>
        <cellXfs count="6"><xf numFmtId="0" fontId="0" fillId="0" borderId="0" xfId="0"/><xf numFmtId="0" fontId="1" fillId="0" borderId="0" xfId="0" applyFont="1"/>
        <xf numFmtId="0" fontId="2" fillId="2" borderId="1" xfId="0" applyFont="1" applyFill="1" applyBorder="1" applyAlignment="1"><alignment vertical="top"/></xf>
        <xf numFmtId="0" fontId="0" fillId="0" borderId="1" xfId="0" applyBorder="1" applyAlignment="1"><alignment vertical="top" wrapText="1"/></xf>
        <xf numFmtId="164" fontId="0" fillId="0" borderId="1" xfId="0" applyNumberFormat="1" applyBorder="1" applyAlignment="1"><alignment horizontal="left" vertical="top"/></xf>
        <xf numFmtId="0" fontId="3" fillId="0" borderId="1" xfId="0" applyFont="1" applyBorder="1" applyAlignment="1"><alignment vertical="top"/></xf></cellXfs>
        <cellStyles count="1"><cellStyle name="Normal" xfId="0" builtinId="0"/></cellStyles>
        </styleSheet>
        """;
}
