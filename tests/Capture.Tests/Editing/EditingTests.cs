/*
 * Covers the editing model: the JSON round-trip and strict refusal of edit documents, alignment,
 * reordering, duplication and removal of annotation items, undo history and pixel effects. Doc
 * wraps items in a document for a 40 x 30 image, and EveryKind holds one item of each type so the
 * serialisation tests reach every kind.
 */
using System.Text;
using Capture.Editing;
using Capture.Imaging;
using Xunit;

namespace Capture.Tests.Editing;

public class EditingTests
{
    private static EditDocument Doc(params AnnotationItem[] items) => EditDocument.ForImage("cap", 40, 30, null) with { Items = [.. items] };

    /// <summary>
    /// FreehandItem sits at index 6; the round-trip test reads it by that position.
    /// </summary>
    private static readonly AnnotationItem[] EveryKind =
    [
        new LineItem { X1 = 1, Y1 = 2, X2 = 30, Y2 = 4, Head = LineHead.Both, Dashed = true },
        new RectItem { Rect = new(1, 2, 3, 4), Fill = Palette.Navy.WithAlpha(60), CornerRadius = 4 },
        new EllipseItem { Rect = new(5, 6, 7, 8), Width = 2 },
        new TextItem { Rect = new(1, 1, 20, 10), Text = "メモ", Bold = false, Background = ArgbColor.White.WithAlpha(235) },
        new CalloutItem { Rect = new(2, 2, 10, 10), Text = "説明", TailX = 30, TailY = 25 },
        new HighlightItem { Rect = new(0, 0, 10, 3) },
        new FreehandItem { Points = [new(1, 1), new(2, 3)] },
        new StepItem { X = 5, Y = 5, Number = 3 },
        new PixelateItem { Rect = new(0, 0, 8, 8), BlockSize = 16 },
        new BlurItem { Rect = new(1, 1, 8, 8), Radius = 4 },
        new RedactItem { Rect = new(2, 2, 5, 5) },
    ];

    [Fact]
    public void Edit_document_json_round_trips_every_item_kind()
    {
        var doc = Doc(EveryKind) with { Crop = new RectI(1, 1, 30, 20), Finish = new FinishOptions { Padding = 8, Shadow = true } };
        var json = EditDocumentJson.Serialize(doc);
        var back = EditDocumentJson.Deserialize(json);
        // Freehand items are left out of the whole-item comparison and checked through their
        // Points on the next line.
        Assert.Equal(EveryKind.Where(i => i is not FreehandItem), back.Items.Where(i => i is not FreehandItem));
        Assert.Equal(((FreehandItem)EveryKind[6]).Points, Assert.IsType<FreehandItem>(back.Items[6]).Points);
        Assert.Equal((doc.Base, doc.Crop, doc.Finish), (back.Base, back.Crop, back.Finish));
        var text = Encoding.UTF8.GetString(json);
        // The pinned text shows the format: a lower-case type tag, indented "key": value pairs,
        // colours as eight hex digits whose last pair, 3C, is the alpha 60, and no derived bounds.
        Assert.Contains("\"type\": \"line\"", text);
        Assert.Contains("\"fill\": \"#24345C3C\"", text);
        Assert.DoesNotContain("bounds", text);
    }

    [Theory]
    [InlineData("\"type\": \"line\"", "\"type\": \"arc\"")]
    [InlineData("\"#24345C3C\"", "\"navy\"")]
    [InlineData("\"formatVersion\": 1", "\"formatVersion\": 2")]
    [InlineData("\"x1\": 1", "\"x1\": \"1\"")]
    [InlineData("", "null")]
    public void Broken_edit_documents_are_refused(string from, string to)
    {
        var text = Encoding.UTF8.GetString(EditDocumentJson.Serialize(Doc(EveryKind)));
        Assert.Contains(from, text);
        // An empty from means the whole document becomes the literal JSON null.
        var broken = from.Length == 0 ? to : text.Replace(from, to);
        // An unknown type, a colour name, a newer formatVersion, a number given as a string and a
        // null document are all refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => EditDocumentJson.Deserialize(Encoding.UTF8.GetBytes(broken)));
    }

    [Theory]
    [InlineData(AlignMode.Left, 10, 10, 10, 30)]
    [InlineData(AlignMode.CenterHorizontal, 30, 10, 25, 30)]
    [InlineData(AlignMode.Right, 50, 10, 40, 30)]
    [InlineData(AlignMode.Top, 10, 10, 40, 10)]
    [InlineData(AlignMode.CenterVertical, 10, 25, 40, 20)]
    [InlineData(AlignMode.Bottom, 10, 40, 40, 30)]
    public void Align_moves_the_selection_to_its_common_edge(AlignMode mode, double ax, double ay, double bx, double by)
    {
        // The selection a and b spans x 10 to 60 and y 10 to 50: CenterHorizontal centres both at
        // 35 (a at 30, b at 25), CenterVertical at 30 (a at 25, b at 20), Right aligns right edges
        // at 60 (a at 50, b at 40).
        var a = new HighlightItem { Rect = new(10, 10, 10, 10) };
        var b = new HighlightItem { Rect = new(40, 30, 20, 20) };
        var c = new HighlightItem { Rect = new(0, 0, 5, 5) };
        // Items stay in the order a, c, b, so items[0] is a, items[2] is b, and the unselected c
        // at items[1] must keep its rectangle.
        var items = DocumentOps.Align(Doc(a, c, b), [a.Id, b.Id], mode).Items.Cast<BoxItem>().ToList();
        Assert.Equal((ax, ay, bx, by, c.Rect), (items[0].Rect.X, items[0].Rect.Y, items[2].Rect.X, items[2].Rect.Y, items[1].Rect));
    }

    [Fact]
    public void Document_ops_move_order_duplicate_and_delete()
    {
        var s1 = new StepItem { X = 5, Y = 5, Number = 1 };
        var r = new RectItem { Rect = new(0, 0, 10, 10) };
        var s2 = new StepItem { X = 20, Y = 5, Number = 2 };
        var doc = Doc(s1, r, s2);

        // Move shifts only r by (3, 4); s1 is expected unchanged.
        var moved = DocumentOps.Move(doc, [r.Id], 3, 4);
        Assert.Equal((new RectD(3, 4, 10, 10), s1), (((RectItem)moved.Items[1]).Rect, moved.Items[0]));
        Assert.Equal([r.Id, s1.Id, s2.Id], DocumentOps.SendToBack(doc, [r.Id]).Items.Select(i => i.Id));
        // BringToFront keeps the selected items in their document order, s1 then r, after the
        // rest.
        Assert.Equal([s2.Id, s1.Id, r.Id], DocumentOps.BringToFront(doc, [s1.Id, r.Id]).Items.Select(i => i.Id));

        // Duplicate offsets the copies by 10 and returns newIds in document order, so the step
        // copy comes first though r was named first.
        var dup = DocumentOps.Duplicate(doc, [r.Id, s1.Id], 10, out var newIds);
        Assert.Equal(5, dup.Items.Count);
        var copies = newIds.Select(id => DocumentOps.Find(dup, id)!).ToList();
        Assert.DoesNotContain(newIds, doc.Items.Select(i => i.Id).Contains);
        // The step copy gets X 5 + 10 = 15 and the next free number, 3.
        Assert.Equal((15.0, 3), (((StepItem)copies[0]).X, ((StepItem)copies[0]).Number));
        Assert.Equal(new RectD(10, 10, 10, 10), ((RectItem)copies[1]).Rect);

        // Removing step 1 renumbers the remaining step to 1 unless renumberSteps is false.
        Assert.Equal(1, DocumentOps.Remove(doc, [s1.Id]).Items.OfType<StepItem>().Single().Number);
        Assert.Equal(2, DocumentOps.Remove(doc, [s1.Id], renumberSteps: false).Items.OfType<StepItem>().Single().Number);
    }

    [Fact]
    public void History_undoes_redoes_and_keeps_only_the_newest_states()
    {
        var d0 = Doc();
        // With limit 2 only two undo states are kept, so the third Apply drops d0 from the
        // history.
        var h = new EditHistory(d0, limit: 2);
        var docs = new[] { 1, 2, 3 }.Select(n => DocumentOps.Add(d0, new StepItem { Number = n })).ToList();
        foreach (var d in docs) h.Apply(d);
        Assert.True(h.IsDirty);
        Assert.Equal(2, h.UndoCount);
        Assert.True(h.Undo() && h.Undo());
        Assert.False(h.Undo());
        // Two undos stop at docs[0], not d0, because d0 was dropped.
        Assert.Same(docs[0], h.Current);
        Assert.True(h.Redo());
        Assert.Same(docs[1], h.Current);
        h.MarkSaved();
        Assert.False(h.IsDirty);
        // Preview shows d0 without recording it; CommitFrom then records docs[1] as the state to
        // undo to and clears the redo side.
        h.Preview(d0);
        h.CommitFrom(docs[1]);
        Assert.False(h.CanRedo);
        Assert.True(h.Undo());
        Assert.Same(docs[1], h.Current);
    }

    [Theory]
    [InlineData("pixelate", 10.5, 5.2, 12, 9)]
    [InlineData("blur", 10.5, 5.2, 12, 9)]
    [InlineData("pixelate", 30, 20, 50, 50)]
    [InlineData("blur", -5, -5, 12, 9)]
    public void Pixel_effects_change_only_their_rectangle(string kind, double x, double y, double w, double h)
    {
        var original = PixelBuffer.Create(40, 30);
        // Neighbouring bytes differ in this pattern, so any change inside the rectangle can be
        // seen.
        for (var i = 0; i < original.Pixels.Length; i++) original.Pixels[i] = (byte)(i * 37 % 251);
        var copy = (byte[])original.Pixels.Clone();
        var rect = new RectD(x, y, w, h);
        AnnotationItem item = kind == "blur" ? new BlurItem { Rect = rect, Radius = 2 } : new PixelateItem { Rect = rect, BlockSize = 8 };
        var result = PixelEffects.ApplyRegionEffects(original, Doc(item));
        // The source buffer must stay untouched; the effect's result comes back as a separate
        // buffer.
        Assert.Equal(copy, original.Pixels);
        // The expected area is the rectangle converted with ToOuterRectI and clipped to the image,
        // so cases that reach past the right, bottom or negative edges test only the part inside.
        var area = rect.ToOuterRectI().Intersect(new RectI(0, 0, 40, 30));
        var changedInside = false;
        for (var py = 0; py < 30; py++)
            for (var px = 0; px < 40; px++)
            {
                var i = py * original.Stride + px * 4;
                var same = result.Pixels.Skip(i).Take(4).SequenceEqual(copy.Skip(i).Take(4));
                if (px >= area.X && px < area.Right && py >= area.Y && py < area.Bottom) changedInside |= !same;
                else Assert.True(same, $"({px},{py}) の外側が変わった");
            }
        Assert.True(changedInside);
    }
}
