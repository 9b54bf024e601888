namespace Privalix.Core.Update;

public enum UpdateState
{
    UpToDate,
    Available,

    /// <summary>A newer version exists, but this one is older than the version it may be installed from.</summary>
    MinimumVersionNotMet,
    Error,
}

/// <summary>The outcome of an update check; <see cref="Manifest"/> is set for Available and MinimumVersionNotMet.</summary>
public sealed record UpdateCheckResult(UpdateState State, UpdateManifest? Manifest, string? Message)
{
    public bool HasUpdate => State == UpdateState.Available;

    public static UpdateCheckResult Failed(string message) => new(UpdateState.Error, null, message);

    public static UpdateCheckResult UpToDate() => new(UpdateState.UpToDate, null, null);

    public static UpdateCheckResult Available(UpdateManifest manifest) => new(UpdateState.Available, manifest, null);

    public static UpdateCheckResult NotReachable(UpdateManifest manifest) => new(UpdateState.MinimumVersionNotMet, manifest,
        $"Privalix {manifest.Version} yayında, ancak bu sürümden doğrudan kurulamıyor; önce {manifest.MinimumVersion} sürümüne geçmelisin.");
}
