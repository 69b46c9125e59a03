/*
 * Checks the closure model's summaries, end rule and default announcement text using fixed dates.
 * The provider's relay is never called.
 */
using TelephoneSip.Ovh;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>OVH models: the vacation closures' wording and end. The relay itself is never reached.</summary>
public sealed class OvhTests
{
    [Fact]
    public void ClosureNamesItsDaysAndAnnouncesTheReturnTheDayAfter()
    {
        var august = new OvhClosure { Start = new DateTime(2026, 8, 1), End = new DateTime(2026, 8, 15, 18, 0, 0), Text = "" };
        var oneDay = new OvhClosure { Start = new DateTime(2026, 5, 14), End = new DateTime(2026, 5, 14), Text = "Pont" };

        // An empty Text gives a date-range summary. A one-day closure names its weekday, and a
        // non-empty Text is shown as a custom message.
        Assert.Equal(("Du 1 août au 15 août 2026", "Le jeudi 14 mai 2026 · message personnalisé"), (august.Summary, oneDay.Summary));
        // End covers its whole last day: 23:00 on that day is not over, while midnight of the next
        // day is.
        Assert.Equal((false, true), (august.IsOver(new DateTime(2026, 8, 15, 23, 0, 0)), august.IsOver(new DateTime(2026, 8, 16))));
        // DefaultText trims the name and announces the return as the day after End. With a blank
        // name and the flag set, the greeting stands alone and the closing asks callers to ring
        // back.
        Assert.Equal("Bonjour, vous êtes bien chez Cabinet Durand. Nos bureaux sont exceptionnellement fermés. Nous serons de retour le dimanche 16 août. "
                     + "Laissez-nous un message après le signal sonore, nous vous rappellerons à notre retour.",
            OvhClosure.DefaultText(august.End, " Cabinet Durand ", false));
        Assert.StartsWith("Bonjour. Nos bureaux", OvhClosure.DefaultText(august.End, " ", true));
        Assert.EndsWith("Merci de nous rappeler à notre retour.", OvhClosure.DefaultText(august.End, "", true));
    }
}
