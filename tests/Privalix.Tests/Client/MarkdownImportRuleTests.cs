/*
 * Exercises the markdown importer in its two stages. The static Collect turns a mix of file and
 * folder paths into ImportSource entries. ImportAsync, on an instance bound to the kit's vault,
 * turns those sources into notes and an ImportReport. Each test builds its files inside a
 * ClientKit that is disposed when the test ends. Together the tests pin down which paths Collect
 * keeps, where a note's title comes from, and how duplicate titles and files that disappear after
 * collection show up in the report and its summary.
 */
using Privalix.Core.Import;
using Privalix.Core.Model;
namespace Privalix.Tests.Client;

public class MarkdownImportRuleTests
{
    [Fact]
    public void Collect_takes_markdown_files_and_names_notebooks_after_folders()
    {
        using var kit = new ClientKit();
        string loose = kit.WriteFile("tek.MD", "x");
        kit.WriteFile("Arşiv/a.md", "x");
        kit.WriteFile("Arşiv/2024/Mart/b.markdown", "x");
        kit.WriteFile("Arşiv/resim.png", "x");
        // The assertions rely on WriteFile placing relative paths under kit.Folder + "-files", so
        // this folder holds a.md, b.markdown and resim.png.
        string folder = Path.Combine(kit.Folder + "-files", "Arşiv");

        // Four inputs go in: a loose file whose ".MD" extension is matched regardless of case, the
        // folder, a folder that does not exist, and a .txt file. Only three sources come out, so
        // the missing folder, the .txt file and the .png inside the folder are all dropped.
        IReadOnlyList<ImportSource> sources = MarkdownImporter.Collect([loose, folder, folder + "-yok", kit.WriteFile("b.txt", "x")]);

        // A file found in a folder gets its directory relative to the folder's parent, joined with
        // '/'. For example, Arşiv/2024/Mart/b.markdown gives "Arşiv/2024/Mart". A loose file gets
        // no notebook.
        Assert.Equal(new string?[] { null, "Arşiv/2024/Mart", "Arşiv" }, sources.Select(s => s.NotebookPath));
        Assert.Equal(Path.GetFullPath(folder), sources[1].RootFolder);
        Assert.Null(sources[0].RootFolder);
    }

    [Fact]
    public async Task Titles_come_from_the_heading_then_the_text_then_the_file_name()
    {
        using var kit = new ClientKit();
        string[] files =
        [
            kit.WriteFile("a.md", "giriş satırı\n\n# Asıl başlık\nmetin"),
            kit.WriteFile("b.md", "#etiket değil başlık\nikinci"),
            kit.WriteFile("c.md", "   \n"),
        ];
        // The duplicate callback throws, so the test also proves that none of these titles is
        // reported as a duplicate.
        ImportReport report = await new MarkdownImporter(kit.Vault)
            .ImportAsync(MarkdownImporter.Collect(files), null, _ => throw new InvalidOperationException());

        // Created ids keep the input order. a.md takes its first "# " heading even though it is
        // not on the first line. b.md has no such heading, so its first text line is used with the
        // leading '#' dropped. c.md holds only whitespace, so its title falls back to the file
        // name without extension.
        Assert.Equal(new[] { "Asıl başlık", "etiket değil başlık", "c" },
            report.CreatedNoteIds.Select(id => kit.Vault.Notes.Get(id)!.Title));
    }

    [Fact]
    public async Task Skipped_duplicates_and_unreadable_files_are_reported()
    {
        using var kit = new ClientKit();
        Note existing = kit.Vault.Notes.Create(null, "Aynı", "eski");
        string[] files = [kit.WriteFile("1.md", "# Aynı\nbir"), kit.WriteFile("2.md", "# Aynı\niki"), kit.WriteFile("3.md", "üç")];
        IReadOnlyList<ImportSource> sources = MarkdownImporter.Collect(files);
        // The file is deleted after Collect, so it fails during the import step and not during
        // collection.
        File.Delete(files[2]);
        int asked = 0;

        ImportReport report = await new MarkdownImporter(kit.Vault).ImportAsync(sources, null, question =>
        {
            asked++;
            // Remaining is 2 on the only question, which counts both duplicate files, including
            // the one being asked about.
            Assert.Equal((existing.Id, 2), (question.ExistingNoteId, question.Remaining));
            // The second argument is true, and asked ends at 1. The Skip choice therefore also
            // covers the second duplicate without asking again.
            return Task.FromResult(new DuplicateDecision(DuplicateChoice.Skip, true));
        });

        Assert.Equal(1, asked);
        Assert.Empty(report.NoteIds);
        Assert.Equal("eski", kit.Vault.Notes.Get(existing.Id)!.Body);
        Assert.Equal(files[2], report.Skipped.Single().FilePath);
        // The count of 12 lets detail lines follow the first line; here there is one line per file
        // that could not be read.
        string[] lines = report.Summary(12).Split('\n');
        Assert.Equal("0 not içe aktarıldı · 2 aynı başlıklı dosya atlandı · 1 dosya alınamadı.", lines[0]);
        Assert.StartsWith("• 3.md: ", lines[1]);
        // A count of 0 leaves only the totals line.
        Assert.Single(report.Summary(0).Split('\n'));
    }
}
