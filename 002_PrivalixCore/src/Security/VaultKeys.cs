using System.Security.Cryptography;
using Privalix.Core.Crypto;

namespace Privalix.Core.Security;

/// <summary>
/// Açılmış kasanın anahtarları: ana anahtar ve ondan türetilen veritabanı ve ek dosyası anahtarları.
/// </summary>
public sealed class VaultKeys
{
    public VaultKeys(byte[] masterKey)
    {
        ArgumentNullException.ThrowIfNull(masterKey);
        MasterKey = masterKey;
        DatabaseKeyHex = KeyDerivation.ToHex(KeyDerivation.Subkey(masterKey, KeyDerivation.DatabasePurpose));
        AttachmentKey = KeyDerivation.Subkey(masterKey, KeyDerivation.AttachmentPurpose);
    }

    /// <summary>32 baytlık ana anahtar; PIN ve kurtarma kodu yalnızca bunu sarar.</summary>
    public byte[] MasterKey { get; }

    /// <summary>Veritabanının <c>PRAGMA key</c> anahtarı, 64 küçük harf onaltılık karakter.</summary>
    public string DatabaseKeyHex { get; }

    /// <summary>Ek dosyalarını mühürleyen 32 baytlık anahtar.</summary>
    public byte[] AttachmentKey { get; }

    /// <summary>Anahtar dizilerini yerinde sıfırlar.</summary>
    public void Wipe()
    {
        CryptographicOperations.ZeroMemory(MasterKey);
        CryptographicOperations.ZeroMemory(AttachmentKey);
    }
}
