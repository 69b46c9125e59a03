/*
 * Passes UpdateChecker.Newer hand-written manifest JSON and a running version. It checks that an
 * update is offered only for a strictly newer version, with missing trailing parts counting as
 * zero. It also checks that a manifest with no installer URL, or one that is not JSON, throws.
 */
using TelephoneSip.Core;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>The update check's reading of the server's manifest (no server is reached here).</summary>
public sealed class UpdateCheckerTests
{
    [Theory]
    [InlineData("2.4.1", "2.4.0.0", "2.4.1")]
    [InlineData("2.5", "2.4.9.0", "2.5")]
    [InlineData("2.4.0.1", "2.4", "2.4.0")]
    [InlineData("2.4.0", "2.4.0.0", null)]  // same version, written shorter
    [InlineData("2.4.0.0", "2.4.0", null)]
    [InlineData("2.3.9", "2.4.0.0", null)]
    public void OnlyANewerVersionIsOffered(string published, string running, string? offered)
    {
        var json = $$"""{"version":"{{published}}","url":"https://updates.example/setup.exe","sha256":"ab12"}""";
        var update = UpdateChecker.Newer(json, Version.Parse(running));
        Assert.Equal(offered, update?.VersionText);
        if (update != null) Assert.Equal(("https://updates.example/setup.exe", "ab12"), (update.Url, update.Sha256));
    }

    [Theory]
    [InlineData("""{"version":"9.0"}""")]
    [InlineData("""{"version":"9.0","url":""}""")]
    [InlineData("""<html>erreur</html>""")]
    public void AManifestWithoutInstallerIsAnError(string json)
    {
        // ThrowsAny accepts any exception type, so the test does not pin down which error is
        // raised.
        Assert.ThrowsAny<Exception>(() => UpdateChecker.Newer(json, new Version(1, 0)));
    }
}
