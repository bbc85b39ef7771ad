using System.Security.Cryptography;

namespace Capture.Domain;

public static partial class CrockfordCode
{
    /// <summary>
    /// 暗号論的乱数で <paramref name="length"/> 字のコードを作る。<paramref name="reserved"/> と
    /// 一致したら引き直す。32 字なので 1 バイトの下位 5 ビットで偏りなく選べる。
    /// </summary>
    private static string Generate(int length, string? reserved)
    {
        var bytes = new byte[length];
        var chars = new char[length];
        using var rng = RandomNumberGenerator.Create();
        while (true)
        {
            rng.GetBytes(bytes);
            for (int i = 0; i < length; i++) chars[i] = Alphabet[bytes[i] & 31];
            var code = new string(chars);
            if (code != reserved) return code;
        }
    }
}
