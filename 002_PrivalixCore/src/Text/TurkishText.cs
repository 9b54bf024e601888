using System.Globalization;

namespace Privalix.Core.Text;

/// <summary>
/// Türkçe metin yardımcıları: tr-TR kültürü, aramada kullanılan katlama (fold) ve kelimelere bölme.
/// </summary>
public static class TurkishText
{
    public static CultureInfo TurkishCulture { get; } = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Türkçeye duyarlı küçük harf + aksan katlaması: İ/I/ı → i, ç ğ ö ş ü â î û → c g o s u a i u.
    /// Karakter karakter çalışır; katlanmış metindeki bir konum özgün metinde de aynı yeri gösterir.
    /// Etiketlerin NameFold'u, FTS sütunları, defter süzgeçleri ve arama terimleri aynı katlamadan geçer.
    /// </summary>
    public static string Fold(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        return string.Create(text.Length, text, static (span, source) =>
        {
            for (int i = 0; i < source.Length; i++)
            {
                span[i] = char.ToLower(source[i], TurkishCulture) switch
                {
                    'ı' or 'i' or 'î' => 'i',
                    'ç' => 'c',
                    'ğ' => 'g',
                    'ö' => 'o',
                    'ş' => 's',
                    'ü' or 'û' => 'u',
                    'â' => 'a',
                    var c => c,
                };
            }
        });
    }

    /// <summary>Metni harf/rakam dizilerine böler (kelime sayımı için).</summary>
    public static IReadOnlyList<string> Tokenize(string? text)
    {
        var words = new List<string>();
        if (string.IsNullOrEmpty(text)) return words;

        int start = -1;
        for (int i = 0; i <= text.Length; i++)
        {
            bool inWord = i < text.Length && (char.IsLetterOrDigit(text[i]) || (start >= 0 && text[i] is '\'' or '’'));
            if (inWord && start < 0) start = i;
            else if (!inWord && start >= 0)
            {
                words.Add(text[start..i].TrimEnd('\'', '’'));
                start = -1;
            }
        }

        return words;
    }
}
