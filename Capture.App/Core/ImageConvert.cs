/*
 * Moves pixels between PixelBuffer and GDI+ bitmaps through the 32bpp premultiplied format, and
 * also loads image files, scales thumbnails and writes JPEG. ToBitmap and FromBitmap do the row
 * copies, and Load hands its result back through FromBitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Capture.Imaging;

namespace Capture.App.Core;

/// <summary>
/// 画像の変換。PixelBuffer の中身は <b>プリマルチ済み</b>で、
/// Format32bppPArgb とそのままやり取りする。
/// </summary>
internal static class ImageConvert
{
    public static Bitmap ToBitmap(PixelBuffer px)
    {
        var bmp = new Bitmap(px.Width, px.Height, PixelFormat.Format32bppPArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, px.Width, px.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // Rows are copied one at a time because the bitmap's stride and the buffer's stride
            // can differ; only Width*4 bytes of each row hold pixels.
            for (var y = 0; y < px.Height; y++)
                Marshal.Copy(px.Pixels, y * px.Stride, data.Scan0 + y * data.Stride, px.Width * 4);
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }

    public static PixelBuffer FromBitmap(Bitmap bmp)
    {
        var px = PixelBuffer.Create(bmp.Width, bmp.Height);
        // Locking in Format32bppPArgb makes GDI+ convert bitmaps of other formats during the copy.
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (var y = 0; y < px.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, px.Pixels, y * px.Stride, px.Width * 4);
        }
        finally { bmp.UnlockBits(data); }
        return px;
    }

    /// <summary>画像ファイルを PixelBuffer に読む。GDI+ が読めるものなら読める。</summary>
    public static PixelBuffer Load(string path)
    {
        // The whole file is read into memory first. GDI+ holds on to the source stream for the
        // image's lifetime, and this way the file itself is closed at once.
        using var ms = new MemoryStream(File.ReadAllBytes(path));
        // Embedded color profiles are ignored. Invalid data throws ArgumentException here, which
        // LoadForNewEdit treats as unreadable.
        using var img = Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: true);
        // Redrawing onto a new premultiplied bitmap turns any source format, indexed ones
        // included, into the layout FromBitmap reads.
        using var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy; // プリマルチ済みの値を二重に乗せない
            g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
        }
        return FromBitmap(bmp);
    }

    /// <summary>縮小（最大辺 maxSize）。拡大はしない。</summary>
    public static Bitmap Thumbnail(Image src, int maxSize)
    {
        // Example: a 4000x1000 source with maxSize 256 gives scale 0.064 and a 256x64 result. A
        // 100x50 source stays 100x50 because the scale is capped at 1.
        var scale = Math.Min(1.0, maxSize / (double)Math.Max(src.Width, src.Height));
        // Very thin images still keep at least one pixel on each side.
        var w = Math.Max(1, (int)Math.Round(src.Width * scale));
        var h = Math.Max(1, (int)Math.Round(src.Height * scale));
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            using var wrap = new ImageAttributes();
            // Mirrored edge pixels stop the bicubic filter from blending in transparent pixels
            // from outside the image, which would darken the border.
            wrap.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
            g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, wrap);
        }
        return bmp;
    }

    public static void SaveJpeg(Bitmap bmp, string path, int quality)
    {
        // First throws when no JPEG encoder is installed.
        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        // Quality is clamped to 30..100, so 10 is saved as 30 and 150 as 100.
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(quality, 30, 100));
        // JPEG に透過はないので白地で平らにする
        using var flat = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(flat))
        {
            g.Clear(System.Drawing.Color.White);
            g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel);
        }
        flat.Save(path, encoder, ep);
    }
}
