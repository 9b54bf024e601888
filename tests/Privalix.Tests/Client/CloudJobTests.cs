/*
 * Sync and cloud-recovery tests against a Bulut server that each test starts with its vault's
 * master key. Both tests read or write AppSettings files in the run's shared settings folder. The
 * xUnit collection runs tests of the same collection one after another, so those writes don't
 * interleave.
 */
using Privalix.Client;
using Privalix.Client.ViewModels;
using Privalix.Core.Security;
using Privalix.Core.Sync;
using Privalix.Tests.Sync;

namespace Privalix.Tests.Client;

/// <summary>Sync now and CloudJoin against the stand-in server from stubs/PrivalixBulut.</summary>
[Collection("settings file")]
public class CloudJobTests
{
    /// <summary>
    /// Sync now reports the cloud as off while sync is disabled. With a scheduler set, it pushes
    /// the one saved note and records the time both in memory and in the settings file. The server
    /// then returns that note's record.
    /// </summary>
    [Fact]
    public async Task Sync_now_sends_the_note_to_the_server_and_saves_the_time()
    {
        using var kit = new ClientKit();
        await using Bulut bulut = await Bulut.StartAsync((kit.Vault.Keys.MasterKey, true));
        MainViewModel model = kit.Model;
        model.NewNoteCommand.Execute(null);
        model.EditorBody = "buluta gidecek";
        kit.Shell.AutoSaveTimer.Tick();

        await model.SyncNowCommand.ExecuteAsync(null);
        Assert.StartsWith("Privalix Bulut kapalı", model.StatusText);

        kit.Settings.SyncEnabled = true;
        kit.Settings.SyncServerUrl = bulut.Url;
        using var sync = new SyncScheduler(kit.Vault, kit.Settings);
        var statuses = new List<string>();
        sync.StatusChanged += statuses.Add;
        model.Sync = sync;
        await model.SyncNowCommand.ExecuteAsync(null);

        Assert.Equal("1 gönderildi · 0 alındı", statuses.Single());
        Assert.NotNull(kit.Settings.LastSyncUtc);
        Assert.NotNull(AppSettings.Load().LastSyncUtc);
        using SyncClient client = bulut.Client(kit.Vault.Keys.MasterKey);
        RecordPage page = await client.PullAsync(0, 10);
        Assert.Equal(model.SelectedNote!.Id, page.Records.Single().NoteId);
    }

    [Fact]
    public async Task A_cloud_recovery_code_fetches_the_master_key_and_a_wrong_one_says_why()
    {
        using var kit = new ClientKit();
        byte[] master = kit.Vault.Keys.MasterKey;
        await using Bulut bulut = await Bulut.StartAsync((master, true));
        string code = RecoveryCode.Generate();
        using (SyncClient client = bulut.Client(master))
            await client.PutRecoveryEnvelopeAsync(CloudRecovery.Lookup(code), CloudRecovery.Wrap(master, code));
        // FetchMasterKeyAsync gets only the code, so the server address comes from this saved
        // settings file.
        new AppSettings { SyncServerUrl = bulut.Url }.Save();

        // The code in lower case, with spaces instead of dashes, still finds the envelope.
        CloudJoin.Result joined = await CloudJoin.FetchMasterKeyAsync(code.ToLowerInvariant().Replace("-", " "));
        Assert.Equal(master, joined.MasterKey);
        Assert.Null(joined.Problem);

        CloudJoin.Result wrong = await CloudJoin.FetchMasterKeyAsync(RecoveryCode.Generate());
        Assert.Null(wrong.MasterKey);
        Assert.Contains("hesabı bulunamadı", wrong.Problem);
        // A five-character code is rejected with a message about the 20-letter length.
        Assert.Contains("20 harf", (await CloudJoin.FetchMasterKeyAsync("12345")).Problem);

        // Port 1 on loopback is unreachable, which gives the connection problem.
        new AppSettings { SyncServerUrl = "http://127.0.0.1:1" }.Save();
        Assert.StartsWith("Privalix Bulut'a bağlanılamadı", (await CloudJoin.FetchMasterKeyAsync(code)).Problem);
    }
}
