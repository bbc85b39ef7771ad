using System.IO.Compression;
using System.Text;

namespace Capture.Imaging;

/// <summary>
/// PixelBuffer を PNG（8 ビット RGB / RGBA、インターレースなし）に書く。
/// IDAT は zlib（ヘッダー + Deflate + Adler-32）で、全行に同じフィルタを掛ける。
/// </summary>
public static class PngEncoder
{
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly uint[] CrcTable = MakeCrcTable();

    public static void Encode(PixelBuffer image, Stream output, PngOptions? options)
    {
        options ??= PngOptions.Default;
        int channels = options.KeepAlpha ? 4 : 3;
        output.Write(Signature, 0, Signature.Length);

        var ihdr = new byte[13];
        WriteUInt32(ihdr, 0, (uint)image.Width);
        WriteUInt32(ihdr, 4, (uint)image.Height);
        ihdr[8] = 8;                                  // ビット深度
        ihdr[9] = (byte)(options.KeepAlpha ? 6 : 2);  // カラー型: RGBA / RGB
        WriteChunk(output, "IHDR", ihdr, ihdr.Length);

        using (var idat = new MemoryStream())
        {
            idat.WriteByte(0x78);
            idat.WriteByte(options.Level == CompressionLevel.Optimal ? (byte)0xDA : (byte)0x01);
            uint adler = 1;
            using (var deflate = new DeflateStream(idat, options.Level, leaveOpen: true))
            {
                int rowBytes = image.Width * channels;
                var prev = new byte[rowBytes];
                var cur = new byte[rowBytes];
                var line = new byte[rowBytes + 1];
                line[0] = (byte)options.Filter;
                for (int y = 0; y < image.Height; y++)
                {
                    ToRgb(image, y, cur, options.KeepAlpha);
                    for (int i = 0; i < rowBytes; i++)
                    {
                        byte predictor = options.Filter switch
                        {
                            PngFilter.Sub => i >= channels ? cur[i - channels] : (byte)0,
                            PngFilter.Up => prev[i],
                            _ => 0,
                        };
                        line[i + 1] = (byte)(cur[i] - predictor);
                    }
                    deflate.Write(line, 0, line.Length);
                    adler = Adler32(adler, line);
                    (prev, cur) = (cur, prev);
                }
            }
            var tail = new byte[4];
            WriteUInt32(tail, 0, adler);
            idat.Write(tail, 0, 4);
            WriteChunk(output, "IDAT", idat.GetBuffer(), (int)idat.Length);
        }
        WriteChunk(output, "IEND", [], 0);
    }

    /// <summary>1 行を BGRA（プリマルチ済み）から RGB / RGBA（ストレート）に直す。</summary>
    private static void ToRgb(PixelBuffer image, int y, byte[] row, bool keepAlpha)
    {
        var px = image.Pixels;
        int src = y * image.Stride, dst = 0;
        for (int x = 0; x < image.Width; x++, src += 4)
        {
            byte b = px[src], g = px[src + 1], r = px[src + 2], a = px[src + 3];
            if (keepAlpha && a is not (0 or 255))
            {
                r = (byte)Math.Min(255, (r * 255 + a / 2) / a);
                g = (byte)Math.Min(255, (g * 255 + a / 2) / a);
                b = (byte)Math.Min(255, (b * 255 + a / 2) / a);
            }
            row[dst++] = r;
            row[dst++] = g;
            row[dst++] = b;
            if (keepAlpha) row[dst++] = a;
        }
    }

    private static void WriteChunk(Stream output, string type, byte[] data, int length)
    {
        var head = new byte[8];
        WriteUInt32(head, 0, (uint)length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        output.Write(head, 0, 8);
        output.Write(data, 0, length);
        uint crc = Crc(Crc(0xFFFFFFFF, head, 4, 4), data, 0, length) ^ 0xFFFFFFFF;
        var tail = new byte[4];
        WriteUInt32(tail, 0, crc);
        output.Write(tail, 0, 4);
    }

    private static uint Crc(uint crc, byte[] data, int offset, int length)
    {
        for (int i = offset; i < offset + length; i++)
            crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static uint Adler32(uint adler, byte[] data)
    {
        uint a = adler & 0xFFFF, b = adler >> 16;
        foreach (byte d in data)
        {
            a = (a + d) % 65521;
            b = (b + a) % 65521;
        }
        return (b << 16) | a;
    }

    private static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }
}
