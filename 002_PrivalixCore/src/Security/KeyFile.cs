using System.Text.Json;
using Privalix.Core.Crypto;

namespace Privalix.Core.Security;

/// <summary>
/// Anahtar dosyası (defter.keys): ana anahtarın biri PIN'le, biri kurtarma koduyla sarılmış iki
/// bağımsız kopyası. Her yuva kendi tuzunu ve sarıldığı Argon2 parametrelerini taşır.
/// </summary>
public sealed class KeyFile
{
    private const string PinAad = "defter/keys/pin/v1";
    private const string RecoveryAad = "defter/keys/recovery/v1";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public int Version { get; set; } = 1;

    /// <summary>Yeni sarmalarda kullanılan Argon2 parametreleri.</summary>
    public KdfSettings Kdf { get; set; } = KdfSettings.From(Argon2Params.Default);

    public WrapSlot? Pin { get; set; }
    public WrapSlot? Recovery { get; set; }

    /// <summary>PIN'in en son değiştirildiği an; hiç değişmediyse null.</summary>
    public DateTimeOffset? PinChangedAtUtc { get; set; }

    /// <summary>Bir sarma yuvası: tuz, mühürlü ana anahtar ve türetme parametreleri.</summary>
    public sealed class WrapSlot
    {
        public byte[] Salt { get; set; } = [];
        public byte[] Box { get; set; } = [];
        public KdfSettings Kdf { get; set; } = new();
    }

    public void WrapWithPin(byte[] masterKey, string pin) => Pin = Wrap(masterKey, pin, PinAad);

    public void WrapWithRecovery(byte[] masterKey, string normalizedCode) =>
        Recovery = Wrap(masterKey, normalizedCode, RecoveryAad);

    public bool TryUnwrapWithPin(string pin, out byte[]? masterKey) => TryUnwrap(Pin, pin, PinAad, out masterKey);

    public bool TryUnwrapWithRecovery(string normalizedCode, out byte[]? masterKey) =>
        TryUnwrap(Recovery, normalizedCode, RecoveryAad, out masterKey);

    private WrapSlot Wrap(byte[] masterKey, string secret, string aad)
    {
        // Bir yuva, dosyadaki parametreler daha zayıf olsa da wrap-slot zemininin altında sarılmaz.
        Argon2Params p = Argon2Params.Stronger(Kdf.ToParams(), Argon2Params.WrapFloor);
        byte[] salt = CryptoRandom.Bytes(16);
        byte[] wrapKey = Argon2idKdf.Derive(secret, salt, p);
        return new WrapSlot { Salt = salt, Box = AesGcmBox.Seal(wrapKey, masterKey, aad), Kdf = KdfSettings.From(p) };
    }

    private static bool TryUnwrap(WrapSlot? slot, string secret, string aad, out byte[]? masterKey)
    {
        masterKey = null;
        if (slot is null || secret is null)
            return false;
        try
        {
            byte[] wrapKey = Argon2idKdf.Derive(secret, slot.Salt, slot.Kdf.ToParams());
            if (!AesGcmBox.TryOpen(wrapKey, slot.Box, aad, out byte[] plain))
                return false;
            masterKey = plain;
            return true;
        }
        catch (InvalidDataException)
        {
            // Bozuk parametreli bir yuva da yanlış sır gibi false döner.
            return false;
        }
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    /// <summary>Dosyayı okur; okunamıyor ya da yuvaları eksikse hata atar.</summary>
    public static KeyFile Load(string path)
    {
        KeyFile keyFile = JsonSerializer.Deserialize<KeyFile>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("Anahtar dosyası boş.");
        if (keyFile.Pin is null || keyFile.Recovery is null)
            throw new InvalidDataException("Anahtar dosyasında sarma yuvası eksik.");
        return keyFile;
    }
}
