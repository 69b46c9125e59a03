using System.Text.Json;
using TelephoneSip.Core;
using TelephoneSip.Licensing;
using TelephoneSip.Logging;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>The licence's local trial. No licence server is reachable here: the code's offline path runs.</summary>
[Collection("AppData")]
public sealed class LicensingTests
{
    private static readonly string TrialFile = Path.Combine(AppPaths.DataDirectory, "licence-essai.json");

    private static LicenseManager NewManager()
    {
        var manager = new LicenseManager(new FileLog(TestEnvironment.NewFolder()), "2026.1.0");
        manager.Load();
        return manager;
    }

    private static void Reset()
    {
        AppPaths.EnsureCreated();
        File.Delete(TrialFile);
        File.Delete(Path.Combine(AppPaths.DataDirectory, "licence.json"));
    }

    [Fact]
    public async Task FirstRunStartsTheTrialOfflineAndKeepsItsStartDate()
    {
        Reset();
        var manager = NewManager();
        Assert.Equal(LicenseStatus.Free, manager.Status);

        await manager.StartAutomaticTrialAsync();

        Assert.Equal(LicenseStatus.Trial, manager.Status);
        Assert.True(manager.IsPro);
        Assert.True(manager.IsProvisionalTrial);
        Assert.Equal(LicenseManager.TrialDays, manager.DaysLeft);
        var started = manager.TrialStartedAt;
        Assert.NotNull(started);

        // A restart reads the same start date back; a second start does not move it.
        var again = NewManager();
        Assert.Equal(LicenseStatus.Trial, again.Status);
        await again.StartAutomaticTrialAsync();
        Assert.Equal(started, again.TrialStartedAt);
    }

    [Fact]
    public void TrialEndsAfterFourteenDaysAndARefusalLeavesTheFreeStatus()
    {
        Reset();
        File.WriteAllText(TrialFile, JsonSerializer.Serialize(new { LocalStartedAt = DateTimeOffset.Now.AddDays(-14).AddMinutes(-1) }));
        var expired = NewManager();
        Assert.Equal(LicenseStatus.Expired, expired.Status);
        Assert.False(expired.IsPro);

        File.WriteAllText(TrialFile, JsonSerializer.Serialize(new { LocalStartedAt = DateTimeOffset.Now, Refused = true }));
        var refused = NewManager();
        Assert.Equal(LicenseStatus.Free, refused.Status);
        Assert.True(refused.TrialUsed);
    }

    [Fact]
    public async Task ActivationStepsRefuseIncompleteInputAndReportAnUnreachableServer()
    {
        Reset();
        var manager = NewManager();

        // Refused before any request: an address, a code or a key that cannot be right.
        Assert.False((await manager.RequestCodeAsync("pas-une-adresse")).Ok);
        Assert.Contains("6 chiffres", (await manager.VerifyCodeAsync("achat@example.com", "12 34")).Message);
        Assert.Contains("clé complète", (await manager.ActivateAsync("ALLO-1234")).Message);

        // A well-formed key goes to the licence server, which cannot be reached here.
        var key = await manager.ActivateAsync("allo-abcd-efgh-ijkl-mnop");
        Assert.False(key.Ok);
        Assert.Contains("pas joignable", key.Message);
        Assert.Equal((LicenseStatus.Free, false), (manager.Status, manager.HasKey));

        // Releasing a computer that holds no key needs no server: it stays on the free version.
        var release = await manager.DeactivateAsync();
        Assert.True(release.Ok);
        Assert.Equal(LicenseStatus.Free, manager.Status);
    }
}
