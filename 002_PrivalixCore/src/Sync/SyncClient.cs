using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privalix.Core.Sync;

/// <summary>
/// Privalix Bulut over HTTP: JSON for records, accounts and devices, raw bytes for blobs. Every
/// authenticated call presents the token derived from the master key and says which device it is;
/// an empty token makes an unauthenticated client (account creation, the recovery envelope fetch).
/// </summary>
public sealed class SyncClient : ISyncTransport, IBlobTransport, IDisposable
{
    public enum AccountOutcome { Created, AlreadyOpen, Transferred, AlreadyInUse, NotActive, TransferCooldown, Failed }

    /// <summary>Plan "owner" has no end date; CanWrite false means the cloud keeps the copy but takes no changes.</summary>
    public sealed record AccountInfo(string Plan, DateTimeOffset? EntitledUntil, bool CanWrite, DateTimeOffset? DeletesAt);

    /// <summary>The identity every client created afterwards presents; AppSettings.ConfigureSyncDevice sets it.</summary>
    public static DeviceIdentity? Device { get; set; }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient _http;

    public SyncClient(string serverUrl, string authToken)
    {
        _http = new HttpClient { BaseAddress = new Uri(serverUrl.Trim().TrimEnd('/') + "/") };
        if (authToken.Length > 0)
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
        }
        if (Device is { } device)
        {
            _http.DefaultRequestHeaders.Add("X-Device-Id", device.Id);
            _http.DefaultRequestHeaders.Add("X-Device-Name", Uri.EscapeDataString(device.Name));
            _http.DefaultRequestHeaders.Add("X-Device-Platform", device.Platform);
        }
    }

    /// <summary>Recognises the refusal of a device beyond the account's limit, however it was wrapped.</summary>
    public static bool IsDeviceLimit(Exception ex) =>
        ex is DeviceLimitException || ex.GetBaseException() is DeviceLimitException;

    // --- records ------------------------------------------------------------

    /// <summary>False when the server cannot be reached; a device refused by the limit throws instead.</summary>
    public async Task<bool> IsReachableAsync(CancellationToken token = default)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "v1/ping", null, token);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task<RecordPage> PullAsync(long since, int limit, CancellationToken token = default)
    {
        using var response = await SendAsync(HttpMethod.Get, $"v1/records?since={since}&limit={limit}", null, token);
        return await Read<RecordPage>(response, token);
    }

    public async Task<PushResult> PushAsync(string noteId, int baseVersion, int newVersion, DateTimeOffset updatedAt,
        bool deleted, string payload, CancellationToken token = default)
    {
        var body = JsonContent.Create(new { baseVersion, newVersion, updatedAt, deleted, payload }, options: Json);
        using var response = await SendAsync(HttpMethod.Post, "v1/records/" + Uri.EscapeDataString(noteId), body, token);
        // A conflict (409) and a refusal (403) come back as results, with the server's record.
        if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.Forbidden)
        {
            return (await response.Content.ReadFromJsonAsync<PushResult>(Json, token))!;
        }
        return await Read<PushResult>(response, token);
    }

    // --- blobs --------------------------------------------------------------

    public async Task<bool> HasBlobAsync(string sha256, CancellationToken token = default)
    {
        using var response = await SendAsync(HttpMethod.Head, "v1/blobs/" + sha256, null, token);
        if (response.StatusCode == HttpStatusCode.NotFound) { return false; }
        EnsureOk(response);
        return true;
    }

    public async Task UploadBlobAsync(string sha256, byte[] encryptedContent, CancellationToken token = default)
    {
        using var response = await SendAsync(HttpMethod.Put, "v1/blobs/" + sha256, new ByteArrayContent(encryptedContent), token);
        EnsureOk(response);
    }

    public async Task<byte[]?> DownloadBlobAsync(string sha256, CancellationToken token = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "v1/blobs/" + sha256, null, token);
        if (response.StatusCode == HttpStatusCode.NotFound) { return null; }
        EnsureOk(response);
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    /// <summary>This server files blobs by content address only.</summary>
    public Task<bool> NeedsLegacyBlobAddressesAsync(CancellationToken token = default) => Task.FromResult(false);

    // --- account ------------------------------------------------------------

    /// <summary>Opens the account filed under <paramref name="authTokenHash"/> once the licence key checks out.</summary>
    public async Task<AccountOutcome> CreateAccountAsync(string authTokenHash, string provider, string licenseKey, bool transfer)
    {
        var body = JsonContent.Create(new { authTokenHash, provider, licenseKey, transfer }, options: Json);
        using var response = await SendAsync(HttpMethod.Post, "v1/accounts", body, default);
        using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return answer.RootElement.TryGetProperty("outcome", out var outcome)
               && Enum.TryParse<AccountOutcome>(outcome.GetString(), out var parsed)
            ? parsed
            : AccountOutcome.Failed;
    }

    /// <summary>The plan, or null when it cannot be had for any reason.</summary>
    public async Task<AccountInfo?> GetAccountAsync()
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "v1/account", null, default);
            return await Read<AccountInfo>(response, default);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Files the envelope from <see cref="CloudRecovery.Wrap"/> under its lookup; it replaces the account's earlier one.</summary>
    public async Task PutRecoveryEnvelopeAsync(string lookup, string envelope)
    {
        using var response = await SendAsync(HttpMethod.Put, "v1/recovery/" + lookup, new StringContent(envelope, Encoding.UTF8), default);
        EnsureOk(response);
    }

    /// <summary>Needs no token: the envelope filed under <see cref="CloudRecovery.Lookup"/>, or null when none is.</summary>
    public async Task<string?> GetRecoveryEnvelopeAsync(string lookup, CancellationToken token = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "v1/recovery/" + lookup, null, token);
        if (response.StatusCode == HttpStatusCode.NotFound) { return null; }
        EnsureOk(response);
        return await response.Content.ReadAsStringAsync(token);
    }

    /// <summary>Leaves the sealed key for the other device; fetched once by slot, it lives PairingPayload.ValidFor.</summary>
    public async Task PutPairingBoxAsync(string slot, string sealedBox)
    {
        using var response = await SendAsync(HttpMethod.Put, "v1/pairing/" + slot, new StringContent(sealedBox, Encoding.UTF8), default);
        EnsureOk(response);
    }

    // --- devices ------------------------------------------------------------

    /// <summary>Null when the server offers no device listing.</summary>
    public async Task<DeviceList?> GetDevicesAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, "v1/devices", null, default);
        if (response.StatusCode == HttpStatusCode.NotFound) { return null; }
        return await Read<DeviceList>(response, default);
    }

    public async Task<bool> RemoveDeviceAsync(string id)
    {
        using var response = await SendAsync(HttpMethod.Delete, "v1/devices/" + Uri.EscapeDataString(id), null, default);
        return response.IsSuccessStatusCode;
    }

    public void Dispose() => _http.Dispose();

    // --- plumbing -----------------------------------------------------------

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, HttpContent? content, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, route) { Content = content };
        var response = await _http.SendAsync(request, token);
        if (response.StatusCode == HttpStatusCode.Forbidden
            && (await response.Content.ReadAsStringAsync(token)).Contains("\"device-limit\"", StringComparison.Ordinal))
        {
            response.Dispose();
            throw new DeviceLimitException();
        }
        return response;
    }

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken token)
    {
        EnsureOk(response);
        return await response.Content.ReadFromJsonAsync<T>(Json, token)
            ?? throw new HttpRequestException("Privalix Bulut boş yanıt verdi.");
    }

    private static void EnsureOk(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) { return; }
        throw new HttpRequestException(response.StatusCode == HttpStatusCode.Unauthorized
            ? "Privalix Bulut bu hesabı tanımıyor."
            : $"Privalix Bulut isteği reddetti ({(int)response.StatusCode}).", null, response.StatusCode);
    }

    private sealed class DeviceLimitException() : InvalidOperationException(
        "Privalix Bulut hesabın cihaz sınırına ulaştı; bu cihazı eklemek için Cihazlar'dan birini kaldır.");
}
