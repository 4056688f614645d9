/*
 * Runs NativeUpdateClient.Check for windows x64 against a FakeLannetec that answers the
 * latest.json request with a canned release or a status code. A valid release is read and ranked
 * above the running app, a 404 gives null, and changing any single listed field must raise
 * InvalidDataException. The tests also check that NativeRelease.Compare ranks by version first and
 * by build second.
 */
using System.IO;
using System.Net;
using System.Text.Json.Nodes;

namespace EvraNex.Tests;

public class UpdateTests
{
    const string Latest = "GET " + CastingEnvironment.UpdateBase + "windows-x64/latest.json";

    /// <summary>
    /// Builds a fresh release that passes every check, so each test case can change one field
    /// without affecting the others.
    /// </summary>
    static JsonObject Release() => new()
    {
        ["schema"] = 1, ["product"] = "lannetec-casting-native", ["channel"] = "production",
        ["platform"] = "windows", ["architecture"] = "x64", ["version"] = "99.0.0", ["build"] = 7,
        ["url"] = NativeRelease.Base + "windows-x64/LANNETEC-Casting-99.0.0-build7-windows-x64.exe",
        ["sha256"] = new string('a', 64), ["size"] = 1024, ["notes"] = "Faster check-in.",
    };

    static Task<NativeRelease?> Check(FakeLannetec lannetec) => NativeUpdateClient.Check("windows", "x64", CancellationToken.None, lannetec);

    [Fact]
    public async Task NewerReleaseIsReadAndMissingOneIsNull()
    {
        var release = await Check(new FakeLannetec().On(Latest, Release()));
        Assert.Equal(("99.0.0", 7, "Faster check-in."), (release!.Version, release.Build, release.Notes));
        Assert.True(release.Compare(Updates.Current, Updates.CurrentNumber) > 0);

        Assert.Null(await Check(new FakeLannetec().On(Latest, new { }, HttpStatusCode.NotFound)));
    }

    [Fact]
    public async Task MismatchedReleaseIsRefused()
    {
        (string field, JsonNode value)[] wrong =
        [
            ("url", NativeRelease.Base + "windows-x64/LANNETEC-Casting-98.0.0-build7-windows-x64.exe"),
            ("product", "other-product"), ("channel", "beta"), ("platform", "macos"), ("sha256", new string('A', 64)),
        ];
        // Each entry breaks one rule: the url names 98.0.0 while the version is 99.0.0, and the
        // hash is uppercase.
        foreach (var (field, value) in wrong)
        {
            var release = Release();
            release[field] = value;
            await Assert.ThrowsAsync<InvalidDataException>(() => Check(new FakeLannetec().On(Latest, release)));
        }
    }

    [Fact]
    public void VersionDecidesBeforeBuild()
    {
        // Versions compare by numeric segment, so 1.10.0 beats 1.9.0 even against build 99. The
        // build only decides when versions are equal, as with 5 against 4.
        var release = new NativeRelease(1, "", "", "", "", "1.10.0", 5, "", "", 1, "");
        Assert.True(release.Compare("1.9.0", 99) > 0);
        Assert.True(release.Compare("1.10.1", 1) < 0);
        Assert.True(release.Compare("1.10.0", 4) > 0);
        Assert.Equal(0, release.Compare("1.10.0", 5));
    }
}
