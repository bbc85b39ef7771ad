/*
 * Runs two end-to-end paths through the app's services in a throwaway folder. The first saves a
 * white capture, registers it in the library, saves an edit through EditVersions.SaveAsync and
 * checks that version 2 carries the burnt-in redaction while the original stays as version 1 with
 * its own file. The second draws a phone number with GDI+, runs OCR on it and checks that the
 * sensitive-text detector maps the recognised word back to pixel boxes in the image.
 */
using System.Drawing;
using System.Drawing.Text;
using Capture.App.Core;
using Capture.Data;
using Capture.Domain;
using Capture.Editing;
using Capture.Imaging;
using Capture.Storage;
using Capture.Workflow;
using Xunit;

namespace Capture.Tests.App;

public sealed class EditorAndOcrTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance keeps runs apart; Dispose removes it with everything
    /// inside.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "capture-editor-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Edit_is_saved_as_the_next_version_and_reopens_with_its_items()
    {
        using var s = AppHarness.Services(_dir, new());
        var root = Path.Combine(_dir, "root");
        var marker = RootSetup.Initialize(root, s.Device.DeviceCode, false, s.Paths, s.FileSystem);
        var px = PixelBuffer.Create(40, 30);
        px.Pixels.AsSpan().Fill(255);
        // The protected root, root + "-p" with Guid.Empty, is not chosen here because the capture
        // is Normal.
        var saved = new CaptureSaver(new SaveContext(new(root, marker.LibraryId), new(root + "-p", Guid.Empty), s.Device.DeviceCode, s.Paths, s.FileSystem))
            .Save(new SaveRequest(px, CaptureKind.Region, ProjectRef.Unclassified, Classification.Normal, DateTimeOffset.Now));
        var now = DateTimeOffset.Now;
        var cid = s.Library.Read(db =>
        {
            db.EnsureSelfDevice(s.Device.DeviceId, s.Device.DeviceCode, "pc");
            // The row is filled from the save result, so the database points at the file that was
            // just written.
            return db.Register(new RegisterCapture(saved.Id, now, CaptureKind.Region, s.Device.DeviceId, db.EnsureUnclassifiedProject(now),
                Classification.Normal, 40, 30, db.EnsureRoot(marker.LibraryId, root, "local", false, now), saved.RelativeDirectory,
                saved.FileName.ToString(), saved.Size, saved.Sha256, false, "{}", saved.LastWriteUtc));
        }, 0L);
        var row = s.Library.Read(db => db.Get(cid), null)!;
        // The redaction box spans 5 to 15 on both axes and so covers pixel (10,10), which the last
        // two assertions read.
        var doc = EditDocument.ForImage(row.Id.ToFileToken(), 40, 30, null) with
        {
            Items = [new RedactItem { Rect = new RectD(5, 5, 10, 10) }, new LineItem { X1 = 20, Y1 = 20, X2 = 35, Y2 = 25 }],
        };

        var outcome = await EditVersions.SaveAsync(s, row, px, doc, "注釈 2 個");

        Assert.Equal((EditSaveFailure.None, 2), (outcome.Failure, outcome.Version));
        var (current, edit, original) = s.Library.Read(db => (db.Get(cid)!, db.GetEditDoc(cid, 2)!, db.GetOriginal(cid)!), default);
        Assert.Equal(2, current.CurrentVersion);
        Assert.Equal(doc.Items, EditDocumentJson.Deserialize(File.ReadAllBytes(edit.FullPath)).Items);
        // 版 2 の画像には塗りつぶしが焼き込まれ、原本（版 1）は白いまま
        Assert.Equal(Palette.Ink.R, ImageConvert.Load(current.ImagePath!).Pixels[(10 * 40 + 10) * 4 + 2]);
        Assert.Equal(255, ImageConvert.Load(original.FullPath).Pixels[(10 * 40 + 10) * 4 + 2]);
    }

    /// <summary>tesseract の語の位置が画像の画素に戻り、個人情報の塗りつぶしの位置になる。</summary>
    [Fact]
    public async Task Recognized_words_give_the_boxes_of_personal_information()
    {
        using var bmp = new Bitmap(420, 60);
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font("IPAPGothic", 20, GraphicsUnit.Pixel))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.DrawString("電話番号", font, Brushes.Black, 10, 18, StringFormat.GenericTypographic);
            g.DrawString("03-1234-5678", font, Brushes.Black, 120, 18, StringFormat.GenericTypographic);
        }

        var result = await OcrService.RecognizeAsync(ImageConvert.FromBitmap(bmp));

        Assert.Equal("ja", result!.Language);
        Assert.Contains("03-1234-5678", result.Text);
        // Assert.Single with a predicate requires exactly one phone finding among everything
        // detected.
        var box = Assert.Single(SensitiveTextDetector.Find(OcrLayout.Parse(result.WordsJson)), f => f.Kind == SensitiveKind.Phone).Boxes[0];
        // The number was drawn at x = 120, y = 18 with a 20-pixel font, so the box edges are
        // expected within a few pixels of 120, 18 and 38.
        Assert.InRange(box.X, 114, 122);
        Assert.InRange(box.Y, 10, 24);
        Assert.InRange(box.Bottom, 36, 50);
    }
}
