/*
 * Holds either unlocked vault keys or a failure reason, and can only be built through Ok or Fail.
 */
namespace Privalix.Core.Security;

/// <summary>Kilit açma sonucu: başarıda anahtarlar, aksi halde hata türü.</summary>
public sealed class UnlockResult
{
    private UnlockResult(VaultKeys? keys, UnlockFailure? failure)
    {
        Keys = keys;
        Failure = failure;
    }

    public VaultKeys? Keys { get; }
    public UnlockFailure? Failure { get; }
    /// <summary>
    /// Success depends on Keys alone, and Failure is null whenever Ok built the result.
    /// </summary>
    public bool Success => Keys is not null;

    public static UnlockResult Ok(VaultKeys keys) => new(keys, null);
    public static UnlockResult Fail(UnlockFailure failure) => new(null, failure);
}
