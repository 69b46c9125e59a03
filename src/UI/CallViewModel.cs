using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TelephoneSip.Audio;
using TelephoneSip.Calls;
using TelephoneSip.Core;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Mutable view model for one call tile. <see cref="Tick"/> is called once per second to update
/// the counters, and <see cref="Refresh"/> re-raises every property when the call changes.
/// </summary>
public sealed class CallViewModel : ObservableObject
{
    private static readonly Brush IncomingBrush = Palette.Accent;
    private static readonly Brush ActiveBrush = Palette.Green;
    private static readonly Brush HeldBrush = Palette.Amber;
    private static readonly Brush EndedBrush = Palette.Grey;
    private static readonly Brush BadBrush = Palette.Red;

    /// <summary>Soft backgrounds behind the status icon of each call's header.</summary>
    private static readonly Brush IncomingSoftBrush = Palette.AccentSoft;
    private static readonly Brush ActiveSoftBrush = Palette.GreenSoft;
    private static readonly Brush HeldSoftBrush = Palette.AmberSoft;
    private static readonly Brush EndedSoftBrush = Palette.GreySoft;

    private readonly CallManager _manager;
    private bool _isKeypadOpen;
    private bool _noteDirty;
    private bool _isAudioOpen;
    private bool _isNoteOpen;
    private int _qualityLevel;

    public CallViewModel(Call call, CallManager manager)
    {
        Call = call;
        _manager = manager;
        Number = PhoneNumberFormatter.Format(call.CallerNumber);

        // The address book's contacts come first, then companies; its name takes priority over
        // the name given by the network.
        var contact = ContactDirectory.FindContact(call.CallerNumber);
        // Companies are looked up only when no contact matches, so a contact's name and photo
        // always win over a company's.
        var company = contact == null ? ContactDirectory.FindCompany(call.CallerNumber) : null;
        var known = contact?.Name ?? company?.Name;
        Avatar = contact?.Avatar ?? company?.Logo;
        // A directory entry with a blank name counts as unknown, so the network name is used
        // instead.
        IsKnownContact = !string.IsNullOrWhiteSpace(known);
        if (IsKnownContact)
        {
            CallerName = known!;
        }
        else
        {
            // A CNAM pseudo that merely repeats the number is no name at all.
            CallerName = string.IsNullOrWhiteSpace(call.CallerName) || call.CallerName == call.CallerNumber
                ? ""
                : call.CallerName;
        }

        // Shows the start time, not the answer time, in the machine's local time zone.
        ReceivedAtText = (call.IsOutgoing ? "Émis à " : "Reçu à ") + call.StartedAt.LocalDateTime.ToString("HH:mm:ss");

        // Call-control commands run off the UI thread.
        AnswerCommand = new AsyncCommand(() => Task.Run(() => _manager.AnswerAsync(Call)));
        RejectCommand = new AsyncCommand(() => Task.Run(() => _manager.RejectAsync(Call)));
        HoldCommand = new AsyncCommand(() => Task.Run(() => _manager.HoldAsync(Call)));
        ResumeCommand = new AsyncCommand(() => Task.Run(() => _manager.ResumeAsync(Call)));
        HangupCommand = new AsyncCommand(() => Task.Run(() => _manager.HangupAsync(Call)));
        AnswerAndHoldCommand = new AsyncCommand(() => Task.Run(() => _manager.AnswerAndHoldAsync(Call)));
        // The new mute value is read from the call when the command runs, so two quick presses
        // send opposite values only if the first has already applied.
        ToggleMuteCommand = new AsyncCommand(() => Task.Run(() => _manager.SetMuteAsync(Call, !Call.IsMuted)));
        ToggleHoldCommand = new AsyncCommand(() => Task.Run(() =>
            Call.State == CallState.Held ? _manager.ResumeAsync(Call) : _manager.HoldAsync(Call)));
        ToggleAudioCommand = new RelayCommand(_ => IsAudioOpen = !IsAudioOpen);
        ToggleNoteCommand = new RelayCommand(_ => IsNoteOpen = !IsNoteOpen);
        ToggleKeypadCommand = new RelayCommand(_ => IsKeypadOpen = !IsKeypadOpen);
        DtmfCommand = new RelayCommand(parameter =>
        {
            // Only single-character strings are sent, and only while the call is Active; a held or
            // dialing call ignores keypad presses.
            if (parameter is string tone && tone.Length == 1 && IsActive)
            {
                // The digit is shown before the manager has sent it, and stays shown even if
                // sending fails.
                DtmfDigits += tone;
                // The char is copied out before Task.Run so the background send does not read the
                // string from the closure.
                var digit = tone[0];
                // Fire-and-forget: the task is not awaited, so the order of two fast tones depends
                // on the manager, and errors are not seen here.
                Task.Run(() => _manager.SendDtmfAsync(Call, digit));
            }
        });
        TransferCommand = new RelayCommand(_ => TransferRequested?.Invoke(this));
        ToggleRecordCommand = new AsyncCommand(() => Task.Run(() => _manager.ToggleRecordingAsync(Call)));
        // Runs on the UI thread, unlike the other call-control commands.
        ToggleNoiseCommand = new RelayCommand(_ => _manager.ToggleNoiseSuppression(Call));
    }

    public RelayCommand ToggleNoiseCommand { get; }

    /// <summary>True when the noise suppression filter is running on this call's microphone.</summary>
    public bool IsNoiseSuppressed => Call.Audio?.IsNoiseSuppressed ?? false;

    /// <summary>True when the call exists (connected) and the suppression library loaded.</summary>
    public bool NoiseFilterAvailable => Call.Audio?.NoiseFilter != null && NoiseSuppressor.IsAvailable;

    public string NoiseButtonText => IsNoiseSuppressed ? "Activé" : "Désactivé";

    public AsyncCommand ToggleRecordCommand { get; }

    /// <summary>True while this call's audio is being recorded.</summary>
    public bool IsRecording => Call.IsRecording;

    /// <summary>True when this call is the answering machine talking to the caller.</summary>
    public bool IsVoicemail => Call.IsVoicemail;

    /// <summary>True when this call is part of a conference.</summary>
    public bool IsInConference => Call.IsInConference;

    /// <summary>True when the conference button may be pressed on this call.</summary>
    public bool CanConference => _manager.CanStartConference(Call);

    /// <summary>Label of the "Add" control: it changes into "End" while this call is conferenced.</summary>
    public string AddTileLabel => IsInConference ? "Fin conf." : (CanConference ? "Conférence" : "Ajouter");

    public string AddTileTooltip => IsInConference
        ? "Terminer la conférence : ce correspondant reste en ligne, l'autre repasse en attente"
        : (CanConference
            ? "Réunir ce correspondant et l'appel en attente dans une conférence à trois (AlloDesk Pro)"
            : "Passer un autre appel : celui-ci est mis en attente");

    /// <summary>
    /// The three keys must exist in the application's resources; the cast fails on a missing key.
    /// </summary>
    public Geometry AddTileIcon => (Geometry)System.Windows.Application.Current.Resources[
        IsInConference ? "Icon.PhoneOff" : (CanConference ? "Icon.Users" : "Icon.Plus")];

    /// <summary>Joins this call to another active one in a conference, or ends that conference.</summary>
    public Task ToggleConferenceAsync() => IsInConference
        ? Task.Run(() => _manager.EndConferenceAsync(Call))
        : (CanConference ? Task.Run(() => _manager.StartConferenceAsync(Call)) : Task.CompletedTask);

    /// <summary>True when the tools available during a communication show on this tile.</summary>
    public bool ShowTiles => IsConnected && !IsVoicemail;

    public string RecordLabel => IsRecording ? "Arrêter" : "Enregistrer";

    public Call Call { get; }
    public string Number { get; }

    /// <summary>The remote party's name from the address book or the network (CNAM), or empty.</summary>
    public string CallerName { get; }

    /// <summary>True when a name is known for the remote party.</summary>
    public bool HasCallerName => CallerName.Length > 0;

    /// <summary>True when the number matches a directory contact, so its name is shown.</summary>
    public bool IsKnownContact { get; }

    /// <summary>True for an unknown number that can be added to the contacts.</summary>
    public bool IsUnknownContact =>
        !IsKnownContact && PhoneNumberFormatter.ToDialString(Call.CallerNumber, out _) != null;

    /// <summary>One-line contact status shown under the number.</summary>
    public string ContactStatusText => IsKnownContact ? "Contact enregistré" : "Numéro non enregistré";

    /// <summary>Two-letter avatar of the remote party, from their name, or empty.</summary>
    public string Initials
    {
        get
        {
            // Hyphens split words too, so "Jean-Marc Dupont" gives "JD" and "Jean-Marc" alone
            // gives "JM".
            var words = CallerName.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "";
            }

            // Splitting with RemoveEmptyEntries guarantees each word has at least one character,
            // so [..1] cannot throw.
            var initials = words[0][..1];
            if (words.Length > 1)
            {
                // With one word only its first letter is used: "Alice" gives "A".
                initials += words[^1][..1];
            }

            return initials.ToUpperInvariant();
        }
    }

    /// <summary>The contact's photo or the company's logo, or null.</summary>
    public ImageSource? Avatar { get; }

    public bool HasAvatar => Avatar != null;

    public bool HasInitials => Avatar == null && Initials.Length > 0;

    /// <summary>True when neither a photo nor initials can be shown.</summary>
    public bool HasNoInitials => Avatar == null && Initials.Length == 0;

    /// <summary>First name only, or the number when no name is known.</summary>
    public string ShortName
    {
        get
        {
            // Only spaces split here, so a hyphenated first name such as "Jean-Marc" stays whole.
            var parts = CallerName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? Number : parts[0];
        }
    }

    /// <summary>Description of the number the caller dialled, or empty.</summary>
    public string CalledLabel => CallRecord.DescribeCalledNumber(Call.CalledNumber);

    /// <summary>
    /// True if either a called-number description or a line exists, matching the two parts of
    /// CalledLineText.
    /// </summary>
    public bool HasCalledNumber => CalledLabel.Length > 0 || Call.HasLine;

    /// <summary>One-line summary shown under the remote name: the number dialled, then the line.</summary>
    public string CalledLineText
    {
        get
        {
            var called = CalledLabel.Length > 0 ? "Numéro appelé : " + CalledLabel : "";
            if (!Call.HasLine)
            {
                return called;
            }

            // Joins with " · " only when both parts are present, so no stray separator is shown.
            return called.Length == 0
                ? CallRecord.LineText(Call.LineLabel)
                : called + " · " + CallRecord.LineText(Call.LineLabel);
        }
    }

    /// <summary>"Aujourd'hui à 14:07:22", for the sentence shown in the new-call drawer.</summary>
    public string ReceivedFullText =>
        "Aujourd'hui à " + Call.StartedAt.LocalDateTime.ToString("HH:mm:ss");

    /// <summary>Big text of the tile: the name when known, the number otherwise.</summary>
    public string Title => HasCallerName ? CallerName : Number;

    /// <summary>Second line of the tile: the number, but only when the name is shown instead.</summary>
    public string SubTitle => HasCallerName ? Number : "";

    /// <summary>Free note about this communication, saved with the call.</summary>
    public string Note
    {
        get => _note;
        set
        {
            // A null is stored as an empty string, so _note is never null and ShowNote can read
            // its length.
            if (Set(ref _note, value ?? ""))
            {
                _noteDirty = true;
                RaisePropertyChanged(nameof(ShowNote));
                // After the call has ended no more ticks save the note, so each edit is written at
                // once.
                if (IsEnded)
                {
                    FlushNote();
                }
            }
        }
    }

    private string _note = "";

    /// <summary>True once a note can be attached: while the call is up, or after it ended.</summary>
    public bool CanNote => IsConnected || IsEnded;

    /// <summary>Writes a pending note edit back to the call in the background.</summary>
    private void FlushNote()
    {
        if (!_noteDirty)
        {
            return;
        }

        // The flag is cleared before the save starts, so a later edit marks the note dirty again
        // and is saved by the next flush.
        _noteDirty = false;
        // The current text is copied so the background save writes this value even if the user
        // keeps typing.
        var note = _note;
        Task.Run(() => _manager.SaveNote(Call, note));
    }

    public string ReceivedAtText { get; }

    public AsyncCommand AnswerCommand { get; }
    public AsyncCommand RejectCommand { get; }
    public AsyncCommand HoldCommand { get; }
    public AsyncCommand ResumeCommand { get; }
    public AsyncCommand HangupCommand { get; }
    public AsyncCommand AnswerAndHoldCommand { get; }
    public AsyncCommand ToggleHoldCommand { get; }
    public string HoldLabel => IsHeld ? "Reprendre" : "Attente";

    public RelayCommand ToggleAudioCommand { get; }
    public RelayCommand ToggleNoteCommand { get; }

    /// <summary>Whether the microphone and speaker levels are shown over the tile.</summary>
    public bool IsAudioOpen
    {
        get => _isAudioOpen;
        set
        {
            if (Set(ref _isAudioOpen, value))
            {
                RaisePropertyChanged(nameof(ShowAudio));
            }
        }
    }

    /// <summary>
    /// The user's choice is kept while the call is not connected, and the panel comes back when it
    /// reconnects.
    /// </summary>
    public bool ShowAudio => _isAudioOpen && IsConnected;

    /// <summary>Whether the note area is expanded for editing.</summary>
    public bool IsNoteOpen
    {
        get => _isNoteOpen;
        set
        {
            if (Set(ref _isNoteOpen, value))
            {
                RaisePropertyChanged(nameof(ShowNote));
            }
        }
    }

    /// <summary>
    /// An existing note stays visible after the area is closed; an empty note shows only while the
    /// area is open.
    /// </summary>
    public bool ShowNote => CanNote && (_isNoteOpen || _note.Length > 0);

    /// <summary>Short status label in the tile header.</summary>
    public string HeaderText => Call.State switch
    {
        CallState.Incoming => "APPEL ENTRANT",
        CallState.Answering => Call.IsVoicemail ? "RÉPONDEUR…" : "CONNEXION…",
        CallState.Dialing => Call.IsRemoteRinging ? "ÇA SONNE…" : "APPEL SORTANT…",
        CallState.Active => Call.IsClosedAnnouncement ? "BUREAUX FERMÉS"
            : (Call.IsVoicemail ? "RÉPONDEUR" : (Call.IsInConference ? "CONFÉRENCE À 3" : "APPEL EN COURS")),
        CallState.Held => "EN ATTENTE",
        _ => "APPEL TERMINÉ"
    };

    /// <summary>Secondary detail line shown under the headline when there is something to say.</summary>
    public string DetailText => Call.State switch
    {
        CallState.Active => Call.IsVoicemail
            ? (Call.IsClosedAnnouncement, Call.IsRecording) switch
            {
                (true, _) => "Bureaux fermés : message de fermeture en cours de diffusion",
                (_, false) => "Le répondeur a pris l'appel : annonce en cours",
                _ => "L'appelant laisse un message"
            }
            : Call.IsOnRemoteHold ? "Votre correspondant vous a mis en attente"
            : Call.IsInConference ? "Conférence : vos deux correspondants et vous êtes dans la même conversation"
            : Call.IsMuted ? "Micro coupé : votre correspondant ne vous entend pas"
            : Call.IsRecording ? "Enregistrement en cours : la conversation est enregistrée sur cet ordinateur"
            : "",
        CallState.Held => "Votre correspondant entend la musique d'attente",
        CallState.Ended => StateText,
        _ => ""
    };

    public bool HasDetailText => DetailText.Length > 0;

    public Brush HeaderSoftBrush => (Call.State switch
    {
        CallState.Active => ActiveSoftBrush,
        CallState.Held => HeldSoftBrush,
        CallState.Ended => EndedSoftBrush,
        _ => IncomingSoftBrush
    })!;

    /// <summary>Call audio quality, 0 (unknown) to 4 (excellent); refreshed once per second.</summary>
    public int QualityLevel
    {
        get => _qualityLevel;
        private set
        {
            // Its dependent properties are raised only when the level changes, not on every tick.
            if (Set(ref _qualityLevel, value))
            {
                RaisePropertyChanged(nameof(QualityText));
                RaisePropertyChanged(nameof(HasQuality));
                RaisePropertyChanged(nameof(QualityBrush));
            }
        }
    }

    /// <summary>True while a quality measurement exists for the live call.</summary>
    public bool HasQuality => _qualityLevel > 0 && IsActive;

    public string QualityText => _qualityLevel switch
    {
        4 => "Qualité : excellente",
        3 => "Qualité : bonne",
        2 => "Qualité : moyenne",
        1 => "Qualité : mauvaise",
        _ => ""
    };

    /// <summary>
    /// Level 0 also maps to red, but HasQuality hides the indicator at 0.
    /// </summary>
    public Brush QualityBrush => _qualityLevel switch
    {
        4 or 3 => ActiveBrush,
        2 => HeldBrush,
        _ => BadBrush
    };

    public AsyncCommand ToggleMuteCommand { get; }
    public bool IsMuted => Call.IsMuted;
    public string MuteLabel => Call.IsMuted ? "Réactiver le micro" : "Muet";

    public RelayCommand ToggleKeypadCommand { get; }
    public RelayCommand DtmfCommand { get; }
    public RelayCommand TransferCommand { get; }

    /// <summary>Raised on the UI thread when the user picks the "Transférer" tile action.</summary>
    public event Action<CallViewModel>? TransferRequested;

    /// <summary>Whether the numeric keypad is shown over the tile.</summary>
    public bool IsKeypadOpen
    {
        get => _isKeypadOpen;
        set
        {
            if (Set(ref _isKeypadOpen, value))
            {
                RaisePropertyChanged(nameof(ShowKeypad));
            }
        }
    }

    public bool ShowKeypad => _isKeypadOpen && IsActive;

    /// <summary>Digits sent so far during this call, oldest first, e.g. "#123".</summary>
    private string _dtmfDigits = "";

    public string DtmfDigits
    {
        get => _dtmfDigits;
        private set
        {
            if (Set(ref _dtmfDigits, value))
            {
                RaisePropertyChanged(nameof(HasDtmfDigits));
            }
        }
    }

    public bool HasDtmfDigits => _dtmfDigits.Length > 0;

    public bool IsIncoming => Call.State == CallState.Incoming;
    public bool IsActive => Call.State == CallState.Active;
    public bool IsHeld => Call.State == CallState.Held;
    public bool IsEnded => Call.State == CallState.Ended;
    /// <summary>True while the call is up, either in conversation or on hold.</summary>
    public bool IsConnected => Call.State is CallState.Active or CallState.Held;
    public bool IsDialing => Call.State == CallState.Dialing;

    /// <summary>True when a hang-up / reject action applies to this call.</summary>
    public bool CanHangup => IsConnected || IsDialing;

    /// <summary>
    /// For Ended, the outcome picks the text; a voicemail counts as a message left only when a
    /// recording path exists.
    /// </summary>
    public string StateText => Call.State switch
    {
        CallState.Incoming => "Appel entrant",
        CallState.Answering => "Connexion…",
        CallState.Dialing => Call.IsRemoteRinging ? "Ça sonne…" : "Appel en cours…",
        CallState.Active => Call.IsOnRemoteHold ? "En communication (mis en attente par le correspondant)"
            : Call.IsMuted ? "En communication (micro coupé)"
            : "En communication",
        CallState.Held => "En attente",
        _ => Call.Outcome switch
        {
            CallOutcome.Missed => "Terminé (manqué)",
            CallOutcome.Voicemail => Call.IsClosedAnnouncement ? "Terminé (message de fermeture diffusé)"
                : (Call.RecordingPath is null ? "Terminé (répondeur, pas de message)" : "Terminé (message sur le répondeur)"),
            CallOutcome.Rejected => "Terminé (refusé)",
            CallOutcome.NotConnected => "Terminé (" + (string.IsNullOrEmpty(Call.FailureReason) ? "non abouti" : Call.FailureReason) + ")",
            _ => "Terminé"
        }
    };

    public Brush StateBrush => (Call.State switch
    {
        CallState.Incoming or CallState.Answering or CallState.Dialing => IncomingBrush,
        CallState.Active => ActiveBrush,
        CallState.Held => HeldBrush,
        _ => EndedBrush
    })!;

    private string _durationText = "00:00:00";
    public string DurationText { get => _durationText; private set => Set(ref _durationText, value); }

    /// <summary>Called when the call's logical state changed.</summary>
    public void Refresh()
    {
        // Tick runs first so the duration and quality are current before every property is raised
        // again.
        Tick();
        // Tick has already flushed, so this second call saves nothing more unless the note changed
        // in between.
        FlushNote();
        RaiseAllChanged();
    }

    /// <summary>Once per second tick, also called on every state change.</summary>
    public void Tick()
    {
        FlushNote();
        // Quality is measured only for an Active call with audio; any other state resets it to 0,
        // which hides the indicator.
        QualityLevel = Call.State == CallState.Active && Call.Audio != null ? Call.Audio.GetQualityLevel() : 0;
        // A call never answered shows 00:00:00, even while it rings or after it ends.
        if (Call.AnsweredAt is not { } answered)
        {
            DurationText = "00:00:00";
            return;
        }

        // An ended call freezes its counter at the moment it closed.
        var elapsed = (Call.EndedAt ?? DateTimeOffset.Now) - answered;
        // The clock may lag the recorded answer time, so a negative duration is shown as zero.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Total hours are not capped at 24: 25 h 3 min 7 s shows "25:03:07".
        DurationText = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // A frozen brush cannot change and can be used from threads other than the one that made
        // it.
        brush.Freeze();
        return brush;
    }
}
