/*
 * Runs SyncAgent and SyncClient against the in-process Bulut server on a loopback port. Two vaults
 * that share one master key push and pull notes through it. Single-client tests cover write
 * permission, the device limit, licence refusal, recovery envelopes and pairing. Each test starts
 * its own server with its own data folder, and the shared Bulut collection keeps these tests from
 * running in parallel with SyncRuleTests, because SyncClient.Device is static.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Privalix.Core.Crypto;
using Privalix.Core.Security;
using Privalix.Core.Sync;

namespace Privalix.Tests.Sync;

/// <summary>The issue-3 jobs: SyncAgent and SyncClient against the stand-in server on 127.0.0.1.</summary>
[Collection("Bulut")] // SyncClient.Device is process-wide
public class SyncJobTests
{
    /// <summary>
    /// After one pass each, B holds A's notebook path, tag and attachment. Both vaults then edit
    /// the same note, and A pushes first. B's pass counts one conflict, keeps its own body on the
    /// original id and stores A's body as a new note. Both the trashed note and the deleted note
    /// arrive on B as deleted.
    /// </summary>
    [Fact] // job 1
    public async Task TwoVaults_ShareNotes_MakeConflictCopies_AndCarryDeletions()
    {
        using var pair = new VaultPair();
        await using var bulut = await Bulut.StartAsync((pair.Master, true));
        var (a, b) = (pair.A, pair.B);
        var note = a.Notes.Create(a.EnsureNotebookPath("İş / Toplantı"), "Plan", "gövde");
        a.Notes.SetTags(note.Id, ["proje"]);
        a.Attachments.Add(note.Id, "ek.txt", "ek içeriği"u8.ToArray());
        var trashed = a.Notes.Create(null, "Çöpe", "x");
        var gone = a.Notes.Create(null, "Silinecek", "y");
        await bulut.SyncAsync(a);
        Assert.Null((await bulut.SyncAsync(b)).Message);

        var copy = b.Notes.Get(note.Id)!;
        Assert.Equal("gövde", copy.Body);
        Assert.Equal("İş / Toplantı", b.NotebookPath(copy.NotebookId));
        Assert.Equal("proje", Assert.Single(b.Tags.GetAllWithCounts().Where(t => copy.TagIds.Contains(t.Tag.Id))).Tag.Name);
        Assert.Equal("ek içeriği"u8.ToArray(), b.Attachments.ReadContent(Assert.Single(b.Attachments.GetForNote(note.Id))));

        var mine = a.Notes.Get(note.Id)!;
        mine.Body = "A'nın sürümü";
        Assert.True(a.Notes.Save(mine).Success);
        var theirs = b.Notes.Get(note.Id)!;
        theirs.Body = "B'nin sürümü";
        Assert.True(b.Notes.Save(theirs).Success);
        a.Notes.MoveToTrash(trashed.Id);
        a.Notes.DeleteForever([gone.Id]);
        await bulut.SyncAsync(a);
        var report = await bulut.SyncAsync(b);

        Assert.Equal(1, report.ConflictCopies);
        Assert.Equal("B'nin sürümü", b.Notes.Get(note.Id)!.Body);
        Assert.Contains(b.Notes.AllNoteIds(), id => id != note.Id && b.Notes.Get(id)!.Body == "A'nın sürümü");
        Assert.True(b.Notes.Get(trashed.Id)!.IsDeleted);
        Assert.True(b.Notes.Get(gone.Id)!.IsDeleted);
    }

    [Fact] // job 2
    public async Task AccountThatCannotWrite_StillPulls_ButPushesAreRefusedAndReported()
    {
        using var pair = new VaultPair();
        await using var bulut = await Bulut.StartAsync((pair.Master, true));
        var note = pair.A.Notes.Create(null, "Okunur", "ilk");
        await bulut.SyncAsync(pair.A);
        // The restart rewrites state.json to take write permission from the only account, keeping
        // the same address and data.
        await bulut.RestartAsync(state => state["accounts"]![0]!["canWrite"] = false);

        var edited = pair.A.Notes.Get(note.Id)!;
        edited.Body = "gönderilemez";
        pair.A.Notes.Save(edited);
        var refused = await bulut.SyncAsync(pair.A);
        await bulut.SyncAsync(pair.B);

        // The refused push counts as failed, not pushed. B's pull still succeeds and sees the
        // earlier body.
        Assert.Equal((0, 1), (refused.Pushed, refused.Failed));
        Assert.Equal("ilk", pair.B.Notes.Get(note.Id)!.Body);
        using var client = bulut.Client(pair.Master);
        Assert.False((await client.GetAccountAsync())!.CanWrite);
    }

    /// <summary>
    /// Five device ids register by calling IsReachableAsync. The sixth is refused with an exception
    /// that IsDeviceLimit recognises, while an unrelated HttpRequestException is not. d1's list
    /// names d1 as current with limit 5, and removing d2 takes it off the list.
    /// </summary>
    [Fact] // job 3
    public async Task Devices_ListMarksThisOne_RemovedOneDisappears_SixthIsRefused()
    {
        var master = CryptoRandom.Bytes(32);
        await using var bulut = await Bulut.StartAsync((master, true));
        // Sets the process-wide device identity before building each client.
        SyncClient As(string id)
        {
            SyncClient.Device = new DeviceIdentity(id, "Cihaz " + id, "windows");
            return bulut.Client(master);
        }
        foreach (var id in new[] { "d1", "d2", "d3", "d4", "d5" })
        {
            using var client = As(id);
            Assert.True(await client.IsReachableAsync());
        }

        using (var sixth = As("d6"))
        {
            var refusal = await Assert.ThrowsAnyAsync<Exception>(() => sixth.IsReachableAsync());
            Assert.True(SyncClient.IsDeviceLimit(refusal));
        }
        using var first = As("d1");
        var list = (await first.GetDevicesAsync())!;
        Assert.Equal(("d1", 5, 5), (list.Current, list.Limit, list.Devices.Count));
        Assert.True(await first.RemoveDeviceAsync("d2"));
        Assert.DoesNotContain((await first.GetDevicesAsync())!.Devices, d => d.Id == "d2");
        Assert.False(SyncClient.IsDeviceLimit(new HttpRequestException("başka")));
    }

    [Fact] // job 4
    public async Task LicenceKey_IsRefused_AndNoAccountIsMade()
    {
        var master = CryptoRandom.Bytes(32);
        await using var bulut = await Bulut.StartAsync();
        using var anonymous = new SyncClient(bulut.Url, "");

        // The server seeds no accounts and the caller sends an empty token. The key is refused, so
        // the outcome is Failed and the master's token later finds no account.
        var outcome = await anonymous.CreateAccountAsync(SyncProtocol.AuthTokenHash(master), "polar", "PRIVALIX-1234-5678", transfer: false);

        Assert.Equal(SyncClient.AccountOutcome.Failed, outcome);
        using var client = bulut.Client(master);
        Assert.Null(await client.GetAccountAsync());
    }

    [Fact] // job 5
    public async Task CloudRecoveryCode_FetchesEnvelopeWithoutToken_AndUnwrapsTheMasterKey()
    {
        var master = CryptoRandom.Bytes(32);
        await using var bulut = await Bulut.StartAsync((master, true));
        string code = RecoveryCode.Generate();
        using (var client = bulut.Client(master))
        {
            await client.PutRecoveryEnvelopeAsync(CloudRecovery.Lookup(code), CloudRecovery.Wrap(master, code));
        }

        using var anonymous = new SyncClient(bulut.Url, "");
        // The code is retyped in lower case with spaces in place of hyphens. Lookup and Unwrap
        // must accept this form just as they accept the original.
        string typed = code.ToLowerInvariant().Replace("-", " ");
        string envelope = (await anonymous.GetRecoveryEnvelopeAsync(CloudRecovery.Lookup(typed)))!;

        Assert.Equal(master, CloudRecovery.Unwrap(envelope, typed));
        // A different code neither unwraps the envelope nor finds one on the server.
        string wrong = RecoveryCode.Generate();
        Assert.Null(CloudRecovery.Unwrap(envelope, wrong));
        Assert.Null(await anonymous.GetRecoveryEnvelopeAsync(CloudRecovery.Lookup(wrong)));
    }

    [Fact] // job 6
    public async Task PairingBox_IsFetchedOnceBySlot_AndOpensWithTheSecretFromTheQr()
    {
        var master = CryptoRandom.Bytes(32);
        await using var bulut = await Bulut.StartAsync((master, true));
        var handoff = PairingHandoff.New(bulut.Url);
        using (var client = bulut.Client(master))
        {
            await client.PutPairingBoxAsync(handoff.Slot, handoff.SealMasterKey(master));
        }

        // The other device's side: everything it knows comes from the QR.
        var qr = JsonNode.Parse(handoff.ToQrText())!;
        string slot = (string)qr["slot"]!;
        // The trailing slash keeps the relative request path appended to the server address
        // instead of replacing its last segment.
        using var phone = new HttpClient { BaseAddress = new Uri((string)qr["url"]! + "/") };
        var box = Convert.FromBase64String(await phone.GetStringAsync("v1/pairing/" + slot));

        // The box opens with the hex secret from the QR, using associated data that binds it to
        // this slot. A second fetch returns 404, so each slot can be fetched only once.
        Assert.Equal(master, AesGcmBox.Open(Convert.FromHexString((string)qr["secret"]!), box, "privalix/pairing/v2:" + slot));
        Assert.Equal(HttpStatusCode.NotFound, (await phone.GetAsync("v1/pairing/" + slot)).StatusCode);
    }
}
