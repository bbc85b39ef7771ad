/*
 * Holds an ARGB color with one byte per channel and converts it to and from the hex text written
 * in documents. TryParse does the checking and decoding, and Parse wraps it with an exception.
 * ToString always writes the eight-digit #RRGGBBAA form, which TryParse reads back to the same
 * value.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Capture.Editing;

/// <summary>文書に書く色。値は 0〜255。</summary>
[JsonConverter(typeof(ArgbColorJsonConverter))]
public readonly record struct ArgbColor(byte A, byte R, byte G, byte B)
{
    public static readonly ArgbColor Transparent = new(0, 0, 0, 0);
    public static readonly ArgbColor White = FromRgb(255, 255, 255);
    public static readonly ArgbColor Black = FromRgb(0, 0, 0);

    public static ArgbColor FromRgb(byte r, byte g, byte b) => new(255, r, g, b);

    public ArgbColor WithAlpha(byte a) => this with { A = a };

    /// <summary>#RRGGBB または #RRGGBBAA。構文に合わない値は FormatException。</summary>
    public static ArgbColor Parse(string text)
    {
        if (!TryParse(text, out var color))
        {
            throw new FormatException("色の形式が違います（#RRGGBB または #RRGGBBAA）: " + text);
        }
        return color;
    }

    public static bool TryParse(string? text, out ArgbColor color)
    {
        color = default;
        // Only a leading '#' followed by 6 or 8 more characters gets as far as hex parsing; null
        // and any other length fail at once.
        if (text == null || text.Length is not (7 or 9) || text[0] != '#')
        {
            return false;
        }
        if (!uint.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }
        // Six digits mean opaque RGB, while eight put alpha in the low byte, so "#FF800080" gives
        // R 255, G 128, B 0 and A 128.
        color = text.Length == 7
            ? new ArgbColor(255, (byte)(value >> 16), (byte)(value >> 8), (byte)value)
            : new ArgbColor((byte)value, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8));
        return true;
    }

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"#{R:X2}{G:X2}{B:X2}{A:X2}");
}
