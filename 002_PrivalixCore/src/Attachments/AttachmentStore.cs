using System.Security.Cryptography;
using Privalix.Core.Crypto;
using Privalix.Core.Data;
using Privalix.Core.Model;
using Privalix.Core.Security;
using Microsoft.Data.Sqlite;

namespace Privalix.Core.Attachments;

/// <summary>
/// Attached files. Each one is stored twice: its content is in the shared blob store
/// (AEAD-sealed, named by its SHA-256 — so the same file attached twice is only on disk
/// once), and its metadata is in the Attachments table. Both get synced.
/// </summary>
public sealed class AttachmentStore
{
    private readonly PrivalixDatabase db;

    /// <summary>Per-file size cap.</summary>
    public const long MaxFileBytes = 200L * 1024 * 1024;

    /// <summary>Above this a file is still accepted, but counts as large.</summary>
    public const long LargeFileWarningBytes = 25L * 1024 * 1024;

    private const string Aad = "defter/attachment/v1";

    private readonly byte[] _key;

    /// <summary>Characters Windows refuses in a file name (plus control characters).</summary>
    public static readonly char[] PortableInvalidFileNameChars =
        new[] { '"', '<', '>', '|', ':', '*', '?', '\\', '/' }
            .Concat(Enumerable.Range(0, 32).Select(i => (char)i))
            .ToArray();

    public AttachmentStore(PrivalixDatabase database, VaultKeys keys)
    {
        db = database;
        _key = keys.AttachmentKey;
    }

    /// <summary>
    /// Zeroes the key array in place. Later calls that seal or open with it work on zeroed bytes.
    /// </summary>
    internal void Wipe() => CryptographicOperations.ZeroMemory(_key);

    // ---- Add ----

    /// <summary>Attaches a file from disk. The source file is not modified or deleted.</summary>
    public Attachment AddFile(string noteId, string sourcePath)
    {
        var info = new FileInfo(sourcePath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("Dosya bulunamadı.", sourcePath);
        }

        // Checks the size on disk before reading, so an oversized file is never loaded into
        // memory. Add checks the length again for callers that pass bytes directly.
        if (info.Length > MaxFileBytes)
        {
            throw new InvalidOperationException(
                $"Dosya çok büyük (en fazla {MimeTypes.HumanSize(MaxFileBytes)}).");
        }

        return Add(noteId, info.Name, File.ReadAllBytes(sourcePath));
    }

    /// <summary>Attaches raw content under the given name.</summary>
    public Attachment Add(string noteId, string fileName, byte[] content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(content);
        if (content.Length > MaxFileBytes)
        {
            throw new InvalidOperationException(
                $"Dosya çok büyük (en fazla {MimeTypes.HumanSize(MaxFileBytes)}).");
        }

        var safeName = SanitizeFileName(fileName);
        // The lower-case hex SHA-256 of the plaintext is both the blob's file name and part of its
        // associated data.
        var sha256 = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        // The blob is written before the row is inserted. If the insert then fails, the blob is
        // left without a reference until CleanUpOrphanBlobs removes it.
        WriteBlobIfMissing(sha256, content);

        var attachment = new Attachment
        {
            NoteId = noteId,
            FileName = safeName,
            MimeType = MimeTypes.ForFileName(safeName),
            SizeBytes = content.Length,
            Sha256 = sha256,
        };

        // Text is extracted from the sanitized name, so the file type is judged by the same name
        // that gets stored.
        var extractedText = TextExtraction.Extract(safeName, content);

        return db.Write(connection =>
        {
            using (var cmd = connection.Cmd(
                "INSERT INTO Attachments (Id, NoteId, FileName, MimeType, SizeBytes, Sha256, TextContent, CreatedAt)\n" +
                "VALUES ($id, $note, $name, $mime, $size, $sha, $text, $created);"))
            {
                cmd.With("$id", attachment.Id)
                   .With("$note", attachment.NoteId)
                   .With("$name", attachment.FileName)
                   .With("$mime", attachment.MimeType)
                   .With("$size", attachment.SizeBytes)
                   .With("$sha", attachment.Sha256)
                   .With("$text", extractedText)
                   .With("$created", SqliteHelpers.Iso(attachment.CreatedAt));
                cmd.ExecuteNonQuery();
            }

            // Reindex and the resync mark run inside the same write as the insert, so the search
            // index and sync state change together with the row.
            NoteStore.Reindex(connection, noteId);
            MarkNoteForResync(connection, noteId);
            return attachment;
        });
    }

    /// <summary>
    /// Flags the note's sync state so that its changed attachment set is synced again.
    /// </summary>
    private static void MarkNoteForResync(SqliteConnection connection, string noteId)
    {
        using var cmd = connection.Cmd(
            "UPDATE SyncState SET LocalVersion = -1 WHERE NoteId = $id;");
        cmd.With("$id", noteId);
        cmd.ExecuteNonQuery();
    }

    // ---- Read ----

    public IReadOnlyList<Attachment> GetForNote(string noteId) => db.Read(connection =>
    {
        using var cmd = connection.Cmd(
            "SELECT Id, NoteId, FileName, MimeType, SizeBytes, Sha256, CreatedAt\n" +
            "FROM Attachments WHERE NoteId = $note ORDER BY CreatedAt;");
        cmd.With("$note", noteId);
        using var reader = cmd.ExecuteReader();
        var list = new List<Attachment>();
        while (reader.Read())
        {
            list.Add(ReadAttachment(reader));
        }

        return (IReadOnlyList<Attachment>)list;
    });

    public Attachment? Get(string attachmentId) => db.Read(connection =>
    {
        using var cmd = connection.Cmd(
            "SELECT Id, NoteId, FileName, MimeType, SizeBytes, Sha256, CreatedAt\n" +
            "FROM Attachments WHERE Id = $id;");
        cmd.With("$id", attachmentId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadAttachment(reader) : null;
    });

    private static Attachment ReadAttachment(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0),
        NoteId = reader.GetString(1),
        FileName = reader.GetString(2),
        MimeType = reader.GetString(3),
        SizeBytes = reader.GetInt64(4),
        Sha256 = reader.GetString(5),
        CreatedAt = SqliteHelpers.GetDate(reader, 6),
    };

    // ---- Content ----

    /// <summary>
    /// Reads the original file bytes back out of the sealed blob (integrity is checked
    /// against the recorded SHA-256).
    /// </summary>
    public byte[] ReadContent(Attachment attachment)
    {
        var path = db.Paths.BlobPath(attachment.Sha256);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "Ek dosyanın içeriği bulunamadı: " + attachment.FileName, path);
        }

        var box = File.ReadAllBytes(path);
        // Opening fails with CryptographicException when the box was sealed under another key or
        // for another hash.
        var content = AesGcmBox.Open(_key, box, $"{Aad}/{attachment.Sha256}");

        var actual = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        // Catches a box that opens correctly but whose plaintext does not hash to the recorded
        // value.
        if (!string.Equals(actual, attachment.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Ek dosyanın içeriği bozulmuş görünüyor.");
        }

        return content;
    }

    /// <summary>
    /// Restores an attachment to a real file on disk (e.g. before opening it) and returns
    /// the path.
    /// </summary>
    public string ExtractTo(Attachment attachment, string targetFolder, string? fileNameOverride = null)
    {
        Directory.CreateDirectory(targetFolder);
        var safeName = SanitizeFileName(fileNameOverride ?? attachment.FileName);
        var desired = Path.Combine(targetFolder, safeName);
        // Picks a free name so an existing file in the target folder is never overwritten.
        var path = UniquePath(desired);
        File.WriteAllBytes(path, ReadContent(attachment));
        return path;
    }

    public void Delete(string attachmentId)
    {
        // The row is read first because its hash and note are still needed after the row is gone.
        var attachment = Get(attachmentId);
        if (attachment is null)
        {
            return;
        }

        db.Write(connection =>
        {
            using (var cmd = connection.Cmd("DELETE FROM Attachments WHERE Id = $id;"))
            {
                cmd.With("$id", attachmentId);
                cmd.ExecuteNonQuery();
                NoteStore.Reindex(connection, attachment.NoteId);
                MarkNoteForResync(connection, attachment.NoteId);
            }
        });

        // Runs after the write commits, so the reference count no longer includes the deleted row.
        // Another attachment with the same content keeps the blob alive.
        DeleteBlobIfUnreferenced(attachment.Sha256);
    }

    /// <summary>
    /// Deletes the blob files of the given hashes that are no longer referenced by any
    /// attachment.
    /// </summary>
    public void DeleteBlobs(IEnumerable<string> shaList)
    {
        foreach (var sha in shaList)
        {
            DeleteBlobIfUnreferenced(sha);
        }
    }

    private void DeleteBlobIfUnreferenced(string sha256)
    {
        var stillUsed = db.Read(connection =>
        {
            using var cmd = connection.Cmd("SELECT COUNT(*) FROM Attachments WHERE Sha256 = $sha;");
            cmd.With("$sha", sha256);
            // Treats a null scalar as zero references.
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0;
        });
        if (stillUsed)
        {
            return;
        }

        var path = db.Paths.BlobPath(sha256);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Deletes blob files in the blob directory that no attachment row references any more.
    /// </summary>
    /// <returns>(files deleted, bytes freed)</returns>
    public (int Files, long Bytes) CleanUpOrphanBlobs()
    {
        var referenced = db.Read(connection =>
        {
            using var cmd = connection.Cmd("SELECT DISTINCT Sha256 FROM Attachments;");
            using var reader = cmd.ExecuteReader();
            var shas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                shas.Add(reader.GetString(0));
            }

            return shas;
        });

        var root = db.Paths.AttachmentsFolder;
        if (!Directory.Exists(root))
        {
            return (0, 0);
        }

        var files = 0;
        long bytes = 0;
        foreach (var file in Directory.EnumerateFiles(root, "*.bin", SearchOption.AllDirectories))
        {
            // The file name without ".bin" is taken as the hash. The comparison ignores case,
            // matching the OrdinalIgnoreCase set above.
            var sha = Path.GetFileNameWithoutExtension(file);
            if (!referenced.Contains(sha))
            {
                // The size is read before deleting, since it cannot be read afterwards.
                bytes += new FileInfo(file).Length;
                File.Delete(file);
                files++;
            }
        }

        return (files, bytes);
    }

    /// <summary>Size of the encrypted blob store on disk.</summary>
    public long TotalBlobBytes()
    {
        var root = db.Paths.AttachmentsFolder;
        if (!Directory.Exists(root))
        {
            return 0;
        }

        return Directory.EnumerateFiles(root, "*.bin", SearchOption.AllDirectories)
            .Sum(file => new FileInfo(file).Length);
    }

    // ---- Sync support ----

    /// <summary>
    /// Stores a sealed blob under its SHA-256 name if it is not there yet. Written to a
    /// temp file and moved into place so an interrupted write can never leave a half
    /// blob behind.
    /// </summary>
    private void WriteBlobIfMissing(string sha256, byte[] content)
    {
        var path = db.Paths.BlobPath(sha256);
        if (File.Exists(path))
        {
            return; // blob names are content addresses: same name, same bytes
        }

        // Creates the blob's parent directory, so blob paths may sit in per-hash subfolders under
        // the attachments folder. CleanUpOrphanBlobs and TotalBlobBytes enumerate recursively to
        // cover them.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The hash is bound into the associated data, so a box copied under another blob's name
        // fails to open instead of returning the wrong content.
        var box = AesGcmBox.Seal(_key, content, $"{Aad}/{sha256}");
        // A random temp suffix, as in StoreBlobBox, keeps two adds of the same content from
        // writing and moving one shared temp file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(tmp, box);
        // The file only becomes visible under its final name once fully written. Overwrite covers
        // a stale target left by a concurrent writer between the existence check and here.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>True when the encrypted blob for this hash is already on disk.</summary>
    public bool HasBlob(string sha256) => File.Exists(db.Paths.BlobPath(sha256));

    /// <summary>
    /// The AEAD box of a blob exactly as it sits on disk, with no re-encryption.
    /// </summary>
    public byte[] ReadBlobBox(string sha256) => File.ReadAllBytes(db.Paths.BlobPath(sha256));

    /// <summary>
    /// Imports an attachment payload received in a sync session: seal it under this
    /// machine's key and store it under its SHA-256. Already present hashes are not
    /// written again (content addressing). Returns whether the content was accepted.
    /// </summary>
    public bool ImportContent(string sha256, byte[] content) =>
        StoreBlobBox(sha256, AesGcmBox.Seal(_key, content, $"{Aad}/{sha256}"));

    /// <summary>
    /// Stores one attachment's sealed blob, extracting its text for the search index where
    /// still missing. Returns false when the box cannot be opened with this key or its
    /// content does not match the hash.
    /// </summary>
    public bool StoreBlobBox(string sha256, byte[] box)
    {
        byte[] plain;
        try
        {
            // A box sealed under another machine's key or with different associated data lands
            // here and is rejected, not stored.
            plain = AesGcmBox.Open(_key, box, $"{Aad}/{sha256}");
        }
        catch (CryptographicException)
        {
            return false;
        }

        // Checks the decrypted content against the claimed name, so a box that opens but holds
        // other bytes is never filed under this hash.
        var actual = Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant();
        if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var path = db.Paths.BlobPath(sha256);
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A random temp suffix lets two imports of the same hash run at once without
            // clobbering each other's half-written temp file.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, box);
            File.Move(tmp, path, overwrite: true);
        }

        // Extract the searchable text now that the bytes are decryptable.
        var pending = db.Read(connection =>
        {
            using var cmd = connection.Cmd(
                "SELECT Id, NoteId, FileName FROM Attachments WHERE Sha256 = $sha AND TextContent IS NULL;");
            cmd.With("$sha", sha256);
            using var reader = cmd.ExecuteReader();
            var list = new List<(string Id, string NoteId, string FileName)>();
            while (reader.Read())
            {
                list.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            }

            return list;
        });
        foreach (var p in pending)
        {
            var text = TextExtraction.Extract(p.FileName, plain);
            // A null extraction leaves TextContent NULL, so the same row is offered again on the
            // next import of this hash.
            if (text is not null)
            {
                db.Write(connection =>
                {
                    using var cmd = connection.Cmd(
                        "UPDATE Attachments SET TextContent = $text WHERE Id = $id;");
                    cmd.With("$text", text).With("$id", p.Id);
                    cmd.ExecuteNonQuery();
                    NoteStore.Reindex(connection, p.NoteId);
                });
            }
        }

        return true;
    }

    /// <summary>
    /// Makes a note's attachment set exactly equal to <paramref name="incoming"/>. Dropped
    /// attachments leave orphan blobs behind, which <see cref="CleanUpOrphanBlobs"/>
    /// removes later.
    /// </summary>
    public void SyncNoteAttachments(string noteId, IReadOnlyList<Sync.SyncAttachment> incoming)
    {
        db.Write(connection =>
        {
            // Entries with an empty Id or a hash that IsSafeSha rejects are dropped. Because the
            // delete step compares against this filtered list, an existing row whose incoming
            // entry was dropped gets deleted too.
            var safe = incoming
                .Where(a => a.Id.Length > 0 && Sync.SyncCodec.IsSafeSha(a.Sha256))
                .ToList();

            // Remove rows that are no longer in the incoming set.
            using (var existing = connection.Cmd("SELECT Id FROM Attachments WHERE NoteId = $note;"))
            {
                existing.With("$note", noteId);
                using var reader = existing.ExecuteReader();
                var toDelete = new List<string>();
                while (reader.Read())
                {
                    var id = reader.GetString(0);
                    if (!safe.Any(a => a.Id == id))
                    {
                        toDelete.Add(id);
                    }
                }

                // The reader is closed before issuing DELETEs on the same connection, so the
                // deletes do not run while the query is still open.
                reader.Close();
                foreach (var id in toDelete)
                {
                    using var del = connection.Cmd("DELETE FROM Attachments WHERE Id = $id;");
                    del.With("$id", id);
                    del.ExecuteNonQuery();
                }
            }

            foreach (var a in safe)
            {
                using var cmd = connection.Cmd(
                    "INSERT INTO Attachments (Id, NoteId, FileName, MimeType, SizeBytes, Sha256, TextContent, CreatedAt)\n" +
                    "VALUES ($id, $note, $name, $mime, $size, $sha, NULL, $created)\n" +
                    "ON CONFLICT(Id) DO UPDATE SET NoteId = excluded.NoteId, FileName = excluded.FileName;");
                var fileName = SanitizeFileName(a.FileName);
                cmd.With("$id", a.Id)
                   .With("$note", noteId)
                   .With("$name", fileName)
                   .With("$mime", string.IsNullOrWhiteSpace(a.MimeType) ? MimeTypes.ForFileName(fileName) : a.MimeType)
                   .With("$size", a.SizeBytes)
                   .With("$sha", a.Sha256.ToLowerInvariant())
                   .With("$created", SqliteHelpers.Iso(DateTimeOffset.UtcNow));
                cmd.ExecuteNonQuery();
            }

            NoteStore.Reindex(connection, noteId);
        });
    }

    /// <summary>SHA-256 hashes of blobs referenced by an attachment that are not on this disk.</summary>
    public IReadOnlyList<string> MissingBlobShas() => db.Read(connection =>
    {
        using var cmd = connection.Cmd("SELECT DISTINCT Sha256 FROM Attachments;");
        using var reader = cmd.ExecuteReader();
        var missing = new List<string>();
        while (reader.Read())
        {
            var sha = reader.GetString(0);
            if (!File.Exists(db.Paths.BlobPath(sha)))
            {
                missing.Add(sha);
            }
        }

        return (IReadOnlyList<string>)missing;
    });

    /// <summary>SHA-256 hashes of every blob referenced by an attachment that exists on this disk.</summary>
    public IReadOnlyList<string> LocalBlobShas() => db.Read(connection =>
    {
        using var cmd = connection.Cmd("SELECT DISTINCT Sha256 FROM Attachments;");
        using var reader = cmd.ExecuteReader();
        var present = new List<string>();
        while (reader.Read())
        {
            var sha = reader.GetString(0);
            if (File.Exists(db.Paths.BlobPath(sha)))
            {
                present.Add(sha);
            }
        }

        return (IReadOnlyList<string>)present;
    });

    // ---- Names ----

    public static string SanitizeFileName(string fileName)
    {
        var name = fileName.Trim();
        // Strip any directory part the caller might have passed along.
        name = name[(name.LastIndexOfAny(['/', '\\']) + 1)..];
        foreach (var invalid in PortableInvalidFileNameChars)
        {
            name = name.Replace(invalid, '_');
        }

        // A name that trims to nothing falls back to a fixed default name.
        if (name.Length == 0)
        {
            name = "dosya";
        }

        // Truncates to 180 characters. The cut can remove the extension, which changes the guessed
        // MIME type.
        if (name.Length > 180)
        {
            name = name[..180];
        }

        return name;
    }

    public static string UniquePath(string desiredPath)
    {
        if (!File.Exists(desiredPath))
        {
            return desiredPath;
        }

        var directory = Path.GetDirectoryName(desiredPath)!;
        var baseName = Path.GetFileNameWithoutExtension(desiredPath);
        var extension = Path.GetExtension(desiredPath);

        // Tries "name (2).ext" up to "name (9999).ext". If all of these are taken, a GUID suffix
        // is used. Nothing is reserved, so another writer can still take the returned path before
        // it is used.
        for (var n = 2; n < 10_000; n++)
        {
            var candidate = Path.Combine(directory, $"{baseName} ({n}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        return Path.Combine(directory, $"{baseName} ({Guid.NewGuid():N}){extension}");
    }
}
