using System.Text;

namespace Privalix.Core.Text;

/// <summary>Not listesindeki önizleme ve arama parçacıkları.</summary>
public static class SnippetBuilder
{
    /// <summary>Her boşluk dizisini tek boşluğa indirir, baştaki ve sondaki boşlukları atar.</summary>
    public static string Collapse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var builder = new StringBuilder(text.Length);
        bool pendingSpace = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace) builder.Append(' ');
            pendingSpace = false;
            builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Metinde (katlanmış olarak) ilk geçen terimin çevresinden en fazla <paramref name="maxLength"/>
    /// karakterlik bir parça; kesilen uçlara "…" konur. Terim yoksa metnin başı döner.
    /// </summary>
    public static string Build(string text, IReadOnlyCollection<string> terms, int maxLength)
    {
        string collapsed = Collapse(text);
        if (collapsed.Length <= maxLength) return collapsed;

        string folded = TurkishText.Fold(collapsed);
        int hit = -1;
        int hitLength = 0;
        foreach (string term in terms)
        {
            string foldedTerm = TurkishText.Fold(term);
            if (foldedTerm.Length == 0) continue;
            int index = folded.IndexOf(foldedTerm, StringComparison.Ordinal);
            if (index >= 0 && (hit < 0 || index < hit))
            {
                hit = index;
                hitLength = foldedTerm.Length;
            }
        }

        if (hit < 0) return collapsed[..maxLength].TrimEnd() + "…";

        // The hit sits about a third of the way in, so some context before it stays visible.
        int start = Math.Max(0, hit - (maxLength - hitLength) / 3);
        start = Math.Min(start, collapsed.Length - maxLength);
        int end = start + maxLength;

        string piece = collapsed[start..end].Trim();
        return (start > 0 ? "…" : string.Empty) + piece + (end < collapsed.Length ? "…" : string.Empty);
    }
}
