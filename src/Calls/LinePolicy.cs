/*
 * Holds one line's call-handling settings: do-not-disturb, forwarding, closed and vacation modes,
 * voicemail delay and greetings as 16-bit sample arrays.
 */
namespace TelephoneSip.Calls;

public sealed class LinePolicy
{
    public bool DoNotDisturb { get; set; }
    public int VoicemailDelaySeconds { get; set; } = 20;
    public bool VoicemailOnDoNotDisturb { get; set; } = true;
    public string? ForwardTo { get; set; }
    public bool Closed { get; set; }
    public bool ClosedTakesMessage { get; set; }
    public bool VoicemailEnabled { get; set; }
    public string VoicemailDirectory { get; set; } = "";
    public short[]? VoicemailGreeting { get; set; }
    public short[]? ClosedGreeting { get; set; }
    public bool Vacation { get; set; }
    public short[]? VacationGreeting { get; set; }
}
