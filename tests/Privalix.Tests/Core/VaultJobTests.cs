/*
 * Runs the vault's data jobs end to end through PrivalixVault and its stores. The jobs cover
 * creating and opening a vault, notes, search, notebooks, tags, attachments, backups and copying
 * notes between vaults. Each test uses fresh temporary TestVault folders made with the fast Argon2
 * parameters. The static import brings in TestVault.Pin and StatusOf, which reduces an open
 * attempt to its status and closes any vault that opened. Find runs a search through
 * NoteStore.Query and keeps only the ids, in result order. Pdf and Docx build small attachments in
 * memory for the search test.
 */
using System.IO.Compression;
using System.Text;
using Privalix.Core.Crypto;
using Privalix.Core.Data;
using Privalix.Core.Export;
using Privalix.Core.Model;
using Privalix.Core.Vault;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using static Privalix.Tests.Core.TestVault;

namespace Privalix.Tests.Core;

/// <summary>The issue-2 data jobs, through PrivalixVault and its stores as the program calls them.</summary>
public class VaultJobTests
{
    /// <summary>
    /// The returned ids keep the query's sort order, so tests can assert order as well as
    /// membership.
    /// </summary>
    private static List<string> Find(PrivalixVault vault, string text, NoteSort sort = NoteSort.PinnedThenUpdated) =>
        vault.Notes.Query(new NoteQuery { SearchText = text, Sort = sort }).Select(s => s.Id).ToList();

    [Fact] // job 1
    public void Create_SeedsGenelWithWelcomeNote_EncryptsDatabase_AndRefusesSecondCreate()
    {
        using var t = new TestVault();
        VaultOpenResult created = PrivalixVault.Create(t.Paths, Pin, out string code, Argon2Params.Fast);
        Assert.True(created.Success);
        // The recovery code is four groups of five uppercase letters or digits, joined by dashes.
        Assert.Matches("^[A-Z0-9]{5}(-[A-Z0-9]{5}){3}$", code);
        using (PrivalixVault vault = created.Vault!)
        {
            // A new vault holds exactly one notebook, Genel, and one welcome note inside it.
            Notebook genel = Assert.Single(vault.Notebooks.GetAll());
            Assert.Equal("Genel", genel.Name);
            NoteSummary welcome = Assert.Single(vault.Notes.Query(new NoteQuery()));
            Assert.Equal("Privalix'e hoş geldin", welcome.Title);
            Assert.Equal(genel.Id, welcome.NotebookId);
        }

        byte[] head = File.ReadAllBytes(t.Paths.DatabaseFile)[..15];
        // A plain SQLite file starts with these 15 ASCII bytes. Their absence shows the database
        // is not stored as plain SQLite.
        Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(head));

        // Creating over an existing vault fails, gives an empty code, and leaves the first vault
        // still opening with its PIN.
        VaultOpenResult again = PrivalixVault.Create(t.Paths, Pin, out string secondCode, Argon2Params.Fast);
        Assert.False(again.Success);
        Assert.Equal("", secondCode);
        Assert.Equal(VaultOpenStatus.Opened, StatusOf(PrivalixVault.OpenWithPin(t.Paths, Pin)));
    }

    [Fact] // job 2
    public void OpenWithPin_TellsOpenedWrongPinNoVaultAndCorrupt()
    {
        using var t = new TestVault();
        t.CreateClosed();
        Assert.Equal(VaultOpenStatus.Opened, StatusOf(PrivalixVault.OpenWithPin(t.Paths, Pin)));
        Assert.Equal(VaultOpenStatus.WrongPin, StatusOf(PrivalixVault.OpenWithPin(t.Paths, "yanlis-pin")));
        Assert.Equal(VaultOpenStatus.NoVault,
            StatusOf(PrivalixVault.OpenWithPin(new PrivalixPaths(Path.Combine(t.Folder, "bos")), Pin)));
        // Key-file contents that cannot be parsed give Corrupt, kept apart from a wrong PIN.
        File.WriteAllText(t.Paths.KeyFile, "bozuk");
        Assert.Equal(VaultOpenStatus.Corrupt, StatusOf(PrivalixVault.OpenWithPin(t.Paths, Pin)));
    }

    [Fact] // job 3
    public void OpenWithRecoveryCode_AcceptsAnySpacingOrCase()
    {
        using var t = new TestVault();
        string code = t.CreateClosed();
        // The typed code is lowercased, its dashes become spaces, and it is padded at both ends.
        string typed = " " + code.ToLowerInvariant().Replace("-", " ") + " ";
        Assert.Equal(VaultOpenStatus.Opened, StatusOf(PrivalixVault.OpenWithRecoveryCode(t.Paths, typed)));
        // A well-formed but wrong code reports the same WrongPin status as a wrong PIN.
        Assert.Equal(VaultOpenStatus.WrongPin,
            StatusOf(PrivalixVault.OpenWithRecoveryCode(t.Paths, "AAAAA-AAAAA-AAAAA-AAAAA")));
    }

    [Fact] // job 4
    public void ChangePin_AndRegenerateRecoveryCode_RetireTheOldSecrets()
    {
        using var t = new TestVault();
        string oldCode = t.CreateClosed();
        string newCode;
        using (PrivalixVault vault = PrivalixVault.OpenWithPin(t.Paths, Pin).Vault!)
        {
            // Both secrets are changed on an open vault. After closing, only the new PIN and the
            // new code open it.
            vault.ChangePin("yeni-pin-987");
            newCode = vault.RegenerateRecoveryCode();
        }

        Assert.Equal(VaultOpenStatus.WrongPin, StatusOf(PrivalixVault.OpenWithPin(t.Paths, Pin)));
        Assert.Equal(VaultOpenStatus.Opened, StatusOf(PrivalixVault.OpenWithPin(t.Paths, "yeni-pin-987")));
        Assert.Equal(VaultOpenStatus.WrongPin, StatusOf(PrivalixVault.OpenWithRecoveryCode(t.Paths, oldCode)));
        Assert.Equal(VaultOpenStatus.Opened, StatusOf(PrivalixVault.OpenWithRecoveryCode(t.Paths, newCode)));
    }

    [Fact] // job 5
    public void Notes_SaveConflictPinArchiveTrashRestoreDeleteAndPurge()
    {
        using var t = new TestVault();
        using PrivalixVault vault = t.CreateOpen();
        NoteStore notes = vault.Notes;

        Note note = notes.Create(null, "Toplantı", "ilk");
        // stale is a second copy read before the first save, so its version is behind once note is
        // saved.
        Note stale = notes.Get(note.Id)!;
        note.Body = "ikinci";
        Assert.Equal(SaveOutcome.Saved, notes.Save(note).Outcome);
        stale.Body = "eski kopya";
        SaveResult conflict = notes.Save(stale);
        // A stale save is refused as a conflict, and the result carries the stored version for
        // comparison.
        Assert.Equal(SaveOutcome.Conflict, conflict.Outcome);
        Assert.Equal("ikinci", conflict.TheirVersion!.Body);
        // The conflict copy becomes a new note whose title carries the marker and whose body is
        // the stale text.
        Note copy = notes.SaveAsConflictCopy(stale);
        Assert.Contains("çakışan kopya", copy.Title);
        Assert.Equal("eski kopya", notes.Get(copy.Id)!.Body);
        // The one revision holds "ilk", the body as it was before the single accepted save.
        Assert.Equal("ilk", Assert.Single(notes.GetRevisions(note.Id)).Body);

        notes.SetPinned(note.Id, true);
        Assert.True(notes.Get(note.Id)!.IsPinned);
        notes.SetArchived(note.Id, true);
        // An archived note leaves the Active scope.
        Assert.Contains(note.Id, notes.AllNoteIds(NoteScope.Archived));
        Assert.DoesNotContain(note.Id, notes.AllNoteIds(NoteScope.Active));
        notes.MoveToTrash(note.Id);
        Assert.Contains(note.Id, notes.AllNoteIds(NoteScope.Trash));
        notes.RestoreFromTrash(note.Id);
        Assert.DoesNotContain(note.Id, notes.AllNoteIds(NoteScope.Trash));

        notes.MoveToTrash(copy.Id);
        // Deleting forever removes the note completely, so Get returns null.
        notes.DeleteForever([copy.Id]);
        Assert.Null(notes.Get(copy.Id));

        Note old = notes.Create(null, "Eski");
        // Saving a note with a deletion time 40 days back puts it in the trash with an old stamp.
        // The purge below then removes only that note and keeps the note trashed just now.
        old.DeletedAt = DateTimeOffset.UtcNow.AddDays(-40);
        notes.Save(old);
        notes.MoveToTrash(note.Id);
        notes.PurgeTrashOlderThan(30);
        Assert.Equal([note.Id], notes.AllNoteIds(NoteScope.Trash));
        notes.EmptyTrash();
        Assert.Empty(notes.AllNoteIds(NoteScope.Trash));
    }

    [Fact] // job 6
    public void Search_WordsPhraseExclusionTagNotebookFoldingRankingAndSnippet()
    {
        using var t = new TestVault();
        using PrivalixVault vault = t.CreateOpen();
        Note plan = vault.Notes.Create(vault.Notebooks.Create("İş").Id, "Şirket planı", "Yeni çalışma takvimi hazırlandı.");
        vault.Notes.SetTags(plan.Id, ["Acil"]);
        // shopping and kitchen share "kahve" and "çekirdeği" in opposite order. Only shopping has
        // "süt" and a body hit for "şirket".
        Note shopping = vault.Notes.Create(null, "Alışveriş", "kahve çekirdeği ve süt; şirket mutfağı için");
        Note kitchen = vault.Notes.Create(null, "Mutfak", "çekirdeği kahve ile karıştırma");

        // The folded query matches accented text, and both words must appear.
        Assert.Equal([plan.Id], Find(vault, "calisma takvimi"));
        // A title hit ranks above the body hits of newer notes.
        Assert.Equal(plan.Id, Find(vault, "sirket", NoteSort.Relevance)[0]);
        // A quoted phrase needs the words adjacent and in order, which rules out kitchen.
        Assert.Equal([shopping.Id], Find(vault, "\"kahve çekirdeği\""));
        // "-süt" excludes shopping, which is the only other note containing "kahve".
        Assert.Equal([kitchen.Id], Find(vault, "kahve -süt"));
        // Tags match through '#' or "etiket:", and notebooks through '@' or "defter:". All four
        // forms ignore case and Turkish marks, so "is" finds "İş".
        Assert.Equal([plan.Id], Find(vault, "#acil"));
        Assert.Equal([plan.Id], Find(vault, "etiket:ACİL"));
        Assert.Equal([plan.Id], Find(vault, "@is"));
        Assert.Equal([plan.Id], Find(vault, "defter:İş"));

        // The search term is folded, but the snippet shows the original Turkish letters.
        string snippet = vault.Notes.Query(new NoteQuery { SearchText = "calisma" }).Single().Snippet!;
        Assert.Contains("çalışma takvimi", snippet);
    }

    [Fact] // job 7
    public void Notebooks_CreateNestedRenameDelete_NotesStayWithoutNotebook()
    {
        using var t = new TestVault();
        using PrivalixVault vault = t.CreateOpen();
        Notebook school = vault.Notebooks.Create("Okul");
        Notebook lessons = vault.Notebooks.Create("Dersler", school.Id);
        // A notebook's path joins the nested names with " / ".
        Assert.Equal("Okul / Dersler", vault.NotebookPath(lessons.Id));
        vault.Notebooks.Rename(lessons.Id, "Yapı");
        Assert.Equal("Okul / Yapı", vault.NotebookPath(lessons.Id));
        // Surrounding spaces are trimmed and the empty segment from "//" is ignored. The path
        // resolves to the existing notebook instead of creating one.
        Assert.Equal(lessons.Id, vault.EnsureNotebookPath(" Okul // Yapı "));

        Note note = vault.Notes.Create(lessons.Id, "Ödev");
        // Deleting the parent also removes its child notebook, while the note survives with no
        // notebook.
        vault.Notebooks.Delete(school.Id);
        Assert.DoesNotContain(vault.Notebooks.GetAll(), n => n.Id == school.Id || n.Id == lessons.Id);
        Assert.Null(vault.Notes.Get(note.Id)!.NotebookId);
    }

    [Fact] // job 8
    public void Tags_SetRenameDeleteOrphansAndCounts()
    {
        using var t = new TestVault();
        using PrivalixVault vault = t.CreateOpen();
        Note first = vault.Notes.Create(null, "Bir");
        Note second = vault.Notes.Create(null, "İki");
        vault.Notes.SetTags(first.Id, ["Proje", "Acil"]);
        // "#proje" resolves to the existing tag, since the '#' is stripped and case is ignored.
        // The tag's name keeps its first spelling, "Proje".
        vault.Notes.SetTags(second.Id, ["#proje"]);
        Dictionary<string, TagWithCount> tags = vault.Tags.GetAllWithCounts().ToDictionary(x => x.Tag.Name);
        Assert.Equal(2, tags["Proje"].NoteCount);
        Assert.Equal(1, tags["Acil"].NoteCount);

        // An editor still holding the note from before SetTags must not write its old tags back.
        Note editor = vault.Notes.Get(first.Id)!;
        vault.Notes.SetTags(first.Id, ["Proje"]);
        editor.Body = "eski kopya";
        Assert.Equal(SaveOutcome.Conflict, vault.Notes.Save(editor).Outcome);
        // The refused save leaves the tags as SetTags wrote them, just "Proje".
        Assert.Single(vault.Notes.Get(first.Id)!.TagIds);
        vault.Notes.SetTags(first.Id, ["Proje", "Acil"]);

        // A rename is cleaned like a new tag's name, so the tag is found again by that name.
        vault.Tags.Rename(tags["Acil"].Tag.Id, " #Öncelik ");
        // Looking up "öncelik" in lower case returns the renamed tag's id and does not create a
        // new tag.
        Assert.Equal(tags["Acil"].Tag.Id, vault.Tags.GetOrCreate("öncelik").Id);
        // A name that is empty once spaces and '#' are removed is rejected.
        Assert.Throws<ArgumentException>(() => vault.Tags.Rename(tags["Acil"].Tag.Id, " # "));
        vault.Tags.Delete(tags["Proje"].Tag.Id);
        // Deleting a tag also removes it from its notes. "başlangıç" is not created anywhere in
        // this test, so it comes with the new vault.
        Assert.Equal(["başlangıç", "Öncelik"], vault.Tags.GetAllWithCounts().Select(x => x.Tag.Name));
        Assert.Empty(vault.Notes.Get(second.Id)!.TagIds);

        vault.Notes.SetTags(first.Id, []);
        // Öncelik is now on no note, so one orphan is removed and "başlangıç" remains.
        Assert.Equal(1, vault.Tags.RemoveOrphans());
        Assert.Equal("başlangıç", Assert.Single(vault.Tags.GetAllWithCounts()).Tag.Name);
    }

    [Fact] // job 9
    public void Attachments_StoredEncrypted_ReadBack_Deleted_AndPdfDocxTextSearched()
    {
        using var t = new TestVault();
        using PrivalixVault vault = t.CreateOpen();
        Note note = vault.Notes.Create(null, "Belgeler");
        string file = Path.Combine(t.Folder, "not.txt");
        File.WriteAllText(file, "düz metin içeriği");

        // AddFile reads the file from disk, while Add takes the bytes directly.
        Attachment text = vault.Attachments.AddFile(note.Id, file);
        Attachment pdf = vault.Attachments.Add(note.Id, "rapor.pdf", Pdf("Kuantum raporu"));
        vault.Attachments.Add(note.Id, "mektup.docx", Docx("Zeplin mektubu"));

        Assert.Equal("düz metin içeriği", Encoding.UTF8.GetString(vault.Attachments.ReadContent(text)));
        // The blob is stored under a path keyed by its SHA-256, and its bytes on disk do not
        // contain the plaintext.
        string onDisk = Encoding.UTF8.GetString(File.ReadAllBytes(t.Paths.BlobPath(text.Sha256)));
        Assert.DoesNotContain("metin", onDisk);
        // Text extracted from the PDF and DOCX attachments makes their note searchable.
        Assert.Equal([note.Id], Find(vault, "kuantum"));
        Assert.Equal([note.Id], Find(vault, "zeplin"));

        vault.Attachments.Delete(pdf.Id);
        Assert.Equal(2, vault.Attachments.GetForNote(note.Id).Count);
        // Deleting the attachment also removes its blob and drops its extracted text from search.
        Assert.False(vault.Attachments.HasBlob(pdf.Sha256));
        Assert.Empty(Find(vault, "kuantum"));
    }

    [Fact] // job 10
    public void Backups_CreateInspectRotateAndRestoreIntoAFolderThatOpens()
    {
        using var t = new TestVault();
        string full = Path.Combine(t.Folder, "tam" + BackupService.Extension);
        string lean = Path.Combine(t.Folder, "yalin" + BackupService.Extension);
        string noteId;
        using (PrivalixVault vault = t.CreateOpen())
        {
            noteId = vault.Notes.Create(null, "Yedeklenen").Id;
            vault.Attachments.Add(noteId, "ek.txt", Encoding.UTF8.GetBytes("ek"));
            vault.Backups.Create(full);
            // The lean backup leaves out both the attachment files and the key file.
            vault.Backups.Create(lean, includeAttachments: false, includeKeyFile: false);

            for (int i = 0; i < 11; i++)
            {
                // Eleven empty files with the same prefix and extension as rotating backups, each
                // dated one day later than the last.
                string old = Path.Combine(t.Paths.BackupsFolder, $"privalix-2000010{i:00}-000000{BackupService.Extension}");
                File.WriteAllText(old, "");
                File.SetLastWriteTimeUtc(old, new DateTime(2000, 1, 1).AddDays(i));
            }
            string newest = vault.Backups.CreateRotatingBackup();
            string[] kept = Directory.GetFiles(t.Paths.BackupsFolder);
            // Eleven old files plus the new backup make 12, and rotation keeps 10, including the
            // newest.
            Assert.Equal(10, kept.Length);
            Assert.Contains(newest, kept);
        }

        RestorePreview preview = BackupService.Inspect(full);
        Assert.True(preview.HasDatabase && preview.HasKeyFile);
        Assert.Equal(1, preview.AttachmentFileCount);
        // Inspect reads the archive without restoring it. Its note count of 2 is the welcome note
        // plus "Yedeklenen".
        Assert.Equal(2, preview.Manifest.NoteCount);
        RestorePreview leanPreview = BackupService.Inspect(lean);
        Assert.False(leanPreview.HasKeyFile);
        Assert.Equal(0, leanPreview.AttachmentFileCount);

        var target = new PrivalixPaths(Path.Combine(t.Folder, "geri"));
        // Restoring into a new folder gives a vault that opens with the original PIN, because the
        // full backup included the key file.
        BackupService.Restore(full, target.Root);
        using PrivalixVault restored = PrivalixVault.OpenWithPin(target, Pin).Vault!;
        Attachment attachment = Assert.Single(restored.Attachments.GetForNote(noteId));
        Assert.Equal("ek", Encoding.UTF8.GetString(restored.Attachments.ReadContent(attachment)));
    }

    [Fact] // job 11
    public void CopyNotes_CopiesLiveNotesOnce_WithTagsNotebooksAttachments_AndStatisticsCount()
    {
        using var s = new TestVault();
        using var d = new TestVault();
        using PrivalixVault source = s.CreateOpen();
        using PrivalixVault target = d.CreateOpen();
        Note note = source.Notes.Create(source.EnsureNotebookPath("A/B"), "Taşınan");
        source.Notes.SetTags(note.Id, ["x"]);
        source.Attachments.Add(note.Id, "ek.txt", Encoding.UTF8.GetBytes("ek"));
        // The source holds four notes: its welcome note, the note in A/B with a tag and an
        // attachment, an archived note and a trashed note.
        Note archived = source.Notes.Create(null, "Arşiv");
        source.Notes.SetArchived(archived.Id, true);
        Note trashed = source.Notes.Create(null, "Çöp");
        source.Notes.MoveToTrash(trashed.Id);

        VaultImport.ImportResult result = VaultImport.CopyNotes(source, target);
        // The three live notes are copied and keep their ids; the trashed note is not copied.
        Assert.Equal((3, 1, 0), (result.Notes, result.Attachments, result.MissingAttachments));
        Assert.Equal("A / B", target.NotebookPath(target.Notes.Get(note.Id)!.NotebookId));
        Assert.Null(target.Notes.Get(trashed.Id));
        // A second copy adds nothing, because notes already present are skipped.
        Assert.Equal(0, VaultImport.CopyNotes(source, target).Notes);

        PrivalixVault.VaultStatistics stats = target.GetStatistics();
        // Three active notes are the target's own welcome note, the copied welcome note and
        // "Taşınan".
        Assert.Equal((3, 1, 0), (stats.ActiveNotes, stats.ArchivedNotes, stats.TrashedNotes));
        // Three notebooks are Genel, A and B, so the copied Genel is matched with the target's
        // existing one. Two tags are "x" plus the start tag that each new vault already has.
        Assert.Equal((3, 2, 1), (stats.Notebooks, stats.Tags, stats.Attachments));
    }

    private static byte[] Pdf(string text)
    {
        var builder = new PdfDocumentBuilder();
        PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // One page of Standard 14 Helvetica text, which PdfPig writes so that its text can be
        // extracted again.
        builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(50, 700), font);
        return builder.Build();
    }

    private static byte[] Docx(string text)
    {
        using var stream = new MemoryStream();
        // The writer and the zip are disposed before ToArray, so the archive is complete. A
        // MemoryStream can still be read with ToArray after it has been closed.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
        {
            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">" +
                $"<w:body><w:p><w:r><w:t>{text}</w:t></w:r></w:p></w:body></w:document>");
        }
        return stream.ToArray();
    }
}
