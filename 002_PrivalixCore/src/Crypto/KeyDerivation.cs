/*
 * Derives purpose-bound subkeys from one master key with HKDF-SHA256, using the UTF-8 purpose
 * string as info, so database and attachment keys differ; ToHex gives lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace Privalix.Core.Crypto;

public static class KeyDerivation
{
    public const string DatabasePurpose = "defter/db-key/v1";
    public const string AttachmentPurpose = "defter/attachment-key/v1";

    public static byte[] Subkey(byte[] masterKey, string purpose, int length = 32)
    {
        ArgumentNullException.ThrowIfNull(masterKey);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, length, info: Encoding.UTF8.GetBytes(purpose));
    }

    public static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
