using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using TelephoneSip.Sms;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>
/// Automatic SMS after a call. No provider is reachable here: the consumer key cannot be read
/// (DPAPI is Windows-only), so a send takes the engine's own "no provider" path. The engine reads
/// the contact directory and block list, hence this collection; sms.json is only its own.
/// </summary>
[Collection("AppData")]
public sealed class SmsTests
{
    private static readonly string StateFile = Path.Combine(AppPaths.DataDirectory, "sms.json");

    private readonly CallHistoryRepository _history = new(CallHistoryTests.NewDatabase());
    private readonly AppSettings _settings = new()
    {
        // A key protected on another machine: unreadable here, as DPAPI is.
        SmsProvider = "ovh", OvhSmsService = "sms-ab12345-1", OvhConsumerKeyProtected = "YXV0cmUgcG9zdGU=",
        CallerDisplayName = "Cabinet Durand", SmsWindowStart = "00:00", SmsWindowEnd = "23:59",
        Sms = new SmsRules { Enabled = true, OnMissed = true, OnClosed = true },
    };

    public SmsTests()
    {
        // A sending window ends at 23:59 at the latest, and its end is exclusive: no window is
        // open during a day's last minute, so near midnight the tests wait for the next day.
        var left = DateTime.Today.AddDays(1) - DateTime.Now;
        if (left < TimeSpan.FromMinutes(2)) Thread.Sleep(left + TimeSpan.FromSeconds(1));
        AppPaths.EnsureCreated();
        File.Delete(StateFile);
        BlockList.Load([]);
        ContactDirectory.Load([]);
    }

    private SmsEngine NewEngine() => new(new FileLog(TestEnvironment.NewFolder()), _history) { Settings = () => _settings, Allowed = () => true };

    private long Call(string number) => _history.InsertIncoming(null, number, null, null, DateTimeOffset.Now, null);

    private (string? Status, string? Text) Sms(long id) => (_history.Get(id)!.SmsStatus, _history.Get(id)!.SmsText);

    [Fact]
    public void MissedCallSendsOnceAndWritesTheOutcomeToTheCall()
    {
        var engine = NewEngine();
        var first = Call("06 12 34 56 78");
        engine.OnTrigger(SmsTrigger.Missed, "06 12 34 56 78", null, first);

        var (status, text) = Sms(first);
        Assert.Equal("erreur", status);
        Assert.StartsWith("Bonjour, Cabinet Durand n'a pas pu prendre votre appel. Nous vous rappelons vers ", text);
        Assert.EndsWith(" (aucun fournisseur configuré)", text);

        // The same number, written otherwise, within the throttle: nothing more.
        var second = Call("+33612345678");
        NewEngine().OnTrigger(SmsTrigger.Missed, "+33612345678", null, second);
        Assert.Equal((null, null), Sms(second));
    }

    [Fact]
    public void OutsideTheSendingWindowTheSmsWaitsInTheQueueUntilItOpens()
    {
        _settings.SmsWindowEnd = "00:00";
        var id = Call("0612345679");
        NewEngine().OnTrigger(SmsTrigger.Closed, "0612345679", null, id);
        Assert.Equal("en_attente", Sms(id).Status);

        NewEngine().FlushQueue();
        Assert.Equal("en_attente", Sms(id).Status);

        // The queue is on disk: a restarted engine sends it once the window opens.
        _settings.SmsWindowEnd = "23:59";
        NewEngine().FlushQueue();
        Assert.Equal("erreur", Sms(id).Status);
    }

    [Theory]
    [InlineData("0140000000", SmsTrigger.Missed, "main")]    // landline
    [InlineData("", SmsTrigger.Missed, "main")]              // hidden number
    [InlineData("0612345670", SmsTrigger.Busy, "main")]      // reason not ticked
    [InlineData("0612345671", SmsTrigger.Missed, "blocked")]
    [InlineData("+447400123456", SmsTrigger.Missed, "main")] // foreign mobile, option off
    [InlineData("0612345672", SmsTrigger.Missed, "line")]    // the line's own rules are off
    [InlineData("0612345673", SmsTrigger.Missed, "not allowed")]
    public void NoSmsIsSentWhenARuleSaysNo(string number, SmsTrigger trigger, string setup)
    {
        var line = new SipLine { Label = "Accueil", Sms = new SmsRules { Enabled = false, OnMissed = true } };
        _settings.ExtraLines.Add(line);
        if (setup == "blocked") BlockList.Load([new BlockedNumber { Number = number }]);
        var engine = NewEngine();
        if (setup == "not allowed") engine.Allowed = () => false;
        var id = Call(number);

        engine.OnTrigger(trigger, number, setup == "line" ? line.Id : null, id);

        Assert.Equal((null, null), Sms(id));
        Assert.False(File.Exists(StateFile));
    }

    // A Thursday.
    [Theory]
    [InlineData("0611111111", SmsTrigger.Missed, "2025-03-13 14:02", 30, "Bonjour Marie, Cabinet Durand n'a pas pu prendre votre appel. Nous vous rappelons vers 14 h 35.")]
    [InlineData("0622222222", SmsTrigger.Missed, "2025-03-13 23:53", 0, "Bonjour, Cabinet Durand n'a pas pu prendre votre appel. Nous vous rappelons vers demain à 0 h 00.")]
    [InlineData("0633333333", SmsTrigger.Closed, "2025-03-13 12:30", 30, "Bonjour, Cabinet Durand est fermé pour le moment. Nous vous rappelons dès l'ouverture, aujourd'hui à 14 h 00.")]
    [InlineData("0633333333", SmsTrigger.Closed, "2025-03-13 19:00", 30, "Bonjour, Cabinet Durand est fermé pour le moment. Nous vous rappelons dès l'ouverture, demain à 9 h 00.")]
    [InlineData("0633333333", SmsTrigger.Closed, "2025-03-14 19:00", 30, "Bonjour, Cabinet Durand est fermé pour le moment. Nous vous rappelons dès l'ouverture, lundi à 9 h 00.")]
    public void TextNamesThePersonAndTheCallbackTime(string number, SmsTrigger trigger, string now, int delay, string expected)
    {
        ContactDirectory.Load([new Contact { Name = "Marie Dupont", Number = "0611111111" }, new Contact { Name = "Garage Martin", Number = "0622222222" }]);
        var rules = new SmsRules { CallbackDelayMinutes = delay };
        var schedule = new AvailabilitySchedule { Enabled = true, BreakStart = new(12, 0, 0), BreakEnd = new(14, 0, 0) };

        Assert.Equal(expected, SmsEngine.Render(rules.TextFor(trigger), rules, "Cabinet Durand", number, trigger, schedule, DateTime.Parse(now)));
    }

    [Theory]
    [InlineData("a", 0, 0)]
    [InlineData("a", 160, 1)]
    [InlineData("a", 161, 2)]
    [InlineData("€", 80, 1)]     // extension characters count twice
    [InlineData("€", 81, 2)]
    [InlineData("ê", 70, 1)]     // outside GSM 7-bit: Unicode parts
    [InlineData("ê", 71, 2)]
    public void PartCounterFollowsTheGsmAndUnicodeLimits(string character, int repeat, int parts)
    {
        Assert.Equal(parts, SmsEngine.Count(string.Concat(Enumerable.Repeat(character, repeat))).Parts);
    }

    [Theory]
    [InlineData("06 12 34 56 78", false, "+33612345678", "")]
    [InlineData("0690 12 34 56", false, "+590690123456", "")]
    [InlineData("+44 7400 123456", true, "+447400123456", "")]
    [InlineData("+44 7400 123456", false, null, "numéro étranger (option « mobiles étrangers » désactivée)")]
    [InlineData("01 40 00 00 00", false, null, "numéro fixe")]
    [InlineData("08 99 12 34 56", false, null, "numéro surtaxé")]
    [InlineData("3615", false, null, "numéro court, surtaxé ou invalide")]
    [InlineData("", false, null, "numéro masqué")]
    public void OnlyMobilesReceiveAnSms(string number, bool international, string? e164, string reason)
    {
        Assert.Equal((e164, reason), (SmsEngine.CheckMobile(number, international, out var why), why));
    }
}
