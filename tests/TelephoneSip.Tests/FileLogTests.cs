/*
 * Checks FileLog's output and housekeeping in a new folder. Registered secrets and digest response
 * values are masked before anything reaches the file, and debug lines below the threshold are not
 * written. Opening a log prunes its older daily files.
 */
using TelephoneSip.Logging;
using Xunit;

namespace TelephoneSip.Tests;

public sealed class FileLogTests
{
    [Fact]
    public void SecretsAndDigestResponsesNeverReachTheFile()
    {
        var folder = TestEnvironment.NewFolder();
        // The using block closes the log before the file is read back.
        using (var log = new FileLog(folder))
        {
            // The test also passes a short secret and an empty one, but checks only that the long
            // one is masked, both in the message and in the exception text.
            log.SetSecrets("motdepasse42", "ab", "");
            log.Info("SIP", "REGISTER Authorization: Digest username=\"100\", response=\"0123abcd\" pass=motdepasse42");
            log.Warn("SIP", "échec", new InvalidOperationException("clé motdepasse42 refusée"));
            log.Debug("SIP", "ignoré sous le seuil");
        }
        var text = File.ReadAllText(Directory.GetFiles(folder).Single());
        Assert.DoesNotContain("motdepasse42", text);
        Assert.DoesNotContain("0123abcd", text);
        Assert.Contains("response=\"***\"", text);
        // The warning is written with its level tag and its category ahead of the message.
        Assert.Contains("[AVT] SIP: échec", text);
        Assert.DoesNotContain("ignoré sous le seuil", text);
    }

    [Fact]
    public void OpeningKeepsTheNewestFourteenFilesAndClearRemovesThem()
    {
        var folder = TestEnvironment.NewFolder();
        for (int day = 1; day <= 20; day++)
            File.WriteAllText(Path.Combine(folder, $"telephone-sip-202601{day:00}.log"), "x");
        File.WriteAllText(Path.Combine(folder, "autre.txt"), "x");

        using var log = new FileLog(folder);
        var kept = Directory.GetFiles(folder, "telephone-sip-*.log").Select(Path.GetFileName).Order().ToList();
        Assert.Equal(14, kept.Count);
        Assert.Equal("telephone-sip-20260107.log", kept[0]);
        Assert.Equal(14, log.Clear());
        Assert.True(File.Exists(Path.Combine(folder, "autre.txt")));
    }
}
