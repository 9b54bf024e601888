using System.IO;
using Privalix.Core.Security;
using Privalix.Core.Sync;

namespace Privalix.Client;

/// <summary>
/// Joining an existing Privalix Bulut account with its cloud recovery code: the master key is
/// fetched from the account's recovery envelope and opened with the code.
/// </summary>
public static class CloudJoin
{
    /// <summary>The master key, or why there is none (a Turkish text to show).</summary>
    public sealed record Result(byte[]? MasterKey, string? Problem);

    /// <summary>Never throws: every failure comes back as <see cref="Result.Problem"/>.</summary>
    public static async Task<Result> FetchMasterKeyAsync(string code)
    {
        if (!RecoveryCode.LooksValid(code))
            return new Result(null, "Bulut kurtarma kodu XXXXX-XXXXX-XXXXX-XXXXX biçiminde 20 harf ve rakamdan oluşur.");
        try
        {
            using var client = new SyncClient(AppSettings.Load().SyncServerUrl, "");
            string? envelope = await client.GetRecoveryEnvelopeAsync(CloudRecovery.Lookup(code));
            if (envelope is null)
                return new Result(null, "Bu kodla bir Privalix Bulut hesabı bulunamadı. Kodu denetleyip yeniden dene.");
            byte[]? master = CloudRecovery.Unwrap(envelope, code);
            return master is null
                ? new Result(null, "Bulut kurtarma kodu bu hesabın anahtarını açmadı.")
                : new Result(master, null);
        }
        catch (Exception ex)
        {
            return new Result(null, "Privalix Bulut'a bağlanılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Where a vault joined from the cloud lives: LocalApplicationData/Privalix/Kasa, or a
    /// time-stamped sibling when that folder already holds something.
    /// </summary>
    public static string LocalVaultFolder()
    {
        string folder = Path.Combine(AppSettings.SettingsFolder, "Kasa");
        if (!Directory.Exists(folder) || !Directory.EnumerateFileSystemEntries(folder).Any()) return folder;
        return folder + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
    }

    /// <summary>Turns sync on against the cloud address; the caller saves.</summary>
    public static void TurnOn(AppSettings settings)
    {
        settings.NormaliseSyncServer();
        settings.SyncEnabled = true;
    }
}
