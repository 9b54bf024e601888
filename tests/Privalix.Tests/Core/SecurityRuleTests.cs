/*
 * Tests the security building blocks: the lockout wait after failed attempts, the format check for
 * recovery codes, and key-file slots that wrap one master key under a PIN and under a recovery
 * code. It also covers the minimum PIN rule in VaultKeyManager and how successive saves of a note
 * collapse into one revision. The key-file and note tests run in a temporary TestVault folder with
 * the fast Argon2 parameters, which keeps them quick.
 */
using Privalix.Core.Crypto;
using Privalix.Core.Model;
using Privalix.Core.Security;
using Privalix.Core.Vault;

namespace Privalix.Tests.Core;

/// <summary>The rules the key and note jobs rest on.</summary>
public class SecurityRuleTests
{
    [Fact]
    public void LockoutPolicy_FreeAttemptsThenAGrowingWaitLessTheTimePassed()
    {
        DateTimeOffset t0 = DateTimeOffset.UtcNow;
        int n = LockoutPolicy.FreeAttempts;
        // Remaining takes the attempt count, the time of the last failure and the current time.
        // One attempt below FreeAttempts means no wait.
        Assert.Equal(TimeSpan.Zero, LockoutPolicy.Remaining(n - 1, t0, t0));
        TimeSpan first = LockoutPolicy.Remaining(n, t0, t0);
        Assert.True(first > TimeSpan.Zero);
        Assert.True(LockoutPolicy.Remaining(n + 1, t0, t0) > first);
        // The wait shrinks one for one with elapsed time, so 10 seconds later it is exactly 10
        // seconds shorter.
        Assert.Equal(first - TimeSpan.FromSeconds(10), LockoutPolicy.Remaining(n, t0, t0.AddSeconds(10)));
        Assert.Equal(TimeSpan.Zero, LockoutPolicy.Remaining(n, t0, t0 + first));
        // A very large count measured from DateTimeOffset.MinValue must neither throw nor
        // overflow. It yields zero because that much time has already passed.
        Assert.Equal(TimeSpan.Zero, LockoutPolicy.Remaining(1000, DateTimeOffset.MinValue, t0));
    }

    [Fact]
    public void RecoveryCode_LooksValidOnlyForTwentyLettersAndDigits()
    {
        string code = RecoveryCode.Generate();
        // Case, a leading space and spaces in place of the dashes are all accepted.
        Assert.True(RecoveryCode.LooksValid(" " + code.ToLowerInvariant().Replace('-', ' ')));
        Assert.False(RecoveryCode.LooksValid(code[..^1] + "!"));
    }

    [Fact]
    public void KeyFile_WrongSecretReturnsFalse_AndSlotsSurviveSaveAndLoad()
    {
        using var t = new TestVault();
        Directory.CreateDirectory(t.Folder);
        byte[] master = CryptoRandom.Bytes(32);
        var keyFile = new KeyFile { Kdf = KdfSettings.From(Argon2Params.Fast) };
        // The same master key is wrapped in two independent slots.
        keyFile.WrapWithPin(master, "pin-123456");
        keyFile.WrapWithRecovery(master, "ABCDEABCDEABCDEABCDE");

        // A failed unwrap reports false and leaves the output null. The PIN does not open the
        // recovery slot either.
        Assert.False(keyFile.TryUnwrapWithPin("pin-654321", out byte[]? none));
        Assert.Null(none);
        Assert.False(keyFile.TryUnwrapWithRecovery("pin-123456", out _));

        string path = Path.Combine(t.Folder, "defter.keys");
        keyFile.Save(path);
        KeyFile loaded = KeyFile.Load(path);
        // Both slots survive Save and Load, and each yields the same master key.
        Assert.True(loaded.TryUnwrapWithPin("pin-123456", out byte[]? byPin));
        Assert.True(loaded.TryUnwrapWithRecovery("ABCDEABCDEABCDEABCDE", out byte[]? byCode));
        Assert.Equal(master, byPin);
        Assert.Equal(master, byCode);

        File.WriteAllText(path, "{}");
        // A key file with none of its fields must fail to load instead of producing an empty key
        // file.
        Assert.ThrowsAny<Exception>(() => KeyFile.Load(path));
    }

    [Fact]
    public void VaultKeyManager_RefusesAShortPin() =>
        Assert.Throws<ArgumentException>(() => VaultKeyManager.Create("12345", Argon2Params.Fast));

    [Fact]
    public void NoteStore_QuickSavesShareOneRevision()
    {
        using var t = new TestVault();
        using PrivalixVault vault = t.CreateOpen();
        Note note = vault.Notes.Create(null, "Not", "1");
        for (int i = 2; i <= 4; i++)
        {
            note.Body = i.ToString();
            // Each save returns the stored note, which replaces the local copy. Saving the old
            // copy again would be a stale save, which the conflict test in VaultJobTests shows is
            // refused.
            note = vault.Notes.Save(note).Stored!;
        }
        // Three quick saves leave a single revision holding the body from creation, "1".
        Assert.Equal("1", Assert.Single(vault.Notes.GetRevisions(note.Id)).Body);
    }
}
