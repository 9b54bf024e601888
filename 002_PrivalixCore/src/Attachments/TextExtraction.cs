/*
 * Pulls searchable text out of attachment bytes, choosing a reader by extension: PdfPig for PDF, a
 * streaming XML reader over chosen zip entries for .docx and .xlsx, and plain UTF-8 decoding for a
 * set of text extensions. Extract catches every exception, so unsupported, damaged or empty
 * content all come back as null. The readers stop early once about MaxChars is collected, and
 * Extract then trims the result to exactly MaxChars.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using UglyToad.PdfPig;

namespace Privalix.Core.Attachments;

/// <summary>
/// Eklerin aranabilir metni: düz metin dosyaları, PDF, Word (.docx) ve Excel (.xlsx).
/// Desteklenmeyen türlerde null döner; hiçbir durumda istisna fırlatmaz.
/// </summary>
public static class TextExtraction
{
    /// <summary>Dizine alınan metnin üst sınırı (karakter).</summary>
    private const int MaxChars = 1_000_000;

    /// <summary>
    /// These files are decoded whole as UTF-8; any extension not listed here and not handled by the
    /// switch returns null.
    /// </summary>
    private static readonly HashSet<string> PlainTextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".csv", ".tsv", ".json", ".xml", ".html", ".htm", ".log", ".ini", ".yaml", ".yml",
    };

    public static string? Extract(string fileName, byte[] content)
    {
        try
        {
            string extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
            // For .docx only word/document.xml is read, with a newline after each "p" paragraph;
            // for .xlsx the shared string table and every sheet part are read, with a newline
            // after each "si" string and each "c" cell.
            string? text = extension switch
            {
                ".pdf" => FromPdf(content),
                ".docx" => FromOfficeZip(content, e => e.FullName == "word/document.xml", "p"),
                ".xlsx" => FromOfficeZip(content,
                    e => e.FullName == "xl/sharedStrings.xml" || e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal),
                    "si", "c"),
                _ when PlainTextExtensions.Contains(extension) => Encoding.UTF8.GetString(content),
                _ => null,
            };

            // Whitespace-only text counts as none, so nothing empty gets indexed.
            if (string.IsNullOrWhiteSpace(text)) return null;
            return text.Length > MaxChars ? text[..MaxChars] : text;
        }
        catch
        {
            // A damaged or unusual file only loses its searchable text.
            return null;
        }
    }

    private static string FromPdf(byte[] content)
    {
        using PdfDocument document = PdfDocument.Open(content);
        var builder = new StringBuilder();
        // Each page becomes one line of words joined by spaces; the length check runs after a page
        // is added, so the builder can overrun MaxChars and Extract trims it.
        foreach (var page in document.GetPages())
        {
            builder.AppendLine(string.Join(" ", page.GetWords().Select(w => w.Text)));
            if (builder.Length > MaxChars) break;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Office Open XML paketindeki seçilen parçaların metin düğümleri (t / v); <paramref name="breakElements"/>
    /// bitince satır/boşluk konur.
    /// </summary>
    private static string FromOfficeZip(byte[] content, Func<ZipArchiveEntry, bool> wanted, params string[] breakElements)
    {
        using var archive = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
        var builder = new StringBuilder();
        foreach (ZipArchiveEntry entry in archive.Entries.Where(wanted))
        {
            using Stream stream = entry.Open();
            // With DTDs prohibited, a part that declares one makes the reader throw, and Extract
            // returns null for the whole file.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            bool sharedStringCell = false;
            reader.MoveToContent();
            while (!reader.EOF && builder.Length <= MaxChars)
            {
                // ReadElementContentAsString already moves past the element, so the loop continues
                // without the reader.Read below; reading again would skip the next node.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName is "t" or "v")
                {
                    // Cells that point into the shared string table hold an index, not text.
                    bool skip = reader.LocalName == "v" && sharedStringCell;
                    string value = reader.ReadElementContentAsString();
                    if (!skip) builder.Append(value).Append(' ');
                    continue;
                }

                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "c")
                {
                    // A cell with t="s" holds an index into sharedStrings.xml in its "v" child;
                    // the flag lasts until the next "c" element. The string itself is still picked
                    // up when sharedStrings.xml is read.
                    sharedStringCell = reader.GetAttribute("t") == "s";
                }
                else if (reader.NodeType == XmlNodeType.EndElement && breakElements.Contains(reader.LocalName))
                {
                    builder.Append('\n');
                }

                reader.Read();
            }
        }

        return builder.ToString();
    }
}
