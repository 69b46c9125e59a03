using TelephoneSip.Calls;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using TelephoneSip.UI;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>What the main window shows below its WPF types: line status labels, the recent calls, the dial.</summary>
public sealed class MainWindowTests
{
    [Theory]
    [InlineData("available", "Disponible")]
    [InlineData("dnd", "Répondeur")]
    [InlineData("forward", "Renvoi d'appels")]
    [InlineData("closed", "Bureaux fermés")]
    [InlineData("vacation", "Fermeture exceptionnelle")]
    [InlineData("inconnu", "Disponible")]
    public void StatusLabelNamesEachStatusAndDoNotDisturbByItsChosenLabel(string status, string expected)
        => Assert.Equal(expected, LineStatus.Label(status, "Répondeur"));

    [Fact]
    public void RecentCallsSplitIntoMissedIncomingAndOutgoing()
    {
        var history = new CallHistoryRepository(CallHistoryTests.NewDatabase());
        var at = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.FromHours(1));
        foreach (var status in new[] { CallRecord.StatusMissed, CallRecord.StatusVoicemail, CallRecord.StatusClosed,
                     CallRecord.StatusAnswered, CallRecord.StatusRejected, CallRecord.StatusForwarded })
        {
            CallHistoryTests.Closed(history, "0612345678", at = at.AddMinutes(1), status);
        }
        history.Close(history.InsertOutgoing("0145454545", at.AddMinutes(1), null), at.AddMinutes(2), 60, CallRecord.StatusAnswered);
        history.InsertIncoming(null, "0611111111", null, null, at.AddMinutes(3), null);

        var recent = history.GetRecent(1000).Where(r => r.Status != CallRecord.StatusInProgress).ToList();

        Assert.Equal(7, recent.Count);
        Assert.Equal(CallRecord.TypeOutgoing, recent[0].CallType);
        Assert.Equal([CallRecord.StatusClosed, CallRecord.StatusVoicemail, CallRecord.StatusMissed],
            recent.Where(r => r.IsMissed).Select(r => r.Status));
        Assert.Equal([CallRecord.StatusForwarded, CallRecord.StatusRejected, CallRecord.StatusAnswered],
            recent.Where(r => r.CallType == CallRecord.TypeIncoming && !r.IsMissed).Select(r => r.Status));
    }

    [Fact]
    public async Task KeypadNumberReachesTheLineNormalisedAndEachRefusalExplainsItself()
    {
        string? dialled = null;
        using var log = new FileLog(TestEnvironment.NewFolder());
        var manager = new CallManager(new CallHistoryRepository(CallHistoryTests.NewDatabase()),
            _ => throw new InvalidOperationException(), (number, _) => { dialled = number; return null; },
            (_, _) => null, log);

        Assert.Null(PhoneNumberFormatter.ToDialString(" ", out var empty));
        Assert.NotNull(empty);
        var dialString = PhoneNumberFormatter.ToDialString("+33 6 12 34 56 78", out _)!;
        Assert.Contains("pas connectée", await manager.DialAsync(dialString));
        Assert.Equal("0033612345678", dialled);

        manager.SeatGuard = () => Task.FromResult<string?>("Poste déjà utilisé.");
        Assert.Equal("Poste déjà utilisé.", await manager.DialAsync(dialString));
    }
}
