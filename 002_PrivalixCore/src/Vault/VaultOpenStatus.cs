namespace Privalix.Core.Vault;

/// <summary>Kasa açma/kurma denemesinin sonucu.</summary>
public enum VaultOpenStatus
{
    Opened,
    NoVault,
    WrongPin,
    Corrupt,
}
