/*
 * Writes, inspects and restores Zip backups of the workspace. Create makes a snapshot of the
 * database into a temporary file through BackupTo and counts notes and attachments. It then zips
 * the snapshot, the key file and the attachment files if asked for, and a JSON manifest. Inspect
 * only reads an archive. Restore first moves the current database into a timestamped folder, then
 * extracts the entries under a path check. CreateRotatingBackup and LastBackupAt share
 * EnumerateRotatingBackups, which matches both the current and the legacy file-name pattern.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privalix.Core.Data;
using Microsoft.Data.Sqlite;

namespace Privalix.Core.Export;

/// <summary>
/// Produces the <c>.divitbak</c> archive: a Zip that holds a copy of the database,
/// optionally the key file, optionally all binary attachments and a manifest.
/// </summary>
public sealed class BackupService
{
    public const string Extension = ".divitbak";
    /// <summary>
    /// Only recognised in the open filter and in the legacy rotating-backup pattern; new archives
    /// always get Extension.
    /// </summary>
    public const string LegacyExtension = ".defterbak";

    /// <summary>
    /// Entry names are written by Create and looked up by Inspect and Restore, so renaming one
    /// stops existing archives from being read.
    /// </summary>
    private const string DatabaseEntry = "defter.db";
    private const string KeyEntry = "defter.keys";
    private const string ManifestEntry = "manifest.json";
    private const string AttachmentPrefix = "attachments/";
    /// <summary>Marker in the backup folder whose write time is that of the last manual backup.</summary>
    private const string ManualBackupMarker = "son-elle-yedek";

    /// <summary>
    /// Inspect deserializes with default options; this works because neither side sets a naming
    /// policy.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Dialog filter in description|pattern pairs, with both extensions joined by ';' in the first
    /// pattern.
    /// </summary>
    public static string OpenFilter => "Privalix yedeği|*" + Extension + ";*" + LegacyExtension + "|Tüm dosyalar|*.*";

    private PrivalixDatabase _database;

    public BackupService(PrivalixDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Returns the archive path, the note count and the finished archive's size. With
    /// markVaultBackedUp it also touches the manual-backup marker.
    /// </summary>
    public ExportSummary Create(string destinationPath, bool includeAttachments = true, bool includeKeyFile = true, bool markVaultBackedUp = false)
    {
        var directory = Path.GetDirectoryName(destinationPath);
        // A bare file name yields an empty directory, so a folder is created only when the path
        // has one.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        PrivalixPaths paths = _database.Paths;
        // The "N" format gives 32 hex digits without hyphens, so concurrent calls never share a
        // snapshot file.
        string temporary = Path.Combine(Path.GetTempPath(), "defter-yedek-" + Guid.NewGuid().ToString("N") + ".db");

        try
        {
            // The archive holds this snapshot copy, not the live database file.
            _database.BackupTo(temporary);

            int noteCount = (int)_database.Read(static c => SqliteHelpers.ExecuteCount(c, "SELECT COUNT(*) FROM Notes"));
            int attachmentCount = (int)_database.Read(static c => SqliteHelpers.ExecuteCount(c, "SELECT COUNT(*) FROM Attachments"));

            // ZipArchiveMode.Create opens the file as a new file and fails if it already exists,
            // hence the delete.
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            using (ZipArchive archive = ZipFile.Open(destinationPath, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(temporary, DatabaseEntry, CompressionLevel.Optimal);

                // The key file is added only when it was requested and actually exists; the
                // manifest records the request.
                if (includeKeyFile && File.Exists(paths.KeyFile))
                {
                    archive.CreateEntryFromFile(paths.KeyFile, KeyEntry, CompressionLevel.Optimal);
                }

                if (includeAttachments && Directory.Exists(paths.AttachmentsFolder))
                {
                    foreach (string file in Directory.EnumerateFiles(paths.AttachmentsFolder, "*.bin", SearchOption.AllDirectories))
                    {
                        // For example, "<AttachmentsFolder>\ab\cd.bin" becomes the entry
                        // "attachments/ab/cd.bin". Forward slashes are what Inspect's prefix match
                        // expects.
                        string relative = Path.GetRelativePath(paths.AttachmentsFolder, file).Replace('\\', '/');
                        archive.CreateEntryFromFile(file, AttachmentPrefix + relative, CompressionLevel.NoCompression);
                    }
                }

                // Inspect falls back to version 0 when no manifest is found.
                var manifest = new BackupManifest(
                    FormatVersion: 1,
                    CreatedAtUtc: DateTimeOffset.UtcNow,
                    CreatedByMachine: Environment.MachineName,
                    NoteCount: noteCount,
                    AttachmentCount: attachmentCount,
                    IncludesAttachments: includeAttachments,
                    IncludesKeyFile: includeKeyFile);

                // The inner streams are disposed at the end of this block, before the archive, so
                // the manifest is flushed before the Zip is finalized.
                ZipArchiveEntry entry = archive.CreateEntry(ManifestEntry, CompressionLevel.Optimal);
                using var stream = entry.Open();
                // UTF-8 without a byte-order mark.
                using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
                writer.Write(JsonSerializer.Serialize(manifest, JsonOptions));
            }

            // A manual backup counts as the last backup ("Son yedek") and for the automatic-backup interval.
            if (markVaultBackedUp)
            {
                Directory.CreateDirectory(paths.BackupsFolder);
                // The file stays empty; LastBackupAt reads only its write time.
                File.WriteAllText(Path.Combine(paths.BackupsFolder, ManualBackupMarker), "");
            }

            // Measured after the archive is disposed, so the length is that of the complete file.
            return new ExportSummary(destinationPath, noteCount, new FileInfo(destinationPath).Length);
        }
        finally
        {
            // Runs on success and on failure, so the temporary snapshot never outlives the call.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>Reads the manifest and reports what a backup contains, without modifying anything.</summary>
    public static RestorePreview Inspect(string backupPath)
    {
        using var archive = ZipFile.OpenRead(backupPath);

        BackupManifest? manifest = null;
        ZipArchiveEntry? entry = archive.GetEntry(ManifestEntry);
        if (entry is not null)
        {
            using var stream = entry.Open();
            using var reader = new StreamReader(stream);
            manifest = JsonSerializer.Deserialize<BackupManifest>(reader.ReadToEnd());
        }

        // Case-insensitive prefix match. Entries of length zero, such as folder entries and empty
        // files, are not counted.
        int attachmentFiles = archive.Entries.Count(e =>
            e.FullName.StartsWith(AttachmentPrefix, StringComparison.OrdinalIgnoreCase) && e.Length > 0);

        return new RestorePreview(
            Manifest: manifest ?? new BackupManifest(0, DateTimeOffset.MinValue, "?", 0, 0, attachmentFiles > 0, false),
            HasDatabase: archive.GetEntry(DatabaseEntry) is not null,
            HasKeyFile: archive.GetEntry(KeyEntry) is not null,
            AttachmentFileCount: attachmentFiles);
    }

    /// <summary>
    /// Replaces the workspace with the archive's contents.
    /// </summary>
    public static void Restore(string backupPath, string targetFolder, bool restoreKeyFile = true)
    {
        // Normalized here so that the prefix check below compares full paths with full paths.
        string target = Path.GetFullPath(targetFolder);
        Directory.CreateDirectory(target);

        var paths = new PrivalixPaths(target);

        // Keep the current database aside instead of overwriting it head-on.
        if (File.Exists(paths.DatabaseFile))
        {
            string stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
            string safetyFolder = Path.Combine(target, "onceki-" + stamp);
            Directory.CreateDirectory(safetyFolder);

            // The database is moved out of the way, but the key file is only copied. The existing
            // key file therefore stays unless the archive overwrites it; attachments are not set
            // aside.
            File.Move(paths.DatabaseFile, Path.Combine(safetyFolder, DatabaseEntry));
            if (File.Exists(paths.KeyFile))
            {
                File.Copy(paths.KeyFile, Path.Combine(safetyFolder, KeyEntry));
            }
        }

        using ZipArchive archive = ZipFile.OpenRead(backupPath);

        foreach (ZipArchiveEntry zipEntry in archive.Entries)
        {
            // Folder entries end with '/' and have nothing to extract; the manifest is metadata
            // only.
            if (zipEntry.FullName.EndsWith('/') ||
                zipEntry.FullName.Equals(ManifestEntry, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // With restoreKeyFile false, the existing key file in the target is left as it is.
            if (!restoreKeyFile && zipEntry.FullName.Equals(KeyEntry, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // GetFullPath resolves ".." segments. With target C:\w, an entry "../x.db" becomes
            // C:\x.db, fails the check below and throws. Entries extracted before it remain.
            string destination = Path.GetFullPath(Path.Combine(target, zipEntry.FullName));

            // Guard against zip-slip entries that try to escape the target folder.
            if (!destination.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !destination.Equals(target, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Yedek dosyasında geçersiz yol var, geri yükleme durduruldu.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Files that already exist with the same name, attachments included, are replaced.
            zipEntry.ExtractToFile(destination, overwrite: true);
        }
    }

    /// <summary>
    /// Writes a timestamped backup without attachments into the backup subfolder and throws away the
    /// oldest ones beyond <paramref name="keepCount"/>.
    /// </summary>
    public string CreateRotatingBackup(int keepCount = 10)
    {
        string folder = _database.Paths.BackupsFolder;
        Directory.CreateDirectory(folder);

        // The name follows the privalix-*.divitbak pattern that EnumerateRotatingBackups matches, so
        // the new backup takes part in rotation.
        string name = $"privalix-{DateTimeOffset.Now:yyyyMMdd-HHmmss}{Extension}";
        string destination = Path.Combine(folder, name);
        // markVaultBackedUp stays false here; the new file counts for LastBackupAt through its
        // name pattern anyway.
        Create(destination, includeAttachments: false, includeKeyFile: true);

        // Sorted newest first by write time, including the file just written. With keepCount 10,
        // the ten newest are kept. ToList fixes the set before any file is deleted.
        foreach (string old in EnumerateRotatingBackups(folder).OrderByDescending(f => new FileInfo(f).LastWriteTimeUtc).Skip(keepCount).ToList())
        {
            try
            {
                File.Delete(old);
            }
            catch (IOException)
            {
                // Best effort: an open or locked copy is simply left for the next rotation.
            }
        }

        return destination;
    }

    public DateTimeOffset? LastBackupAt()
    {
        string folder = _database.Paths.BackupsFolder;
        if (!Directory.Exists(folder))
        {
            return null;
        }

        // This returns null when the folder holds no matching files, and the result comes from the
        // file's write time, not the manifest time; the manual-backup marker counts as well.
        FileInfo? newest = EnumerateRotatingBackups(folder).Append(Path.Combine(folder, ManualBackupMarker))
            .Where(File.Exists).Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        // LastWriteTimeUtc is already UTC, so the offset is zero.
        return newest is null ? null : new DateTimeOffset(newest.LastWriteTimeUtc, TimeSpan.Zero);
    }

    private static IEnumerable<string> EnumerateRotatingBackups(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }

        // Current-format and legacy names are concatenated; the order does not matter because
        // callers sort by write time.
        return Directory.GetFiles(folder, "privalix-*" + Extension)
            .Concat(Directory.GetFiles(folder, "defter-*" + LegacyExtension));
    }
}
