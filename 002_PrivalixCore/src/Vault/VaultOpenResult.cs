namespace Privalix.Core.Vault;

/// <summary>Kasa açma sonucu: durum, açıldıysa kasa ve kullanıcıya gösterilecek ileti.</summary>
public sealed record VaultOpenResult(VaultOpenStatus Status, PrivalixVault? Vault, string? Message)
{
    public bool Success => Status == VaultOpenStatus.Opened && Vault is not null;
}
