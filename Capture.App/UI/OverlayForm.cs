/*
 * Covers the virtual screen with a frozen screenshot and lets the user drag out a region or click
 * a window or monitor. The pick is returned in Result with DialogResult OK. The image is kept
 * twice: a dimmed copy drawn everywhere, and a bright copy drawn only inside the current target.
 * Mouse and arrow keys update _cursor and _down in virtual-screen coordinates, and Target turns
 * them into a rectangle on every paint and again in Finish. Esc or a right click cancels; a pick
 * with an empty rectangle leaves the overlay open.
 */
using System.Drawing.Drawing2D;
using Capture.App.Core;
using Capture.Workflow;

namespace Capture.App.UI;

/// <summary>オーバーレイで選べるもの。Window はウィンドウのクリックだけ、ほかはドラッグとクリックの両方。</summary>
internal enum OverlayMode { Any, Window, Text, Scroll }

internal enum OverlayPick { Region, Window, Monitor }

/// <summary>選ばれた範囲（仮想画面の座標）と、その選び方。ウィンドウを選んだときは Window を持つ。</summary>
internal sealed record OverlayResult(Rect32 Rect, OverlayPick Pick, WindowCandidate? Window);

/// <summary>
/// 凍らせた画面を仮想画面いっぱいに出し、範囲をドラッグするか、ウィンドウ・画面をクリックして選ぶ。
/// 矢印キーでカーソルを 1px（Shift で 10px）動かし、Enter で確定、Esc・右クリックでやめる。
/// </summary>
internal sealed class OverlayForm : Form
{
    /// <summary>
    /// The magnifier samples 15 × 15 source pixels, each drawn 8 px wide, giving a 120 px square.
    /// </summary>
    private const int Zoom = 8, Cells = 15;
    private readonly FrozenScreen _frozen;
    private readonly IReadOnlyList<WindowCandidate> _windows;
    private readonly IReadOnlyList<MonitorCandidate> _monitors;
    private readonly bool _showMagnifier;
    private readonly OverlayMode _mode;
    private readonly Bitmap _bright, _dim;
    private PointI _cursor;
    /// <summary>
    /// Set by a left press and cleared by Finish. A press plus enough movement makes a drag.
    /// </summary>
    private PointI? _down;

    public OverlayForm(FrozenScreen frozen, IReadOnlyList<WindowCandidate> windows,
        IReadOnlyList<MonitorCandidate> monitors, bool showMagnifier, OverlayMode mode)
    {
        (_frozen, _windows, _monitors, _showMagnifier, _mode) = (frozen, windows, monitors, showMagnifier, mode);
        _bright = ImageConvert.ToBitmap(frozen.Image);
        // _dim is a copy of the bright image with black at alpha 110 painted over it.
        _dim = new Bitmap(_bright);
        using (var g = Graphics.FromImage(_dim))
        using (var shade = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
            g.FillRectangle(shade, 0, 0, _dim.Width, _dim.Height);

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // With no autoscaling and bounds equal to the frozen bounds, one client pixel is one
        // captured pixel, offset by the bounds' origin.
        AutoScaleMode = AutoScaleMode.None;
        Bounds = new Rectangle(frozen.Bounds.X, frozen.Bounds.Y, frozen.Bounds.Width, frozen.Bounds.Height);
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        Cursor = Cursors.Cross;
        Text = "範囲を選ぶ";
        // Starts from the real cursor, so the target and magnifier are valid before the first
        // mouse move.
        _cursor = ScreenCapture.CursorPosition();
    }

    public OverlayResult? Result { get; private set; }

    /// <summary>ドラッグ中ならその範囲、そうでなければクリックで選ばれるもの。</summary>
    private (Rect32 Rect, OverlayPick Pick, WindowCandidate? Window) Target()
    {
        // Order decides the pick: an active drag wins, then the window under the cursor, then the
        // monitor under it. A drag rectangle is clipped to the frozen bounds.
        if (Dragging) return (RegionMath.FromDrag(_down!.Value, _cursor).Intersect(_frozen.Bounds), OverlayPick.Region, null);
        if (RegionMath.WindowAt(_cursor, _windows) is { } w) return (w.Bounds, OverlayPick.Window, w);
        // In Window mode, or with no monitors, a spot with no window gives an empty rectangle,
        // which Finish rejects.
        if (_mode == OverlayMode.Window || _monitors.Count == 0) return (default, OverlayPick.Region, null);
        return (RegionMath.MonitorAt(_cursor, _monitors).Bounds.Intersect(_frozen.Bounds), OverlayPick.Monitor, null);
    }

    /// <summary>
    /// A press counts as a drag only once the cursor leaves RegionMath.IsClick's tolerance. Window
    /// mode never drags.
    /// </summary>
    private bool Dragging => _down is { } d && _mode != OverlayMode.Window && !RegionMath.IsClick(d, _cursor);

    private void Finish()
    {
        var (rect, pick, window) = Target();
        // _down is cleared before the empty check, so a rejected pick also ends the press.
        _down = null;
        if (rect.IsEmpty) { Invalidate(); return; }
        Result = new OverlayResult(rect, pick, window);
        // Setting DialogResult closes the modal form.
        DialogResult = DialogResult.OK;
    }

    private void MoveTo(PointI p)
    {
        _cursor = p;
        Invalidate();
    }

    /// <summary>
    /// Example: with frozen bounds at (-1920, 0), client point (100, 50) becomes screen point
    /// (-1820, 50). ToClient reverses this.
    /// </summary>
    private PointI ToScreen(Point client) => new(client.X + _frozen.Bounds.X, client.Y + _frozen.Bounds.Y);

    private Rectangle ToClient(Rect32 r) => new(r.X - _frozen.Bounds.X, r.Y - _frozen.Bounds.Y, r.Width, r.Height);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Right) DialogResult = DialogResult.Cancel;
        else if (e.Button == MouseButtons.Left) _down = ToScreen(e.Location);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        MoveTo(ToScreen(e.Location));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || _down is null) return;
        // Uses the release point, which can differ from the last move event.
        _cursor = ToScreen(e.Location);
        Finish();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Masking with Keys.KeyCode drops modifiers, so Shift+Left gives dx = -10.
        var step = (keyData & Keys.Shift) != 0 ? 10 : 1;
        (int dx, int dy) = (keyData & Keys.KeyCode) switch
        {
            Keys.Left => (-step, 0),
            Keys.Right => (step, 0),
            Keys.Up => (0, -step),
            Keys.Down => (0, step),
            _ => (0, 0),
        };
        if (dx != 0 || dy != 0)
        {
            var p = RegionMath.Nudge(_cursor, dx, dy, _frozen.Bounds);
            // The system cursor is moved too, so the next mouse move does not jump back to the old
            // spot.
            Cursor.Position = new Point(p.X, p.Y);
            MoveTo(p);
            return true;
        }
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Escape:
                DialogResult = DialogResult.Cancel;
                return true;
            case Keys.Enter:
                Finish();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.DrawImageUnscaled(_dim, 0, 0);
        var (rect, _, _) = Target();
        if (!rect.IsEmpty)
        {
            var r = ToClient(rect);
            // Source and destination rectangles are the same, so the target shows undimmed in
            // place.
            g.DrawImage(_bright, r, r, GraphicsUnit.Pixel);
            // An inset pen keeps the 2 px border inside the target.
            using var pen = new Pen(Theme.Current.Accent, 2) { Alignment = PenAlignment.Inset };
            g.DrawRectangle(pen, r);
            DrawLabel(g, $"{rect.Width} × {rect.Height}", rect);
        }
        // The hint is hidden while dragging, so it does not cover the region being chosen.
        if (!Dragging) DrawHint(g);
        if (_showMagnifier) DrawMagnifier(g, rect);
    }

    private void DrawLabel(Graphics g, string text, Rect32 rect)
    {
        var size = Size.Ceiling(g.MeasureString(text, Theme.Caption));
        size += new Size(12, 6);
        // RegionMath.LabelPosition places the label in screen coordinates; the box is converted to
        // client coordinates for drawing.
        var at = RegionMath.LabelPosition(rect, size.Width, size.Height, _frozen.Bounds);
        var box = ToClient(new Rect32(at.X, at.Y, size.Width, size.Height));
        using var back = new SolidBrush(Color.FromArgb(220, 32, 32, 32));
        g.FillRectangle(back, box);
        TextRenderer.DrawText(g, text, Theme.Caption, box, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private void DrawHint(Graphics g)
    {
        var text = _mode switch
        {
            OverlayMode.Window => "撮るウィンドウをクリックしてください。Esc でやめます。",
            OverlayMode.Text => "文字を読み取る範囲をドラッグしてください（クリックでウィンドウ・画面全体）。Esc でやめます。",
            OverlayMode.Scroll => "スクロールして撮る範囲をドラッグしてください（クリックでウィンドウ全体）。Esc でやめます。",
            _ => "ドラッグで範囲を、クリックでウィンドウや画面を選びます。矢印キーで 1px 動かせます。Esc でやめます。",
        };
        // Without monitors there is nowhere to anchor the hint, so nothing is drawn.
        if (_monitors.Count == 0) return;
        var m = ToClient(RegionMath.MonitorAt(_cursor, _monitors).Bounds);
        var size = Size.Ceiling(g.MeasureString(text, Theme.Body)) + new Size(24, 14);
        // Centred horizontally on the monitor under the cursor, 16 px below its top.
        var box = new Rectangle(m.X + (m.Width - size.Width) / 2, m.Y + 16, size.Width, size.Height);
        using var back = new SolidBrush(Color.FromArgb(230, 32, 32, 32));
        g.FillRectangle(back, box);
        TextRenderer.DrawText(g, text, Theme.Body, box, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>カーソルの周りを拡大し、座標・選んでいる大きさ・カーソルの下の色を添える。</summary>
    private void DrawMagnifier(Graphics g, Rect32 selection)
    {
        var src = RegionMath.MagnifierSource(_cursor, Cells);
        var side = Cells * Zoom;
        var lines = $"{_cursor.X}, {_cursor.Y}\n{selection.Width} × {selection.Height}\n{ColorAt(_cursor)}";
        var textHeight = TextRenderer.MeasureText(lines, Theme.Caption).Height + 8;
        // Example: the box sits 20 px right of and below the cursor. If it overflows, X moves back
        // by 120 + 40, so its right edge lands 20 px left of the cursor; Y moves the same way.
        var box = new Rectangle(_cursor.X - _frozen.Bounds.X + 20, _cursor.Y - _frozen.Bounds.Y + 20, side, side + textHeight);
        // 画面の端では、カーソルの反対側に出す。
        if (box.Right > ClientSize.Width) box.X -= side + 40;
        if (box.Bottom > ClientSize.Height) box.Y -= box.Height + 40;

        var state = g.Save();
        // Nearest-neighbour sampling with a half-pixel offset keeps each source pixel a sharp 8 px
        // block. Save and Restore keep these modes from affecting later drawing.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.FillRectangle(Brushes.Black, box);
        g.DrawImage(_bright, new Rectangle(box.X, box.Y, side, side), ToClient(src), GraphicsUnit.Pixel);
        g.Restore(state);
        // 15 / 2 * 8 = 56, so the red square outlines the middle cell of the 15 drawn cells.
        var mid = Cells / 2 * Zoom;
        g.DrawRectangle(Pens.Red, box.X + mid, box.Y + mid, Zoom, Zoom);
        g.DrawRectangle(Pens.White, box);
        TextRenderer.DrawText(g, lines, Theme.Caption,
            new Rectangle(box.X, box.Y + side, side, textHeight), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private string ColorAt(PointI p)
    {
        // Points outside the frozen image give an empty string.
        if (!_frozen.Bounds.Contains(p)) return "";
        var px = _frozen.Image;
        // Each pixel takes 4 bytes. Example: at image offset (3, 2) the index is 2 * Stride + 12,
        // and the bytes are printed in the order i + 2, i + 1, i.
        var i = (p.Y - _frozen.Bounds.Y) * px.Stride + (p.X - _frozen.Bounds.X) * 4;
        return $"#{px.Pixels[i + 2]:X2}{px.Pixels[i + 1]:X2}{px.Pixels[i]:X2}";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Both bitmaps are created by this form, so it disposes them.
            _bright.Dispose();
            _dim.Dispose();
        }
        base.Dispose(disposing);
    }
}
