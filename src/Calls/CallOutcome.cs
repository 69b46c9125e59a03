namespace TelephoneSip.Calls;

/// <summary>Issue d'un appel terminé, telle que l'historique la range.</summary>
public enum CallOutcome
{
    Answered,
    Missed,
    Rejected,
    Voicemail,
    NotConnected
}
