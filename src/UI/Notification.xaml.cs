using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace TelephoneSip.UI;

/// <summary>
/// Une action proposée sur une notification : un bouton sous le texte.
/// </summary>
public sealed class NotificationAction
{
    /// <param name="closes">Fermer la notification après l'avoir déclenchée ?</param>
    public NotificationAction(string label, string icon, NotificationTone tone, Action? action = null, bool closes = true)
    {
        // closes defaults to true: triggering the action dismisses the notification unless false
        // is passed.
        Label  = label;
        Icon   = icon;
        Tone   = tone;
        Action = action;
        Closes = closes;
    }

    public string Label { get; }
    public string Icon { get; }
    public NotificationTone Tone { get; }
    public Action? Action { get; }
    public bool Closes { get; }
}
