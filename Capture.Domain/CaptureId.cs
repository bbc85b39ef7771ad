/*
 * Wraps the Guid that identifies a capture across renames. It is written into file names as 32
 * lowercase hex digits, stored as 16 big-endian bytes, and read back as the UTC time held in its
 * first 48 bits.
 */
using System.Globalization;

namespace Capture.Domain;

/// <summary>
/// 記録の同一性。撮影時に払い出し、改名・版番号の変更を超えて残る。
/// ファイル名のタイムスタンプは人間のための見出しであり、同一性には使わない。
/// </summary>
public readonly record struct CaptureId
{
    private readonly Guid _value;

    private CaptureId(Guid value) => _value = value;

    /// <summary>
    /// 時刻順に並ぶ Guid を払い出す。
    /// </summary>
    public static CaptureId New(DateTimeOffset now) => new(Guid.CreateVersion7(now));

    public Guid Value => _value;

    /// <summary>ファイル名に埋め込む形。ハイフンを除いた小文字 16 進</summary>
    public string ToFileToken() => _value.ToString("N", CultureInfo.InvariantCulture);

    public byte[] ToBytes() => _value.ToByteArray(bigEndian: true);

    public static CaptureId FromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != 16)
            throw new ArgumentException("Capture IDは16バイトです。", nameof(bytes));
        return new CaptureId(Compat.GuidFromBigEndian(bytes));
    }

    public static bool TryParseFileToken(string text, out CaptureId id)
    {
        id = default;
        // Guid.TryParseExact also accepts uppercase, so this length and character check enforces
        // the exact lowercase form that ToFileToken writes.
        if (text.Length != 32) return false;
        foreach (char c in text)
        {
            if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'))) return false;
        }
        if (!Guid.TryParseExact(text, "N", out Guid g)) return false;
        if (g.Version != 7) return false;                 // 払い出しは常に版7
        id = new CaptureId(g);
        return true;
    }

    /// <summary>払い出し時の時刻（UTC）</summary>
    public DateTimeOffset Timestamp
    {
        get
        {
            byte[] b = ToBytes();
            long ms = 0;
            // The first six bytes hold big-endian Unix milliseconds; bytes 00 00 00 00 03 E8 give
            // 1000, one second after the epoch.
            for (int i = 0; i < 6; i++) ms = (ms << 8) | b[i];
            return DateTimeOffset.FromUnixTimeMilliseconds(ms);
        }
    }

    public override string ToString() => ToFileToken();

}
