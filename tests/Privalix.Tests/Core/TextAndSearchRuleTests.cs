/*
 * Tests the text helpers used by search, import and attachments. They are Turkish-aware case
 * folding, the search query parser, snippet building, markdown title derivation, readable file
 * sizes, and text extraction from attachment bytes. The parser yields an FTS5 expression plus a
 * notebook filter and highlight terms. The Zip helper builds small Office-style archives in
 * memory, so extraction can be tested without sample files.
 */
using System.IO.Compression;
using System.Text;
using Privalix.Core.Attachments;
using Privalix.Core.Markdown;
using Privalix.Core.Search;
using Privalix.Core.Text;

namespace Privalix.Tests.Core;

public class TextAndSearchRuleTests
{
    [Fact]
    public void Fold_maps_turkish_letters_one_for_one()
    {
        const string text = "IŞIK İçin ĞÜÇÖ ılık Âdem";
        string folded = TurkishText.Fold(text);
        Assert.Equal("isik icin guco ilik adem", folded);
        // Equal lengths mean that an offset found in the folded text is also an offset in the
        // original text.
        Assert.Equal(text.Length, folded.Length);
    }

    [Fact]
    public void Parser_keeps_a_quoted_notebook_name_whole_and_escapes_a_stray_quote()
    {
        ParsedQuery quoted = SearchQueryParser.Parse("defter:\"İş Yeri\" a\"b");
        Assert.Equal("is yeri", quoted.NotebookFilter);
        // The free term a"b becomes one quoted FTS5 string with its inner quote doubled, wrapped
        // in parentheses.
        Assert.Equal("(\"a\"\"b\")", quoted.Fts5Expression);
    }

    [Fact]
    public void Parser_gives_no_fts_expression_without_free_text()
    {
        Assert.Equal("", SearchQueryParser.Parse(null).Fts5Expression);
        // An exclusion and a tag alone give no free text, so there is no FTS5 expression.
        Assert.Equal("", SearchQueryParser.Parse("-taslak #acil").Fts5Expression);
        // A lone '-' or '#' produces no highlight term.
        Assert.Empty(SearchQueryParser.Parse("  - # ").HighlightTerms);
    }

    [Fact]
    public void Snippet_centres_on_the_first_folded_hit()
    {
        string text = new string('a', 300) + " ŞİRKET toplantısı " + new string('b', 300);
        // The hit starts at about offset 301 of roughly 620 characters. A 60-character window must
        // therefore be cut on both sides.
        string snippet = SnippetBuilder.Build(text, new[] { "sirket" }, 60);
        Assert.StartsWith("…", snippet);
        Assert.EndsWith("…", snippet);
        // The query is folded, but the snippet shows the original capitals.
        Assert.Contains("ŞİRKET", snippet);
        // Collapse trims the ends and reduces each run of spaces, tabs or newlines to one space.
        Assert.Equal("a b c", SnippetBuilder.Collapse("  a \n\t b   c "));
    }

    [Fact]
    public void Derived_title_drops_list_marks_and_emphasis_on_both_sides()
    {
        Assert.Equal("Haftalık plan", MarkdownText.DeriveTitle("**Haftalık plan**\ngövde"));
        // A leading blank line is skipped, then the "* " list mark and the emphasis stars on both
        // sides are removed.
        Assert.Equal("Alışveriş", MarkdownText.DeriveTitle("\n* *Alışveriş*"));
    }

    [Fact]
    public void Human_size_keeps_one_decimal_below_ten()
    {
        Assert.Equal("200 MB", MimeTypes.HumanSize(200L * 1024 * 1024));
        // 1536 / 1024 = 1.5, shown with a comma as the decimal separator. 200 MB is at or above
        // ten, so it has no decimal.
        Assert.Equal("1,5 KB", MimeTypes.HumanSize(1536));
    }

    [Fact]
    public void Extraction_reads_office_files_and_never_throws()
    {
        byte[] docx = Zip(("word/document.xml",
            "<w:document xmlns:w=\"w\"><w:body><w:p><w:r><w:t>Yıllık</w:t></w:r><w:r><w:t>rapor</w:t></w:r></w:p><w:p><w:r><w:t>ikinci</w:t></w:r></w:p></w:body></w:document>"));
        // Each text run is followed by a space and each paragraph ends with a newline.
        Assert.Equal("Yıllık rapor \nikinci \n", TextExtraction.Extract("r.docx", docx));

        byte[] xlsx = Zip(
            ("xl/sharedStrings.xml", "<sst><si><t>Kira</t></si></sst>"),
            ("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row><c t=\"s\"><v>0</v></c><c><v>1500</v></c></row></sheetData></worksheet>"));
        string? sheet = TextExtraction.Extract("t.xlsx", xlsx);
        Assert.Contains("Kira", sheet);
        Assert.Contains("1500", sheet);
        // A cell typed "s" holds an index into the shared strings. Its raw value 0 must not
        // appear; only the resolved "Kira" should, next to the plain value 1500.
        Assert.DoesNotContain("0 ", sheet!.Replace("1500 ", ""));

        Assert.Null(TextExtraction.Extract("bozuk.docx", new byte[] { 1, 2, 3 }));
        Assert.Null(TextExtraction.Extract("bozuk.pdf", new byte[] { 1, 2, 3 }));
        // Corrupt Office or PDF bytes and an unsupported type all return null instead of throwing.
        Assert.Null(TextExtraction.Extract("foto.png", new byte[] { 1, 2, 3 }));
    }

    private static byte[] Zip(params (string Name, string Xml)[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream readable after the archive is disposed, and disposing
        // the archive writes the zip's central directory.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach ((string name, string xml) in entries)
            {
                // In create mode an archive allows one open entry at a time, so each writer is
                // disposed before the next entry is created. UTF8Encoding(false) writes no
                // byte-order mark.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(xml);
            }
        }

        return stream.ToArray();
    }
}
