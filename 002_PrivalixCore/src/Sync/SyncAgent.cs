using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privalix.Core.Data;
using Privalix.Core.Model;
using Privalix.Core.Vault;
using Microsoft.Data.Sqlite;

namespace Privalix.Core.Sync;

/// <summary>
/// The desktop side of synchronisation. Everything is decided here: the
/// phone merely mirrors. One pass is
///
/// 1. <b>pull</b> everything the server has that this vault has not seen, and
///    merge it — per note, last-writer-wins on the per-note version, with a
///    conflict copy whenever both sides edited since they last agreed;
/// 2. <b>push</b> everything that changed here, with the version the server is
///    known to hold; the server accepts only when that still matches;
/// 3. <b>transfer secure blobs</b>, because an attachment travels as its box and
///    its key only inside another box.
///
/// Records are encrypted under the vault's master key, so this desktop, every
/// paired device and nothing else can read them. Blobs travel as ciphertext too,
/// under the address of their encrypted box.
/// </summary>
public sealed class SyncAgent
{
    private readonly PrivalixVault _vault;
    private readonly ISyncTransport _client;
    private readonly string? _serverIdentity;
    private readonly byte[] _recordKey;
    private Dictionary<string, string>? _tagNames;

    public SyncAgent(PrivalixVault vault, ISyncTransport client, string? serverIdentity = null)
    {
        _vault = vault;
        _client = client;
        _serverIdentity = serverIdentity;
        _recordKey = SyncProtocol.RecordKey(_vault.Keys.MasterKey);
    }

    /// <summary>Run one full pass against the paired server. Never throws: a
    /// failed pass is reported, because the desktop keeps working offline and
    /// the next pass simply picks up where this one stopped.</summary>
    public async Task<SyncReport> SynchroniseAsync(CancellationToken token = default)
    {
        if (!await _client.IsReachableAsync(token))
        {
            // An unreachable server returns a report without touching any state, so the next pass
            // starts from the same sequence.
            return new SyncReport(0, 0, 0, 0, 0, LastSequence(), "Eşzamanlama sunucusuna ulaşılamadı.");
        }
        AdoptServerIdentity();
        try
        {
            var (pulled, created, pulledConflicts) = await PullAsync(token);
            var (pushed, failed, pushedConflicts) = await PushAsync(token);
            // Runs after push, so notes with local edits have already been pushed with a version
            // and no longer qualify as legacy candidates.
            await ResealLegacyRecordsAsync(token);
            var failedBlobs = await TransferBlobsAsync(token);
            return new SyncReport(pushed, pulled, created, pulledConflicts + pushedConflicts,
                failed + failedBlobs, LastSequence());
        }
        catch (Exception ex)
        {
            // Everything completed before the failure stays recorded, because each step stores its
            // progress as it goes.
            return new SyncReport(0, 0, 0, 0, 0, LastSequence(), "Eşzamanlama başarısız: " + ex.Message);
        }
    }

    /// <summary>How many notes, deletions and blobs still differ from the
    /// server, as an estimate for the UI.</summary>
    public int PendingCount()
    {
        var uploaded = UploadedBlobs();
        var notes = ChangedNoteIds().Count + Tombstones().Count;
        // Compared case-insensitively, the same way UploadedBlobs builds its set.
        var blobs = _vault.Attachments.LocalBlobShas().Count(sha => !uploaded.Contains(sha));
        return notes + blobs;
    }

    private async Task<(int Pulled, int Created, int Conflicts)> PullAsync(CancellationToken token)
    {
        var since = LastSequence();
        int pulled = 0, created = 0, conflicts = 0;
        RecordPage page;
        do
        {
            page = await _client.PullAsync(since, 200, token);
            if (page.Records.Count == 0)
            {
                // Even an empty page moves the cursor up to the server's sequence, but never down,
                // so a server reporting a lower sequence does not cause a re-pull.
                SetLastSequence(System.Math.Max(since, page.Sequence));
                break;
            }
            foreach (var record in page.Records)
            {
                // The cursor moves past every record before any check, so skipped records are
                // passed too and a record that cannot be read is not fetched again on every pass.
                since = System.Math.Max(since, record.Sequence);
                if (!SyncCodec.TryDecrypt(_recordKey, record.NoteId, record.Payload, out var payload)
                    || payload == null || !SyncCodec.IsAuthentic(record, payload))
                {
                    // Corrupt, tampered or sealed with someone else's key:
                    // skipping it must not stop the rest of the pass.
                    continue;
                }
                // Checked after the authenticity test: a writer known to seal with versions never
                // sends an unversioned record. One that arrives anyway is an older record sent
                // again.
                if (IsReplay(payload))
                {
                    continue;
                }
                // Records that carry a version mark the note and their writer as sealed. From then
                // on, unversioned records from that writer count as replays.
                if (payload.RecordVersion != null)
                {
                    MarkSealed(record.NoteId);
                    if (!string.IsNullOrEmpty(payload.SealedBy)) { MarkSealedWriter(payload.SealedBy); }
                }
                switch (Apply(record, payload))
                {
                    case ApplyOutcome.Created: created++; break;
                    case ApplyOutcome.Updated: pulled++; break;
                    case ApplyOutcome.ConflictCopy: conflicts++; break;
                }
            }
            // Saved after every page, so a pass that fails halfway resumes after the last
            // completed page.
            SetLastSequence(since);
        }
        while (page.HasMore);
        return (pulled, created, conflicts);
    }

    private enum ApplyOutcome { Skipped, Created, Updated, ConflictCopy }

    private ApplyOutcome Apply(SyncRecord record, SyncPayload payload)
    {
        var local = _vault.Notes.Get(record.NoteId);
        var state = ReadState(record.NoteId);

        // Already reflected locally: this record is the confirmation of our own
        // push, or an exact replay of a change already merged.
        if (state is { } merged && merged.Remote >= record.Version)
        {
            return ApplyOutcome.Skipped;
        }

        if (record.Deleted)
        {
            if (local == null)
            {
                // Nothing here to delete; any remembered local deletion of it
                // is settled.
                DeleteTombstone(record.NoteId);
                return ApplyOutcome.Skipped;
            }
            if (local.IsDeleted)
            {
                WriteState(record.NoteId, local.Version, record.Version);
                return ApplyOutcome.Skipped;
            }
            // A missing state (never agreed) never counts as unchanged, so the deletion cannot
            // remove a note this vault has not yet compared.
            if (state is { } agreed && local.Version == agreed.Local)
            {
                // No un-synced edit here: the phone's deletion wins cleanly.
                // It becomes a soft delete (the Trash) on this desktop too, so
                // that "deleted" means the same thing on every device.
                _vault.Notes.MoveToTrash(record.NoteId);
                var trashed = _vault.Notes.Get(record.NoteId);
                WriteState(record.NoteId, trashed?.Version ?? 0, record.Version);
                return ApplyOutcome.Updated;
            }
            // A local edit the phone never saw: do not destroy it. The note
            // stays here and is pushed again on the next pass.
            WriteState(record.NoteId, -1, record.Version);
            return ApplyOutcome.Skipped;
        }

        if (local == null)
        {
            // A note this vault does not know yet: new from the phone.
            if (ReadTombstone(record.NoteId) is { } deletedVersion && deletedVersion >= record.Version)
            {
                // This vault deleted it at that version already.
                return ApplyOutcome.Skipped;
            }
            if (ReadTombstone(record.NoteId) != null)
            {
                // The remembered deletion is older than this record and no
                // longer applies.
                DeleteTombstone(record.NoteId);
            }
            var created = _vault.Notes.CreateWithId(record.NoteId, payload.Title, payload.Body,
                payload.CreatedAt, payload.UpdatedAt, updatedBy: null, payload.IsPinned, payload.IsArchived);
            if (payload.Tags.Count > 0) { _vault.Notes.SetTags(created.Id, payload.Tags); }
            // Drops the cached tag id to name map, because SetTags may have created tags that the
            // map does not have yet.
            _tagNames = null;
            if (_vault.EnsureNotebookPath(payload.NotebookPath) is { } notebook)
            {
                _vault.Notes.MoveToNotebook(created.Id, notebook);
            }
            if (payload.Attachments.Count > 0)
            {
                _vault.Attachments.SyncNoteAttachments(created.Id, payload.Attachments);
            }
            RememberBlobAddresses(payload.Attachments);
            var fresh = _vault.Notes.Get(created.Id)!;
            WriteState(record.NoteId, fresh.Version, record.Version);
            return ApplyOutcome.Created;
        }

        // Both sides know this note. Local "unchanged since our last agreement"
        // means the phone's version simply supersedes it.
        bool localUnchanged = state is { } base_ && local.Version == base_.Local;
        // Tags are compared by name, because ids are local to each device. Ids with no known name
        // are dropped, the same way BuildPayload drops them.
        var localTags = local.TagIds
            .Select(id => TagNames.GetValueOrDefault(id, ""))
            .Where(n => n.Length > 0);
        bool identical = local.Title == payload.Title
            && local.Body == payload.Body
            && local.IsPinned == payload.IsPinned
            && local.IsArchived == payload.IsArchived
            && !local.IsDeleted
            && SamePath(_vault.NotebookPath(local.NotebookId), payload.NotebookPath)
            && SameTags(localTags, payload.Tags)
            && SameAttachments(local.Id, payload.Attachments);
        // With a recorded base and an unsynced local edit, identical content still falls through
        // to the conflict path. Only an unchanged note, or one never compared, takes the shortcut.
        if (identical && (localUnchanged || state == null))
        {
            // Same content: remember the base and move on.
            WriteState(record.NoteId, local.Version, record.Version);
            return ApplyOutcome.Skipped;
        }

        if (localUnchanged)
        {
            // Fast-forward. This is a normal update: a conflict copy is made
            // only when both sides edited since the last recorded agreement.
            local.Title = payload.Title;
            local.Body = payload.Body;
            local.IsPinned = payload.IsPinned;
            local.IsArchived = payload.IsArchived;
            local.DeletedAt = null;
            local.NotebookId = _vault.EnsureNotebookPath(payload.NotebookPath);
            // The note row is saved before tags and attachments, so a failed save leaves nothing
            // half applied. No state is written, so the record is merged again later.
            if (!_vault.Notes.Save(local).Success)
            {
                // Leave the note, its tags and its attachments untouched; the
                // record is tried again on a later pass.
                return ApplyOutcome.Skipped;
            }
            _vault.Notes.SetTags(local.Id, payload.Tags);
            _tagNames = null;
            _vault.Attachments.SyncNoteAttachments(local.Id, payload.Attachments);
            RememberBlobAddresses(payload.Attachments);
            var updated = _vault.Notes.Get(local.Id)!;
            WriteState(record.NoteId, updated.Version, record.Version);
            return ApplyOutcome.Updated;
        }

        // Genuine conflict: both sides edited the same note. Keep both.
        var copy = new Note
        {
            NotebookId = local.NotebookId,
            Title = payload.Title,
            Body = payload.Body,
            CreatedAt = payload.CreatedAt,
            UpdatedAt = payload.UpdatedAt,
            UpdatedBy = string.IsNullOrWhiteSpace(payload.UpdatedBy) ? "telefon" : payload.UpdatedBy,
        };
        _vault.Notes.SaveAsConflictCopy(copy);
        // Local -1 marks the note as changed, so PushAsync sends the local side while the stored
        // Remote already covers the phone's record.
        WriteState(record.NoteId, -1, record.Version);
        return ApplyOutcome.ConflictCopy;
    }

    private static bool SamePath(string? a, string? b) =>
        Segments(a).SequenceEqual(Segments(b), StringComparer.Ordinal);

    /// <summary>
    /// Empty segments and surrounding spaces are ignored, so "a//b/" and " a/b" are the same path.
    /// </summary>
    private static string[] Segments(string? path) =>
        (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Tag names are compared as sets without regard to case, so order and duplicates do not count
    /// as a difference.
    /// </summary>
    private static bool SameTags(IEnumerable<string> a, IEnumerable<string> b) =>
        new HashSet<string>(a, StringComparer.OrdinalIgnoreCase).SetEquals(b);

    private bool SameAttachments(string noteId, IReadOnlyList<SyncAttachment> incoming) =>
        new HashSet<string>(_vault.Attachments.GetForNote(noteId).Select(a => a.Id))
            .SetEquals(incoming.Select(a => a.Id));

    // --- blobs: content-addressed, encrypted --------------------------------

    private async Task<int> TransferBlobsAsync(CancellationToken token)
    {
        // A transport without blob support skips attachment transfer entirely and reports no
        // failures for it.
        if (_client is not IBlobTransport blobs) { return 0; }
        int failed = 0;
        var known = UploadedBlobs();
        // Asked once per pass, only when the first blob needs it, and then reused.
        bool? legacy = null;
        foreach (var sha in _vault.Attachments.LocalBlobShas())
        {
            if (known.Contains(sha)) { continue; }
            try
            {
                var box = _vault.Attachments.ReadBlobBox(sha);
                // Falls back to the plaintext SHA when the blob is not here and no address is
                // stored. The server then stores it under that key.
                var address = BlobAddressOf(sha) ?? sha;
                if (!await blobs.HasBlobAsync(address, token))
                {
                    await blobs.UploadBlobAsync(address, box, token);
                }
                // Servers that still look blobs up by the plaintext SHA get a
                // second copy under that key.
                legacy ??= await blobs.NeedsLegacyBlobAddressesAsync(token);
                if (legacy.Value && address != sha && !await blobs.HasBlobAsync(sha, token))
                {
                    await blobs.UploadBlobAsync(sha, box, token);
                }
                MarkBlobUploaded(sha);
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                failed++;
            }
        }

        foreach (var sha in _vault.Attachments.MissingBlobShas())
        {
            try
            {
                // Fetch by the remembered address first and accept the box only
                // if it hashes to that address; otherwise fall back to the
                // plaintext SHA.
                byte[]? box = StoredBlobAddress(sha) is { } ownAddress
                    ? await blobs.DownloadBlobAsync(ownAddress, token) : null;
                // The box is accepted only if its SHA-256 matches the stored address. The hex
                // comparison ignores case, because ToHexString produces upper case while addresses
                // are kept in lower case.
                if (box != null
                    && !System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(box))
                        .Equals(StoredBlobAddress(sha), System.StringComparison.OrdinalIgnoreCase))
                {
                    box = null;
                }
                box ??= await blobs.DownloadBlobAsync(sha, token);
                // A blob the server does not have yet is not an error. It is tried again on a
                // later pass.
                if (box == null) { continue; }
                // The blob is marked as known here, so it is not uploaded back to the server.
                if (_vault.Attachments.StoreBlobBox(sha, box)) { MarkBlobUploaded(sha); }
                else { failed++; }
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                failed++;
            }
        }
        return failed;
    }

    /// <summary>
    /// The server-side address of a local blob: the SHA-256 of its encrypted
    /// box, computed once and remembered. Null when the blob is not here.
    /// </summary>
    private string? BlobAddressOf(string sha)
    {
        // A stored address is reused, so the box is hashed at most once per blob.
        if (StoredBlobAddress(sha) is { } stored) { return stored; }
        if (!_vault.Attachments.HasBlob(sha)) { return null; }
        var address = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            _vault.Attachments.ReadBlobBox(sha))).ToLowerInvariant();
        SetBlobAddress(sha, address);
        return address;
    }

    /// <summary>The remembered address for a blob, or null.</summary>
    private string? StoredBlobAddress(string sha) =>
        _vault.Database.Read(connection =>
        {
            using var cmd = connection.Cmd(
                "SELECT Address FROM SyncBlobAddress WHERE Sha256 = $sha;");
            cmd.With("$sha", sha.ToLowerInvariant());
            return cmd.ExecuteScalar() as string;
        });

    private void SetBlobAddress(string sha, string address)
    {
        _vault.Database.WriteBookkeeping(connection =>
        {
            using var cmd = connection.Cmd(@"
INSERT INTO SyncBlobAddress (Sha256, Address) VALUES ($sha, $address)
ON CONFLICT(Sha256) DO UPDATE SET Address = excluded.Address;");
            cmd.With("$sha", sha.ToLowerInvariant()).With("$address", address.ToLowerInvariant());
            cmd.ExecuteNonQuery();
        });
    }

    private void RememberBlobAddresses(IEnumerable<SyncAttachment> attachments)
    {
        foreach (var attachment in attachments)
        {
            var address = attachment.BlobAddress;
            // Only a 64-character hex address paired with a valid SHA is kept. It is stored only
            // when the blob is not yet local, because a local blob's address comes from its own
            // box.
            if (address?.Length != 64 || !SyncCodec.IsSafeSha(attachment.Sha256)) { continue; }
            if (address.All(char.IsAsciiHexDigit) && !_vault.Attachments.HasBlob(attachment.Sha256))
            {
                SetBlobAddress(attachment.Sha256, address);
            }
        }
    }

    private HashSet<string> UploadedBlobs() =>
        _vault.Database.Read(connection =>
        {
            using var cmd = connection.Cmd("SELECT Sha256 FROM SyncBlobs;");
            using var reader = cmd.ExecuteReader();
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read()) { set.Add(reader.GetString(0)); }
            return set;
        });

    private void MarkBlobUploaded(string sha)
    {
        _vault.Database.WriteBookkeeping(connection =>
        {
            using var cmd = connection.Cmd(
                "INSERT OR IGNORE INTO SyncBlobs (Sha256, UploadedAt) VALUES ($sha, $at);");
            cmd.With("$sha", sha).With("$at", SqliteHelpers.Iso(System.DateTimeOffset.UtcNow));
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Push every note this vault believes the server is not in sync about.
    /// A version conflict triggers one pull-and-merge before a second attempt,
    /// so a change the phone made a moment earlier is never overwritten.
    /// </summary>
    private async Task<(int Pushed, int Failed, int Conflicts)> PushAsync(CancellationToken token)
    {
        int pushed = 0, failed = 0, conflicts = 0;
        foreach (var noteId in ChangedNoteIds())
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var note = _vault.Notes.Get(noteId);
                if (note == null) { break; }
                var state = ReadState(noteId);
                // Stops when the pull inside the previous attempt already recorded this exact
                // version, or another pass did, so the same edit is never pushed twice.
                if (state?.Local == note.Version) { break; } // raced; already recorded
                var payload = BuildPayload(note);
                // The push is a compare-and-set: baseVersion is what this vault last agreed the
                // server holds, 0 for a note never synced. With Remote = 4, it asks the server to
                // move 4 to 5.
                var baseVersion = state?.Remote ?? 0;
                var newVersion = baseVersion + 1;
                payload.RecordVersion = newVersion;
                payload.Deleted = note.IsDeleted;
                payload.SealedBy = System.Environment.MachineName;
                var result = await _client.PushAsync(noteId, baseVersion, newVersion,
                    note.UpdatedAt, note.IsDeleted, SyncCodec.Encrypt(_recordKey, noteId, payload), token);
                switch (result.Outcome)
                {
                    case PushOutcome.Stored:
                        // Prefers the version the server reports back, so the stored base matches
                        // the server even if it numbered the record differently from newVersion.
                        WriteState(noteId, note.Version, result.Current?.Version ?? newVersion);
                        MarkSealedWriter(System.Environment.MachineName);
                        MarkSealed(noteId);
                        pushed++;
                        break;
                    case PushOutcome.Conflict:
                        // Merges the server's current record only on the first attempt and only if
                        // it decrypts, authenticates and is not a replay. A second conflict, or an
                        // unreadable record, counts as failed and waits for the next pass.
                        if (result.Current != null && attempt == 0
                            && SyncCodec.TryDecrypt(_recordKey, noteId, result.Current.Payload, out var other)
                            && other != null && SyncCodec.IsAuthentic(result.Current, other)
                            && !IsReplay(other))
                        {
                            // Apply advances the stored Remote to the server's version, so the
                            // retry sends the right base. After a conflict copy, Local is -1, so
                            // the local note still differs from it and is pushed again.
                            if (Apply(result.Current, other) == ApplyOutcome.ConflictCopy) { conflicts++; }
                            continue; // try again on the merged base
                        }
                        failed++;
                        break;
                    default:
                        failed++;
                        break;
                }
                break;
            }
        }
        var pushedTombstones = await PushTombstonesAsync(token);
        return (pushed + pushedTombstones.Item1, failed + pushedTombstones.Item2, conflicts);
    }

    private async Task<(int Pushed, int Failed)> PushTombstonesAsync(CancellationToken token)
    {
        int pushed = 0, failed = 0;
        // Each tombstone is pushed as an empty deleted record at the next version after the one
        // this vault last saw.
        foreach (var (noteId, remote, title) in Tombstones())
        {
            var now = System.DateTimeOffset.UtcNow;
            var newVersion = remote + 1;
            var payload = new SyncPayload
            {
                Title = title,
                Body = "",
                Tags = new List<string>(),
                CreatedAt = now,
                UpdatedAt = now,
                UpdatedBy = System.Environment.MachineName,
                RecordVersion = newVersion,
                SealedBy = System.Environment.MachineName,
                Deleted = true,
            };
            var result = await _client.PushAsync(noteId, remote, newVersion, now, true,
                SyncCodec.Encrypt(_recordKey, noteId, payload), token);
            switch (result.Outcome)
            {
                case PushOutcome.Stored:
                    DeleteTombstone(noteId);
                    MarkSealedWriter(System.Environment.MachineName);
                    MarkSealed(noteId);
                    pushed++;
                    break;
                case PushOutcome.Conflict:
                    // Recreated or otherwise moved on elsewhere; the pull side
                    // of this and the next pass settles it.
                    DeleteTombstone(noteId);
                    break;
                default:
                    failed++;
                    break;
            }
        }
        return (pushed, failed);
    }

    private Dictionary<string, string> TagNames =>
        _tagNames ??= _vault.Tags.GetAllWithCounts().ToDictionary(t => t.Tag.Id, t => t.Tag.Name);

    private SyncPayload BuildPayload(Note note)
    {
        var tagNames = TagNames;
        return new SyncPayload
        {
            Title = note.Title,
            Body = note.Body,
            NotebookPath = _vault.NotebookPath(note.NotebookId),
            Tags = note.TagIds
                .Select(id => tagNames.GetValueOrDefault(id, ""))
                .Where(n => n.Length > 0)
                .ToList(),
            IsPinned = note.IsPinned,
            IsArchived = note.IsArchived,
            CreatedAt = note.CreatedAt,
            UpdatedAt = note.UpdatedAt,
            UpdatedBy = note.UpdatedBy,
            Attachments = _vault.Attachments.GetForNote(note.Id)
                .Select(a => new SyncAttachment
                {
                    Id = a.Id,
                    FileName = a.FileName,
                    MimeType = a.MimeType,
                    SizeBytes = a.SizeBytes,
                    Sha256 = a.Sha256,
                    BlobAddress = BlobAddressOf(a.Sha256),
                })
                .ToList(),
        };
    }

    /// <summary>
    /// A server address normalised for comparison: trimmed, without trailing
    /// slashes and in lower case.
    /// </summary>
    public static string NormaliseIdentity(string serverUrl) =>
        serverUrl.Trim().TrimEnd('/').ToLowerInvariant();

    private void AdoptServerIdentity()
    {
        // Without a configured server address, the stored identity and all sync bookkeeping are
        // left as they are.
        if (string.IsNullOrWhiteSpace(_serverIdentity)) { return; }
        var identity = NormaliseIdentity(_serverIdentity);
        var stored = MetaValue("sync.server");
        if (stored == identity) { return; }
        // The first identity ever seen is only recorded. Nothing is reset, because the existing
        // state already belongs to that server.
        if (stored != null)
        {
            // A different server: its sequence, blob set and write marks mean
            // nothing here. Sync fresh against it from sequence 0.
            _vault.Database.WriteBookkeeping(connection =>
            {
                using var cmd = connection.Cmd(@"
DELETE FROM SyncState;
DELETE FROM SyncTombstones;
DELETE FROM SyncBlobs;
DELETE FROM SyncSealed;
UPDATE Meta SET Value = '0' WHERE Key = 'sync.sequence';
INSERT INTO Meta(Key, Value) VALUES ('sync.resealed', '1')
    ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;");
                cmd.ExecuteNonQuery();
            });
        }
        SetMetaValue("sync.server", identity);
    }

    /// <summary>
    /// A record without a per-note version is treated as a replay when its
    /// writer is already known to seal its records with a version.
    /// </summary>
    private bool IsReplay(SyncPayload payload) =>
        payload.RecordVersion == null
        && !string.IsNullOrEmpty(payload.UpdatedBy)
        && IsSealedWriter(payload.UpdatedBy!);

    private void MarkSealed(string noteId)
    {
        _vault.Database.WriteBookkeeping(connection =>
        {
            using var cmd = connection.Cmd(
                "INSERT OR IGNORE INTO SyncSealed (NoteId) VALUES ($id);");
            cmd.With("$id", noteId);
            cmd.ExecuteNonQuery();
        });
    }

    private bool IsSealedWriter(string name) =>
        _vault.Database.Read(connection =>
        {
            using var cmd = connection.Cmd("SELECT 1 FROM SyncSealedWriters WHERE Name = $name;");
            cmd.With("$name", name);
            return cmd.ExecuteScalar() != null;
        });

    private void MarkSealedWriter(string name)
    {
        _vault.Database.WriteBookkeeping(connection =>
        {
            using var cmd = connection.Cmd(
                "INSERT OR IGNORE INTO SyncSealedWriters (Name) VALUES ($name);");
            cmd.With("$name", name);
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Once, re-push every synced note whose record on the server was written
    /// without a per-note version, at the next version, so that the server
    /// holds a versioned record for it.
    /// </summary>
    private async Task ResealLegacyRecordsAsync(CancellationToken token)
    {
        // Runs once per server. The flag is set only after every candidate was stored.
        if (MetaValue("sync.resealed") == "1") { return; }
        // Candidates are notes in agreement with the server, with no versioned record seen or
        // written for them.
        var candidates = _vault.Database.Read(connection =>
        {
            using var cmd = connection.Cmd(@"
SELECT s.NoteId, s.RemoteVersion FROM SyncState s
JOIN Notes n ON n.Id = s.NoteId
WHERE s.LocalVersion = n.Version
  AND s.NoteId NOT IN (SELECT NoteId FROM SyncSealed);");
            using var reader = cmd.ExecuteReader();
            var list = new List<(string, int)>();
            while (reader.Read()) { list.Add((reader.GetString(0), reader.GetInt32(1))); }
            return list;
        });
        int unfinished = 0;
        foreach (var (noteId, remote) in candidates)
        {
            var note = _vault.Notes.Get(noteId);
            if (note == null) { continue; }
            var payload = BuildPayload(note);
            var newVersion = remote + 1;
            payload.RecordVersion = newVersion;
            payload.Deleted = note.IsDeleted;
            payload.SealedBy = System.Environment.MachineName;
            var result = await _client.PushAsync(noteId, remote, newVersion, note.UpdatedAt,
                note.IsDeleted, SyncCodec.Encrypt(_recordKey, noteId, payload), token);
            if (result.Outcome == PushOutcome.Stored)
            {
                WriteState(noteId, note.Version, result.Current?.Version ?? newVersion);
                MarkSealedWriter(System.Environment.MachineName);
                MarkSealed(noteId);
            }
            else
            {
                unfinished++;
            }
        }
        // Finish only when every legacy record has been re-pushed; a later
        // pass retries the remainder.
        if (unfinished == 0) { SetMetaValue("sync.resealed", "1"); }
    }

    private string? MetaValue(string key) =>
        _vault.Database.Read(connection =>
        {
            using var cmd = connection.Cmd("SELECT Value FROM Meta WHERE Key = $key;");
            cmd.With("$key", key);
            return cmd.ExecuteScalar() as string;
        });

    private void SetMetaValue(string key, string value)
    {
        _vault.Database.WriteBookkeeping(connection =>
        {
            using var cmd = connection.Cmd(@"
INSERT INTO Meta(Key, Value) VALUES ($key, $value)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;");
            cmd.With("$key", key).With("$value", value);
            cmd.ExecuteNonQuery();
        });
    }

    // --- persisted sync state ---------------------------------------------

    private long LastSequence() =>
        _vault.Database.Read(connection =>
        {
            using var cmd = connection.Cmd("SELECT Value FROM Meta WHERE Key = 'sync.sequence';");
            // A missing or unparsable value means sequence 0, so the pull starts from the
            // beginning.
            return long.TryParse(cmd.ExecuteScalar() as string, out var v) ? v : 0L;
        });

    private void SetLastSequence(long sequence)
    {
        _vault.Database.WriteBookkeeping(connection =>
        {
            using var cmd = connection.Cmd(@"
INSERT INTO Meta(Key, Value) VALUES ('sync.sequence', $value)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;");
            cmd.With("$value", sequence.ToString());
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>Notes whose live version differs from the agreed one, or that
    /// have never been compared at all.</summary>
    private IReadOnlyList<string> ChangedNoteIds() =>
        _vault.Database.Read(connection =>
        {
            using var cmd = connection.Cmd(@"
SELECT n.Id FROM Notes n
LEFT JOIN SyncState s ON s.NoteId = n.Id
WHERE s.NoteId IS NULL OR s.LocalVersion <> n.Version;");
            using var reader = cmd.ExecuteReader();
            var list = new List<string>();
            while (reader.Read()) { list.Add(reader.GetString(0)); }
            return list;
        });

    private (int Local, int Remote)? ReadState(string noteId) =>
        _vault.Database.Read(connection =>
        {
            using var cmd = connection.Cmd(
                "SELECT LocalVersion, RemoteVersion FROM SyncState WHERE NoteId = $id;");
            cmd.With("$id", noteId);
            using var reader = cmd.ExecuteReader();
            // Null means this note was never agreed with the server, which is different from any
            // stored pair of versions.
            return reader.Read() ? (reader.GetInt32(0), reader.GetInt32(1)) : ((int, int)?)null;
        });

    private IReadOnlyList<(string NoteId, int Remote, string Title)> Tombstones() =>
        _vault.Database.Read(connection =>
        {
            using var cmd = connection.Cmd("SELECT NoteId, RemoteVersion, Title FROM SyncTombstones;");
            using var reader = cmd.ExecuteReader();
            var list = new List<(string, int, string)>();
            while (reader.Read()) { list.Add((reader.GetString(0), reader.GetInt32(1), reader.GetString(2))); }
            return list;
        });

    private int? ReadTombstone(string noteId) =>
        _vault.Database.Read(connection =>
        {
            using var cmd = connection.Cmd("SELECT RemoteVersion FROM SyncTombstones WHERE NoteId = $id;");
            cmd.With("$id", noteId);
            var value = cmd.ExecuteScalar();
            // A missing row and a NULL column both read as no tombstone.
            return value is null or DBNull ? (int?)null : System.Convert.ToInt32(value);
        });

    private void DeleteTombstone(string noteId)
    {
        _vault.Database.WriteBookkeeping(connection =>
        {
            using var cmd = connection.Cmd("DELETE FROM SyncTombstones WHERE NoteId = $id;");
            cmd.With("$id", noteId);
            cmd.ExecuteNonQuery();
        });
    }

    private void WriteState(string noteId, int localVersion, int remoteVersion)
    {
        _vault.Database.WriteBookkeeping(connection =>
        {
            using var cmd = connection.Cmd(@"
INSERT INTO SyncState (NoteId, LocalVersion, RemoteVersion, SyncedAt)
VALUES ($id, $local, $remote, $at)
ON CONFLICT(NoteId) DO UPDATE SET
    LocalVersion = excluded.LocalVersion,
    RemoteVersion = excluded.RemoteVersion,
    SyncedAt = excluded.SyncedAt;");
            cmd.With("$id", noteId).With("$local", localVersion).With("$remote", remoteVersion)
                .With("$at", SqliteHelpers.Iso(System.DateTimeOffset.UtcNow));
            cmd.ExecuteNonQuery();
        });
    }
}
