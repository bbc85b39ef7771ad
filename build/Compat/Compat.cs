// .NET 5+ の API のうち Polyfill にないものを net48 / netstandard2.0 向けに補う（各アセンブリに internal で取り込む）。
using System.Globalization;

namespace System;

internal static class Compat
{
    extension(string)
    {
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }

    extension(string s)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var sb = new Text.StringBuilder();
            int i = 0, j;
            while ((j = s.IndexOf(oldValue, i, comparison)) >= 0) { sb.Append(s, i, j - i).Append(newValue); i = j + oldValue.Length; }
            return sb.Append(s, i, s.Length - i).ToString();
        }
    }

    extension(Runtime.InteropServices.Marshal)
    {
        public static int GetLastPInvokeError() => Runtime.InteropServices.Marshal.GetLastWin32Error();
    }

    extension(Environment)
    {
        /// <summary>ミリ秒の単調な時刻（差だけを使う）。</summary>
        public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() / (Diagnostics.Stopwatch.Frequency / 1000);
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Guid g)
    {
        /// <summary>.NET 8 の ToByteArray(bigEndian) と同じ並び（先頭 3 群を反転）。</summary>
        public byte[] ToByteArray(bool bigEndian)
        {
            var b = g.ToByteArray();
            if (bigEndian) SwapGroups(b);
            return b;
        }
    }

    extension(GC)
    {
        /// <summary>.NET Core 3.0 の GC.GetGCMemoryInfo の代わり。.NET Framework には確保済み（committed）の数字がないので、使用中のヒープで代える。</summary>
        public static GCMemoryInfo GetGCMemoryInfo() => new(GC.GetTotalMemory(false));
    }

#if WINFORMS
    extension(Windows.Forms.FolderBrowserDialog dialog)
    {
        /// <summary>.NET Core 3.0 の UseDescriptionForTitle の代わり。.NET Framework の古い形のダイアログは説明を本文に出すので、何もしない。</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Windows.Forms.Application)
    {
        /// <summary>.NET Core 3.0 の SetHighDpiMode の代わり。.NET Framework ではアプリのマニフェスト（app.manifest）が DPI の扱いを決める。</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;

        /// <summary>.NET 9 の SetColorMode の代わり。.NET Framework の標準コントロールに暗い配色はなく、色は Theme が塗る。</summary>
        public static void SetColorMode(SystemColorMode mode) { }
    }
#endif

    /// <summary>.NET 8 の new Guid(bytes, bigEndian: true) の代わり。</summary>
    public static Guid GuidFromBigEndian(ReadOnlySpan<byte> bytes)
    {
        var b = bytes.ToArray();
        SwapGroups(b);
        return new Guid(b);
    }

    private static void SwapGroups(byte[] b)
    {
        Array.Reverse(b, 0, 4);
        Array.Reverse(b, 4, 2);
        Array.Reverse(b, 6, 2);
    }
}

/// <summary>GC.GetGCMemoryInfo の結果のうち、使う数字だけ。</summary>
internal readonly record struct GCMemoryInfo(long TotalCommittedBytes);

#if WINFORMS
internal enum HighDpiMode { PerMonitorV2 = 3 }

internal enum SystemColorMode { Classic, Dark = 2 }
#endif
