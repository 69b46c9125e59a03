namespace TelephoneSip.UI;

/// <summary>Couleur d'une notification ou d'une de ses actions.</summary>
public enum NotificationTone
{
    Neutral,
    Accent,
    Green,
    Amber,
    Red
}
