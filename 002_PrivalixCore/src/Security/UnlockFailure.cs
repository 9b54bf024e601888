namespace Privalix.Core.Security;

/// <summary>Kilit açmanın neden başarısız olduğu.</summary>
public enum UnlockFailure
{
    NoKeyFile,
    WrongSecret,
}
