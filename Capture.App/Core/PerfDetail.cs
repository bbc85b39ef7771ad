/*
 * Formats a memory measurement as one detail string using invariant culture, so decimals always
 * use a dot whatever the user's locale.
 */
using System.Globalization;

namespace Capture.App.Core;

/// <summary>計測 CSV の detail 列の書式。</summary>
internal static class PerfDetail
{
    /// <summary>メモリの行。バイト数は MB（小数 1 桁）、ハンドルは個数。</summary>
    public static string Memory(string when, long privateBytes, long gcHeapBytes, long committedBytes, int gdiHandles, int userHandles, int handleCount)
        => string.Create(CultureInfo.InvariantCulture,
            $"{when} private={Mb(privateBytes):F1}MB gc={Mb(gcHeapBytes):F1}MB committed={Mb(committedBytes):F1}MB gdi={gdiHandles} user={userHandles} handles={handleCount}");

    /// <summary>
    /// Binary megabytes: 157286400 bytes gives 150.0.
    /// </summary>
    static double Mb(long bytes) => bytes / (1024.0 * 1024.0);
}
