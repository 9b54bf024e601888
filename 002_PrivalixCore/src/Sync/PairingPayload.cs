using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privalix.Core.Sync;

/// <summary>
/// What is inside the pairing QR: the server address and the key. Small,
/// versioned, and parsed defensively - this is the first thing a second
/// device touches.
/// </summary>
public sealed class PairingPayload
{
    public const int CurrentVersion = 1;

    /// <summary>How long a shown code stays usable. Short on purpose.</summary>
    public static readonly TimeSpan ValidFor = TimeSpan.FromMinutes(3);

    [JsonPropertyName("v")] public int Version { get; set; } = CurrentVersion;
    [JsonPropertyName("url")] public string ServerUrl { get; set; } = "";
    [JsonPropertyName("key")] public string MasterKeyHex { get; set; } = "";
    /// <summary>Unix seconds. Int rather than a date-time string: shorter QR, no
    /// timezone ambiguity.</summary>
    [JsonPropertyName("ts")] public long CreatedAtUnix { get; set; }

    /// <summary>
    /// Never means every property is written, even an empty url or key.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// A trailing slash is trimmed so the address matches however it was typed; the key goes out as
    /// lowercase hex, two characters per byte.
    /// </summary>
    public static string Create(string serverUrl, byte[] masterKey) => JsonSerializer.Serialize(new PairingPayload
    {
        ServerUrl = serverUrl.TrimEnd('/'),
        MasterKeyHex = Convert.ToHexString(masterKey).ToLowerInvariant(),
        CreatedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
    }, Json);

    public static PairingPayload Parse(string json)
    {
        // JSON "null" deserializes to null and is rejected here, not left for a later null
        // reference.
        var payload = JsonSerializer.Deserialize<PairingPayload>(json, Json)
            ?? throw new InvalidDataException("Eşleştirme kodu okunamadı.");
        payload.Validate();
        return payload;
    }

    /// <summary>Throws if anything is off. Never trust a URL or a key handed to
    /// us by a QR code pointed at the wrong thing.</summary>
    public void Validate()
    {
        if (Version != CurrentVersion)
            throw new InvalidDataException($"Bu eşleştirme kodu farklı bir sürüme ait (v{Version}).");

        if (SyncProtocol.ProblemWithServerUrl(ServerUrl) is { } urlProblem)
            throw new InvalidDataException(urlProblem);

        // 64 hex characters decode to a 32-byte key, and checking the digits here means MasterKey
        // cannot throw on a validated payload.
        if (MasterKeyHex.Length != 64 || !MasterKeyHex.All(Uri.IsHexDigit))
            throw new InvalidDataException("Anahtar geçersiz.");
    }

    public byte[] MasterKey => Convert.FromHexString(MasterKeyHex);

    /// <summary>
    /// Only age past ValidFor counts; a timestamp ahead of now is never treated as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) =>
        now - DateTimeOffset.FromUnixTimeSeconds(CreatedAtUnix) > ValidFor;
}
