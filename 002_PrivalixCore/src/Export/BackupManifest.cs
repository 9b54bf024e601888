/*
 * Two immutable records: the manifest that backup archives carry, and the summary an inspection of
 * an archive reports.
 */
namespace Privalix.Core.Export;

public sealed record BackupManifest(
    int FormatVersion,
    DateTimeOffset CreatedAtUtc,
    string CreatedByMachine,
    int NoteCount,
    int AttachmentCount,
    bool IncludesAttachments,
    bool IncludesKeyFile);

public sealed record RestorePreview(
    BackupManifest Manifest,
    bool HasDatabase,
    bool HasKeyFile,
    int AttachmentFileCount);
