namespace Privalix.Core.Security;

/// <summary>Yeni kurulan anahtar seti; kurtarma kodu kullanıcıya yalnızca bir kez gösterilir.</summary>
public sealed record NewVaultResult(KeyFile KeyFile, VaultKeys Keys, string RecoveryCodeForDisplay);
