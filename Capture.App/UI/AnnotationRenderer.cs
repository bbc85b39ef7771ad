/*
 * Draws each kind of editor annotation onto a GDI+ Graphics, and composites a finished image with
 * its frame and annotations into a new bitmap. Draw is the single entry point: it sets
 * anti-aliasing, then dispatches on the item's runtime type to one private routine per shape. The
 * text drawing and MeasureText share the same font helper and the static Wrap format, so measured
 * boxes match drawn text. Flatten applies region effects to the source pixels first, paints
 * shadow, border and background, blits the visible image area, then replays Draw for every item
 * under a translated, clipped transform.
 */
using System.Globalization;
using Capture.App.Core;
using Capture.Editing;
using Capture.Imaging;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;

namespace Capture.App.UI;

/// <summary>Renders annotation items onto a Graphics surface (shared by editor canvas and exporter).</summary>
internal static class AnnotationRenderer
{
    /// <summary>
    /// Font family shared by text and callout annotations; step badges use their own bold face
    /// instead.
    /// </summary>
    public const string AnnotationFont = "Yu Gothic UI";
    /// <summary>
    /// Inset in pixels applied on every side of a text box before drawing, so the usable text width
    /// is the box width minus 12.
    /// </summary>
    public const double TextPadding = 6;

    /// <summary>
    /// Converts channel by channel between the editing model's color and the GDI+ color, keeping
    /// alpha.
    /// </summary>
    public static Color ToColor(ArgbColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);
    public static ArgbColor ToArgb(Color c) => new(c.A, c.R, c.G, c.B);

    public static void Draw(Graphics g, AnnotationItem item)
    {
        // These settings are written onto the caller's Graphics and stay in effect after the call.
        // A type not listed below is silently skipped.
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
        switch (item)
        {
            case LineItem l: DrawLine(g, l); break;
            case RectItem r: DrawRect(g, r); break;
            case EllipseItem e: DrawEllipse(g, e); break;
            case TextItem t: DrawText(g, t); break;
            case CalloutItem c: DrawCallout(g, c); break;
            case StepItem s: DrawStep(g, s); break;
            case HighlightItem h: DrawHighlight(g, h); break;
            case FreehandItem f: DrawFreehand(g, f); break;
            case RedactItem x: DrawRedact(g, x); break;
        }
    }

    private static void DrawLine(Graphics g, LineItem l)
    {
        using var pen = new Pen(ToColor(l.Stroke), (float)l.Width) { StartCap = Drawing2D.LineCap.Round, EndCap = Drawing2D.LineCap.Round, LineJoin = Drawing2D.LineJoin.Round };
        if (l.Dashed) pen.DashStyle = Drawing2D.DashStyle.Dash;
        var p1 = l.P1; var p2 = l.P2;
        // With no heads, the full segment is stroked. Otherwise the shaft is shortened to end
        // where each head begins.
        if (l.Head == LineHead.None) { g.DrawLine(pen, (float)p1.X, (float)p1.Y, (float)p2.X, (float)p2.Y); return; }
        // Draw head triangles and a trimmed line (pull the arrow body back behind the heads).
        using var fill = new SolidBrush(ToColor(l.Stroke));
        // The first three tuple points form the filled triangle; the fourth is where the shaft
        // stops, so the round cap does not poke past the tip.
        var h1 = ArrowGeometry.Head(p1, p2, l.Width);                                    // arrow head at p2 (dir p1->p2)
        var h2 = l.Head == LineHead.Both ? ArrowGeometry.Head(p2, p1, l.Width) : default; // at p1 (dir p2->p1)
        // With a single head the shaft starts at p1 itself; with heads at both ends it starts at
        // the base of the second head.
        var start = l.Head == LineHead.Both ? h2.Item4 : p1;
        g.DrawLine(pen, (float)start.X, (float)start.Y, (float)h1.Item4.X, (float)h1.Item4.Y);
        FillHead(g, fill, h1);
        if (l.Head == LineHead.Both) FillHead(g, fill, h2);
    }

    private static void FillHead(Graphics g, Brush b, (PointD, PointD, PointD, PointD) h)
        => g.FillPolygon(b, [P(h.Item1), P(h.Item2), P(h.Item3)]);

    private static PointF P(PointD p) => new((float)p.X, (float)p.Y);
    private static RectangleF R(RectD r) => new((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);

    private static void DrawRect(Graphics g, RectItem r)
    {
        // Fill is drawn only for a visible fill color. Stroke is drawn only when both the width
        // and the stroke alpha are non-zero, so either part can be switched off.
        using var path = FlatButton.RoundedRect(R(r.Rect), (float)r.CornerRadius);
        if (r.Fill.A > 0) { using var br = new SolidBrush(ToColor(r.Fill)); g.FillPath(br, path); }
        if (r.Width > 0 && r.Stroke.A > 0) { using var pen = new Pen(ToColor(r.Stroke), (float)r.Width) { LineJoin = Drawing2D.LineJoin.Round }; g.DrawPath(pen, path); }
    }

    private static void DrawEllipse(Graphics g, EllipseItem e)
    {
        var rr = R(e.Rect);
        if (e.Fill.A > 0) { using var br = new SolidBrush(ToColor(e.Fill)); g.FillEllipse(br, rr); }
        if (e.Width > 0 && e.Stroke.A > 0) { using var pen = new Pen(ToColor(e.Stroke), (float)e.Width); g.DrawEllipse(pen, rr); }
    }

    /// <summary>
    /// The size is in pixels and clamped to at least 6, so a size of 2 still yields a 6 px font.
    /// </summary>
    private static Font FontFor(double size, bool bold) => new(AnnotationFont, (float)Math.Max(6, size), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);

    /// <summary>Measures the rendered size of <paramref name="text"/> at <paramref name="fontSize"/> wrapped to
    /// <paramref name="width"/>, using the same font/wrap as canvas rendering and export so the measured
    /// size exactly matches the drawn text. The standalone Text tool sizes its box with this so it hugs the
    /// characters instead of covering a fixed region of empty space.</summary>
    public static SizeF MeasureText(string text, double fontSize, bool bold, double width)
    {
        // A 1x1 bitmap only provides a Graphics to measure with. Its hinting matches DrawText so
        // the widths agree.
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        g.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var font = FontFor(fontSize, bold);
        // Empty text is measured as a single space so an empty box still gets one line of height.
        // The width is clamped to at least 10, and the very tall height lets wrapping run
        // unbounded downward.
        var laid = g.MeasureString(text.Length == 0 ? " " : text, font, new SizeF((float)Math.Max(10, width), 100000f), Wrap);
        // Height never drops below 1.3 times the font size; for size 20 that floor is 26 px.
        return new SizeF(laid.Width, Math.Max(laid.Height, (float)fontSize * 1.3f));
    }

    private static void DrawText(Graphics g, TextItem t)
    {
        var rr = R(t.Rect);
        // Background fill is for legibility only and doesn't change the text bounds.
        if (t.Background.A > 0) { using var br = new SolidBrush(ToColor(t.Background)); using var path = FlatButton.RoundedRect(rr, 4); g.FillPath(br, path); }
        if (t.Text.Length == 0) return;
        g.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var font = FontFor(t.FontSize, t.Bold);
        using var brush = new SolidBrush(ToColor(t.Color));
        // Negative inflation shrinks the box by TextPadding on each side.
        var pad = RectangleF.Inflate(rr, (float)-TextPadding, (float)-TextPadding);
        if (t.Background.A == 0)
        {
            // Without a background, a 170-alpha halo in the contrasting color is drawn at four 1
            // px offsets so the text stays legible on any image.
            using var outline = new SolidBrush(Color.FromArgb(170, IsDark(t.Color) ? Color.White : Color.Black));
            foreach (var (dx, dy) in new[] { (-1f, 0f), (1f, 0f), (0f, -1f), (0f, 1f) })
                g.DrawString(t.Text, font, outline, new RectangleF(pad.X + dx, pad.Y + dy, pad.Width, pad.Height + 10000), Wrap);
        }
        // The layout height is extended by 10000 because LineLimit drops partially fitting lines;
        // this lets text that overflows the box still draw.
        g.DrawString(t.Text, font, brush, new RectangleF(pad.X, pad.Y, pad.Width, pad.Height + 10000), Wrap);
    }

    /// <summary>
    /// Uses the Rec. 601 luma weights. Pure red gives 0.299*255 ≈ 76, below 128, so it counts as
    /// dark and gets a white halo.
    /// </summary>
    private static bool IsDark(ArgbColor c) => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 128;

    private static void DrawCallout(Graphics g, CalloutItem c)
    {
        var rr = R(c.Rect);
        // The corner radius is capped at 14 and at a third of the shorter side; a 30 px tall box
        // gets radius 10.
        var r = Math.Min(14f, Math.Min(rr.Width, rr.Height) / 3f);
        using var path = FlatButton.RoundedRect(rr, r);
        PointF[]? tail = null;
        var center = c.Rect.Center; var tip = c.Tail;
        // A tail is built only when the tip lies outside the box. It is a triangle whose base
        // straddles the box center, perpendicular to the center-to-tip direction.
        if (!c.Rect.Contains(tip))
        {
            double dx = tip.X - center.X, dy = tip.Y - center.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // (nx, ny) is the unit normal to the center-to-tip direction. The half base width is
            // at most 16, or a quarter of the shorter side.
            double nx = -dy / len, ny = dx / len; double half = Math.Min(16, Math.Min(c.Rect.Width, c.Rect.Height) / 4);
            tail = [P(new PointD(center.X + nx * half, center.Y + ny * half)), P(tip), P(new PointD(center.X - nx * half, center.Y - ny * half))];
        }
        if (c.Width > 0 && c.Stroke.A > 0)
        {
            // The pen is doubled because the opaque fill that follows covers the inner half of the
            // stroke, leaving c.Width visible outside.
            using var pen = new Pen(ToColor(c.Stroke), (float)(c.Width * 2)) { LineJoin = Drawing2D.LineJoin.Round };
            g.DrawPath(pen, path);
            if (tail != null) g.DrawPolygon(pen, tail); // Draw stroke before the fill so the outline merges into the tail cleanly.
        }
        var fill = c.Fill.WithAlpha(255); // Callouts are always opaque.
        using (var br = new SolidBrush(ToColor(fill))) { g.FillPath(br, path); if (tail != null) g.FillPolygon(br, tail); }
        if (c.Text.Length > 0)
        {
            g.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var font = FontFor(c.FontSize, false);
            using var tb = new SolidBrush(ToColor(c.TextColor));
            // Text is inset by 10 px horizontally and 8 px vertically inside the bubble.
            var pad = RectangleF.Inflate(rr, -10, -8);
            g.DrawString(c.Text, font, tb, new RectangleF(pad.X, pad.Y, pad.Width, pad.Height + 10000), Wrap);
        }
    }

    private static void DrawStep(Graphics g, StepItem s)
    {
        // The badge is a circle of diameter Size centered on (X, Y).
        var rr = new RectangleF((float)(s.X - s.Size / 2), (float)(s.Y - s.Size / 2), (float)s.Size, (float)s.Size);
        // A 60-alpha black disc, shifted 1.5 px right and 2 px down, acts as a drop shadow under
        // the badge.
        using (var shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0))) g.FillEllipse(shadow, RectangleF.Inflate(new RectangleF(rr.X + 1.5f, rr.Y + 2f, rr.Width, rr.Height), 0.5f, 0.5f));
        using (var br = new SolidBrush(ToColor(s.Fill))) g.FillEllipse(br, rr);
        // White ring around the badge so it stays readable on any background.
        using (var ring = new Pen(Color.White, (float)Math.Max(1.5, s.Size / 18))) g.DrawEllipse(ring, rr);
        var label = s.Number.ToString(CultureInfo.InvariantCulture);
        // For Size 30, a label of "12" gets 30*0.46 = 13.8 px; three or more digits shrink to
        // 0.38.
        var fontSize = s.Size * (label.Length >= 3 ? 0.38 : (label.Length == 2 ? 0.46 : 0.56)); // fit 1/2/3-digit labels
        using var font = new Font("Segoe UI", (float)fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var tb = new SolidBrush(ToColor(s.TextColor));
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Centered both ways, with a nudge down by 2% of the size.
        g.DrawString(label, font, tb, new RectangleF(rr.X, rr.Y + (float)(s.Size * 0.02), rr.Width, rr.Height), sf);
    }

    private static void DrawHighlight(Graphics g, HighlightItem h)
    {
        using var br = new SolidBrush(ToColor(h.Color));
        g.FillRectangle(br, R(h.Rect));
    }

    private static void DrawFreehand(Graphics g, FreehandItem f)
    {
        // DrawLines needs at least two points, so an empty stroke draws nothing and a single point
        // becomes a dot of diameter Width.
        if (f.Points.Count == 0) return;
        using var pen = new Pen(ToColor(f.Stroke), (float)f.Width) { StartCap = Drawing2D.LineCap.Round, EndCap = Drawing2D.LineCap.Round, LineJoin = Drawing2D.LineJoin.Round };
        if (f.Points.Count == 1) { var p = f.Points[0]; using var b = new SolidBrush(ToColor(f.Stroke)); g.FillEllipse(b, (float)(p.X - f.Width / 2), (float)(p.Y - f.Width / 2), (float)f.Width, (float)f.Width); return; }
        g.DrawLines(pen, f.Points.Select(P).ToArray());
    }

    /// <summary>Fills the annotation's rectangle, snapped outward to whole pixels, with its color made fully opaque,
    /// so the output has the same geometry wherever this is called from (the canvas preview or the final export).</summary>
    private static void DrawRedact(Graphics g, RedactItem x)
    {
        var c = x.Color.WithAlpha(255);
        using var solid = new SolidBrush(ToColor(c));
        var r = x.Rect;
        // Min/max handle a negative width or height. For X=10.4 and Width=-5.2, the span runs from
        // floor(5.2)=5 to ceil(10.4)=11, filling 6 px.
        var l = Math.Floor(Math.Min(r.X, r.X + r.Width));
        var u = Math.Floor(Math.Min(r.Y, r.Y + r.Height));
        var right = Math.Ceiling(Math.Max(r.X, r.X + r.Width));
        var bottom = Math.Ceiling(Math.Max(r.Y, r.Y + r.Height));
        var prevSmoothing = g.SmoothingMode;
        var prevOffset = g.PixelOffsetMode;
        // Anti-aliasing is turned off and a half-pixel offset is used so the edges land on whole
        // pixels with no partly blended border. The caller's modes are restored afterward.
        g.SmoothingMode = Drawing2D.SmoothingMode.None;
        g.PixelOffsetMode = Drawing2D.PixelOffsetMode.Half;
        g.FillRectangle(solid, (float)l, (float)u, (float)(right - l), (float)(bottom - u));
        g.SmoothingMode = prevSmoothing;
        g.PixelOffsetMode = prevOffset;
    }

    /// <summary>A light, semi-transparent border drawn over a blur/pixelate region while editing, so a fully obscured area
    /// can still be seen and grabbed. Always opaque annotations call this too; it draws nothing for them. The caller scales
    /// the stroke width to their zoom (WYSIWYG) by passing the screen size of one pixel.</summary>
    public static void DrawEffectOutline(Graphics g, AnnotationItem item, float pixel)
    {
        // The cast below assumes every region-effect item is a BoxItem.
        if (!item.IsRegionEffect) return;
        // A dotted white line at alpha 140, one screen pixel wide at any zoom.
        using var pen = new Pen(Color.FromArgb(140, 255, 255, 255), pixel) { DashStyle = Drawing2D.DashStyle.Dot };
        var r = ((BoxItem)item).Rect;
        g.DrawRectangle(pen, (float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
    }

    /// <summary>
    /// Built on GenericTypographic so no extra layout padding is added. It is shared, so
    /// MeasureText and the draw routines wrap identically.
    /// </summary>
    private static readonly StringFormat Wrap = new(StringFormat.GenericTypographic) { Trimming = StringTrimming.None, FormatFlags = StringFormatFlags.LineLimit };

    /// <summary>Composites the current annotated document's image + annotations (and finish/padding) into a bitmap (for preview/export).</summary>
    public static Bitmap Flatten(PixelBuffer original, EditDocument doc)
    {
        // Blur and pixelate regions are baked into the pixels before conversion, and only when at
        // least one such item exists.
        using var srcBmp = ImageConvert.ToBitmap(doc.Items.Any(i => i.IsRegionEffect) ? PixelEffects.ApplyRegionEffects(original, doc) : original);
        var src = doc.ImageArea;
        var fin = doc.Finish;
        var (ow, oh) = doc.OutputSize;
        var bmp = new Bitmap(ow, oh, Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Transparent);
        // The image sits inside three layers: shadow margin, border and padding. With margin 20,
        // border 2 and padding 16, it starts 38 px in.
        var inset = fin.ShadowMargin + fin.Border + fin.Padding;
        var imgRect = new Rectangle(fin.ShadowMargin, fin.ShadowMargin, ow - 2 * fin.ShadowMargin, oh - 2 * fin.ShadowMargin);
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        // Eight stacked 10-alpha rounded rects, shrinking from 8 px to 1 px beyond the frame and
        // shifted 4 px down, so the shadow darkens toward the frame.
        if (fin.Shadow)
            for (var i = 0; i < 8; i++)
            {
                using var sh = new SolidBrush(Color.FromArgb(10, 0, 0, 0));
                var r = Rectangle.Inflate(imgRect, 8 - i, 8 - i); r.Offset(0, 4);
                using var p = FlatButton.RoundedRect(r, fin.CornerRadius + (8 - i));
                g.FillPath(sh, p);
            }
        using var outerPath = FlatButton.RoundedRect(imgRect, fin.CornerRadius);
        // The border is the whole outer shape filled in the border color; the inner shape painted
        // next leaves only a ring of width Border.
        if (fin.Border > 0) { using var bb = new SolidBrush(ToColor(fin.BorderColor)); g.FillPath(bb, outerPath); }
        // The inner radius is reduced by the border width so the curves stay concentric, and it
        // never goes below zero.
        using var innerPath = FlatButton.RoundedRect(Rectangle.Inflate(imgRect, -fin.Border, -fin.Border), Math.Max(0, fin.CornerRadius - fin.Border));
        if (fin.Padding > 0 || !fin.IsNone) { using var br = new SolidBrush(ToColor(fin.Background)); g.FillPath(br, innerPath); }
        var state = g.Save();
        // Rounded corners clip the image and annotations to the inner shape.
        if (fin.CornerRadius > 0) g.SetClip(innerPath);
        g.SmoothingMode = Drawing2D.SmoothingMode.None;
        g.InterpolationMode = Drawing2D.InterpolationMode.NearestNeighbor;
        // Nearest-neighbor with a half-pixel offset copies source pixels one-to-one without
        // smoothing.
        g.PixelOffsetMode = Drawing2D.PixelOffsetMode.Half;
        g.DrawImage(srcBmp, new Rectangle(inset, inset, src.Width, src.Height), src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel);
        // After this translation, annotations keep document coordinates: a point at src.X lands at
        // inset.
        g.TranslateTransform(inset - src.X, inset - src.Y);
        // Intersecting with the existing clip keeps the rounded-corner clip while cutting
        // annotations off at the image area's edges.
        g.SetClip(new RectangleF(src.X, src.Y, src.Width, src.Height), Drawing2D.CombineMode.Intersect);
        foreach (var item in doc.Items) Draw(g, item);
        g.Restore(state);
        return bmp;
    }
}
