namespace TelephoneSip.UI;

/// <summary>Filtre des appels récents ; les puces de la fenêtre principale portent ces noms.</summary>
public enum RecentFilter
{
    All,
    Missed,
    Incoming,
    Outgoing
}
