using System.Text;
using Privalix.Core.Text;

namespace Privalix.Core.Search;

/// <summary>Arama kutusunun çözümlenmiş hâli.</summary>
public sealed class ParsedQuery
{
    /// <summary>#etiket / etiket:ad süzgeçleri, katlanmış (Tags.NameFold ile karşılaştırılır).</summary>
    public IEnumerable<string> TagFilters { get; init; } = Array.Empty<string>();

    /// <summary>@defter / defter:Ad süzgeci, katlanmış önek; yoksa null.</summary>
    public string? NotebookFilter { get; init; }

    /// <summary>FTS5 MATCH ifadesi; serbest metin yoksa "" (asla null değil).</summary>
    public string Fts5Expression { get; init; } = string.Empty;

    /// <summary>Parçacıkta vurgulanacak (aranan) kelimeler ve ifadeler.</summary>
    public IReadOnlyCollection<string> HighlightTerms { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Arama dili: kelimeler VE ile bağlanır, "birebir ifade", -hariç, #etiket ve etiket:etiket,
/// @defter ve defter:Defter. Her terim katlanır ve FTS5 dizgesi olarak tırnaklanır.
/// </summary>
public static class SearchQueryParser
{
    public static ParsedQuery Parse(string? text)
    {
        var tags = new List<string>();
        string? notebook = null;
        var include = new List<string>();
        var exclude = new List<string>();

        foreach ((string token, bool quoted) in Split(text ?? string.Empty))
        {
            if (quoted)
            {
                Add(include, token);
                continue;
            }

            if (token.StartsWith('#') || token.StartsWith("etiket:", StringComparison.OrdinalIgnoreCase))
            {
                string tag = TurkishText.Fold(token[(token.StartsWith('#') ? 1 : 7)..]).Trim('"').Trim();
                if (tag.Length > 0) tags.Add(tag);
            }
            else if (token.StartsWith('@') || token.StartsWith("defter:", StringComparison.OrdinalIgnoreCase))
            {
                string name = TurkishText.Fold(token[(token.StartsWith('@') ? 1 : 7)..]).Trim('"').Trim();
                if (name.Length > 0) notebook = name;
            }
            else if (token.Length > 1 && token[0] == '-')
            {
                Add(exclude, token[1..].Trim('"'));
            }
            else
            {
                Add(include, token);
            }
        }

        // FTS5 has no unary NOT: exclusions only apply when there is something to include.
        string expression = string.Empty;
        if (include.Count > 0)
        {
            expression = "(" + string.Join(" ", include.Select(Quote)) + ")";
            foreach (string term in exclude)
            {
                expression += " NOT " + Quote(term);
            }
        }

        return new ParsedQuery
        {
            TagFilters = tags,
            NotebookFilter = notebook,
            Fts5Expression = expression,
            HighlightTerms = include,
        };
    }

    private static void Add(List<string> list, string term)
    {
        string folded = TurkishText.Fold(term).Trim();
        if (folded.Length > 0 && folded.Any(char.IsLetterOrDigit)) list.Add(folded);
    }

    private static string Quote(string term) => "\"" + term.Replace("\"", "\"\"") + "\"";

    /// <summary>Boşlukla ayrılmış parçalar; tırnak içi tek parça (öneki, örn. defter:"İş Yeri", korunur).</summary>
    private static IEnumerable<(string Token, bool Quoted)> Split(string text)
    {
        var current = new StringBuilder();
        bool inQuotes = false;
        bool quotedWhole = false;

        for (int i = 0; i <= text.Length; i++)
        {
            char c = i < text.Length ? text[i] : ' ';
            if (c == '"')
            {
                if (!inQuotes && current.Length == 0) quotedWhole = true;
                inQuotes = !inQuotes;
                if (!quotedWhole) current.Append(c);
                continue;
            }

            // An unclosed quote runs to the end of the text.
            if (i == text.Length || (char.IsWhiteSpace(c) && !inQuotes))
            {
                if (current.Length > 0) yield return (current.ToString(), quotedWhole);
                current.Clear();
                quotedWhole = false;
                continue;
            }

            current.Append(c);
        }
    }
}
