/*
 * Plain data classes for notes, attachments, revisions, list summaries, edit locks and list
 * queries. Apart from defaults, their only behaviour is a few derived properties and Note.Clone.
 * Ids default to new GUIDs in "N" form, which is 32 hex digits with no hyphens.
 */
namespace Privalix.Core.Model;

public sealed class Note
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? NotebookId { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public bool IsPinned { get; set; }
    public bool IsArchived { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    /// <summary>
    /// Deletion is read only from DeletedAt, so setting it back to null restores the note.
    /// </summary>
    public bool IsDeleted => DeletedAt != null;
    public string? Color { get; set; }
    public int Version { get; set; } = 1;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Defaults to the name of the machine that constructed the object, not the one that last saved
    /// it.
    /// </summary>
    public string UpdatedBy { get; set; } = Environment.MachineName;
    public List<string> TagIds { get; set; } = [];

    /// <summary>Deep-enough copy (the tag list is duplicated) for the editor to work on without aliasing the live note.</summary>
    public Note Clone() => new()
    {
        Id = Id,
        NotebookId = NotebookId,
        Title = Title,
        Body = Body,
        IsPinned = IsPinned,
        IsArchived = IsArchived,
        DeletedAt = DeletedAt,
        Color = Color,
        Version = Version,
        CreatedAt = CreatedAt,
        UpdatedAt = UpdatedAt,
        UpdatedBy = UpdatedBy,
        TagIds = [.. TagIds]
    };
}

public sealed class Attachment
{
    /// <summary>
    /// An "N" GUID is 32 hex digits, which fits the eight-or-more hex pattern that
    /// AttachmentLink.FindReferenced looks for in note bodies.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string NoteId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string MimeType { get; set; } = "application/octet-stream";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Lowercased with the dot removed, so "Photo.JPG" gives "jpg" and a name without an extension
    /// gives "". IsImage compares against this value.
    /// </summary>
    public string Extension => Path.GetExtension(FileName).TrimStart('.').ToLowerInvariant();
    public bool IsImage => Extension is "png" or "jpg" or "jpeg" or "gif" or "bmp" or "webp";
}

public sealed class NoteRevision
{
    public long Id { get; set; }
    public string NoteId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTimeOffset SavedAt { get; set; }
    public string SavedBy { get; set; } = "";
}

/// <summary>Lightweight note projection used by the list and filter views.</summary>
public sealed class NoteSummary
{
    public string Id { get; set; } = "";
    public string? NotebookId { get; set; }
    public string Title { get; set; } = "";
    public string Preview { get; set; } = "";
    public bool IsPinned { get; set; }
    public bool IsArchived { get; set; }
    /// <summary>
    /// Stored as a flag here, whereas Note derives it from DeletedAt.
    /// </summary>
    public bool IsDeleted { get; set; }
    public string? Color { get; set; }
    public List<string> TagNames { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public int AttachmentCount { get; set; }
    public string? Snippet { get; set; }
}

/// <summary>
/// Who holds a note's edit lock, and when that holder last reported in (<see cref="HeartbeatAt"/>).
/// </summary>
public sealed class EditLockInfo
{
    public string NoteId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string SessionId { get; set; } = "";
    public DateTimeOffset HeartbeatAt { get; set; }
}

public sealed class NoteQuery
{
    public string? SearchText { get; set; }
    public string? NotebookId { get; set; }
    public string? TagId { get; set; }
    public bool OnlyPinned { get; set; }
    public NoteScope Scope { get; set; }
    public NoteSort Sort { get; set; }
    /// <summary>
    /// Child notebooks are included unless this is turned off, and at most 500 results are asked
    /// for by default.
    /// </summary>
    public bool IncludeChildNotebooks { get; set; } = true;
    public int Limit { get; set; } = 500;
}
