using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Privalix.App.Services;

/// <summary>
/// Finds network storage devices and opens a connection to one of their shares by way of the
/// operating system's own connection facility, which prompts the person for a credential.
///
/// Authentication and the permission set are the device's own: a connection succeeds when the
/// machine accepts the credential.
///
/// Discovery reads two sources. The private network's own device list, where that software is
/// installed, supplies devices it does not report as offline. Drives that are already mapped to
/// a share supply the remaining devices.
/// </summary>
public static partial class NetworkShares
{
    // Windows error codes as defined by the operating system.
    private const int NoError = 0;
    private const int ErrorAccessDenied = 5;
    private const int ErrorBadNetPath = 53;
    private const int ErrorNetworkUnreachable = 1231;
    private const int ErrorAlreadyAssigned = 85;
    private const int ErrorBadNetName = 67;
    private const int ErrorInvalidPassword = 86;
    private const int ErrorCancelled = 1223;
    private const int ErrorSessionCredentialConflict = 1219;
    private const int ErrorLogonFailure = 1326;
    private const int ErrorNoNetwork = 1222;
    private const int ErrorNoNetOrBadPath = 1203;

    // Resource scope and type used when listing a device's resources.
    private const int ResourceGlobalNet = 0x00000002;
    private const int ResourceTypeAny = 0x00000000;
    private const int ResourceTypeDisk = 0x00000001;
    private const int ConnectInteractive = 0x00000008;
    private const int ConnectPrompt = 0x00000010;

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection3(
        IntPtr hwndOwner, ref NetResource resource, string? password, string? userName, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetOpenEnum(
        int scope, int type, int usage, ref NetResource resource, out IntPtr handle);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetEnumResource(
        IntPtr handle, ref int count, IntPtr buffer, ref int bufferSize);

    [DllImport("mpr.dll")]
    private static extern int WNetCloseEnum(IntPtr handle);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpLocalName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpRemoteName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpComment;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpProvider;
    }

    /// <summary>
    /// Finds devices reachable over the private network together with those whose drives are
    /// already mapped, under one list.
    ///
    /// Reachability cannot be read from the private network's device list, since that software
    /// fills in only addresses and a device name. So the file sharing port is tested on every
    /// candidate directly, which settles whether each device is offered.
    /// </summary>
    public static async Task<IReadOnlyList<NasDevice>> DiscoverAsync(CancellationToken token = default)
    {
        // Device names are compared without regard to case, so the same machine reported as "NAS"
        // by one source and "nas" by the other is listed once.
        var candidates = new Dictionary<string, NasDevice>(StringComparer.OrdinalIgnoreCase);

        foreach (var device in ReadTailscaleDevices())
        {
            candidates.TryAdd(device.Name, device);
        }
        // Private network entries are added first, so when a mapped drive names the same machine,
        // the private network's address and operating system are kept.
        foreach (var device in ReadMappedDrives())
        {
            candidates.TryAdd(device.Name, device);
        }

        // Every candidate is probed. The probes run in parallel, so the listing costs no more time.
        var reachable = new List<NasDevice>();
        await Task.WhenAll(candidates.Values.Select(async device =>
        {
            if (await IsFileSharingOpenAsync(device.Name, token))
            {
                lock (reachable)
                {
                    reachable.Add(device);
                }
            }
        }));

        // Every device with its file sharing port open is offered, whether or not it is a
        // recognisable storage product. Machines that look like storage are listed first.
        var result = new List<NasDevice>(reachable
            .OrderByDescending(d => d.NasScore)
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase));
        return result;
    }

    /// <summary>Devices known to the private network that it does not report as offline.</summary>
    private static IEnumerable<NasDevice> ReadTailscaleDevices()
    {
        string? exe = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tailscale", "tailscale.exe"),
        }.FirstOrDefault(File.Exists);
        if (exe is null)
        {
            yield break;
        }

        string output;
        try
        {
            var start = new ProcessStartInfo(exe, "status") { RedirectStandardOutput = true, CreateNoWindow = true, UseShellExecute = false };
            using var process = Process.Start(start);
            if (process is null)
            {
                yield break;
            }
            output = process.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, so a full output pipe cannot stall the
            // child. The five second wait comes after that read and only limits how long the exit
            // is awaited.
            process.WaitForExit(5000);
        }
        catch
        {
            yield break;
        }

        // Lines that do not begin with a dotted four-part address, such as headers or notices,
        // fail the match and are skipped.
        foreach (var raw in output.Split('\n'))
        {
            var match = TailscaleLine().Match(raw.Trim());
            if (!match.Success)
            {
                continue;
            }
            // Peers the client reports as offline are not listed.
            if (raw.Contains("offline", StringComparison.OrdinalIgnoreCase)) continue;
            // Groups run address, name, user, operating system, so the device's name is group 2
            // and its address group 1. The operating system is lower-cased here, before anything
            // reads it.
            yield return new NasDevice(match.Groups[2].Value, match.Groups[1].Value, match.Groups[4].Value.ToLowerInvariant());
        }
    }

    /// <summary>Devices already reachable through a drive mapped to one of their shares.</summary>
    private static IEnumerable<NasDevice> ReadMappedDrives()
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Network)
            {
                continue;
            }
            string root;
            try
            {
                root = drive.RootDirectory.FullName;
            }
            catch
            {
                continue;
            }
            var unc = ResolveUnc(root);
            if (unc is null)
            {
                continue;
            }
            // A share path of the form \\host\share gives the host as its first segment once the
            // leading backslashes are trimmed.
            var host = unc.TrimStart('\\').Split('\\').FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(host))
            {
                // A mapped drive gives only a host, so that host also stands in for the address,
                // and the operating system is unknown.
                yield return new NasDevice(host, host, "unknown");
            }
        }
    }

    /// <summary>
    /// Whether the device answers on the file sharing port.
    ///
    /// Done directly rather than inferred from the private network's device list.
    /// </summary>
    private static async Task<bool> IsFileSharingOpenAsync(string host, CancellationToken token)
    {
        try
        {
            using var client = new TcpClient();
            var connect = client.ConnectAsync(host, 445, token).AsTask();
            // ConnectAsync is raced against a 2.5 second delay, so a silent host costs at most
            // that long. A cancelled token ends the wait by throwing, which the catch below turns
            // into false.
            var finished = await Task.WhenAny(connect, Task.Delay(2500, token));
            // Losing the race means the connect task is abandoned, and disposing the client
            // afterwards ends the attempt.
            return ReferenceEquals(finished, connect) && client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Connects to a device by its address or name and authenticates with a credential the
    /// system prompts for. The device's IPC share is used to confirm that the credential is accepted.
    /// </summary>
    public static ConnectResult Authenticate(IntPtr ownerWindow, string host)
    {
        // Leading backslashes are trimmed so that both "host" and "\\host" become \\host\IPC$.
        var name = host.TrimStart('\\');
        var resource = new NetResource
        {
            dwType = ResourceTypeAny,
            lpRemoteName = $@"\\{name}\IPC$",
        };

        int error = WNetAddConnection3(
            ownerWindow, ref resource, password: null, userName: null,
            flags: ConnectInteractive | ConnectPrompt);

        // An existing session counts as connected, and so does a conflict with one already opened
        // under another credential, since the device is already reachable either way.
        return error switch
        {
            NoError or ErrorAlreadyAssigned or ErrorSessionCredentialConflict =>
                new ConnectResult(ConnectOutcome.Connected, null, [], error),
            ErrorCancelled => new ConnectResult(ConnectOutcome.Cancelled, null, [], error),
            ErrorAccessDenied or ErrorInvalidPassword or ErrorNoNetOrBadPath or ErrorLogonFailure =>
                new ConnectResult(ConnectOutcome.WrongCredentials, "Kullanıcı adı veya parola kabul edilmedi.", [], error),
            ErrorBadNetPath or ErrorBadNetName or ErrorNoNetwork or ErrorNetworkUnreachable =>
                new ConnectResult(ConnectOutcome.Unreachable, "Cihaza ulaşılamadı. Tailscale bağlı mı?", [], error),
            _ => new ConnectResult(ConnectOutcome.Failed, $"Bağlanılamadı (Windows hata kodu {error}).", [], error),
        };
    }

    /// <summary>Lists a device's shares using an existing connection over its name.</summary>
    public static Task<IReadOnlyList<string>> ListSharesAsync(string host) =>
        Task.Run<IReadOnlyList<string>>(() => ListShares(host));

    public static IReadOnlyList<string> ListShares(string host)
    {
        var container = new NetResource
        {
            dwScope = ResourceGlobalNet,
            dwType = ResourceTypeDisk,
            lpRemoteName = $@"\\{host.TrimStart('\\')}",
        };

        // If the enumeration cannot be opened, for instance because no session exists yet, the
        // result is an empty list rather than an error.
        if (WNetOpenEnum(ResourceGlobalNet, ResourceTypeDisk, 0, ref container, out var handle) != NoError)
        {
            return [];
        }

        var results = new List<string>();
        const int bufferSize = 32 * 1024;
        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            while (true)
            {
                // A count of -1 asks for as many entries as fit in the buffer. Any result other
                // than success, including the end of the list, stops the loop.
                int count = -1;
                int size = bufferSize;
                if (WNetEnumResource(handle, ref count, buffer, ref size) != NoError)
                {
                    break;
                }
                // Entries sit packed at the start of the buffer, each the size of the marshalled
                // struct. The strings they point to live later in the same buffer, so it must not
                // be freed until every entry has been read.
                var entrySize = Marshal.SizeOf<NetResource>();
                for (int i = 0; i < count; i++)
                {
                    var entry = Marshal.PtrToStructure<NetResource>(buffer + i * entrySize);
                    var remote = entry.lpRemoteName;
                    if (string.IsNullOrWhiteSpace(remote))
                    {
                        continue;
                    }
                    // A share's name comes last, ending in `$` for the administrative ones the
                    // people who use these devices have no reason to mount.
                    var share = remote.TrimEnd('\\').Split('\\').LastOrDefault();
                    if (!string.IsNullOrWhiteSpace(share) && !share.EndsWith('$'))
                    {
                        results.Add(share);
                    }
                }
            }
        }
        finally
        {
            // The buffer and the enumeration handle are both released even if reading an entry
            // throws.
            Marshal.FreeHGlobal(buffer);
            WNetCloseEnum(handle);
        }

        var listing = new List<string>();
        // Duplicates are removed ignoring case, then sorted in the current culture's order for
        // display.
        listing.AddRange(results.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase));
        return listing;
    }

    /// <summary>
    /// Resolves a mapped drive letter to its share, or returns a share path unchanged.
    ///
    /// File operations report paths in whatever form the program browsed with, so a drive the
    /// person clicked appears as a letter. Those need the share underneath it for an
    /// authenticated connection, to remain open after this program lets go of its own.
    /// </summary>
    public static string? ResolveUnc(string path)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return path;
        }
        // Anything that is neither a share path nor begins with a drive letter and a colon cannot
        // be resolved, so it gives null.
        if (path.Length < 2 || path[1] != ':')
        {
            return null;
        }
        var sb = new StringBuilder(1024);
        int size = sb.Capacity;
        // Only the letter and colon are passed, so "Z:\folder" is looked up as "Z:". A drive that
        // is not mapped returns an error code and so gives null.
        if (WNetGetConnection(path[..2], sb, ref size) != NoError)
        {
            return null;
        }
        return sb.ToString();
    }

    /// <summary>An address, a device name, a user and an operating system from the private network's status output, in that order.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(\d+\.\d+\.\d+\.\d+)\s+(\S+)\s+(\S+)\s+(\S+)", System.Text.RegularExpressions.RegexOptions.Compiled)]
    private static partial System.Text.RegularExpressions.Regex TailscaleLine();
}

/// <summary>A machine offered for connection: its name, its address and its operating system (lower case, or "unknown").</summary>
public sealed record NasDevice(string Name, string Address, string Os)
{
    private static readonly string[] StorageNameHints =
        ["nas", "synology", "diskstation", "qnap", "truenas", "freenas", "unraid", "openmediavault", "omv", "storage"];

    /// <summary>How much the machine looks like network storage; higher is listed first.</summary>
    public int NasScore =>
        (StorageNameHints.Any(hint => Name.Contains(hint, StringComparison.OrdinalIgnoreCase)) ? 2 : 0)
        + (Os is "linux" or "freebsd" ? 1 : 0);
}

/// <summary>The outcome of one connection attempt, its message for the person, the shares found and the Windows error code.</summary>
public sealed record ConnectResult(ConnectOutcome Outcome, string? Message, IReadOnlyList<string> Shares, int ErrorCode);
