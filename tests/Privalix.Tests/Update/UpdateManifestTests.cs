/*
 * Tests the update path without network access. It covers UpdateManifest parsing and version
 * rules, ManifestSignature checking of the exact manifest bytes against a fixed signature, and
 * UpdateService parsing the command line that applies an update.
 */
using System.Text;
using Privalix.App.Services;
using Privalix.Core.Update;

namespace Privalix.Tests.Update;

public class UpdateManifestTests
{
    /// <summary>
    /// The signature covers these exact UTF-8 bytes, so any change to this text, even whitespace,
    /// needs a newly made signature.
    /// </summary>
    private const string Manifest = """{"version":"2.5.0","url":"https://example.invalid/Privalix-2.5.0.exe","size":10,"sha256":"2d711642b726b04401627ca9fbac32f5c8530fb1903cc4db02258717921a4881"}""";

    /// <summary>Made by stubs/UpdateHost/sign.sh over <see cref="Manifest"/>.</summary>
    private const string Signature = "MEUCIQC1UD7yOUas9DiJUiOjpopbMwhy5NyFOhVGMWzB6hrG+gIgZE+Nvhy9scxWzCoxTI7RJRKSAhiwaLh6W1KnL3Z6ukw=";

    [Fact]
    public void Parse_ReadsTheAnnouncementAndNormalisesTheDigest()
    {
        // The digest here is lower case with a colon and a space inside; NormalisedSha256 drops
        // both separators and upper-cases it.
        var manifest = UpdateManifest.Parse("""
            { "version": "2.4.1", "minimumVersion": "2.0", "url": "https://example.invalid/Privalix-2.4.1.exe", "size": 1234,
              "sha256": "2d:71 1642b726b04401627ca9fbac32f5c8530fb1903cc4db02258717921a4881", "notes": "Yenilikler" }
            """);

        Assert.Equal(new Version(2, 4, 1), manifest.Version);
        Assert.Equal("https://example.invalid/Privalix-2.4.1.exe", manifest.Url);
        Assert.Equal(1234, manifest.SizeBytes);
        Assert.Equal("2D711642B726B04401627CA9FBAC32F5C8530FB1903CC4DB02258717921A4881", manifest.NormalisedSha256);
        Assert.Equal("Yenilikler", manifest.Notes);
    }

    /// <summary>
    /// Each case spoils one thing: a missing version, a relative url, a six-digit digest, a
    /// minimumVersion that is not a version, or text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"url":"https://example.invalid/a.exe","sha256":"2d711642b726b04401627ca9fbac32f5c8530fb1903cc4db02258717921a4881"}""")]
    [InlineData("""{"version":"2.5","url":"Privalix.exe","sha256":"2d711642b726b04401627ca9fbac32f5c8530fb1903cc4db02258717921a4881"}""")]
    [InlineData("""{"version":"2.5","url":"https://example.invalid/a.exe","sha256":"2d7116"}""")]
    [InlineData("""{"version":"2.5","url":"https://example.invalid/a.exe","sha256":"2d711642b726b04401627ca9fbac32f5c8530fb1903cc4db02258717921a4881","minimumVersion":"yeni"}""")]
    [InlineData("not json")]
    public void Parse_RefusesAMissingOrMalformedField(string json) =>
        Assert.Throws<FormatException>(() => UpdateManifest.Parse(json));

    [Fact]
    public void Versions_CompareWithMissingPartsAsZero()
    {
        var manifest = UpdateManifest.Parse(Manifest.Replace("\"size\"", "\"minimumVersion\":\"2.0\",\"size\""));

        // System.Version on its own ranks 2.5 below 2.5.0, because unset parts count as lower.
        // Treating missing parts as zero makes the two equal, so 2.5.0 is not newer than 2.5 but
        // is newer than 2.4.9.9.
        Assert.False(manifest.IsNewerThan(new Version(2, 5)));
        Assert.False(manifest.IsNewerThan(new Version(2, 6)));
        Assert.True(manifest.IsNewerThan(new Version(2, 4, 9, 9)));
        Assert.True(manifest.IsReachableFrom(new Version(2, 0, 0, 0)));
        Assert.False(manifest.IsReachableFrom(new Version(1, 9, 9, 9)));
        // Without minimumVersion, any installed version can reach the update.
        Assert.True(UpdateManifest.Parse(Manifest).IsReachableFrom(new Version(0, 1)));
    }

    [Fact]
    public void Signature_AcceptsTheSignedBytesOnly()
    {
        var bytes = Encoding.UTF8.GetBytes(Manifest);
        // A trailing newline on the signature text is accepted.
        Assert.True(ManifestSignature.Verify(bytes, Signature + "\n"));

        Assert.False(ManifestSignature.Verify(Encoding.UTF8.GetBytes(Manifest.Replace("2.5.0", "2.6.0")), Signature));
        Assert.False(ManifestSignature.Verify(bytes, null));
        Assert.False(ManifestSignature.Verify(bytes, "bu bir imza değil"));
        // Well-formed base64 holding 72 zero bytes must still fail.
        Assert.False(ManifestSignature.Verify(bytes, Convert.ToBase64String(new byte[72])));
    }

    [Fact]
    public void ParseApplyPlan_ReadsTheSwitchPathProcessAndRelaunch()
    {
        Assert.Null(UpdateService.ParseApplyPlan(["--baska", "C:\\Privalix.exe", "42"]));
        Assert.Null(UpdateService.ParseApplyPlan([UpdateService.ApplySwitch, "C:\\Privalix.exe"]));
        // The upper-case switch is accepted, the quotes around a path with a space are removed,
        // and a numeric third argument gives the process id with relaunch on.
        Assert.Equal(new UpdateService.ApplyPlan("C:\\P x\\Privalix.exe", 42, true),
            UpdateService.ParseApplyPlan(["--GUNCELLE", "\"C:\\P x\\Privalix.exe\"", "42"]));
        Assert.Equal(new UpdateService.ApplyPlan("C:\\Privalix.exe", 0, false),
            UpdateService.ParseApplyPlan([UpdateService.ApplySwitch, "C:\\Privalix.exe", "kimlik", "0"]));
    }
}
