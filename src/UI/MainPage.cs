namespace TelephoneSip.UI;

/// <summary>Les pages de la fenêtre principale, choisies dans la barre latérale.</summary>
public enum MainPage
{
    Dial,
    Contacts,
    Companies,
    Notes,
    Todo,
    History,
    Blocked,
    Stats,
    Time,
    Voicemail,
    Recordings,
    Conversations
}
