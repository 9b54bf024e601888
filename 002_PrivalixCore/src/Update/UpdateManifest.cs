using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privalix.Core.Update;

/// <summary>The signed release announcement: which version is out, where its installer is and its digest.</summary>
/// <remarks>
/// JSON with camelCase names: <c>version</c>, <c>minimumVersion</c> (optional: the oldest version that may
/// install this one directly), <c>url</c>, <c>size</c>, <c>sha256</c> and <c>notes</c> (optional).
/// Missing version parts count as zero, so "2.4" and 2.4.0.0 are the same version.
/// </remarks>
public sealed class UpdateManifest
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public required Version Version { get; init; }

    /// <summary>Null when any older version may install this one.</summary>
    public Version? MinimumVersion { get; init; }

    public required string Url { get; init; }

    public long SizeBytes { get; init; }

    /// <summary>The installer's SHA-256 as 64 upper-case hex digits.</summary>
    public required string NormalisedSha256 { get; init; }

    public string? Notes { get; init; }

    private sealed record Wire(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("minimumVersion")] string? MinimumVersion,
        [property: JsonPropertyName("url")] string? Url,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("sha256")] string? Sha256,
        [property: JsonPropertyName("notes")] string? Notes);

    /// <summary>Reads the announcement; throws <see cref="FormatException"/> when a required field is missing or malformed.</summary>
    public static UpdateManifest Parse(string json)
    {
        Wire wire;
        try
        {
            wire = JsonSerializer.Deserialize<Wire>(json, Json) ?? throw new FormatException("Sürüm bildirimi boş.");
        }
        catch (JsonException ex)
        {
            throw new FormatException("Sürüm bildirimi okunamadı: " + ex.Message, ex);
        }

        if (!Uri.TryCreate(wire.Url, UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
        {
            throw new FormatException("Sürüm bildiriminde geçerli bir indirme adresi yok.");
        }
        var sha = string.Concat((wire.Sha256 ?? "").Where(c => !char.IsWhiteSpace(c) && c != ':' && c != '-')).ToUpperInvariant();
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
        {
            throw new FormatException("Sürüm bildirimindeki SHA-256 özeti geçersiz.");
        }
        if (wire.Size < 0)
        {
            throw new FormatException("Sürüm bildirimindeki boyut geçersiz.");
        }

        return new UpdateManifest
        {
            Version = ParseVersion(wire.Version) ?? throw new FormatException("Sürüm bildiriminde geçerli bir sürüm yok."),
            MinimumVersion = string.IsNullOrWhiteSpace(wire.MinimumVersion)
                ? null
                : ParseVersion(wire.MinimumVersion) ?? throw new FormatException("Sürüm bildirimindeki en düşük sürüm geçersiz."),
            Url = wire.Url!,
            SizeBytes = wire.Size,
            NormalisedSha256 = sha,
            Notes = wire.Notes,
        };
    }

    /// <summary>Whether this announcement is a later version than <paramref name="current"/>.</summary>
    public bool IsNewerThan(Version current) => Full(Version) > Full(current);

    /// <summary>Whether <paramref name="current"/> may install this version directly.</summary>
    public bool IsReachableFrom(Version current) => MinimumVersion is null || Full(current) >= Full(MinimumVersion);

    private static Version? ParseVersion(string? text) =>
        Version.TryParse(text?.Trim(), out var version) ? version : null;

    /// <summary>All four parts, an absent one as zero, so that 2.4.1 compares equal to 2.4.1.0.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
