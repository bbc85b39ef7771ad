// .NET 5+ の API のうち Polyfill にないものを net48 / netstandard2.0 向けに補う（各アセンブリに internal で取り込む）。
using System.Globalization;

namespace System;

internal static class Compat
{
    extension(string)
    {
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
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
