namespace TelephoneSip.Configuration;

/// <summary>
/// Les messages téléphoniques d'une ligne (répondeur, fermeture, bienvenue, occupation, attente,
/// transfert) et la voix de synthèse, tels que l'éditeur des messages les montre.
/// </summary>
public sealed class LineMessages
{
    /// <summary>
    /// From overwrites these two defaults with whatever the source holds, null included; they hold
    /// only for a LineMessages built directly.
    /// </summary>
    public string Voice { get; set; } = "fr-femme";
    public string? GreetingMode { get; set; }
    public string? GreetingText { get; set; }
    public string? GreetingFile { get; set; }
    public string ClosedMode { get; set; } = "texte";
    public string? ClosedText { get; set; }
    public string? ClosedFile { get; set; }
    public string? ClosureMode { get; set; }
    public string? ClosureText { get; set; }
    public string? ClosureFile { get; set; }
    public string? WelcomeMode { get; set; }
    public string? WelcomeText { get; set; }
    public string? WelcomeFile { get; set; }
    public string? BusyMode { get; set; }
    public string? BusyText { get; set; }
    public string? BusyFile { get; set; }
    public string? HoldMode { get; set; }
    public string? HoldFile { get; set; }
    public string? HoldMsgMode { get; set; }
    public string? HoldMsgText { get; set; }
    public string? HoldMsgFile { get; set; }
    public string? TransferMsgMode { get; set; }
    public string? TransferMsgText { get; set; }
    public string? TransferMsgFile { get; set; }

    // Each message and the setting that stores it; AppSettings and SipLine use the same names.
    private static readonly (string Message, string Setting)[] Fields =
    [
        (nameof(Voice), nameof(AppSettings.AiVoice)),
        (nameof(GreetingMode), nameof(AppSettings.VoicemailGreetingMode)),
        (nameof(GreetingText), nameof(AppSettings.VoicemailGreetingText)),
        (nameof(GreetingFile), nameof(AppSettings.VoicemailGreetingFile)),
        (nameof(ClosedMode), nameof(AppSettings.VoicemailClosedMode)),
        (nameof(ClosedText), nameof(AppSettings.VoicemailClosedText)),
        (nameof(ClosedFile), nameof(AppSettings.VoicemailClosedFile)),
        (nameof(ClosureMode), nameof(AppSettings.OvhClosureMode)),
        (nameof(ClosureText), nameof(AppSettings.OvhClosureText)),
        (nameof(ClosureFile), nameof(AppSettings.OvhClosureFile)),
        (nameof(WelcomeMode), nameof(AppSettings.OvhWelcomeMode)),
        (nameof(WelcomeText), nameof(AppSettings.OvhWelcomeText)),
        (nameof(WelcomeFile), nameof(AppSettings.OvhWelcomeFile)),
        (nameof(BusyMode), nameof(AppSettings.OvhBusyMode)),
        (nameof(BusyText), nameof(AppSettings.OvhBusyText)),
        (nameof(BusyFile), nameof(AppSettings.OvhBusyFile)),
        (nameof(HoldMode), nameof(AppSettings.OvhHoldMode)),
        (nameof(HoldFile), nameof(AppSettings.OvhHoldFile)),
        (nameof(HoldMsgMode), nameof(AppSettings.HoldMessageMode)),
        (nameof(HoldMsgText), nameof(AppSettings.HoldMessageText)),
        (nameof(HoldMsgFile), nameof(AppSettings.HoldMessageFile)),
        (nameof(TransferMsgMode), nameof(AppSettings.TransferMessageMode)),
        (nameof(TransferMsgText), nameof(AppSettings.TransferMessageText)),
        (nameof(TransferMsgFile), nameof(AppSettings.TransferMessageFile)),
    ];

    public static LineMessages FromSettings(AppSettings settings) => From(settings);

    public static LineMessages FromLine(SipLine line) => From(line);

    /// <summary>
    /// Écrit les messages dans les réglages. <paramref name="clearEmpty"/> : un message vide efface
    /// le réglage (texte par défaut) ; sinon le réglage déjà présent est gardé.
    /// </summary>
    public void ApplyTo(AppSettings settings, bool clearEmpty) => Apply(settings, clearEmpty);

    public void ApplyTo(SipLine line, bool clearEmpty) => Apply(line, clearEmpty);

    /// <summary>
    /// Copies each Fields pair by reflection. Every Setting name must exist on the source's runtime
    /// type, or GetProperty gives null and the ! turns that into a NullReferenceException. The
    /// nameof checks run only against AppSettings, so SipLine is checked only at run time.
    /// </summary>
    private static LineMessages From(object source)
    {
        var messages = new LineMessages();
        foreach (var (message, setting) in Fields)
            typeof(LineMessages).GetProperty(message)!.SetValue(messages, source.GetType().GetProperty(setting)!.GetValue(source));
        return messages;
    }

    private void Apply(object target, bool clearEmpty)
    {
        foreach (var (message, setting) in Fields)
        {
            var value = typeof(LineMessages).GetProperty(message)!.GetValue(this);
            // Only null counts as an empty message. With clearEmpty false, a null leaves the
            // setting as it is, while an empty string is written either way.
            if (value != null || clearEmpty)
                target.GetType().GetProperty(setting)!.SetValue(target, value);
        }
    }
}
