/*
 * Drives the PDF, Markdown-zip and backup exports end to end against a real temporary vault. Each
 * test fills a vault through its note and attachment stores, turns note ids into export items with
 * BuildExportItems, and passes them to an exporter. It then reopens the written file with PdfPig,
 * ZipFile or the vault opener to check what came out. ReadPdf and Png are shared with
 * ExportRuleTests through a static import.
 */
using System.IO.Compression;
using System.Text.Json;
using Privalix.Core.Data;
using Privalix.Core.Export;
using Privalix.Core.Markdown;
using Privalix.Core.Vault;
using Privalix.Tests.Core;
using UglyToad.PdfPig;

namespace Privalix.Tests.Export;

/// <summary>The issue-5 export jobs, through PrivalixVault.BuildExportItems and the exporters as the Export windows call them.</summary>
public class ExportJobTests
{
    /// <summary>An 8×6 PNG.</summary>
    internal static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAGCAIAAABxZ0isAAAAH0lEQVR42mPQiDoBRCc0NIAImc2AUwJTCMLGLUGyHQDHRjkxiqYL+wAAAABJRU5ErkJggg==");

    /// <summary>Each page's words joined by spaces, and whether it holds an image.</summary>
    internal static List<(string Text, bool HasImage, double Width, double Height)> ReadPdf(string path)
    {
        using var pdf = PdfDocument.Open(path);
        // Words are joined with single spaces, so assertions match phrases wherever the PDF broke
        // lines. Width and Height come back in PDF points, which is why the paper test compares
        // against 420×595 and 612×792.
        return pdf.GetPages().Select(p => (string.Join(" ", p.GetWords().Select(w => w.Text)), p.GetImages().Any(), p.Width, p.Height)).ToList();
    }

    /// <summary>
    /// Three notes are exported together. One is a rich note in a nested notebook with a heading,
    /// emphasis, a link, a task list, a table, code, a quote and an image. One is short, and one
    /// has 80 long paragraphs so its text must run over several pages.
    /// </summary>
    [Fact] // job 1
    public void Pdf_OfThreeNotes_HasCoverContentsHeadingsPageNumbersImageAndFlows()
    {
        // Using declarations dispose in reverse order, so the vault is closed before TestVault
        // removes its folder.
        using var t = new TestVault();
        using var vault = t.CreateOpen();
        var rich = vault.Notes.Create(vault.EnsureNotebookPath("İş / Projeler"), "Şık Özet: İçerik ğüşıöç");
        var image = vault.Attachments.Add(rich.Id, "kare.png", Png);
        rich.Body = "# Başlık Bir\n\nBir **kalın** ve *italik* söz, [bağlantı](https://example.com).\n\n- madde\n- [x] bitmiş iş\n\n" +
                    "| Ad | Değer |\n|----|-------|\n| elma | 3 |\n\n```\nConsole.WriteLine(\"Dünya\");\n```\n\n> Bir alıntı.\n\n" +
                    AttachmentLink.ImageMarkdown(image.Id, "kare.png") + "\n";
        vault.Notes.Save(rich);
        var shortNote = vault.Notes.Create(null, "İkinci not", "Kısa bir not.");
        var longNote = vault.Notes.Create(null, "Uzun not",
            string.Join("\n\n", Enumerable.Range(1, 80).Select(i => $"Paragraf {i}: " + string.Concat(Enumerable.Repeat("lorem ipsum dolor sit amet ", 6)))));
        string path = Path.Combine(t.Folder, "notlar.pdf");

        // Only the attachment list and image embedding are switched on here; the cover and
        // contents pages come from the defaults, which the page checks below expect.
        var summary = new PdfExporter(vault.Attachments).Export(vault.BuildExportItems([rich.Id, shortNote.Id, longNote.Id]),
            new PdfExportOptions { DocumentTitle = "Notlarım", IncludeAttachmentList = true, EmbedImages = true }, path);

        Assert.Equal(3, summary.NoteCount);
        Assert.Equal(new FileInfo(path).Length, summary.BytesWritten);
        var pages = ReadPdf(path);
        int count = pages.Count;
        Assert.Contains("Notlarım", pages[0].Text);
        Assert.Contains("3 not", pages[0].Text);
        Assert.Contains("İçindekiler", pages[1].Text);
        // Every page, cover included, starts with the document title and ends with "n / total";
        // for example, the third of seven pages ends with "3 / 7".
        for (int i = 0; i < count; i++)
        {
            Assert.StartsWith("Notlarım", pages[i].Text);
            Assert.EndsWith($"{i + 1} / {count}", pages[i].Text);
        }

        foreach (var title in new[] { rich.Title, shortNote.Title, longNote.Title })
        {
            // The search starts at index 2, past the cover and contents pages, and adds one to
            // turn the zero-based index into a printed page number. A note first found at pages[2]
            // must therefore be listed as "title 3".
            int start = pages.FindIndex(2, p => p.Text.Contains(title)) + 1;
            Assert.Contains($"{title} {start}", pages[1].Text);
        }

        // The rich note is the first selected note, so it opens on index 2, right after the
        // contents page.
        string richText = pages[2].Text;
        Assert.Contains("Şık Özet: İçerik ğüşıöç", richText);
        Assert.Contains("Defter: İş / Projeler", richText);
        Assert.Contains("Başlık Bir", richText);
        Assert.Contains("[x] bitmiş iş", richText);
        Assert.Contains("Console.WriteLine(\"Dünya\");", richText);
        Assert.Contains(pages, p => p.HasImage);
        Assert.Contains(pages, p => p.Text.Contains("kare.png (PNG, 88 B)"));
        // The long note needs at least three pages from its first paragraph on, and its last
        // paragraph must land on the final page, so its text flows rather than being cut.
        int longStart = pages.FindIndex(p => p.Text.Contains("Paragraf 1:"));
        Assert.True(count - longStart >= 3, "the long note flows onto further pages");
        Assert.Contains("Paragraf 80:", pages[^1].Text);
    }

    /// <summary>
    /// A single note gets no contents page, which leaves two pages. A5 is 148×210 mm, about
    /// 419.5×595.3 points, and rounds to 420×595. US Letter is exactly 612×792 points, so plain
    /// truncation is enough there.
    /// </summary>
    [Fact] // job 2
    public void Pdf_OfOneNote_HasNoContents_TakesA5AndLetter_AndRefusesEmptySelection()
    {
        using var t = new TestVault();
        using var vault = t.CreateOpen();
        var note = vault.Notes.Create(null, "Tek not", "Metin.");
        var exporter = new PdfExporter(vault.Attachments);
        string a5 = Path.Combine(t.Folder, "a5.pdf"), letter = Path.Combine(t.Folder, "letter.pdf"), empty = Path.Combine(t.Folder, "bos.pdf");

        exporter.Export(vault.BuildExportItems([note.Id]), new PdfExportOptions { Paper = PdfPaper.A5 }, a5);
        exporter.Export(vault.BuildExportItems([note.Id]), new PdfExportOptions { Paper = PdfPaper.Letter }, letter);

        var pages = ReadPdf(a5);
        Assert.Equal(2, pages.Count);
        Assert.DoesNotContain(pages, p => p.Text.Contains("İçindekiler"));
        Assert.Equal((420, 595), ((int)Math.Round(pages[0].Width), (int)Math.Round(pages[0].Height)));
        Assert.All(ReadPdf(letter), p => Assert.Equal((612, 792), ((int)p.Width, (int)p.Height)));
        // An empty selection throws before anything is written, so the target file must not exist
        // afterwards.
        Assert.Throws<InvalidOperationException>(() => exporter.Export(vault.BuildExportItems([]), new PdfExportOptions(), empty));
        Assert.False(File.Exists(empty));
    }

    /// <summary>
    /// The colon in "Alışveriş: liste" becomes a hyphen in the entry name, and notlar.json records
    /// the same name. Attachments go under ekler/{attachment id}/{file name} only when the third
    /// argument is true.
    /// </summary>
    [Fact] // job 3
    public void MarkdownZip_HoldsOneMdPerNote_NotesJson_AndAttachmentsOnlyWhenAsked()
    {
        using var t = new TestVault();
        using var vault = t.CreateOpen();
        var first = vault.Notes.Create(null, "Alışveriş: liste", "- süt\n- ekmek");
        var file = vault.Attachments.Add(first.Id, "fiş.png", Png);
        vault.Notes.SetTags(first.Id, ["ev"]);
        var second = vault.Notes.Create(null, "Fikir", "Bir **fikir**.");
        var items = vault.BuildExportItems([first.Id, second.Id]);
        string with = Path.Combine(t.Folder, "ekli.zip"), without = Path.Combine(t.Folder, "eksiz.zip");

        var summary = new ArchiveExporter(vault.Attachments).ExportToZip(items, with, true);
        new ArchiveExporter(vault.Attachments).ExportToZip(items, without, false);

        Assert.Equal(2, summary.NoteCount);
        using (var zip = ZipFile.OpenRead(with))
        {
            Assert.Equal("- süt\n- ekmek", new StreamReader(zip.GetEntry("Alışveriş- liste.md")!.Open()).ReadToEnd());
            Assert.Equal("Bir **fikir**.", new StreamReader(zip.GetEntry("Fikir.md")!.Open()).ReadToEnd());
            using var stream = zip.GetEntry($"ekler/{file.Id}/fiş.png")!.Open();
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            Assert.Equal(Png, copy.ToArray());

            using var json = JsonDocument.Parse(zip.GetEntry("notlar.json")!.Open());
            var notes = json.RootElement.EnumerateArray().ToList();
            // notlar.json is an array in selection order that carries each note's id, tags, file
            // name and attachment names.
            Assert.Equal([first.Id, second.Id], notes.Select(n => n.GetProperty("Id").GetString()));
            Assert.Equal("ev", notes[0].GetProperty("Tags")[0].GetString());
            Assert.Equal("Alışveriş- liste.md", notes[0].GetProperty("File").GetString());
            Assert.Equal("fiş.png", notes[0].GetProperty("Attachments")[0].GetProperty("FileName").GetString());
        }

        using (var zip = ZipFile.OpenRead(without))
        {
            // The entries are sorted before comparing, so only the set counts: two Markdown files
            // and the index, with no attachment folder.
            Assert.Equal(["Alışveriş- liste.md", "Fikir.md", "notlar.json"], zip.Entries.Select(e => e.FullName).Order());
        }
    }

    /// <summary>
    /// LastBackupAt is null before the backup and within a minute of now after it. The file is then
    /// restored into a fresh folder, which opens with the test PIN and gives back the same note and
    /// attachment bytes.
    /// </summary>
    [Fact] // job 4
    public void Backup_RestoresIntoAFolderThatOpensWithTheSamePin_AndMovesLastBackupAt()
    {
        using var t = new TestVault();
        string path = Path.Combine(t.Folder, "Privalix-yedek.divitbak");
        using (var vault = t.CreateOpen())
        {
            var note = vault.Notes.Create(null, "Yedeklenen", "içerik");
            vault.Attachments.Add(note.Id, "kare.png", Png);
            Assert.Null(vault.GetStatistics().LastBackupAt);

            vault.Backups.Create(path, includeAttachments: true, markVaultBackedUp: true);

            var last = vault.GetStatistics().LastBackupAt;
            Assert.NotNull(last);
            Assert.True(DateTimeOffset.UtcNow - last!.Value < TimeSpan.FromMinutes(1));
        }

        string target = Path.Combine(t.Folder, "geri");
        BackupService.Restore(path, target);

        var opened = PrivalixVault.OpenWithPin(new PrivalixPaths(target), TestVault.Pin);
        using var restored = opened.Vault!;
        // Exactly one restored note may have this title; its id is then used to read back the
        // attachment.
        var id = Assert.Single(restored.Notes.AllNoteIds(), i => restored.Notes.Get(i)!.Title == "Yedeklenen");
        Assert.Equal(Png, restored.Attachments.ReadContent(restored.Attachments.GetForNote(id).Single()));
    }
}
