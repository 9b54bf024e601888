using System.Text.RegularExpressions;

namespace Privalix.Core.Markdown;

/// <summary>
/// Stable, exportable reference used inside note Markdown for attachments.
/// Format: <c>defter://ek/&lt;attachmentId&gt;</c>.
/// </summary>
public static partial class AttachmentLink
{
    public const string Scheme = "defter://ek/";

    public static string Url(string attachmentId) => Scheme + attachmentId;

    public static string ImageMarkdown(string attachmentId, string fileName)
        => $"![{Escape(fileName)}]({Url(attachmentId)})";

    public static string FileMarkdown(string attachmentId, string fileName)
        => $"[{Escape(fileName)}]({Url(attachmentId)})";

    public static bool TryParse(string? url, out string attachmentId)
    {
        attachmentId = "";
        if (string.IsNullOrEmpty(url) || !url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            return false;
        attachmentId = url[Scheme.Length..].Trim();
        return attachmentId.Length > 0;
    }

    public static IReadOnlyList<string> FindReferenced(string? markdown)
    {
        if (string.IsNullOrEmpty(markdown)) return Array.Empty<string>();
        // Only ids of eight or more hex digits are picked up. An attachment linked several times
        // is listed once, in the order it first appears.
        return LinkPattern().Matches(markdown).Select(m => m.Groups[1].Value).Distinct().ToList();
    }

    /// <summary>Removes every reference to an attachment (used when an attachment is deleted).</summary>
    public static string RemoveReferences(string markdown, string attachmentId)
    {
        // The optional "!" removes both image and file links, and \s? also takes one following
        // whitespace character so no gap is left behind.
        var pattern = new Regex(@"!?\[[^\]]*\]\(" + Regex.Escape(Url(attachmentId)) + @"\)\s?");
        return pattern.Replace(markdown, string.Empty);
    }

    /// <summary>
    /// Brackets become parentheses so a name cannot end the link text early; "a[1].png" becomes
    /// "a(1).png".
    /// </summary>
    private static string Escape(string text) => text.Replace("[", "(").Replace("]", ")");

    [GeneratedRegex(@"defter://ek/([0-9a-fA-F]{8,})", RegexOptions.Compiled)]
    private static partial Regex LinkPattern();
}
