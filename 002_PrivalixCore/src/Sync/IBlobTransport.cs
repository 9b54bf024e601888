namespace Privalix.Core.Sync;

/// <summary>
/// Moves encrypted blobs to and from wherever the library server keeps them.
/// The server sees ciphertext only.
/// </summary>
public interface IBlobTransport
{
    /// <summary>
    /// Blobs are addressed by a SHA-256 string.
    /// </summary>
    Task<bool> HasBlobAsync(string sha256, CancellationToken token = default);
    Task UploadBlobAsync(string sha256, byte[] encryptedContent, CancellationToken token = default);

    /// <summary>Returns the ciphertext, or null when the server does not have it; callers decrypt it with the master key.</summary>
    Task<byte[]?> DownloadBlobAsync(string sha256, CancellationToken token = default);

    /// <summary>
    /// Servers created before content addressing may only expose the old
    /// per-document-version object addresses. Newer servers expose the
    /// idempotent content-addressed API and answer this cheaply.
    /// </summary>
    Task<bool> NeedsLegacyBlobAddressesAsync(CancellationToken token = default) => Task.FromResult(true);
}
