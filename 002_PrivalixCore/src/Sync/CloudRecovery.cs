using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Privalix.Core.Crypto;
using Privalix.Core.Security;

namespace Privalix.Core.Sync;

/// <summary>
/// The cloud recovery code: the master key wrapped under a key derived from the code, filed on the
/// server under a one-way lookup of the same code. The server never sees the code or the key.
/// </summary>
public static class CloudRecovery
{
    private const string LookupPurpose = "privalix/cloud-recovery-lookup/v1:";
    private const string WrapPurpose = "privalix/cloud-recovery/v1";

    private sealed record Envelope(int V, int MemoryKiB, int Iterations, int Parallelism, string Salt, string Box);

    /// <summary>What the server files the envelope under; the same for any spacing or case of the code.</summary>
    public static string Lookup(string code) =>
        KeyDerivation.ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(LookupPurpose + RecoveryCode.Normalize(code))));

    public static string Wrap(byte[] master, string code)
    {
        var kdf = Argon2Params.Default;
        var salt = CryptoRandom.Bytes(16);
        var key = Argon2idKdf.Derive(RecoveryCode.Normalize(code), salt, kdf);
        return JsonSerializer.Serialize(new Envelope(1, kdf.MemoryKiB, kdf.Iterations, kdf.Parallelism,
            Convert.ToBase64String(salt), Convert.ToBase64String(AesGcmBox.Seal(key, master, WrapPurpose))));
    }

    /// <summary>The master key, or null when the code is wrong or the envelope is damaged.</summary>
    public static byte[]? Unwrap(string envelope, string code)
    {
        try
        {
            var e = JsonSerializer.Deserialize<Envelope>(envelope);
            if (e is not { V: 1 }) { return null; }
            var key = Argon2idKdf.Derive(RecoveryCode.Normalize(code), Convert.FromBase64String(e.Salt),
                new Argon2Params(e.MemoryKiB, e.Iterations, e.Parallelism));
            return AesGcmBox.TryOpen(key, Convert.FromBase64String(e.Box), WrapPurpose, out var master) ? master : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidDataException)
        {
            return null;
        }
    }
}
