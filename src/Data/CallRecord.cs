using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>Enregistrement d'un appel dans l'historique</summary>
public sealed class CallRecord
{
    public long Id { get; set; }
    public string CallerNumber { get; set; } = string.Empty;
    public string? CallerName { get; set; }
    public string CallDate { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? AnsweredAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public int DurationSeconds { get; set; }
    public string? Notes { get; set; }
    /// <summary>Dossier rattaché à l'appel, s'il y en a un.</summary>
    public string? CaseName { get; set; }
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);
    public int? AdjustedSeconds { get; set; }
    public string CallType { get; set; } = TypeIncoming;
    public string Status { get; set; } = StatusInProgress;
    public bool Billable { get; set; } = true;
    public string? SmsStatus { get; set; }
    public string? SmsText { get; set; }
    public bool HasSms => !string.IsNullOrEmpty(SmsStatus);
    /// <summary>Chemin du fichier d'enregistrement, s'il en existe un pour cet appel.</summary>
    public string? RecordingPath { get; set; }
    public bool HasRecording => !string.IsNullOrWhiteSpace(RecordingPath);
    /// <summary>Vrai pendant que cet appel est en cours de lecture (mise en évidence dans la liste).</summary>
    public bool IsPlaying { get; set; }
    public bool IsNotPlaying => !IsPlaying;
    /// <summary>Vrai pour un message déposé au répondeur (numéro ou service) — lu à part de l'historique d'appels.</summary>
    public bool IsVoicemail => Status == StatusVoicemail;
    /// <summary>Vrai pour un message vocal qui a été effectivement enregistré (et non un simple répondeur muet).</summary>
    public bool HasVoicemailMessage => IsVoicemail && HasRecording;
    /// <summary>Vrai pour un message vocal pas encore écouté.</summary>
    public bool IsNewVoicemail => HasVoicemailMessage && !VoicemailHeard;
    public string VoicemailDurationText
    {
        get
        {
            var d = TimeSpan.FromSeconds(DurationSeconds);
            // Under a minute only the seconds show, e.g. 42 gives "42 s"; from one minute on the
            // whole minutes are kept and seconds padded, so 125 gives "2 min 05 s". Hours fold
            // into the minutes here.
            return d.TotalMinutes >= 1 ? $"{(int)d.TotalMinutes} min {d.Seconds:00} s" : $"{d.Seconds} s";
        }
    }
    /// <summary>Ligne de description complète d'un enregistrement (correspondant + ligne), pour l'infobulle de la liste.</summary>
    public string RecordingSummaryText
    {
        get
        {
            var s = $"{TypeText} · {DateTimeText}{(HasShortDuration ? $" · {ShortDurationText}" : "")}";
            // The number is put in front only when a contact name exists, since otherwise the
            // number is already what the row displays as its title.
            if (ContactName.Length > 0) s = $"{NumberText} · {s}";
            return HasCalledNumber ? $"{s} · Reçu sur {CalledLabel}" : s;
        }
    }
    public string VoicemailSummaryText
    {
        get
        {
            var s = $"{DateTimeText} · {VoicemailDurationText}";
            if (ContactName.Length > 0) s = $"{NumberText} · {s}";
            return HasCalledNumber ? $"{s} · Reçu sur {CalledLabel}" : s;
        }
    }
    /// <summary>Nom de la ligne appelée telle qu'il y a été précisé (ex. « Ligne 4 »), ou vide s'il n'y en avait pas.</summary>
    public string? LineLabel { get; set; }
    public bool NotePinned { get; set; }
    public string? NoteLevel { get; set; }
    public bool HasLineLabel => !string.IsNullOrWhiteSpace(LineLabel);
    /// <summary>Libellé d'affichage d'une ligne précisée manuellement : préfixe « Ligne » s'il n'y est pas déjà.</summary>
    public static string LineText(string label) =>
        label.TrimStart().StartsWith("Ligne", StringComparison.CurrentCultureIgnoreCase) ? label.Trim() : $"Ligne {label.Trim()}";
    /// <summary>Numéro qui a été composé (côté entrant), ou vide s'il n'est pas connu.</summary>
    public string? CalledNumber { get; set; }
    /// <summary>
    /// True when either a dialled number or a manual line name is present, so CalledLabel can still
    /// be empty while this is true.
    /// </summary>
    public bool HasCalledNumber => !string.IsNullOrWhiteSpace(CalledNumber) || HasLineLabel;
    /// <summary>« Nom (numéro) » s'il est connu, sinon le numéro formaté seul.</summary>
    public string CalledLabel => DescribeCalledNumber(CalledNumber);
    /// <summary>Formulation complète de la ligne sur laquelle l'appel est arrivé/parti : le vrai numéro composé s'il y en a
    /// un ET/OU le nom de ligne précisé manuellement (le second peut exister sans le premier et vice versa).</summary>
    public string CalledLineText
    {
        get
        {
            // The prefix depends on direction: an outgoing call was placed from this number, an
            // incoming one arrived on it.
            var numberPart = string.IsNullOrWhiteSpace(CalledNumber) ? "" : (CallType == TypeOutgoing ? "Émis depuis " : "Reçu sur ") + CalledLabel;
            if (!HasLineLabel) return numberPart;
            // LineLabel is not null here because HasLineLabel has just been checked.
            var linePart = LineText(LineLabel!);
            return numberPart.Length == 0 ? linePart : $"{numberPart} · {linePart}";
        }
    }
    /// <summary>Nom du contact suivi du numéro formaté entre parenthèses s'il est connu, sinon le numéro formaté seul (vide sans numéro).</summary>
    public static string DescribeCalledNumber(string? calledNumber)
    {
        // Blank input returns an empty string, so callers can test the length instead of checking
        // for null.
        if (string.IsNullOrWhiteSpace(calledNumber)) return "";
        var number = PhoneNumberFormatter.Format(calledNumber);
        var name = ContactDirectory.FindName(calledNumber);
        return string.IsNullOrWhiteSpace(name) ? number : $"{name} ({number})";
    }
    public string NumberText => PhoneNumberFormatter.Format(CallerNumber);
    /// <summary>Nom du correspondant retrouvé dans les contacts, ou vide s'il n'est pas connu.</summary>
    public string ContactName => ContactDirectory.FindName(CallerNumber) ?? "";
    public bool IsKnownContact => ContactName.Length > 0;
    public bool IsUnknownContact => ContactName.Length == 0;
    /// <summary>Nom du contact s'il est enregistré, sinon un numéro joliment formaté.</summary>
    public string DisplayText => ContactName.Length > 0 ? ContactName : NumberText;
    /// <summary>
    /// Nom donné par le réseau, à utiliser quand le contact n'est pas enregistré — le gabarit voit du texte et
    /// choisit le contact ou le faux contact sans logique en plus.
    /// </summary>
    public string KnownName
    {
        get
        {
            if (ContactName.Length > 0) return ContactName;
            var n = (CallerName ?? "").Trim();
            // A network name made only of digits or symbols is dropped, so a bare number is never
            // shown as if it were a name.
            return n.Any(char.IsLetter) ? n : "";
        }
    }
    /// <summary>
    /// Voicemail and closing-message calls count as missed, so they get the missed arrow and the
    /// "Appel manqué" fallback text.
    /// </summary>
    public bool IsMissed => Status == StatusMissed || Status == StatusVoicemail || Status == StatusClosed;
    /// <summary>Sens de l'appel pour la flèche sous l'avatar : manqué, sortant ou entrant.</summary>
    public string DirectionKind => IsMissed ? "missed" : CallType == TypeOutgoing ? "out" : "in";
    /// <summary>Initiales du nom, ou vide sans nom de contact (l'avatar reste alors un simple cercle Material).</summary>
    public string Initials
    {
        get
        {
            // Hyphens split too, so a compound name such as "Jean-Paul Martin" gives "JM": the
            // first and last parts only.
            var parts = ContactName.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            var r = parts[0][..1];
            if (parts.Length > 1) r += parts[^1][..1];
            return r.ToUpperInvariant();
        }
    }
    /// <summary>Photo du répertoire pour ce correspondant, ou null s'il n'y en a pas — on retombe alors sur les initiales.</summary>
    public System.Windows.Media.ImageSource? Avatar => ContactDirectory.FindAvatar(CallerNumber);
    public bool HasAvatar => Avatar is not null;
    public bool HasInitials => Avatar is null && Initials.Length > 0;
    public bool HasNoInitials => Avatar is null && Initials.Length == 0;
    /// <summary>
    /// The order of the tests matters: voicemail and closing states are checked before the general
    /// missed case, and the number is shown as secondary text only when a contact name already
    /// takes the main line.
    /// </summary>
    public string SecondaryText => IsVoicemail ? (HasRecording ? $"Message vocal · {VoicemailDurationText}" : "Répondeur, pas de message") :
        Status == StatusClosed ? "Message de fermeture diffusé" :
        IsMissed ? "Appel manqué" : ContactName.Length > 0 ? NumberText : Status switch
        {
            StatusRejected => "Refusé",
            StatusNotConnected => "Non abouti",
            StatusForwarded => "Renvoyé",
            _ => ""
        };
    public bool HasSecondaryText => SecondaryText.Length > 0;
    /// <summary>Heure de l'appel au format HH:mm (en heure locale), pour le haut de la ligne dans la liste d'appels.</summary>
    public string TimeText => StartedAt.LocalDateTime.ToString("HH:mm");
    /// <summary>Jour de l'appel : l'heure pour aujourd'hui, « Hier » pour la veille, sinon la date JJ/MM/AAAA — pour repérer à l'œil nu quand c'était.</summary>
    public string DayText
    {
        get
        {
            var d = StartedAt.LocalDateTime;
            // A call from today shows its time, not a date. DayGroupText uses "Aujourd'hui" for
            // the same day instead.
            if (d.Date == DateTime.Today) return d.ToString("HH:mm");
            if (d.Date == DateTime.Today.AddDays(-1)) return "Hier";
            return d.ToString("dd/MM/yyyy");
        }
    }
    /// <summary>Libellé du regroupement par jour : « Aujourd'hui », « Hier », ou la date complète pour les jours antérieurs.</summary>
    public string DayGroupText
    {
        get
        {
            var d = StartedAt.LocalDateTime.Date;
            var today = DateTime.Today;
            if (d == today) return "Aujourd'hui";
            if (d == today.AddDays(-1)) return "Hier";
            // The long date format follows the current culture; the first letter is raised because
            // French day names are lower case.
            var s = d.ToString("dddd d MMMM yyyy");
            return char.ToUpper(s[0]) + s[1..];
        }
    }
    /// <summary>La durée seule, sans le statut ni la date : pour la dernière ligne de la vignette, à côté de la flèche de sens.</summary>
    public string ShortDurationText
    {
        get
        {
            // Calls that were never answered have no duration to show, whatever DurationSeconds
            // contains.
            if (!AnsweredAt.HasValue) return "";
            var d = TimeSpan.FromSeconds(DurationSeconds);
            // From one hour on the seconds are dropped, e.g. 3725 s gives "1 h 02 min".
            if (d.TotalHours >= 1) return $"{(int)d.TotalHours} h {d.Minutes:00} min";
            return d.TotalMinutes >= 1 ? $"{d.Minutes} min {d.Seconds:00} s" : $"{d.Seconds} s";
        }
    }
    public bool HasShortDuration => ShortDurationText.Length > 0;
    /// <summary>Date complète JJ/MM/AAAA HH:mm de l'appel (en heure locale), pour repérer quand un appel a eu lieu.</summary>
    public string DateTimeText => StartedAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm");
    /// <summary>
    /// The end time is shown only for answered calls, because an unanswered call's end is not a
    /// talk time.
    /// </summary>
    public string EndOrDash => AnsweredAt.HasValue && EndedAt.HasValue ? EndedAt.Value.LocalDateTime.ToString("HH:mm:ss") : "-";
    public string DurationOrDash => ShortDurationText.Length > 0 ? ShortDurationText : "-";
    public string DateText => StartedAt.LocalDateTime.ToString("dd/MM/yyyy");
    public string StartText => StartedAt.LocalDateTime.ToString("HH:mm:ss");
    public string AnswerText => AnsweredAt?.LocalDateTime.ToString("HH:mm:ss") ?? "";
    public string EndText => EndedAt?.LocalDateTime.ToString("HH:mm:ss") ?? "";
    /// <summary>
    /// Heure de l'appel telle qu'affichée dans la liste : l'heure seule, ou le jour et l'heure si ce n'était pas aujourd'hui.
    /// </summary>
    public string WhenText
    {
        get
        {
            var local = StartedAt.LocalDateTime;
            return local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("dd/MM HH:mm");
        }
    }
    public string SummaryText
    {
        get
        {
            if (!AnsweredAt.HasValue)
            {
                var s = $"{TypeText} · {StatusText}";
                return ContactName.Length > 0 ? $"{NumberText} · {s}" : s;
            }
            else
            {
                var s = $"{TypeText} · {StatusText} · {DurationText}";
                return ContactName.Length > 0 ? $"{NumberText} · {s}" : s;
            }
        }
    }
    /// <summary>Vrai si le numéro enregistré peut être recomposé tel quel (chiffres SIP utilisables)</summary>
    public bool CanCallBack => PhoneNumberFormatter.ToDialString(CallerNumber, out _) is not null;
    public string DurationText
    {
        get
        {
            var d = TimeSpan.FromSeconds(DurationSeconds);
            // Hours are written as a whole number, not wrapped at 24, e.g. 3725 s gives
            // "01:02:05".
            return $"{(int)d.TotalHours:00}:{d.Minutes:00}:{d.Seconds:00}";
        }
    }
    public string TypeText => CallType switch
    {
        TypeIncoming => "Entrant",
        TypeOutgoing => "Sortant",
        _ => CallType
    };
    public string StatusText => Status switch
    {
        StatusAnswered => "Répondu",
        StatusMissed => "Manqué",
        StatusRejected => "Refusé",
        StatusNotConnected => "Non abouti",
        StatusForwarded => "Renvoyé",
        StatusVoicemail => "Répondeur",
        StatusClosed => "Fermé",
        StatusInProgress => "En cours",
        _ => Status
    };
    /// <summary>
    /// Defaults to true so that a record is not counted as a new voicemail until this flag is set
    /// to false.
    /// </summary>
    public bool VoicemailHeard { get; set; } = true;
    public const string StatusInProgress = "en_cours";
    public const string StatusAnswered = "repondu";
    public const string StatusMissed = "manque";
    public const string StatusRejected = "refuse";
    public const string StatusNotConnected = "non_abouti";
    public const string StatusForwarded = "renvoye";
    public const string StatusVoicemail = "repondeur";      // Un message vocal a été laissé, rangé dans le répondeur au lieu de l'historique d'appels
    public const string StatusClosed = "ferme";             // Appel traité par le message de fermeture

    public const string TypeIncoming = "entrant";
    public const string TypeOutgoing = "sortant";

    public string? TranscriptJson { get; set; }
    public string? SummaryJson { get; set; }
    public string? AiStatus { get; set; }
    public bool HasTranscript => !string.IsNullOrEmpty(TranscriptJson);
    public bool HasSummary => !string.IsNullOrEmpty(SummaryJson);

    public const string AiTranscribed = "transcrit";
    public const string AiSummarized = "resume";
    public const string AiFailed = "erreur";
    public const string AiSkipped = "ignore";

    public string SmsStatusText => SmsStatus switch
    {
        "envoye" => "SMS envoyé",
        "en_attente" => "SMS en attente",
        "erreur" => "SMS non envoyé",
        _ => ""
    };
}
