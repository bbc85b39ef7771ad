namespace Capture.Workflow;

/// <summary>Where the red marker goes, in crop-local pixels. The element box is the
/// element's bounds grown by a small margin; it is used only when the click lands inside
/// the element and the element covers at most half the crop. Otherwise a square around
/// the click point is used.</summary>
public readonly record struct StepMarker(bool HasElementBox, double BoxX, double BoxY,
    double BoxW, double BoxH, double BadgeX, double BadgeY, double BadgeSize);

public static class StepMarkers
{
    public static StepMarker Place(Rect32 crop, PointI click, Rect32? element, double scale = 1)
    {
        // 34 px times scale clamped to 1–3, so scale 1.5 gives 51.
        var badge = Math.Round(34 * Math.Clamp(scale, 1.0, 3.0));
        // An element the click lands inside is the option/row/item itself.
        bool hasBox = element is { } r && !r.IsEmpty &&
            r.Width * r.Height <= crop.Width * crop.Height / 2 && r.Contains(click);
        double bx, by, bw, bh;
        if (hasBox)
        {
            var margin = 4.0 * scale;
            // Monitor to crop-local coordinates; the box may extend past the crop edges.
            bx = element!.Value.X - crop.X - margin;
            by = element.Value.Y - crop.Y - margin;
            bw = element.Value.Width + 2 * margin;
            bh = element.Value.Height + 2 * margin;
        }
        else
        {
            // A 44 px square around the click at scale 1.
            var half = 22.0 * scale;
            bx = click.X - crop.X - half;
            by = click.Y - crop.Y - half;
            bw = bh = 2 * half;
        }
        var badgeX = bx - badge * 0.15;
        var badgeY = by - badge * 0.15;
        // Math.Max keeps the clamp range valid when the crop is narrower than the badge, since
        // Math.Clamp throws when min exceeds max.
        badgeX = Math.Clamp(badgeX, badge / 2, Math.Max(badge / 2, crop.Width - badge / 2));
        badgeY = Math.Clamp(badgeY, badge / 2, Math.Max(badge / 2, crop.Height - badge / 2));
        return new(hasBox, bx, by, bw, bh, badgeX, badgeY, badge);
    }

    /// <summary>Crop rectangle (monitor coordinates) to encode for a step.</summary>
    public static Rect32 CropFor(Rect32 monitor, Rect32? window)
    {
        if (window is { } w && !w.IsEmpty)
        {
            var c = w.Intersect(monitor);
            // An overlap smaller than 64 × 48 falls back to the whole monitor.
            if (c.Width >= 64 && c.Height >= 48) return c;
        }
        return monitor;
    }
}
