using System.Windows;
using TelephoneSip.Calls;
using TelephoneSip.Ovh;
using TelephoneSip.Sip;

namespace TelephoneSip.UI;

/// A line chosen in the dialog, with its one-off SIP password.
public sealed class OvhChosenLine
{
    public required OvhLine Line { get; init; }
    /// The SIP password minted for the line during configure.
    public string Password { get; init; } = "";
}
