using System.Globalization;

namespace Capture.App.Core;

/// <summary>バイト数を読みやすく（1.5 MB など、1024 単位）。</summary>
internal static class SizeFormat
{
    public static string Bytes(long bytes)
    {
        if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        double value = bytes;
        int unit = -1;
        do { value /= 1024; unit++; } while (value >= 1024 && unit < 3);
        return value.ToString(value < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " " + "KMGT"[unit] + "B";
    }
}
