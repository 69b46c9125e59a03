using System.Text;

namespace TelephoneSip.Sms;

/// <summary>
/// Motif d'envoi lors de la terminaison d'un appel entrant : non décroché, ligne occupée,
/// ne-pas-déranger ou fermeture de votre entreprise.
/// </summary>
public enum SmsTrigger
{
    /// <summary>Personne n'a décroché.</summary>
    Missed,
    /// <summary>La ligne était déjà en cours d'utilisation.</summary>
    Busy,
    /// <summary>Ne pas déranger : le poste a refusé l'appel d'autorité.</summary>
    DoNotDisturb,
    /// <summary>L'entreprise était fermée quand l'appel est arrivé.</summary>
    Closed,
}

/// <summary>
/// Le quadruple SMS d'une ligne : un motif et un texte pour chaque cause (appel non décroché,
/// ligne occupée, ne-pas-déranger, entreprise fermée). Chaque motif a son interrupteur.
/// L'expéditeur se règle une seule fois : il sert aux quatre
/// messages, seul le texte change d'un motif à l'autre.
/// </summary>
public sealed class SmsRules
{
    /// <summary>Texte du motif « non décroché » par défaut.</summary>
    public const string DefaultMissedText = "Bonjour {prenom}, {entreprise} n'a pas pu prendre votre appel. Nous vous rappelons vers {heure_rappel}.";

    /// <summary>Texte du motif « ligne occupée » par défaut : « déjà en ligne » plutôt que « occupé », plus accueillant.</summary>
    public const string DefaultBusyText = "Bonjour {prenom}, {entreprise} est déjà en ligne. Nous vous rappelons dès que possible, vers {heure_rappel}.";

    /// <summary>Texte du motif « ne pas déranger » par défaut.</summary>
    public const string DefaultDoNotDisturbText = "Bonjour {prenom}, {entreprise} n'est pas disponible pour le moment. Nous vous rappelons vers {heure_rappel}.";

    /// <summary>Texte du motif « entreprise fermée » par défaut : l'heure du rappel est la prochaine ouverture.</summary>
    public const string DefaultClosedText = "Bonjour {prenom}, {entreprise} est fermé pour le moment. Nous vous rappelons dès l'ouverture, {heure_rappel}.";

    /// <summary>Envoi activé pour cette ligne ; les quatre motifs restent configurables à part.</summary>
    public bool Enabled { get; set; }

    /// <summary>Envoi du message à l'appelant quand vous n'avez pas décroché.</summary>
    public bool OnMissed { get; set; }

    /// <summary>Envoi du message quand l'appel est arrivé alors que la ligne était déjà en cours d'utilisation.</summary>
    public bool OnBusy { get; set; }

    /// <summary>Envoi du message quand l'appel a été refusé d'autorité (ne pas déranger).</summary>
    public bool OnDoNotDisturb { get; set; }

    /// <summary>Envoi du message quand l'appel est arrivé hors horaires d'ouverture.</summary>
    public bool OnClosed { get; set; }

    /// <summary>Texte envoyé après un appel manqué, null ou vide pour utiliser <see cref="DefaultMissedText"/>.</summary>
    public string? MissedText { get; set; }

    /// <summary>Texte envoyé après un appel arrivé alors que la ligne était occupée.</summary>
    public string? BusyText { get; set; }

    /// <summary>Texte envoyé après un appel refusé d'autorité en ne-pas-déranger.</summary>
    public string? DoNotDisturbText { get; set; }

    /// <summary>Texte envoyé quand l'appel arrive hors horaires d'ouverture.</summary>
    public string? ClosedText { get; set; }

    /// <summary>Entreprise nommée dans le texte (hérite du nom affiché par la ligne quand il est vide).</summary>
    public string? Company { get; set; }

    /// <summary>Lien de prise de rendez-vous inséré à la place du jeton {lien_rdv}.</summary>
    public string? BookingLink { get; set; }

    /// <summary>Expéditeur affiché sur le téléphone de l'appelant, null⇀pour OVH, dérivé du nom de la ligne.</summary>
    public string? Sender { get; set; }

    /// <summary>Délai de rappel proposé dans le message, en minutes, à partir de la fin de l'appel.</summary>
    public int CallbackDelayMinutes { get; set; } = 30;

    /// <summary>Case à cocher du motif indiqué (« non décroché » pour tout autre motif).</summary>
    public bool IsTriggerOn(SmsTrigger trigger) => trigger switch
    {
        SmsTrigger.Busy => OnBusy,
        SmsTrigger.DoNotDisturb => OnDoNotDisturb,
        SmsTrigger.Closed => OnClosed,
        _ => OnMissed,
    };

    /// <summary>Texte à envoyer pour le motif indiqué, null⇀texte par défaut du motif.</summary>
    public string TextFor(SmsTrigger trigger) => trigger switch
    {
        SmsTrigger.Busy => string.IsNullOrWhiteSpace(BusyText) ? DefaultBusyText : BusyText!,
        SmsTrigger.DoNotDisturb => string.IsNullOrWhiteSpace(DoNotDisturbText) ? DefaultDoNotDisturbText : DoNotDisturbText!,
        SmsTrigger.Closed => string.IsNullOrWhiteSpace(ClosedText) ? DefaultClosedText : ClosedText!,
        _ => string.IsNullOrWhiteSpace(MissedText) ? DefaultMissedText : MissedText!,
    };

    /// <summary>
    /// Expéditeur proposé par défaut pour une ligne : nom affiché sans accents ni caractères spéciaux
    /// (lettres, chiffres, espace, tiret et point), limité à 11 caractères.
    /// </summary>
    public static string DefaultSenderFor(string lineName)
    {
        var builder = new StringBuilder();
        // FormD splits accented letters into base letter plus combining mark; the ASCII filter
        // then drops the mark, so "é" becomes "e".
        var normalized = lineName.Normalize(System.Text.NormalizationForm.FormD);
        foreach (var ch in normalized)
        {
            // Only ASCII letters, digits, space, hyphen and dot are kept; anything else, including
            // non-Latin letters, is dropped.
            if (ch < 128 && (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '.'))
            {
                builder.Append(ch);
            }
        }
        var clean = builder.ToString().Trim();
        // Cut to 11 characters and trimmed again in case the cut ends on a space, e.g. "Garage
        // Dupont" gives "Garage Dupo".
        return clean.Length <= 11 ? clean : clean[..11].Trim();
    }

    /// <summary>
    /// Shallow copy; every member is a value type or an immutable string, so the copy is
    /// independent.
    /// </summary>
    public SmsRules Clone() => (SmsRules)MemberwiseClone();
}
