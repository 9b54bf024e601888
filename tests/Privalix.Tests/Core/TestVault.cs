using System.Runtime.CompilerServices;
using Privalix.Core.Crypto;
using Privalix.Core.Data;
using Privalix.Core.Vault;

namespace Privalix.Tests.Core;

/// <summary>A temporary folder holding a vault made with the fast Argon2 parameters.</summary>
internal sealed class TestVault : IDisposable
{
    public const string Pin = "pin-123456";

    // The wrap-slot floor would raise every test key file to the default (slow) parameters.
    [ModuleInitializer]
    internal static void UseFastKdf() => Argon2Params.WrapFloor = Argon2Params.Fast;

    public TestVault()
    {
        Folder = Path.Combine(Path.GetTempPath(), "privalix-test-" + Guid.NewGuid().ToString("N"));
        Paths = new PrivalixPaths(Path.Combine(Folder, "kasa"));
    }

    public string Folder { get; }
    public PrivalixPaths Paths { get; }

    /// <summary>Creates the vault (closed again) and returns its recovery code.</summary>
    public string CreateClosed()
    {
        PrivalixVault.Create(Paths, Pin, out string code, Argon2Params.Fast).Vault!.Dispose();
        return code;
    }

    public PrivalixVault CreateOpen() => PrivalixVault.Create(Paths, Pin, out _, Argon2Params.Fast).Vault!;

    /// <summary>The status of an open attempt; a vault that opened is closed again.</summary>
    public static VaultOpenStatus StatusOf(VaultOpenResult result)
    {
        result.Vault?.Dispose();
        return result.Status;
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
