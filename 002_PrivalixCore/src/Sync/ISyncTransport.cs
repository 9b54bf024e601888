namespace Privalix.Core.Sync;

/// <summary>
/// The record side of the server: pull what is newer than a sequence, push one note as a
/// compare-and-set on its version.
/// </summary>
public interface ISyncTransport
{
    Task<bool> IsReachableAsync(CancellationToken token = default);

    /// <summary>Records with Sequence above <paramref name="since"/>, ascending, at most <paramref name="limit"/>.</summary>
    Task<RecordPage> PullAsync(long since, int limit, CancellationToken token = default);

    /// <summary>Stored only when the server's version of the note (0 if none) equals <paramref name="baseVersion"/>.</summary>
    Task<PushResult> PushAsync(string noteId, int baseVersion, int newVersion, DateTimeOffset updatedAt,
        bool deleted, string payload, CancellationToken token = default);
}
