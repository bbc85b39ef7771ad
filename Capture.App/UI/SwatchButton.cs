/*
 * Paints an annotation color as a filled circle, adding a primary-colored outer ring when the
 * swatch is checked.
 */
using System.Drawing;
using System.Windows.Forms;
using Capture.Editing;

namespace Capture.App.UI;

/// <summary>注釈の色を選ぶ円形の見本。選ばれた色にはテーマの主色の輪を付け、どの色にも縁を添える。</summary>
internal sealed class SwatchButton : FlatButton
{
    public SwatchButton(ArgbColor color)
    {
        Color = color;
        Size = new Size(30, 30);
        Kind = ButtonKind.Ghost;
        // The accessible name uses the first seven characters of the color's string form.
        AccessibleName = "色 " + color.ToString()[..7];
    }

    public ArgbColor Color { get; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var t = Theme.Current;
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The 4-pixel inset leaves room for the selection ring drawn at 1 pixel from the edge.
        var rect = new Rectangle(4, 4, Width - 9, Height - 9);
        // Alpha is forced to 0xFF, so translucent colors still show at full strength in the
        // swatch.
        using var brush = new SolidBrush(AnnotationRenderer.ToColor(Color with { A = 0xFF }));
        g.FillEllipse(brush, rect);
        using var edge = new Pen(t.BorderStrong);
        g.DrawEllipse(edge, rect);
        if (Checked)
        {
            using var ring = new Pen(t.Primary, 2f);
            g.DrawEllipse(ring, 1, 1, Width - 3, Height - 3);
        }
    }
}
