using System.Security.Cryptography;
using System.Text;
using Privalix.Core.Crypto;

namespace Privalix.Core.Sync;

/// <summary>
/// The keys and checks every device derives alike from the master key: the record key, and the
/// token that names the account to the server without revealing the key.
/// </summary>
public static class SyncProtocol
{
    private const string RecordPurpose = "privalix/sync-record-key/v1";
    private const string AuthPurpose = "privalix/sync-auth-token/v1";

    public static byte[] RecordKey(byte[] master) => KeyDerivation.Subkey(master, RecordPurpose);

    /// <summary>The same on every device with this master key; sent as the bearer token.</summary>
    public static string AuthToken(byte[] master) => KeyDerivation.ToHex(KeyDerivation.Subkey(master, AuthPurpose));

    /// <summary>What the server files the account under: SHA-256 of the token, which it recomputes on each call.</summary>
    public static string AuthTokenHash(byte[] master) =>
        KeyDerivation.ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(AuthToken(master))));

    /// <summary>Null when the address is usable; otherwise why not. Plain http only for this machine.</summary>
    public static string? ProblemWithServerUrl(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return "Sunucu adresi geçersiz.";
        if (uri.Scheme == Uri.UriSchemeHttps)
            return null;
        if (uri.Scheme == Uri.UriSchemeHttp && uri.Host is "localhost" or "127.0.0.1")
            return null;
        return "Sunucu adresi https:// ile başlamalı.";
    }
}
