using System.Text.Json;
using Privalix.Core.Crypto;

namespace Privalix.Core.Sync;

/// <summary>
/// Pairing through the cloud: the master key is sealed under a one-time secret and left in a
/// single-use box on the server under a random slot; the QR carries the address, the slot and the
/// secret, never the key. The box lives <see cref="PairingPayload.ValidFor"/>, as long as the QR is shown.
/// </summary>
public sealed class PairingHandoff
{
    public const int CurrentVersion = 2;

    private readonly string _serverUrl;
    private readonly byte[] _secret;
    private readonly long _createdAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private PairingHandoff(string serverUrl, string slot, byte[] secret)
    {
        _serverUrl = serverUrl;
        Slot = slot;
        _secret = secret;
    }

    public string Slot { get; }

    /// <summary>A random slot and a fresh 32-byte secret for one showing of the QR.</summary>
    public static PairingHandoff New(string serverUrl) =>
        new(serverUrl.TrimEnd('/'), KeyDerivation.ToHex(CryptoRandom.Bytes(16)), CryptoRandom.Bytes(32));

    /// <summary>The box for the server: base64 of the master key sealed under the secret, with the slot bound in.</summary>
    public string SealMasterKey(byte[] master) =>
        Convert.ToBase64String(AesGcmBox.Seal(_secret, master, "privalix/pairing/v2:" + Slot));

    /// <summary>Same JSON names as <see cref="PairingPayload"/> where they mean the same thing.</summary>
    public string ToQrText() => JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["v"] = CurrentVersion,
        ["url"] = _serverUrl,
        ["slot"] = Slot,
        ["secret"] = KeyDerivation.ToHex(_secret),
        ["ts"] = _createdAtUnix,
    });
}
