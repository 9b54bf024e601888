using System.Security.Cryptography;

namespace Privalix.Core.Update;

/// <summary>Checks the signature published beside the release announcement (the manifest's address + ".sig").</summary>
/// <remarks>
/// ECDSA P-256 over SHA-256 of the manifest's exact bytes; the .sig file holds the DER signature in Base64
/// (what <c>openssl dgst -sha256 -sign</c> writes, Base64-encoded). The publisher's key can't be had here:
/// the key trusted below is the one of the stand-in update host in stubs/UpdateHost, whose sign.sh makes the signatures.
/// </remarks>
public static class ManifestSignature
{
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEihhDTrGCssW1VJLhVxL5uPMDkRls
        VpkEf0dS7Bu7DKrZtfN/Rs0a5m8weKspFNRjeo1tzP/VAMutL2LwDc2gMA==
        -----END PUBLIC KEY-----
        """;

    /// <summary>True only when <paramref name="signature"/> is a valid signature of <paramref name="manifest"/>; false on null.</summary>
    public static bool Verify(byte[] manifest, string? signature)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }
        try
        {
            var bytes = Convert.FromBase64String(signature.Trim());
            using var key = ECDsa.Create();
            key.ImportFromPem(PublicKeyPem);
            return key.VerifyData(manifest, bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
