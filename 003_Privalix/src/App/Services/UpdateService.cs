using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Privalix.Core.Update;

namespace Privalix.App.Services;

/// <summary>Checks, downloads and installs a new version of Privalix.</summary>
/// <remarks>
/// <para>
/// The release announcement is verified before it is believed; the installer is then checked
/// against the digest the announcement gives, started silently, and the program relaunched.
/// One instance of this class must be shared, because the download is staged here and the
/// install is started by the same object.
/// </para>
/// </remarks>
public sealed class UpdateService
{
    public const string ManifestUrl = "https://privalix-updates.example/updates/latest.json";

    /// <summary>The switch through which a copy of the new Privalix finishes an update.</summary>
    public const string ApplySwitch = "--guncelle";

    /// <summary>One client serves every request.</summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>Only one download may run at a time, because its file is shared.</summary>
    private readonly SemaphoreSlim _downloadGate = new(1, 1);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    /// <summary>
    /// The User-Agent carries only major.minor.build of this program, e.g. "Privalix/2.4.1".
    /// </summary>
    private static HttpClient CreateClient()
    {
        // Ten minutes covers the whole installer download, not only the headers.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Privalix/" + CurrentVersion.ToString(3));
        return client;
    }

    public static Version CurrentVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>When set, downloads go here instead of the user's own folder.</summary>
    public static string? DownloadFolderOverride { get; set; }

    /// <summary>In the user's own local application data, so that no administrator is asked for.</summary>
    public static string DownloadFolder => DownloadFolderOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Privalix", "updates");

    /// <summary>The staged installer, once fetched and verified.</summary>
    public string? StagedInstaller { get; private set; }

    /// <summary>
    /// Kept with the staged installer so that the digest can be checked again just before the
    /// install starts.
    /// </summary>
    public UpdateManifest? StagedManifest { get; private set; }

    /// <summary>Fetches the signed announcement from the server and compares it with this version.</summary>
    /// <remarks>
    /// <see cref="UpdateCheckResult.NotReachable"/> means that a newer version exists but cannot
    /// be installed from this one.
    /// </remarks>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken token = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl)
            {
                Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } },
            };
            // The manifest is read as raw bytes; the signature is verified over those bytes,
            // before any decoding or trimming.
            using var response = await Http.SendAsync(request, token);
            response.EnsureSuccessStatusCode();
            var manifestBytes = await response.Content.ReadAsByteArrayAsync(token);

            using var signatureRequest = new HttpRequestMessage(HttpMethod.Get,
                ManifestUrl + ".sig")
            {
                Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } },
            };
            // A missing or failed signature is passed on as null, and the verification then
            // rejects it, so the check fails rather than throwing.
            using var signatureResponse = await Http.SendAsync(signatureRequest, token);
            var stamp = signatureResponse.IsSuccessStatusCode
                ? await signatureResponse.Content.ReadAsStringAsync(token)
                : null;

            // The announcement is believed only if its signature matches the exact bytes received.
            if (!ManifestSignature.Verify(manifestBytes, stamp))
            {
                return UpdateCheckResult.Failed(
                    "Sürüm bildiriminin imzası doğrulanamadı.");
            }

            // The text is decoded only after verification, so the signed bytes are exactly what
            // the server sent.
            var text = System.Text.Encoding.UTF8.GetString(manifestBytes)
                .TrimStart('\uFEFF');   // a byte-order mark may precede the text
            var manifest = UpdateManifest.Parse(text);
            // Equal or older versions both count as up to date.
            if (!manifest.IsNewerThan(CurrentVersion))
            {
                return UpdateCheckResult.UpToDate();
            }

            return manifest.IsReachableFrom(CurrentVersion)
                ? UpdateCheckResult.Available(manifest)
                : UpdateCheckResult.NotReachable(manifest);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller; every other failure becomes a Failed result.
            throw;
        }
        catch (Exception ex)
        {
            // Network, HTTP status and parse errors all end here with their message.
            return UpdateCheckResult.Failed(ex.Message);
        }
    }

    /// <summary>Downloads and verifies the installer, then stages it.</summary>
    /// <remarks>
    /// The digest is checked on the download itself. The file is written under a temporary name
    /// and moved into place only at the end, so that an interrupted download leaves no
    /// half-written installer behind.
    /// </remarks>
    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        // Several callers may ask for a download while one is still running;
        // one file serves them all, and only one may write it at a time.
        await _downloadGate.WaitAsync(token);
        try
        {
            // The gate is released in the finally block, so a cancelled or failed download never
            // blocks the next one.
            return await DownloadCoreAsync(manifest, progress, token);
        }
        finally
        {
            _downloadGate.Release();
        }
    }

    private async Task<string> DownloadCoreAsync(UpdateManifest manifest, IProgress<double>? progress,
        CancellationToken token)
    {
        Directory.CreateDirectory(DownloadFolder);
        // For example, version 2.4.1 gives "Privalix-2.4.1.exe". CleanUpOldDownloads reads the
        // version back from this name.
        var target = Path.Combine(DownloadFolder, "Privalix-" + manifest.Version + ".exe");

        // A file fetched on an earlier occasion but never installed need not be downloaded again.
        if (File.Exists(target) && await MatchesDigestAsync(target, manifest.NormalisedSha256, token))
        {
            // A file already present is staged only once its digest matches; a mismatching file is
            // downloaded again and replaced.
            Stage(target, manifest);
            return target;
        }

        // The name is unique for each attempt, so that two attempts never write the same file.
        var temporary = $"{target}.{Guid.NewGuid():N}.indiriliyor";
        try
        {
            return await WriteDownloadAsync(manifest, target, temporary, progress, token);
        }
        catch
        {
            // A failed or cancelled attempt removes its own temporary file. One left behind by a
            // crash is removed later by CleanUpOldDownloads.
            TryDelete(temporary);
            throw;
        }
    }

    private async Task<string> WriteDownloadAsync(UpdateManifest manifest, string target, string temporary,
        IProgress<double>? progress, CancellationToken token)
    {
        // The response is read as a stream from the headers on, so the installer is never held
        // whole in memory.
        using (var response = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, token))
        {
            response.EnsureSuccessStatusCode();
            // When the server gives no length, the manifest size is used instead; progress is
            // reported only when the total is positive.
            var total = response.Content.Headers.ContentLength ?? manifest.SizeBytes;
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var destination = File.Create(temporary))
            {
                var buffer = new byte[128 * 1024];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), token);
                    written += read;
                    // Clamped to 1, because the server may send more than the announced length.
                    if (total > 0) progress?.Report(Math.Min(1d, written / (double)total));

                    // A server that sends far more than announced is stopped before it fills the disk.
                    if (manifest.SizeBytes > 0 && written > manifest.SizeBytes + (8L << 20))
                    {
                        throw new InvalidDataException(
                            "İndirilen dosya bildirilenden büyük; işlem durduruldu.");
                    }
                }
            }
        }

        // The digest is checked on the finished temporary file, so a file that fails it never
        // reaches the target name.
        if (!await MatchesDigestAsync(temporary, manifest.NormalisedSha256, token))
        {
            File.Delete(temporary);
            throw new InvalidDataException(
                "İndirilen dosyanın SHA-256 özeti bildirimle uyuşmuyor. Güncelleme iptal edildi.");
        }

        // Moved into place only once verified.
        if (File.Exists(target))
        {
            // The old target is deleted first, because File.Move without overwrite fails when the
            // target exists.
            File.Delete(target);
        }
        File.Move(temporary, target);
        Stage(target, manifest);
        return target;
    }

    /// <summary>Whether two files have the same contents.</summary>
    /// <remarks>
    /// The sizes are compared first; the contents are hashed only if they agree.
    /// </remarks>
    private static bool SameFile(string first, string second)
    {
        try
        {
            if (!File.Exists(first) || !File.Exists(second))
            {
                return false;
            }
            if (new FileInfo(first).Length != new FileInfo(second).Length)
            {
                return false;
            }
            using var a = File.OpenRead(first);
            using var b = File.OpenRead(second);
            // Both files are hashed in full; a read error makes this return false through the
            // catch.
            return SHA256.HashData(a).SequenceEqual(SHA256.HashData(b));
        }
        catch
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void Stage(string path, UpdateManifest manifest)
    {
        StagedInstaller = path;
        StagedManifest = manifest;
    }

    /// <summary>
    /// Synchronous, because it is called from StartSilentInstall. A file that cannot be read counts
    /// as not matching.
    /// </summary>
    private static bool MatchesDigest(string path, string expected)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream))
                .Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Asynchronous variant: the digest is computed without blocking on the stream.</summary>
    private static async Task<bool> MatchesDigestAsync(string path, string expected, CancellationToken token)
    {
        // Unlike the synchronous version, I/O errors propagate here; in DownloadCoreAsync they
        // delete the temporary file and reach the caller.
        await using var stream = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(digest).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Common name of the file's signer; null if it is not signed.</summary>
    public static string? ReadSignerName(string path)
    {
        try
        {
            // Any failure, including an unsigned file, ends in the catch and gives null.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Whether the installer has already been started.</summary>
    public bool InstallStarted { get; private set; }

    public bool StartSilentInstall(bool relaunchAfterwards = true)
    {
        if (InstallStarted)
        {
            // A second call returns true without starting a second installer.
            return true;              // already started; do not start a second one
        }
        if (StagedInstaller == null || !File.Exists(StagedInstaller))
            return false;
        // The last chance: do not start a file that is not certainly the one verified.
        if (StagedManifest == null || !MatchesDigest(StagedInstaller, StagedManifest.NormalisedSha256))
            return false;

        // The installer is given this program's path so that it knows which file to overwrite.
        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self)) return false;

        // The new copy replaces this program only after it has exited, and then reopens it.
        var arguments = string.Join(' ', ApplySwitch, Quote(self!), Environment.ProcessId.ToString(),
            relaunchAfterwards ? "1" : "0");
        try
        {
            Process.Start(new ProcessStartInfo(StagedInstaller, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            });
            // Set only after Process.Start succeeded; a failed start can be retried.
            InstallStarted = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Embedded double quotes are escaped with a backslash.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    // ------------------------------------------------------------------ after the update

    /// <summary>How the program was started to finish an update.</summary>
    /// <remarks>
    /// Arguments: <c>--guncelle &lt;file to replace&gt; &lt;old process id&gt; &lt;relaunch:0/1&gt;</c>.
    /// </remarks>
    public sealed record ApplyPlan(string TargetPath, int OldProcessId, bool Relaunch);

    public sealed record ApplyOutcome(bool Success, bool Relaunched, string? Message)
    {
        public static ApplyOutcome Succeeded(bool relaunched, string? note = null) =>
            new(true, relaunched, note);

        public static ApplyOutcome Failed(string message) => new(false, false, message);
    }

    public static ApplyPlan? ParseApplyPlan(string[] args)
    {
        // At least the switch, the path and a process id are required; the relaunch flag is
        // optional.
        if (args.Length < 3 || !string.Equals(args[0], ApplySwitch, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var target = args[1].Trim('"');
        if (string.IsNullOrWhiteSpace(target)) return null;
        // An unparsable id leaves the pid at 0, and Apply then does not wait for any process.
        int.TryParse(args[2], out var pid);
        // Relaunch is true unless the fourth argument is exactly "0", including when it is absent.
        return new ApplyPlan(target, pid, args.Length < 4 || args[3] != "0");
    }

    /// <summary>Replaces the old program with this copy.</summary>
    /// <remarks>
    /// The old process must exit before its file is overwritten. The copy is retried for a few
    /// seconds, because the system can still hold the file for a moment after the process exits.
    /// </remarks>
    public static ApplyOutcome Apply(ApplyPlan plan, IProgress<string>? progress = null)
    {
        progress?.Report("Privalix kapanıyor…");
        if (plan.OldProcessId > 0)
        {
            WaitForExit(plan.OldProcessId);
        }

        // The source is this running copy, the new installer itself.
        var source = Environment.ProcessPath;
        if (string.IsNullOrEmpty(source))
        {
            return ApplyOutcome.Failed("Güncelleme dosyası bulunamadı.");
        }

        progress?.Report("Yeni sürüm yerleştiriliyor…");
        Exception? lastError = null;
        var done = false;
        // At most 40 attempts 250 ms apart, about 10 seconds, for files still held by the system.
        for (var attempt = 0; attempt < 40 && !done; attempt++)
        {
            try
            {
                // Other exception types are not caught and leave Apply.
                File.Copy(source, plan.TargetPath, overwrite: true);
                done = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                Thread.Sleep(250);
            }
        }

        if (!done)
        {
            // If the target already holds the new content, the update counts as done.
            if (SameFile(source, plan.TargetPath))
            {
                return ApplyOutcome.Succeeded(relaunched: false);
            }
            return ApplyOutcome.Failed("Dosya değiştirilemedi: " + (lastError?.Message ?? "bilinmeyen sebep"));
        }

        // Called only after a successful copy.
        RefreshShellIcons();

        if (!plan.Relaunch)
        {
            return ApplyOutcome.Succeeded(relaunched: false);
        }

        progress?.Report("Privalix açılıyor…");
        try
        {
            // UseShellExecute starts the program as if the user had opened it.
            Process.Start(new ProcessStartInfo(plan.TargetPath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(plan.TargetPath) ?? Path.GetTempPath(),
            });
            return ApplyOutcome.Succeeded(relaunched: true);
        }
        catch (Exception ex)
        {
            // The installation succeeded; it may simply need to be opened again.
            return ApplyOutcome.Succeeded(relaunched: false, ex.Message);
        }
    }

    /// <summary>Tells the shell that icons may have changed.</summary>
    /// <remarks>
    /// Otherwise the shell may keep showing the previous icon it has cached for the replaced file.
    /// </remarks>
    private static void RefreshShellIcons()
    {
        try
        {
            const uint ShcneAssocchanged = 0x08000000;
            // 0x08000000 is SHCNE_ASSOCCHANGED; with flags 0 both item pointers are ignored.
            SHChangeNotify(ShcneAssocchanged, 0, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            // Nothing gets worse if it fails; the effect is simply missing then.
        }
    }

    /// <summary>Waits up to half a minute for the old process to exit.</summary>
    private static void WaitForExit(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // After 30 seconds the copy is tried anyway, and the retry loop absorbs a still-locked
            // file.
            process.WaitForExit(30000);
        }
        catch (ArgumentException)
        {
            // The process had already exited.
        }
    }

    /// <summary>Removes downloaded installers that are no longer needed.</summary>
    /// <remarks>
    /// Downloads that are not newer than the running version are deleted, as are unfinished
    /// downloads older than an hour.
    /// </remarks>
    public static void CleanUpOldDownloads()
    {
        try
        {
            if (!Directory.Exists(DownloadFolder))
            {
                return;
            }
            var current = CurrentVersion;
            foreach (var file in Directory.GetFiles(DownloadFolder, "Privalix-*.exe"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // Only files whose name parses as a version newer than the running one are kept;
                // unparsable names are deleted too.
                if (Version.TryParse(name.AsSpan("Privalix-".Length), out var version) && version > current)
                {
                    continue;
                }
                try
                {
                    File.Delete(file);
                }
                catch (IOException) { }  // in use; the next time it will do
            }

            // Leftovers of interrupted downloads.
            foreach (var leftover in Directory.GetFiles(DownloadFolder, "*.indiriliyor"))
            {
                try
                {
                    // One hour since the last write: a download still running writes often enough
                    // to stay younger than that.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(leftover) < TimeSpan.FromHours(1))
                    {
                        continue;       // maybe it's new, it could still go on
                    }
                    File.Delete(leftover);
                }
                catch (IOException) { }
            }
        }
        catch
        {
            // Cleaning up is never a reason to prevent the start.
        }
    }
}
