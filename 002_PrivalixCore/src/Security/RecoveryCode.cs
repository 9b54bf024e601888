using System.Text;
using Privalix.Core.Crypto;

namespace Privalix.Core.Security;

/// <summary>
/// Kurtarma kodu: 20 anlamlı karakter, XXXXX-XXXXX-XXXXX-XXXXX biçiminde gösterilir.
/// Karıştırılabilecek karakterler (0/O, 1/I) alfabede yoktur.
/// </summary>
public static class RecoveryCode
{
    public const int Length = 20;
    private const int GroupSize = 5;
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Yeni, rastgele bir kod üretir (gösterim biçiminde).</summary>
    public static string Generate()
    {
        var code = new StringBuilder(Length + Length / GroupSize);
        for (int i = 0; i < Length; i++)
        {
            if (i > 0 && i % GroupSize == 0)
                code.Append('-');
            code.Append(Alphabet[CryptoRandom.Next(Alphabet.Length)]);
        }
        return code.ToString();
    }

    /// <summary>Boşlukları ve tireleri atar, büyük harfe çevirir.</summary>
    public static string Normalize(string code) =>
        new string((code ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();

    /// <summary>Normalleştirilmiş kod 20 harf/rakamdan oluşuyorsa true.</summary>
    public static bool LooksValid(string code)
    {
        string normalized = Normalize(code);
        return normalized.Length == Length && normalized.All(char.IsAsciiLetterOrDigit);
    }
}
