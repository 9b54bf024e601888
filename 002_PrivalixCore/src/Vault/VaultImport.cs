/*
 * Copies every non-deleted note from one open vault into another, keeping note ids and skipping
 * ids the target already has. Tags and notebooks are matched by name in the target, and missing
 * notebooks are created along the path. Attachment metadata is registered before each attachment's
 * content is copied by its SHA-256 hash, and the counts are returned.
 */
using Privalix.Core.Export;
using Privalix.Core.Model;

namespace Privalix.Core.Vault;

/// <summary>
/// Farklı bir defterden (kaynak kasa) notları aktarır. Gerekli içerik (defter
/// ağacı, etiketler) hedefte referans kırılmadan oluşturulur. Kimlikler korunur;
/// zaten var olan notlar tekrar eklenmez.
/// </summary>
public static class VaultImport
{
    public sealed record ImportResult(int Notes, int Attachments, int MissingAttachments);

    public static ImportResult CopyNotes(PrivalixVault source, PrivalixVault target)
    {
        // The source tag map is built once. Names are what cross over, since tag ids are not
        // carried to the target.
        Dictionary<string, string> tagNames = source.Tags.GetAllWithCounts()
            .ToDictionary(t => t.Tag.Id, t => t.Tag.Name);
        int notes = 0;
        int attachments = 0;
        int missing = 0;

        foreach (string id in source.Notes.AllNoteIds(NoteScope.All))
        {
            Note? n = source.Notes.Get(id);
            if (n == null || n.IsDeleted) continue;
            // An existing id is skipped entirely: its tags, notebook, color and attachments are
            // not updated.
            if (target.Notes.Get(id) != null) continue; // aynı kimlik zaten var — atla

            // The notebook is passed as null here; the note is placed in its notebook by the move
            // a few lines below.
            target.Notes.CreateWithId(n.Id, n.Title, n.Body, n.CreatedAt, n.UpdatedAt,
                null, n.IsPinned, n.IsArchived);
            var tagNamesForNote = n.TagIds.Select(t => tagNames.GetValueOrDefault(t, ""))
                .Where(s => s.Length > 0).ToList();
            if (tagNamesForNote.Count > 0) target.Notes.SetTags(n.Id, tagNamesForNote);
            // The source path string is resolved in the target by name, creating missing
            // notebooks. It is null when the note has no notebook.
            string? nbPath = target.EnsureNotebookPath(source.NotebookPath(n.NotebookId));
            if (nbPath != null) target.Notes.MoveToNotebook(n.Id, nbPath);
            if (!string.IsNullOrEmpty(n.Color)) target.Notes.SetColor(n.Id, n.Color);

            IReadOnlyList<Attachment> atts = source.Attachments.GetForNote(n.Id);
            if (atts.Count > 0)
            {
                target.Attachments.SyncNoteAttachments(n.Id,
                    new List<Sync.SyncAttachment>(atts.Select(a => new Sync.SyncAttachment
                    {
                        Id = a.Id,
                        FileName = a.FileName,
                        MimeType = a.MimeType,
                        SizeBytes = a.SizeBytes,
                        Sha256 = a.Sha256,
                    })));
            }
            foreach (Attachment att in atts)
            {
                // A blob absent from the source, or a failed import, counts as missing. Example:
                // three attachments with one blob absent gives 2 copied and 1 missing.
                if (!source.Attachments.HasBlob(att.Sha256)) { missing++; continue; }
                if (target.Attachments.ImportContent(att.Sha256, source.Attachments.ReadContent(att)))
                    attachments++;
                else
                    missing++;
            }
            // The note counts as imported even when some of its attachments are missing.
            notes++;
        }
        return new ImportResult(notes, attachments, missing);
    }
}
