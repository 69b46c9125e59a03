/*
 * Saves AppSettings through SettingsStore and reads them back, and checks that a missing file,
 * malformed JSON or a literal JSON null all give default settings. It also checks how LineMessages
 * and CopyRulesFrom move per-line rules between the main settings and a SipLine. Whole objects are
 * compared by their JsonSerializer output, so any serialized property that differs fails the test.
 */
using System.Text.Json;
using TelephoneSip.Configuration;
using TelephoneSip.Logging;
using TelephoneSip.Ovh;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>Settings saved and read back, and the per-line rules copied between the main line and extra lines.</summary>
public sealed class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackWithTheirLines()
    {
        var folder = TestEnvironment.NewFolder();
        // The subfolder does not exist yet, so Save has to create missing folders for the file to
        // be read back.
        var path = Path.Combine(folder, "sous-dossier", "settings.json");
        using var log = new FileLog(folder);
        var store = new SettingsStore(path, log);
        var settings = new AppSettings { SipUser = "100", ScheduleEnabled = true, ScheduleDays = "1010100", FocusCallbackEnabled = false };
        settings.Sms.Enabled = true;
        settings.ExtraLines.Add(new SipLine
        {
            Label = "Standard", SipUser = "0033972000000", Transport = "tls", Status = "vacation",
            Sms = new() { OnBusy = true },
            OvhClosures = [new OvhClosure { Start = new DateTime(2026, 8, 1), End = new DateTime(2026, 8, 15) }],
        });

        store.Save(settings);
        var loaded = store.Load();

        // The name IsComplete must not appear anywhere in the saved text.
        Assert.DoesNotContain("IsComplete", File.ReadAllText(path));
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
        var line = Assert.Single(loaded.ExtraLines);
        // The line was saved with Transport "tls" and must read back with UseTls true.
        Assert.True(line.UseTls);
        // Kind is derived from the closure's dates: "conge-" followed by the start and end dates,
        // each as yyyyMMdd.
        Assert.Equal("conge-20260801-20260815", line.OvhClosures[0].Kind);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ pas du json")]
    [InlineData("null")]
    public void MissingOrUnreadableFileGivesDefaults(string? content)
    {
        var folder = TestEnvironment.NewFolder();
        var path = Path.Combine(folder, "settings.json");
        // With null content no file is written, so the three cases are: no file, malformed JSON,
        // and JSON whose value is null.
        if (content != null) File.WriteAllText(path, content);
        var logFolder = TestEnvironment.NewFolder();
        AppSettings loaded;
        // The using block closes the log before its single file is read further down.
        using (var log = new FileLog(logFolder))
            loaded = new SettingsStore(path, log).Load();

        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(loaded));
        // Only the missing and malformed cases must log the fallback to defaults; the literal-null
        // case is not checked for that message.
        if (content != "null")
            Assert.Contains("réglages par défaut", File.ReadAllText(Directory.GetFiles(logFolder).Single()));
    }

    [Fact]
    public void MessagesMoveFromTheMainLineToALineAndBack()
    {
        var settings = new AppSettings
        {
            AiVoice = "fr-homme", VoicemailGreetingMode = "fichier", VoicemailGreetingFile = "accueil.wav",
            VoicemailClosedMode = "garder", OvhClosureText = "Fermé en août", OvhWelcomeMode = "message",
            OvhBusyFile = "occupe.wav", OvhHoldMode = "defaut", HoldMessageText = "Patientez", TransferMessageMode = "fichier",
        };
        var line = new SipLine { OvhBusyText = "ancien", HoldMessageFile = "ancien.wav" };

        // With false, a value already on the line is kept; with true, fields the settings leave
        // unset are cleared to null on the line.
        LineMessages.FromSettings(settings).ApplyTo(line, false);
        Assert.Equal("ancien", line.OvhBusyText);
        LineMessages.FromSettings(settings).ApplyTo(line, true);
        Assert.Null(line.OvhBusyText);
        Assert.Null(line.HoldMessageFile);

        var back = new AppSettings();
        // Copying the line's messages into fresh settings must rebuild exactly the messages taken
        // from the original settings, so the round trip loses nothing.
        LineMessages.FromLine(line).ApplyTo(back, true);
        Assert.Equal(JsonSerializer.Serialize(LineMessages.FromSettings(settings)), JsonSerializer.Serialize(LineMessages.FromSettings(back)));
        Assert.Equal("fr-homme", back.AiVoice);
        Assert.Equal("Patientez", back.HoldMessageText);
    }

    [Fact]
    public void ALineTakesTheMainRulesOnceAndItsCopiesShareNoSmsRules()
    {
        var settings = new AppSettings { ForwardNumber = "0612345678", ScheduleAction = "forward", VoicemailEnabled = true, OvhWelcomeText = "Bienvenue" };
        settings.Sms.OnMissed = true;
        var line = new SipLine { SipUser = "201" };

        // CopyRulesFrom marks the line as having its own configuration and copies the forwarding,
        // schedule, voicemail and welcome values. The SMS rules become a separate object, not a
        // shared reference.
        line.CopyRulesFrom(settings);
        Assert.True(line.HasOwnConfig);
        Assert.Equal(("0612345678", "forward", true, "Bienvenue"), (line.ForwardNumber, line.ScheduleAction, line.VoicemailEnabled, line.OvhWelcomeText));
        Assert.True(line.Sms!.OnMissed);
        Assert.NotSame(settings.Sms, line.Sms);

        // Clone must copy Sms as well, so changing the copy's rule leaves the original line
        // unchanged.
        var copy = line.Clone();
        copy.Sms!.OnMissed = false;
        Assert.True(line.Sms.OnMissed);
    }
}
