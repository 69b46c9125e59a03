/*
 * Tests logic the main window relies on without creating WPF objects: the wording from
 * LineStatus.Label and the refusals from CallManager.DialAsync. The CallManager is built with
 * delegates in place of the call engine. The test can therefore see the number passed on for
 * dialling and the message returned, without any network.
 */
using TelephoneSip.Calls;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using TelephoneSip.UI;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>What the main window shows below its WPF types: line status labels, the dial.</summary>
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
    public async Task KeypadNumberReachesTheLineNormalisedAndEachRefusalExplainsItself()
    {
        string? dialled = null;
        using var log = new FileLog(TestEnvironment.NewFolder());
        // The dial delegate records the number it receives and returns null. DialAsync then
        // reports a message containing "pas connectée", after the normalised 0033 number has
        // reached the delegate.
        var manager = new CallManager(new CallHistoryRepository(CallHistoryTests.NewDatabase()),
            _ => throw new InvalidOperationException(), (number, _) => { dialled = number; return null; },
            (_, _) => null, log);

        var dialString = PhoneNumberFormatter.ToDialString("+33 6 12 34 56 78", out _)!;
        Assert.Contains("pas connectée", await manager.DialAsync(dialString));
        Assert.Equal("0033612345678", dialled);

        // A SeatGuard that returns a message stops the dial, and DialAsync returns that message
        // unchanged.
        manager.SeatGuard = () => Task.FromResult<string?>("Poste déjà utilisé.");
        Assert.Equal("Poste déjà utilisé.", await manager.DialAsync(dialString));
    }
}
