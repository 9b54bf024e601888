/*
 * Unit checks under the sync jobs: SyncCodec sealing, the server-address rule, and the pull loop.
 * The pull loop is driven by a fake ISyncTransport that serves only unreadable records, so no
 * server is needed.
 */
using Privalix.Core.Crypto;
using Privalix.Core.Sync;
using Privalix.Tests.Core;

namespace Privalix.Tests.Sync;

/// <summary>The rules the sync jobs rest on: sealed records, the server address check, the pull cursor.</summary>
[Collection("Bulut")]
public class SyncRuleTests
{
    /// <summary>
    /// A sealed payload opens only with the same key and note id and with unaltered base64. A
    /// flipped bit in the last byte, or text that is not base64, makes TryDecrypt return false.
    /// IsAuthentic also compares the record's plain fields with the sealed payload, and changing
    /// the 3 to 4 or the false to true fails it.
    /// </summary>
    [Fact]
    public void SyncCodec_OpensOnlyUnderItsKeyAndNoteId_AndRejectsRelabelledRecords()
    {
        var key = CryptoRandom.Bytes(32);
        var sealedText = SyncCodec.Encrypt(key, "not-1", new SyncPayload { Title = "Gizli", RecordVersion = 3 });
        var tampered = Convert.FromBase64String(sealedText);
        tampered[^1] ^= 1;

        Assert.True(SyncCodec.TryDecrypt(key, "not-1", sealedText, out var payload));
        Assert.Equal("Gizli", payload!.Title);
        Assert.False(SyncCodec.TryDecrypt(key, "not-2", sealedText, out _));
        Assert.False(SyncCodec.TryDecrypt(CryptoRandom.Bytes(32), "not-1", sealedText, out _));
        Assert.False(SyncCodec.TryDecrypt(key, "not-1", Convert.ToBase64String(tampered), out _));
        Assert.False(SyncCodec.TryDecrypt(key, "not-1", "base64 değil!", out _));
        Assert.True(SyncCodec.IsAuthentic(new SyncRecord("not-1", 9, 3, false, sealedText, default), payload));
        Assert.False(SyncCodec.IsAuthentic(new SyncRecord("not-1", 9, 4, false, sealedText, default), payload));
        Assert.False(SyncCodec.IsAuthentic(new SyncRecord("not-1", 9, 3, true, sealedText, default), payload));
    }

    [Theory]
    [InlineData("https://sync.example.org", true)]
    [InlineData("http://127.0.0.1:5123", true)]
    [InlineData("http://sync.example.org", false)]
    [InlineData("sync.example.org", false)]
    public void ProblemWithServerUrl_AcceptsHttpsAndPlainHttpOnlyOnThisMachine(string url, bool fine)
    {
        // A null problem means the address is accepted.
        Assert.Equal(fine, SyncProtocol.ProblemWithServerUrl(url) == null);
    }

    /// <summary>Pages of one unreadable record each; a cursor that stood still would ask for the first page for ever.</summary>
    private sealed class UnreadablePages : ISyncTransport
    {
        public int Pulls;
        public Task<bool> IsReachableAsync(CancellationToken token = default) => Task.FromResult(true);

        public Task<RecordPage> PullAsync(long since, int limit, CancellationToken token = default)
        {
            if (++Pulls > 10) { throw new InvalidOperationException("cursor stuck"); }
            // Each page holds one record whose payload is not base64, so it cannot be decrypted.
            // The last RecordPage argument says whether more pages follow.
            var records = since < 3 ? new[] { new SyncRecord("yabancı", since + 1, 1, false, "bozuk", default) } : Array.Empty<SyncRecord>();
            return Task.FromResult(new RecordPage(3, records, since + 1 < 3));
        }

        public Task<PushResult> PushAsync(string noteId, int baseVersion, int newVersion, DateTimeOffset updatedAt,
            bool deleted, string payload, CancellationToken token = default) =>
            Task.FromResult(new PushResult(PushOutcome.Stored, null, ""));
    }

    [Fact]
    public async Task Pull_MovesTheCursorPastSkippedRecords()
    {
        using var folder = new TestVault();
        using var vault = folder.CreateOpen();
        var transport = new UnreadablePages();

        var report = await new SyncAgent(vault, transport).SynchroniseAsync();

        Assert.Null(report.Message);
        // Starting from 0, the pages bring sequence 1 with more to come, then 2 with more, then 3
        // with no more. An agent that moves past skipped records therefore stops after three pulls
        // at sequence 3. One that stood still would hit the throw on the eleventh pull.
        Assert.Equal((3L, 3), (report.Sequence, transport.Pulls));
    }
}
