/*
 * Checks the narrower rules under the export jobs: footnote and undrawable-image rendering, PDF
 * options switched off, refusal of an empty zip, file-name collisions, and a backup summary. Each
 * test uses a fresh temporary vault and reuses ReadPdf and Png from ExportJobTests.
 */
using System.IO.Compression;
using Privalix.Core.Export;
using Privalix.Core.Markdown;
using Privalix.Tests.Core;
using static Privalix.Tests.Export.ExportJobTests;

namespace Privalix.Tests.Export;

/// <summary>The rules the export jobs rest on: renderer branches, exporter options, refusals and the backup mark.</summary>
public class ExportRuleTests
{
    /// <summary>
    /// The footnote reference prints as its number in brackets, and no text naming Markdig reaches
    /// the page. The GIF attachment shows as a bracketed placeholder with its file name instead of
    /// an embedded image.
    /// </summary>
    [Fact]
    public void Pdf_FootnoteReferencePrintsItsNumber_AndAnImageThatCannotBeDrawnBecomesAPlaceholder()
    {
        using var t = new TestVault();
        using var vault = t.CreateOpen();
        var note = vault.Notes.Create(null, "Dipnotlu", "");
        var gif = vault.Attachments.Add(note.Id, "hareket.gif", [0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0]);
        note.Body = $"Bir iddia[^a].\n\n{AttachmentLink.ImageMarkdown(gif.Id, "hareket.gif")}\n\n[^a]: Kaynak.";
        vault.Notes.Save(note);
        string path = Path.Combine(t.Folder, "dipnot.pdf");

        new PdfExporter(vault.Attachments).Export(vault.BuildExportItems([note.Id]), new PdfExportOptions(), path);

        string text = string.Join(" ", ReadPdf(path).Select(p => p.Text));
        Assert.Contains("Bir iddia[1].", text);
        Assert.DoesNotContain("Markdig", text);
        Assert.Contains("[görsel: hareket.gif]", text);
        Assert.DoesNotContain(ReadPdf(path), p => p.HasImage);
    }

    /// <summary>
    /// With the cover, contents, metadata and page breaks all off, both notes share one page. The
    /// untitled note is labelled "(başlıksız not)", the empty body "(boş not)", and no Oluşturma
    /// line appears.
    /// </summary>
    [Fact]
    public void Pdf_WithOptionsOff_PutsUntitledNotesOnOnePageWithoutCoverOrMetadata()
    {
        using var t = new TestVault();
        using var vault = t.CreateOpen();
        var first = vault.Notes.Create(null, "", "Birinci.");
        var second = vault.Notes.Create(null, "İkinci", "");
        string path = Path.Combine(t.Folder, "sade.pdf");

        new PdfExporter(vault.Attachments).Export(vault.BuildExportItems([first.Id, second.Id]), new PdfExportOptions
        {
            IncludeCoverPage = false,
            IncludeTableOfContents = false,
            IncludeMetadata = false,
            StartEachNoteOnNewPage = false,
        }, path);

        var page = Assert.Single(ReadPdf(path));
        Assert.Contains("(başlıksız not) Birinci.", page.Text);
        Assert.Contains("İkinci (boş not)", page.Text);
        Assert.DoesNotContain("Oluşturma", page.Text);
    }

    [Fact]
    public void MarkdownZip_RefusesAnEmptySelection_AndNamesNotesWithTheSameTitleApart()
    {
        using var t = new TestVault();
        using var vault = t.CreateOpen();
        var exporter = new ArchiveExporter(vault.Attachments);
        string path = Path.Combine(t.Folder, "notlar.zip");
        // An empty item list is refused before the zip file is created.
        Assert.Throws<InvalidOperationException>(() => exporter.ExportToZip([], path, true));
        Assert.False(File.Exists(path));

        // Titles that differ only in case collide, so the second one gets " (2)", and a blank
        // title falls back to "başlıksız not". The comparison below is unsorted, so entries keep
        // selection order with notlar.json last.
        var ids = new[] { vault.Notes.Create(null, "Aynı", "1").Id, vault.Notes.Create(null, "aynı", "2").Id, vault.Notes.Create(null, " ", "3").Id };
        exporter.ExportToZip(vault.BuildExportItems(ids), path, false);

        using var zip = ZipFile.OpenRead(path);
        Assert.Equal(["Aynı.md", "aynı (2).md", "başlıksız not.md", "notlar.json"], zip.Entries.Select(e => e.FullName));
    }

    [Fact]
    public void Backup_WithoutTheMark_LeavesLastBackupAtAlone()
    {
        using var t = new TestVault();
        using var vault = t.CreateOpen();

        var summary = vault.Backups.Create(Path.Combine(t.Folder, "elle.divitbak"), true, true);

        Assert.Equal(1, summary.NoteCount);
        Assert.Null(vault.GetStatistics().LastBackupAt);
    }
}
