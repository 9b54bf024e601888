namespace Privalix.Core.Sync;

/// <summary>What a record carries, sealed by <see cref="SyncCodec"/>: one note as every device sees it.</summary>
public sealed class SyncPayload
{
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? NotebookPath { get; set; }
    public List<string> Tags { get; set; } = new();
    public bool IsPinned { get; set; }
    public bool IsArchived { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
    public List<SyncAttachment> Attachments { get; set; } = new();
    /// <summary>The record's version, sealed inside so the server cannot relabel it; null from older writers.</summary>
    public int? RecordVersion { get; set; }
    public string? SealedBy { get; set; }
    public bool Deleted { get; set; }
}

public sealed class SyncAttachment
{
    public string Id { get; set; } = "";
    public string FileName { get; set; } = "";
    public string MimeType { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>The SHA-256 of the encrypted box, under which the server files the blob.</summary>
    public string? BlobAddress { get; set; }
}
