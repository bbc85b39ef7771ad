namespace Capture.Editing;

/// <summary>
/// Immutable document operations. Every function takes a document and returns a new one, so undo/redo
/// is just a stack of documents and every edit is trivially testable.
/// </summary>
public static class DocumentOps
{
    public static EditDocument Add(EditDocument doc, AnnotationItem item) => doc with { Items = doc.Items.Add(item) };

    public static EditDocument Replace(EditDocument doc, AnnotationItem item)
    {
        var i = IndexOf(doc, item.Id);
        // For an unknown id the same document instance is returned.
        return i < 0 ? doc : doc with { Items = doc.Items.SetItem(i, item) };
    }

    public static EditDocument ReplaceMany(EditDocument doc, IEnumerable<AnnotationItem> items)
    {
        var builder = doc.Items.ToBuilder();
        foreach (var item in items)
        {
            // Ids that are not found are skipped. If an id repeats in the input, the later item
            // wins.
            var i = builder.FindIndex(x => x.Id == item.Id);
            if (i >= 0) builder[i] = item;
        }
        return doc with { Items = builder.ToImmutable() };
    }

    public static EditDocument Remove(EditDocument doc, IReadOnlyCollection<Guid> ids, bool renumberSteps = true)
    {
        // Checked before removal, because afterwards the removed items can no longer be inspected.
        // Renumbering runs only when a step marker was among them.
        var removesSteps = doc.Items.Any(x => ids.Contains(x.Id) && x is StepItem);
        var next = doc with { Items = doc.Items.RemoveAll(x => ids.Contains(x.Id)) };
        return removesSteps && renumberSteps ? RenumberSteps(next) : next;
    }

    public static EditDocument Move(EditDocument doc, IReadOnlyCollection<Guid> ids, double dx, double dy) =>
        doc with
        {
            Items = [.. doc.Items.Select(x => ids.Contains(x.Id) ? x.Translate(dx, dy) : x)]
        };

    /// <summary>Duplicates the selected items with a fresh set of IDs, offset so the copy is visible. Steps are
    /// appended after the highest existing number rather than duplicating it.</summary>
    public static EditDocument Duplicate(EditDocument doc, IReadOnlyCollection<Guid> ids, double offset, out IReadOnlyList<Guid> newIds)
    {
        // Copies keep document order, not the order of ids, so stacking and step numbering follow
        // the document.
        var copies = doc.Items.Where(x => ids.Contains(x.Id)).ToList();
        return Paste(doc, copies, offset, out newIds);
    }

    public static EditDocument Paste(EditDocument doc, IReadOnlyList<AnnotationItem> items, double offset, out IReadOnlyList<Guid> newIds)
    {
        var fresh = new List<AnnotationItem>(items.Count);
        // Pasted steps continue after the highest existing number. With steps 1, 2 and 5 present,
        // two pasted steps become 6 and 7.
        var stepCounter = NextStepNumber(doc);
        foreach (var item in items)
        {
            var moved = item.Translate(offset, offset).WithNewId();
            if (moved is StepItem step) moved = step with { Number = stepCounter++ };
            fresh.Add(moved);
        }
        newIds = [.. fresh.Select(c => c.Id)];
        return doc with { Items = doc.Items.AddRange(fresh) };
    }

    public static EditDocument BringToFront(EditDocument doc, IReadOnlyCollection<Guid> ids)
    {
        var selected = doc.Items.Where(x => ids.Contains(x.Id)).ToList();
        // The end of the list is drawn on top, as HitTest shows. Moved items keep their relative
        // order.
        return doc with { Items = doc.Items.RemoveAll(x => ids.Contains(x.Id)).AddRange(selected) };
    }

    public static EditDocument SendToBack(EditDocument doc, IReadOnlyCollection<Guid> ids)
    {
        var selected = doc.Items.Where(x => ids.Contains(x.Id)).ToList();
        return doc with { Items = doc.Items.RemoveAll(x => ids.Contains(x.Id)).InsertRange(0, selected) };
    }

    public static EditDocument Align(EditDocument doc, IReadOnlyCollection<Guid> ids, AlignMode mode)
    {
        var selection = doc.Items.Where(x => ids.Contains(x.Id)).ToList();
        // With fewer than two items there is nothing to align against, so the document is returned
        // unchanged.
        if (selection.Count < 2) return doc;
        // The union of the selection's bounds is the reference. For Left with union X = 10, an
        // item at X = 40 moves by dx = -30.
        var union = selection.Select(i => i.Bounds).Aggregate((a, b) => a.Union(b));
        var aligned = selection.Select(i =>
        {
            var b = i.Bounds;
            var (dx, dy) = mode switch
            {
                AlignMode.Left => (union.X - b.X, 0d),
                AlignMode.CenterHorizontal => (union.Center.X - b.Center.X, 0d),
                AlignMode.Right => (union.Right - b.Right, 0d),
                AlignMode.Top => (0d, union.Y - b.Y),
                AlignMode.CenterVertical => (0d, union.Center.Y - b.Center.Y),
                AlignMode.Bottom => (0d, union.Bottom - b.Bottom),
                _ => (0d, 0d),
            };
            return i.Translate(dx, dy);
        });
        // ReplaceMany keeps each item at its index, so alignment never changes stacking order.
        return ReplaceMany(doc, aligned);
    }

    /// <summary>
    /// Renumbers step markers 1..n in their order within the document.
    /// </summary>
    public static EditDocument RenumberSteps(EditDocument doc)
    {
        var n = 1;
        return doc with
        {
            Items = [.. doc.Items.Select(x => x is StepItem step ? step with { Number = n++ } : x)],
        };
    }

    /// <summary>Highest step number in use, plus one. Steps continue past gaps the user created by hand.</summary>
    public static int NextStepNumber(EditDocument doc) =>
        doc.Items.OfType<StepItem>().Select(s => s.Number).DefaultIfEmpty(0).Max() + 1;

    /// <summary>Hit-tests from the top of the stack down, so the visually topmost item wins.</summary>
    public static AnnotationItem? HitTest(EditDocument doc, PointD p, double tolerance)
    {
        for (var i = doc.Items.Count - 1; i >= 0; i--)
            if (doc.Items[i].HitDistance(p) <= tolerance) return doc.Items[i];
        return null;
    }

    public static IReadOnlyList<AnnotationItem> ItemsInside(EditDocument doc, RectD area) =>
        [.. doc.Items.Where(x => x.Bounds.IntersectsWith(area))];

    public static EditDocument SetCrop(EditDocument doc, RectI? crop)
    {
        // Cropping to the whole image or to nothing is the same as no crop.
        if (crop is { } c)
        {
            // The crop is clamped to the base image before the whole-image check.
            var clamped = c.Intersect(new RectI(0, 0, doc.Base.Width, doc.Base.Height));
            crop = clamped.IsEmpty || (clamped.Width == doc.Base.Width && clamped.Height == doc.Base.Height) ? null : clamped;
        }
        return doc with { Crop = crop };
    }

    public static AnnotationItem? Find(EditDocument doc, Guid id) => doc.Items.FirstOrDefault(x => x.Id == id);

    private static int IndexOf(EditDocument doc, Guid id) => doc.Items.FindIndex(x => x.Id == id);
}
