using Privalix.Core.Crypto;

namespace Privalix.Core.Security;

/// <summary>
/// Orchestrates vault key lifecycle: creation, unlock, PIN change and recovery-code rotation.
/// </summary>
public static class VaultKeyManager
{
    public const int MinPinLength = 6;

    /// <summary>
    /// A purely numeric PIN is only as strong as its length; this is the length at which the
    /// <see cref="WeakPinWarning"/> stops nagging about it.
    /// </summary>
    public const int RecommendedDigitOnlyLength = 8;
    public const int MaxPinLength = 128;

    /// <summary>
    /// Returns a warning when the PIN, although acceptable, is likely to be guessed offline once
    /// an attacker holds the vault file.
    /// Returns <c>null</c> when the PIN is fine.
    /// </summary>
    /// <remarks>
    /// Advisory only: the validation rules are not tightened here, so existing vaults keep opening.
    /// The control is telling the user and proposing a longer PIN (Settings > change PIN).
    /// </remarks>
    public static string? WeakPinWarning(string pin)
    {
        // Empty input gets no warning; ValidatePin is what rejects it.
        if (string.IsNullOrEmpty(pin))
            return null;

        if (pin.Length < MinPinLength)
        {
            // Unreachable from a validated PIN, since ValidatePin rejects anything under
            // MinPinLength; this branch only warns about PINs that were accepted under older
            // rules.
            return $"PIN'iniz {pin.Length} karakter. Kasa dosyası ele geçerse kısa bir PIN çevrimdışı kolayca denenebilir; Ayarlar'dan en az {MinPinLength} karakterlik bir PIN'e geçmeniz önerilir.";
        }

        // Mixed PINs of 6–7 characters pass; all-digit ones pass only from
        // RecommendedDigitOnlyLength up, e.g. "123456" warns but "12345678" does not.
        if (pin.All(char.IsDigit) && pin.Length < RecommendedDigitOnlyLength)
        {
            return $"Yalnız rakamdan oluşan PIN için en az {RecommendedDigitOnlyLength} hane ya da harf ve rakam karışık bir PIN önerilir.";
        }

        return null;
    }

    public static void ValidatePin(string pin)
    {
        if (string.IsNullOrEmpty(pin) || pin.Length < MinPinLength)
            throw new ArgumentException($"PIN en az {MinPinLength} karakter olmalı.", nameof(pin));
        // An upper bound keeps key derivation from being fed an arbitrarily large input.
        if (pin.Length > MaxPinLength)
            throw new ArgumentException($"PIN en fazla {MaxPinLength} karakter olabilir.", nameof(pin));
    }

    /// <summary>Creates a brand-new vault key set protected by the given PIN.</summary>
    public static NewVaultResult Create(string pin, Argon2Params? kdf = null) => Create(pin, null, kdf);

    /// <summary>
    /// Creates a vault key set for an EXISTING vault: the same master key is re-wrapped with a new PIN
    /// (PIN reset). Because the master key — and therefore the encrypted database and attachments — is
    /// unchanged, no data is re-encrypted.
    /// </summary>
    public static NewVaultResult Create(string pin, byte[]? existingMasterKey, Argon2Params? kdf = null)
    {
        ValidatePin(pin);
        // Only a 32-byte key fits the wrapping; null means a new vault with a fresh random key.
        if (existingMasterKey is not null && existingMasterKey.Length != 32)
            throw new ArgumentException("Ana anahtar 32 bayt olmalı.", nameof(existingMasterKey));

        var parameters = kdf ?? Argon2Params.Default;
        // A supplied key is cloned so the returned VaultKeys never shares the caller's array; a
        // new vault gets 32 random bytes.
        var masterKey = existingMasterKey is null ? CryptoRandom.Bytes(32) : (byte[])existingMasterKey.Clone();
        // The formatted code is returned to the caller once; only the wrapped key it opens is
        // stored in the key file.
        var recoveryCode = RecoveryCode.Generate();

        var keyFile = new KeyFile { Kdf = KdfSettings.From(parameters) };
        keyFile.WrapWithPin(masterKey, pin);
        // Normalize runs before wrapping, the same step unlock applies, so a code typed with
        // different spacing or case still unwraps to the same key.
        keyFile.WrapWithRecovery(masterKey, RecoveryCode.Normalize(recoveryCode));

        return new NewVaultResult(keyFile, new VaultKeys(masterKey), recoveryCode);
    }

    /// <summary>Attempts to unlock the vault using the entered PIN.</summary>
    public static UnlockResult UnlockWithPin(KeyFile keyFile, string pin)
    {
        if (keyFile is null)
            return UnlockResult.Fail(UnlockFailure.NoKeyFile);

        // A wrong PIN and a damaged wrap both end here as WrongSecret, so the caller cannot tell
        // them apart.
        if (!keyFile.TryUnwrapWithPin(pin, out var masterKey))
            return UnlockResult.Fail(UnlockFailure.WrongSecret);

        return UnlockResult.Ok(new VaultKeys(masterKey!));
    }

    /// <summary>Attempts to unlock the vault using a Recovery Code (used when the PIN is forgotten).</summary>
    public static UnlockResult UnlockWithRecoveryCode(KeyFile keyFile, string recoveryCode)
    {
        if (keyFile is null)
            return UnlockResult.Fail(UnlockFailure.NoKeyFile);

        // Normalized exactly as in Create, otherwise a correctly typed code with other separators
        // would be rejected.
        var normalized = RecoveryCode.Normalize(recoveryCode);
        if (!keyFile.TryUnwrapWithRecovery(normalized, out var masterKey))
            return UnlockResult.Fail(UnlockFailure.WrongSecret);

        return UnlockResult.Ok(new VaultKeys(masterKey!));
    }

    /// <summary>Changes the PIN (re-wraps the master key; no data re-encryption required).</summary>
    public static void ChangePin(KeyFile keyFile, VaultKeys keys, string newPin)
    {
        ValidatePin(newPin);
        // Overwrites the PIN wrap in place; the recovery wrap stays, so the old recovery code
        // still works after a PIN change.
        keyFile.WrapWithPin(keys.MasterKey, newPin);
        keyFile.PinChangedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Generates a fresh Recovery Code (invalidating the previous one) and returns the formatted code to show the user once.
    /// </summary>
    public static string RegenerateRecoveryCode(KeyFile keyFile, VaultKeys keys)
    {
        var recoveryCode = RecoveryCode.Generate();
        // Replacing the recovery wrap is what makes the old code stop working; the PIN wrap is
        // untouched.
        keyFile.WrapWithRecovery(keys.MasterKey, RecoveryCode.Normalize(recoveryCode));
        return recoveryCode;
    }
}
