using System.Text;
using Privalix.Core.Text;
using Markdig;

namespace Privalix.Core.Markdown;

/// <summary>
/// Markdown parsing utilities. The pipeline extends CommonMark with emphasis extras
/// (strikethrough, sub/superscript, inserted and marked text), pipe tables, task lists,
/// auto links and footnotes.
/// </summary>
public static class MarkdownText
{
    /// <summary>Shared pipeline used for every conversion.</summary>
    public static MarkdownPipeline Pipeline { get; } = new MarkdownPipelineBuilder()
        .UseEmphasisExtras()
        .UsePipeTables()
        .UseTaskLists()
        .UseAutoLinks()
        .UseFootnotes()
        .Build();

    /// <summary>Converts Markdown to plain text, falling back to a naive strip if parsing fails.</summary>
    public static string ToPlainText(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return string.Empty;

        // Any parser exception falls back to StripNaively, so callers always get text back.
        try
        {
            return Markdig.Markdown.ToPlainText(markdown, Pipeline);
        }
        catch
        {
            return StripNaively(markdown);
        }
    }

    private static string StripNaively(string markdown)
    {
        var builder = new StringBuilder(markdown.Length);
        // Markup characters become spaces, not removed, so "**a**b" keeps word gaps and the length
        // stays the same.
        foreach (var ch in markdown)
            builder.Append(ch is '#' or '*' or '>' or '[' or ']' or '_' or '`' ? ' ' : ch);
        return builder.ToString();
    }

    /// <summary>Plain text for list previews, with task-list markers ("[ ]", "[x]") removed.</summary>
    public static string ToPreviewText(string? markdown)
    {
        var plain = ToPlainText(markdown);
        if (plain.Length == 0) return plain;

        var builder = new StringBuilder(plain.Length);
        for (var i = 0; i < plain.Length; i++)
        {
            // Skips exactly three characters, e.g. "[x] buy" becomes " buy"; "[y]" is kept.
            var isTaskMarker = plain[i] == '[' && i + 2 < plain.Length && plain[i + 2] == ']'
                && (plain[i + 1] is ' ' or 'x' or 'X');
            if (isTaskMarker)
                i += 2;
            else
                builder.Append(plain[i]);
        }
        return builder.ToString();
    }

    /// <summary>Derives a note title from the first heading or the first non-empty paragraph.</summary>
    public static string DeriveTitle(string? markdown, int maxLength = 80)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return string.Empty;

        foreach (var rawLine in markdown.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;

            // List, quote and heading markers are stripped first, so "## Plan" and "- Plan" both
            // give "Plan". '*' is left to ToPlainText, which drops it as a list marker and as
            // emphasis on both sides, so "**Plan**" gives "Plan" too.
            var cleaned = line.TrimStart('#', '>', '-', '+', ' ').Trim();
            // A code fence line is never used as the title.
            if (cleaned.StartsWith("```", StringComparison.Ordinal)) continue;
            if (cleaned.Length == 0) continue;

            var plain = ToPlainText(cleaned).Trim();
            if (plain.Length == 0) continue;

            // With maxLength 80, a 100-character line becomes its first 80 characters, trailing
            // spaces trimmed, plus "…".
            return plain.Length <= maxLength ? plain : plain[..maxLength].TrimEnd() + "…";
        }

        return string.Empty;
    }

    public static (int Done, int Total) CountTasks(string? markdown)
    {
        if (string.IsNullOrEmpty(markdown)) return (0, 0);

        int done = 0, total = 0;
        foreach (var rawLine in markdown.Split('\n'))
        {
            var line = rawLine.TrimStart();
            // Shorter than "- [ ]" cannot be a task item.
            if (line.Length < 5) continue;
            if (line[0] is not ('-' or '*' or '+')) continue;

            var rest = line[1..].TrimStart();
            // Any bracketed character counts toward the total; only x or X counts as done, so "-
            // [?] a" is (0,1).
            if (rest.Length >= 3 && rest[0] == '[' && rest[2] == ']')
            {
                total++;
                if (rest[1] is 'x' or 'X') done++;
            }
        }
        return (done, total);
    }

    public static int WordCount(string? markdown) => TurkishText.Tokenize(ToPlainText(markdown)).Count;
}
