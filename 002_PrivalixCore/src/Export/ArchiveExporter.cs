/*
 * Builds a zip export from chosen notes. ExportToZip removes any file already at the output path,
 * then for each item writes a Markdown entry named by UniqueFileName and, when asked and the blob
 * is present, the attachment's bytes from the AttachmentStore. Metadata for each note is gathered
 * as anonymous objects and serialised into notlar.json only after every note has been written. The
 * summary's size is read after the archive is disposed, so it is the finished file's length.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Privalix.Core.Attachments;

namespace Privalix.Core.Export;

/// <summary>
/// Writes notes into a zip: one Markdown file per note, notlar.json with the notes' data in
/// machine-readable form, and the attachments under ekler/&lt;id&gt;/ when asked.
/// </summary>
public sealed class ArchiveExporter
{
    private const string DataEntry = "notlar.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly AttachmentStore _attachments;

    public ArchiveExporter(AttachmentStore attachments)
    {
        _attachments = attachments;
    }

    public ExportSummary ExportToZip(IReadOnlyList<NoteExportItem> items, string outputPath, bool includeAttachments)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty selection throws instead of producing an archive holding only an empty
        // notlar.json.
        if (items.Count == 0)
        {
            throw new InvalidOperationException("Dışa aktarılacak not seçilmedi.");
        }

        // A bare file name has no directory part, so nothing is created and the current directory
        // is used.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // ZipFile.Open in Create mode will not open over an existing file, so an earlier export at
        // the same path is deleted first.
        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        // Shared by all notes and compared ignoring case, so "Liste" and "liste" do not map to the
        // same entry.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var notes = new List<object>(items.Count);
        using (ZipArchive archive = ZipFile.Open(outputPath, ZipArchiveMode.Create))
        {
            foreach (var item in items)
            {
                var note = item.Note;
                string fileName = UniqueFileName(note.Title, usedNames);
                WriteEntry(archive, fileName, Encoding.UTF8.GetBytes(note.Body));

                var attachments = new List<object>(item.Attachments.Count);
                foreach (var attachment in item.Attachments)
                {
                    // The entry path holds the attachment id that the note's defter://ek/ links name.
                    string? path = null;
                    // Without the blob, or when attachments are not wanted, the attachment is
                    // still listed in the JSON but with Path null.
                    if (includeAttachments && _attachments.HasBlob(attachment.Sha256))
                    {
                        // A folder per attachment id keeps two attachments with the same file name
                        // apart.
                        path = $"ekler/{attachment.Id}/{Sanitize(attachment.FileName)}";
                        WriteEntry(archive, path, _attachments.ReadContent(attachment));
                    }

                    attachments.Add(new { attachment.Id, attachment.FileName, attachment.MimeType, attachment.SizeBytes, Path = path });
                }

                notes.Add(new
                {
                    note.Id,
                    note.Title,
                    File = fileName,
                    item.NotebookPath,
                    Tags = item.TagNames,
                    note.IsPinned,
                    note.IsArchived,
                    note.DeletedAt,
                    note.Color,
                    note.CreatedAt,
                    note.UpdatedAt,
                    note.Body,
                    Attachments = attachments,
                });
            }

            // Written inside the using block after the loop, so it holds every note and the
            // archive is flushed before FileInfo reads its length.
            WriteEntry(archive, DataEntry, JsonSerializer.SerializeToUtf8Bytes(notes, JsonOptions));
        }

        return new ExportSummary(outputPath, items.Count, new FileInfo(outputPath).Length);
    }

    private static void WriteEntry(ZipArchive archive, string name, byte[] content)
    {
        // The entry stream is disposed before the next CreateEntry call, because in Create mode
        // only one entry can be open at a time.
        using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(content);
    }

    /// <summary>The note's title as a file name, e.g. "Alışveriş: liste" becomes "Alışveriş- liste.md"; repeats get " (2)", " (3)".</summary>
    private static string UniqueFileName(string title, HashSet<string> used)
    {
        // Sanitising happens before the 80-character cut, and an empty or whitespace title becomes
        // "başlıksız not".
        string stem = Sanitize(string.IsNullOrWhiteSpace(title) ? "başlıksız not" : title);
        if (stem.Length > 80)
        {
            stem = stem[..80].Trim();
        }

        string name = stem + ".md";
        // HashSet.Add returns false when the name is taken: a second "Liste.md" becomes "Liste
        // (2).md", a third "Liste (3).md".
        for (int n = 2; !used.Add(name); n++)
        {
            name = $"{stem} ({n}).md";
        }

        return name;
    }

    private static string Sanitize(string name)
    {
        // Each character in PortableInvalidFileNameChars becomes '-', and surrounding spaces are
        // trimmed afterwards.
        foreach (char invalid in AttachmentStore.PortableInvalidFileNameChars)
        {
            name = name.Replace(invalid, '-');
        }

        return name.Trim();
    }
}
