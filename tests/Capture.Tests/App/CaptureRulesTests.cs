/*
 * Checks two capture helpers on synthetic pixel buffers: ScrollStitcher, which joins scrolled
 * frames of one page between a fixed header and footer, and FrozenScreen, which crops a still of
 * the virtual screen. Frame makes every row's bytes unique to its page row, so the expected
 * stitched image can be assembled row by row from other frames.
 */
using Capture.App.Core;
using Capture.Imaging;
using Capture.Workflow;
using Xunit;

namespace Capture.Tests.App;

public class CaptureRulesTests
{
    const int W = 4, H = 40, Header = 5, Footer = 3, Band = H - Header - Footer;

    /// <summary>ページの row 行目（と、固定のヘッダー・フッター）でできた枠。行ごとに中身が違う。</summary>
    static PixelBuffer Frame(int offset, byte footer)
    {
        var px = PixelBuffer.Create(W, H);
        for (var y = 0; y < H; y++)
        {
            // Header rows depend only on y, footer rows on footer and y, and middle row y shows
            // page row offset + y - Header; with offset 12, buffer row 5 holds page row 12.
            var v = y < Header ? 250 - y : y >= H - Footer ? footer + y : offset + y - Header;
            for (var x = 0; x < W * 4; x++) px.Pixels[y * W * 4 + x] = (byte)(v * 7 + x);
        }
        return px;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]   // フッターの中身が枠ごとに変わる（less の「:」と「(END)」など）
    public void Scrolled_frames_stitch_into_one_page_with_header_and_footer_once(bool footerChanges)
    {
        var s = new ScrollStitcher(Frame(0, 100));
        Assert.Equal(12, s.Add(Frame(12, footerChanges ? (byte)120 : (byte)100)));
        Assert.Equal(20, s.Add(Frame(32, footerChanges ? (byte)140 : (byte)100)));
        // 動かなかった枠（フッターだけ変わっても）は終わりの印で、足さない。
        Assert.Equal(0, s.Add(Frame(32, footerChanges ? (byte)160 : (byte)100)));
        // 32 + Band + 5 = 69 is a jump of 37 rows, more than the 32-row band, so no overlap is
        // left and Add returns null instead of a shift.
        Assert.Null(s.Add(Frame(32 + Band + 5, 100)));

        var image = s.ToImage();
        // The footer is expected from the last frame that was added, not from the unmoved frame
        // that came after it.
        var last = Frame(32, footerChanges ? (byte)140 : (byte)100);
        var expected = Frame(0, 0).Pixels.Take(Header * W * 4)
            .Concat(Enumerable.Range(0, 32 + Band).SelectMany(r => Frame(r, 0).Pixels.Skip(Header * W * 4).Take(W * 4)))
            .Concat(last.Pixels.Skip((H - Footer) * W * 4));
        // The height is 5 header rows, 64 page rows (0 through 63) and 3 footer rows, 72 in all.
        Assert.Equal((3, Header + 32 + Band + Footer), (s.Frames, image.Height));
        Assert.Equal(expected, image.Pixels);
    }

    [Fact]
    public void Frozen_screen_crops_in_virtual_screen_coordinates_and_clips_to_it()
    {
        // 左のモニタが主モニタの左にあると、仮想画面は負の座標から始まる。
        var px = PixelBuffer.Create(10, 5);
        for (var i = 0; i < px.Pixels.Length; i++) px.Pixels[i] = (byte)i;
        var frozen = new FrozenScreen(px, new Rect32(-4, -2, 10, 5));

        // In buffer terms the crop starts at x = -1 - (-4) = 3 and y = 1 - (-2) = 3; the width of
        // 20 is clipped to the 7 columns left, and one buffer row of 10 pixels is 40 bytes.
        var crop = frozen.Crop(new Rect32(-1, 1, 20, 1));
        Assert.Equal((7, 1), (crop.Width, crop.Height));
        Assert.Equal(px.Pixels.Skip(3 * 40 + 3 * 4).Take(7 * 4), crop.Pixels);
    }
}
