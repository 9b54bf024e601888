/*
 * Encrypts bytes with AES-GCM under a fresh random 12-byte nonce and packs nonce, ciphertext and
 * 16-byte tag into one array; TryOpen splits such an array and checks it. Seal and TryOpen need
 * the same key and the same associated-data string, which is UTF-8 encoded and authenticated but
 * never stored in the box. Open wraps TryOpen and turns its false into an exception.
 */
using System.Security.Cryptography;

namespace Privalix.Core.Crypto;

/// <summary>
/// AES-256-GCM kabı: nonce(12) || şifreli metin || etiket(16).
/// Ek doğrulanmış veri (AAD) şifrelemeye bağlanır: açarken aynı AAD
/// verilmezse şifre çözülmez.
/// </summary>
public static class AesGcmBox
{
    public const int NonceSize = 12;
    public const int TagSize = 16;

    public static byte[] Seal(byte[] key, byte[] plaintext, string associatedData)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(plaintext);

        // A new nonce is drawn on every call and stored in the clear at the front of the box, so
        // TryOpen reads it back from there.
        var nonce = CryptoRandom.Bytes(NonceSize);
        var cipher = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        var aad = System.Text.Encoding.UTF8.GetBytes(associatedData);

        using (var gcm = new AesGcm(key, TagSize))
        {
            gcm.Encrypt(nonce, plaintext, cipher, tag, aad);
        }

        // Layout example: a 5-byte plaintext gives a 12 + 5 + 16 = 33-byte box, with the nonce at
        // 0, the ciphertext at 12 and the tag at 17.
        var box = new byte[NonceSize + cipher.Length + TagSize];
        Buffer.BlockCopy(nonce, 0, box, 0, NonceSize);
        Buffer.BlockCopy(cipher, 0, box, NonceSize, cipher.Length);
        Buffer.BlockCopy(tag, 0, box, NonceSize + cipher.Length, TagSize);
        return box;
    }

    /// <summary>Etiket doğrulaması (veya AAD bağı) tutmadı dahil her kusur false.</summary>
    public static bool TryOpen(byte[] key, byte[] box, string associatedData, out byte[] plaintext)
    {
        plaintext = Array.Empty<byte>();
        // 28 bytes is the smallest box (nonce plus tag, empty plaintext); a shorter array cannot
        // be split, so it is refused before any decryption.
        if (key == null || box == null || box.Length < NonceSize + TagSize)
        {
            return false;
        }

        var nonce = new byte[NonceSize];
        var cipherLength = box.Length - NonceSize - TagSize;
        var cipher = new byte[cipherLength];
        var tag = new byte[TagSize];
        Buffer.BlockCopy(box, 0, nonce, 0, NonceSize);
        Buffer.BlockCopy(box, NonceSize, cipher, 0, cipherLength);
        Buffer.BlockCopy(box, NonceSize + cipherLength, tag, 0, TagSize);

        var text = new byte[cipherLength];
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            gcm.Decrypt(nonce, cipher, tag, text, System.Text.Encoding.UTF8.GetBytes(associatedData));
        }
        catch (CryptographicException)
        {
            return false;
        }

        plaintext = text;
        return true;
    }

    public static byte[] Open(byte[] key, byte[] box, string associatedData) =>
        TryOpen(key, box, associatedData, out var plain)
            ? plain
            : throw new CryptographicException("Şifre çözülemedi: anahtar yanlış veya veri bozulmuş.");
}
