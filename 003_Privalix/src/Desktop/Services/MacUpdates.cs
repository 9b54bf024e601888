using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Privalix.Client;
using Privalix.Core.Update;

namespace Privalix.Desktop.Services;

/// <summary>
/// The update check of the Avalonia program: the same signed announcement as the Windows program, but nothing
/// is downloaded or installed here; the user is offered the disk image in the browser.
/// </summary>
public static class MacUpdates
{
    private static readonly HttpClient Http = CreateClient();

    /// <summary>The User-Agent carries only major.minor.build of this program, e.g. "Privalix/2.4.1".</summary>
    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Privalix/" + CurrentVersion.ToString(3));
        return client;
    }

    public static Version CurrentVersion => typeof(MacUpdates).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>
    /// Fetches the announcement from <see cref="AppSettings.UpdateManifestUrl"/> and its signature from the same
    /// address + ".sig", believes it only when the signature matches the exact bytes, and compares it with this version.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            var manifestUrl = AppSettings.Load().UpdateManifestUrl;
            var manifestBytes = await FetchAsync(manifestUrl, required: true);
            // A missing signature is passed on as null, and the verification rejects it.
            var signatureBytes = await FetchAsync(manifestUrl + ".sig", required: false);
            var stamp = signatureBytes is null ? null : System.Text.Encoding.UTF8.GetString(signatureBytes);
            if (!ManifestSignature.Verify(manifestBytes!, stamp))
            {
                return UpdateCheckResult.Failed("Sürüm bildiriminin imzası doğrulanamadı.");
            }

            var manifest = UpdateManifest.Parse(System.Text.Encoding.UTF8.GetString(manifestBytes!).TrimStart('\uFEFF'));
            // Equal or older versions both count as up to date.
            if (!manifest.IsNewerThan(CurrentVersion))
            {
                return UpdateCheckResult.UpToDate();
            }
            return manifest.IsReachableFrom(CurrentVersion)
                ? UpdateCheckResult.Available(manifest)
                : UpdateCheckResult.NotReachable(manifest);
        }
        catch (Exception ex)
        {
            // Network, HTTP status and parse errors all end here with their message.
            return UpdateCheckResult.Failed(ex.Message);
        }
    }

    private static async Task<byte[]?> FetchAsync(string url, bool required)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } },
        };
        using var response = await Http.SendAsync(request);
        if (!required && !response.IsSuccessStatusCode)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// The announcement names the Windows installer; the disk image of the same version sits beside it under the
    /// same name, e.g. ".../Privalix-2.4.1.exe" gives ".../Privalix-2.4.1.dmg".
    /// </summary>
    public static string DownloadUrlFor(UpdateManifest manifest)
    {
        var address = new UriBuilder(manifest.Url);
        address.Path = Path.ChangeExtension(address.Path, ".dmg");
        return address.Uri.AbsoluteUri;
    }
}
