using System.Text;
using System.Text.Json;
using Privalix.Core.Crypto;

namespace Privalix.Core.Sync;

/// <summary>
/// Seals a <see cref="SyncPayload"/> into a record's payload text and back. The note id is bound
/// into the box, so a payload moved to another note does not open.
/// </summary>
public static class SyncCodec
{
    private static string Binding(string noteId) => "privalix/sync-record/v1:" + noteId;

    public static string Encrypt(byte[] key, string noteId, SyncPayload payload) =>
        Convert.ToBase64String(AesGcmBox.Seal(key, JsonSerializer.SerializeToUtf8Bytes(payload), Binding(noteId)));

    /// <summary>False for anything that is not base64, does not open under this key and note id, or is not a payload.</summary>
    public static bool TryDecrypt(byte[] key, string noteId, string payload, out SyncPayload? result)
    {
        result = null;
        var box = new byte[payload.Length];
        if (!Convert.TryFromBase64String(payload, box, out var length)
            || !AesGcmBox.TryOpen(key, box[..length], Binding(noteId), out var plain))
        {
            return false;
        }
        try { result = JsonSerializer.Deserialize<SyncPayload>(plain); }
        catch (JsonException) { return false; }
        return result != null;
    }

    /// <summary>
    /// The server's labels must match what was sealed: a versioned payload's version and deletion
    /// flag are those of its record. Unversioned payloads (older writers) carry nothing to compare.
    /// </summary>
    public static bool IsAuthentic(SyncRecord record, SyncPayload payload) =>
        payload.RecordVersion == null
        || (payload.RecordVersion == record.Version && payload.Deleted == record.Deleted);

    /// <summary>A SHA-256 in hex: 64 hex characters, nothing that could make a path.</summary>
    public static bool IsSafeSha(string? sha) => sha is { Length: 64 } && sha.All(char.IsAsciiHexDigit);
}
