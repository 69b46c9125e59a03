using System.Collections.Concurrent;
using TelephoneSip.Audio;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using TelephoneSip.Sip;
using TelephoneSip.Sms;

namespace TelephoneSip.Calls;

/// <summary>
/// coordonne les appels : sérialise leurs commandes dans l'ordre d'arrivée, fait tourner les
/// transitions, journalise chaque changement d'état et écrit l'historique.
/// Les handlers SIP ne font que poser des événements : rien d'audio ni de bloquant ne tourne ici.
/// </summary>
public sealed class CallManager
{
    /// <summary>
    /// Log category shared by every entry this class writes.
    /// </summary>
    private const string Category = "Appels";

    /// <summary>
    /// Après un refus, l'opérateur présente parfois aussitôt le même appel une seconde fois. Sous ce
    /// délai, un appel qui repointe juste après un refus est ce résidu : on le fait sonner en silence
    /// jusqu'à ce qu'il se termine, sans nouvelle notification ni remontée au standard. Au-delà, il
    /// peut s'agir d'un véritable nouvel appel de la même personne : il est traité normalement.
    /// </summary>
    private static readonly TimeSpan RepresentationWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Borne de la sonnerie muette : si l'appelant ni l'opérateur ne raccrochent (flux mort), on
    /// finit quand même par libérer ressources et compteurs. Un abandon normal ne prend que quelques
    /// secondes ; ce n'est qu'un garde-fou.
    /// </summary>
    private static readonly TimeSpan SilentRingLimit = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Single gate (count 1) that serialises every state-changing command. Methods that take it
    /// must not call another public method that takes it, or they deadlock; the *Core helpers exist
    /// for that reason.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Protects _calls only. It is held briefly and never across an await.
    /// </summary>
    private readonly object _listLock = new();
    private readonly List<Call> _calls = new();
    /// <summary>
    /// Appels qu'on a refusés récemment (clé normalisée du numéro -> instant), examinés pendant
    /// <see cref="RepresentationWindow"/> : l'opérateur représente souvent aussitôt un appel après
    /// le dernier refus. Accédé sous verrou, jamais sur le chemin audio.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _recentRejections = new();
    private readonly CallHistoryRepository _history;
    /// <summary>
    /// The bool passed is whether secure media is wanted: true for outgoing calls, the leg's offer
    /// for incoming ones.
    /// </summary>
    private readonly Func<bool, CallAudio> _audioFactory;
    /// <summary>
    /// Returns null when the line is not connected, which DialAsync turns into a user message.
    /// </summary>
    private readonly Func<string, string?, SipCallLeg?> _outgoingLegFactory;
    /// <summary>
    /// Returns null when the number or line cannot be turned into a SIP URI. Forwarding then falls
    /// back to normal ringing, and transfers are refused.
    /// </summary>
    private readonly Func<string, string?, string?> _numberUriBuilder;
    private readonly FileLog _log;
    /// <summary>
    /// The three conference fields are set and cleared together, in StartConferenceAsync and
    /// StopConferenceCoreAsync only.
    /// </summary>
    private ConferenceBridge? _conference;
    private Call? _conferenceA;
    private Call? _conferenceB;
    /// <summary>
    /// Mode de refus des appels entrants transmis à la jambe SIP lors d'un refus par l'utilisateur.
    /// </summary>
    public bool RejectWithDecline { get; set; } = true;

    public LinePolicy MainPolicy { get; } = new();
    /// <summary>
    /// Per-line overrides; a line with no entry uses MainPolicy. The dictionary is also its own
    /// lock.
    /// </summary>
    private readonly Dictionary<string, LinePolicy> _linePolicies = new();

    public string RecordingsDirectory { get; set; } = ""; // vide : dossier par défaut du poste
    /// <summary>
    /// Contenu d'une annonce de mise en attente par ligne (clé = Id de la ligne, fichier
    /// hold-message.wav). Une entrée par ligne du dictionnaire : cette classe ne connaît pas les
    /// lignes elles-mêmes. Une ligne absente garde l'annonce par défaut du poste.
    /// </summary>
    public ConcurrentDictionary<string, short[]> HoldMessages { get; } = new();
    /// <summary>Annonces de transfert, même principe que <see cref="HoldMessages"/>.</summary>
    public ConcurrentDictionary<string, short[]> TransferMessages { get; } = new();
    /// <summary>
    /// VoicemailMaxSeconds is clamped to at least 10 s where it is used.
    /// </summary>
    public int VoicemailMaxSeconds { get; set; } = 120;
    /// <summary>
    /// Returns (capture, playback) device indices; -1 is the default passed before any resolver is
    /// set.
    /// </summary>
    public Func<(int capture, int playback)> AudioDeviceResolver { get; set; } = () => (AudioDevices.DefaultIndex, AudioDevices.DefaultIndex);
    /// <summary>
    /// Filtre Ne pas déranger d'un correspondant isolé : renvoie true s'il a le droit de sonner
    /// malgré le mode (contacts prioritaires). Ne s'applique qu'à la politique principale.
    /// Null : aucun filtre.
    /// </summary>
    public Func<string, bool>? DoNotDisturbException { get; set; }

    public CallManager(
        CallHistoryRepository history,
        Func<bool, CallAudio> audioFactory,
        Func<string, string?, SipCallLeg?> outgoingLegFactory,
        Func<string, string?, string?> numberUriBuilder,
        FileLog log)
    {
        _history = history;
        _audioFactory = audioFactory;
        _outgoingLegFactory = outgoingLegFactory;
        _numberUriBuilder = numberUriBuilder;
        _log = log;
    }

    /// <summary>
    /// A null policy removes the override so the line falls back to MainPolicy.
    /// </summary>
    public void SetLinePolicy(string lineId, LinePolicy? policy)
    {
        lock (_linePolicies)
        {
            if (policy is null)
                _linePolicies.Remove(lineId);
            else
                _linePolicies[lineId] = policy;
        }
    }

    /// <summary>
    /// Un statut (fermeture, Ne pas déranger) vient d'être appliqué à cette ligne : les appels qui
    /// sonnent encore dessus passent au message de fermeture, au répondeur, ou sont refusés, comme
    /// s'ils venaient d'arriver. Ne fait que lancer les tâches correspondantes.
    /// </summary>
    public void ApplyStatusToRingingCalls(string? lineId)
    {
        // The line's policy is compared by reference, so calls on any line that shares the same
        // LinePolicy object are affected. A null lineId selects MainPolicy and every line without
        // an override.
        var policy = PolicyFor(lineId);
        foreach (var call in Snapshot())
        {
            // Only calls still ringing and not already given to voicemail are changed; answered or
            // held calls keep going.
            if (call.State != CallState.Incoming || call.IsVoicemail || PolicyFor(call.LineId) != policy)
                continue;

            // Closed takes priority over do-not-disturb, as it does on arrival in OnIncomingCall.
            if (policy.Closed && VoicemailAllowed)
            {
                _log.Info(Category, $"{call.CallerNumber} : bureaux fermés pendant la sonnerie, message de fermeture.");
                call.IsClosedAnnouncement = true;
                call.SmsReason = SmsTrigger.Closed;
                // Runs on a separate task because AnswerWithVoicemailAsync takes _gate. The setter
                // that calls this method may run on any thread and must not block on it.
                _ = Task.Run(() => AnswerWithVoicemailAsync(call));
            }
            else if (policy.DoNotDisturb && VoicemailTakesDoNotDisturb(policy))
            {
                call.SmsReason = SmsTrigger.DoNotDisturb;
                _log.Info(Category, $"{call.CallerNumber} : Ne pas déranger pendant la sonnerie, le répondeur prend l'appel.");
                _ = Task.Run(() => AnswerWithVoicemailAsync(call));
            }
            else if (policy.DoNotDisturb || policy.Closed)
            {
                _log.Info(Category, $"{call.CallerNumber} : statut changé pendant la sonnerie, appel refusé.");
                call.SmsReason = policy.Closed ? SmsTrigger.Closed : SmsTrigger.DoNotDisturb;
                _ = Task.Run(() => RejectAsync(call));
            }
        }
    }

    /// <summary>
    /// Note that DoNotDisturbException is only applied when this returns MainPolicy.
    /// </summary>
    public LinePolicy PolicyFor(string? lineId)
    {
        if (lineId is not null)
            lock (_linePolicies)
                if (_linePolicies.TryGetValue(lineId, out var policy)) return policy;
        return MainPolicy;
    }
    public DtmfMode DtmfMode { get; set; }

    public bool DoNotDisturb
    {
        get => MainPolicy.DoNotDisturb;
        set
        {
            MainPolicy.DoNotDisturb = value;
            // Only switching the mode on reaches calls already ringing; switching it off leaves
            // them as they are.
            if (value) ApplyStatusToRingingCalls(null);
        }
    }

    public string? ForwardTo
    {
        get => MainPolicy.ForwardTo;
        set => MainPolicy.ForwardTo = value;
    }

    public bool RecordingAllowed { get; set; } = false;
    public Func<Task<bool>>? RecordingQuota { get; set; }
    public event Action? RecordingQuotaExceeded;
    public bool RecordAllCalls { get; set; } = false;
    public event Action? RecordingLocked;
    /// <summary>
    /// Un enregistrement n'a pas pu être démarré (disque inaccessible, périphérique absent,
    /// droits insuffisants). Remontée à l'utilisateur depuis le standard ; le détail est
    /// journalisé ici avant l'événement.
    /// </summary>
    public event Action<string, string>? RecordingFailed;
    /// <summary>
    /// L'enregistrement a abouti mais dans un dossier de secours : le dossier choisi était
    /// inaccessible, le message demande un geste (vérifier le dossier, carte SD, droits).
    /// </summary>
    public event Action<string, string>? RecordingRedirected;

    public bool VoicemailEnabled
    {
        get => MainPolicy.VoicemailEnabled;
        set => MainPolicy.VoicemailEnabled = value;
    }
    public bool ClosedTakesMessage
    {
        get => MainPolicy.ClosedTakesMessage;
        set => MainPolicy.ClosedTakesMessage = value;
    }
    /// <summary>
    /// Droit d'usage du répondeur et du message de fermeture : sans lui, ni l'un ni l'autre ne
    /// prend l'appel.
    /// </summary>
    public bool VoicemailAllowed { get; set; } = false;
    public int VoicemailDelaySeconds
    {
        get => MainPolicy.VoicemailDelaySeconds;
        set => MainPolicy.VoicemailDelaySeconds = value;
    }
    public bool VoicemailOnDoNotDisturb
    {
        get => MainPolicy.VoicemailOnDoNotDisturb;
        set => MainPolicy.VoicemailOnDoNotDisturb = value;
    }
    public bool Closed
    {
        get => MainPolicy.Closed;
        set
        {
            MainPolicy.Closed = value;
            // Same rule as DoNotDisturb: only closing affects ringing calls.
            if (value) ApplyStatusToRingingCalls(null);
        }
    }
    public short[]? VoicemailGreeting
    {
        get => MainPolicy.VoicemailGreeting;
        set => MainPolicy.VoicemailGreeting = value;
    }
    public short[]? ClosedGreeting
    {
        get => MainPolicy.ClosedGreeting;
        set => MainPolicy.ClosedGreeting = value;
    }
    /// <summary>Vacances : variante planifiée de la fermeture, annonce dédiée prioritaire.</summary>
    public bool Vacation
    {
        get => MainPolicy.Vacation;
        set => MainPolicy.Vacation = value;
    }
    public short[]? VacationGreeting
    {
        get => MainPolicy.VacationGreeting;
        set => MainPolicy.VacationGreeting = value;
    }
    /// <summary>Annonce de mise en attente par défaut, quand la ligne n'en a pas dans HoldMessages.</summary>
    public short[]? HoldMessage { get; set; }
    public short[]? TransferMessage { get; set; }
    /// <summary>Annonce jouée à la reprise d'un appel laissé en attente.</summary>
    public short[]? TakeBackMessage { get; set; }

    /// <summary>
    /// Garde-fou des transferts : renvoie le message d'erreur visible si les transferts sont
    /// coupés pour la ligne, null sinon. Consultée avant chaque transfert. Null = aucun contrôle.
    /// </summary>
    public Func<string, string?>? TransferGuard { get; set; }

    /// <summary>
    /// Joue une annonce à l'appelant (mise en attente, reprise, transfert) sans passer par les
    /// enregistrements ni l'historique. Sans annonce pour cette ligne, ne fait rien.
    /// </summary>
    private async Task PlayToCallerAsync(Call call, short[]? message, string what)
    {
        // Plays nothing unless the call is active with live audio. A held, ringing or voicemail
        // call gets no announcement, and a null message is the "no announcement" case.
        if (message is null || call.State != CallState.Active || call.IsVoicemail || call.Audio is null) return;
        try
        {
            await call.Audio.PlayAsync(message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed announcement is logged only; the hold or transfer that follows still goes
            // ahead.
            _log.Warn(Category, $"Message « {what} » non joué.", ex);
        }
    }
    public string VoicemailDirectory
    {
        get => MainPolicy.VoicemailDirectory;
        set => MainPolicy.VoicemailDirectory = value;
    }
    public bool ConferenceAllowed { get; set; } = false;
    public event Action? ConferenceLocked;

    /// <summary>
    /// La conférence à trois exige deux appels réels, l'un actif et l'autre en attente (règle du
    /// brief). Méthode pure, lisible sans SIP : l'interface s'en sert pour activer la barre.
    /// </summary>
    public bool CanStartConference(Call call)
    {
        // One conference at a time: the bridge fields hold a single pair.
        if (_conference is not null) return false;
        if (call.State != CallState.Active || call.IsVoicemail) return false;
        return Snapshot().Exists(other =>
            !ReferenceEquals(other, call) && other.State == CallState.Held && !other.IsVoicemail);
    }

    /// <summary>
    /// Fusionne l'appel actif et l'appel en attente en conférence à trois (mixage logiciel côté du
    /// poste, voir <see cref="ConferenceBridge"/>). Le chemin audio RTP reste intouché.
    /// </summary>
    public async Task StartConferenceAsync(Call active)
    {
        // Checked before the gate, so a locked feature never waits behind other commands.
        if (!ConferenceAllowed) { ConferenceLocked?.Invoke(); return; }
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var held = Snapshot().Find(other =>
                !ReferenceEquals(other, active) && other.State == CallState.Held && !other.IsVoicemail);
            // Rechecked under the gate because the snapshot taken before waiting may be out of
            // date.
            if (_conference is not null || active.State != CallState.Active || held is null
                || active.Audio is null || held.Audio is null) return;

            // The state machine moves first; if it refuses, no audio or SIP resume is attempted.
            if (!Fire(held, CallTrigger.Resume)) return;
            // Seul l'appel qui prend le relais (l'attente) est repris : le correspondant actif ne
            // tombe jamais, donc son flux RTP bascule en continu vers le mixage du pont.
            await held.Audio.ResumeAsync().ConfigureAwait(false);
            held.Leg.Resume();

            // Device indices are resolved at start time, so a device change in settings applies to
            // the next conference.
            var (capture, playback) = AudioDeviceResolver();
            var bridge = new ConferenceBridge(active.Audio, held.Audio, capture, playback);
            await bridge.StartAsync().ConfigureAwait(false);
            // The bridge is stored only after StartAsync succeeds. On failure the catch calls
            // StopConferenceCoreAsync, which finds nothing to stop but still clears the flags.
            _conference = bridge;
            _conferenceA = active;
            _conferenceB = held;
            active.IsInConference = true;
            held.IsInConference = true;
            _log.Info(Category, $"Conférence à trois : {active.CallerNumber} et {held.CallerNumber}.");
            RaiseChanged(active);
            RaiseChanged(held);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Conférence impossible.", ex);
            UserError?.Invoke("Conférence impossible : " + ex.Message);
            // The held call was already resumed at this point and stays active next to the other
            // one; nothing puts it back on hold here.
            await StopConferenceCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Termine la conférence : l'un des deux correspondants raccroche pendant qu'elle tourne.
    /// <paramref name="keep"/> est l'appel qu'on raccroche, l'autre est remis en attente.
    /// </summary>
    public async Task EndConferenceAsync(Call keep)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Finds the partner of keep in the pair; null if keep is not in the current
            // conference.
            var other = ReferenceEquals(keep, _conferenceA) ? _conferenceB
                      : ReferenceEquals(keep, _conferenceB) ? _conferenceA : null;
            await StopConferenceCoreAsync().ConfigureAwait(false);
            // The partner is put back on hold only if still active, so it is not left talking
            // alone through a stopped bridge.
            if (other is not null && other.State == CallState.Active)
                await HoldCoreAsync(other).ConfigureAwait(false);
            RaiseChanged(keep);
            if (other is not null) RaiseChanged(other);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopConferenceCoreAsync()
    {
        // Fields are copied and cleared before the await on StopAsync, so a second caller (Finish,
        // HoldCoreAsync) sees no conference and does nothing.
        var bridge = _conference;
        var a = _conferenceA;
        var b = _conferenceB;
        _conference = null;
        _conferenceA = null;
        _conferenceB = null;
        if (a is not null) a.IsInConference = false;
        if (b is not null) b.IsInConference = false;
        if (bridge is not null)
        {
            _log.Info(Category, "Fin de la conférence à trois.");
            await bridge.StopAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Voicemail needs both the line setting and the VoicemailAllowed right.
    /// </summary>
    private bool VoicemailActive(LinePolicy policy) => policy.VoicemailEnabled && VoicemailAllowed;
    private bool VoicemailTakesDoNotDisturb(LinePolicy policy) =>
        VoicemailActive(policy) && policy.VoicemailOnDoNotDisturb;

    /// <summary>Levées dès qu'un journal d'appels a été écrit : les vues doivent se rafraîchir seules.</summary>
    public event Action? HistoryChanged;
    public event Action<Call>? CallAdded;
    public event Action<Call>? CallChanged;
    public event Action<string>? UserError;

    /// <summary>
    /// Déclenchement d'un SMS automatique (appel refusé ou sans réponse). Argumenté :
    /// le numéro et la ligne sont déjà connus au moment du déclenchement, et l'identifiant
    /// historique permet de nourrir la file hors ligne sans relire la base.
    /// </summary>
    public event Action<SmsTrigger, string, string, long>? SmsTriggered;

    /// <summary>
    /// The handler is copied first so an unsubscribe between the null check and the call cannot
    /// cause a null reference. It runs on a separate task through TryRun, so a slow or failing SMS
    /// never holds up the caller or the gate.
    /// </summary>
    private void RaiseSms(SmsTrigger trigger, string number, string? lineId, long historyId)
    {
        var handler = SmsTriggered;
        if (handler is not null)
            _ = Task.Run(() => TryRun(() => handler(trigger, number, lineId, historyId), "SMS automatique"));
    }

    /// <summary>
    /// Garde du poste unique : renvoie un message si l'autre appareil du compte est déjà en
    /// conversation, null sinon. Consultée avant un appel sortant ou un décroché, quand aucune
    /// conversation n'est en cours sur ce poste.
    /// </summary>
    public Func<Task<string?>>? SeatGuard { get; set; }

    /// <summary>
    /// Appel entrant alors que l'autre poste du compte est peut-être en conversation : renvoie un
    /// message si c'est le cas (l'appel est alors refusé sans sonner), null sinon (l'appel sonne
    /// normalement). Appelée depuis une tâche à part, jamais sur le fil d'événements SIP.
    /// </summary>
    public Func<Task<string?>>? SeatBusyCheck { get; set; }

    public bool HasConversationInProgress => HasConversation(null);

    /// <summary>
    /// Voicemail calls never count as a conversation, and neither do ringing calls.
    /// </summary>
    private bool HasConversation(Call? except)
        => Snapshot().Exists(c => !ReferenceEquals(c, except)
            && !c.IsVoicemail
            && (c.State == CallState.Active || c.State == CallState.Held
                || c.State == CallState.Dialing || c.State == CallState.Answering));

    public List<Call> Snapshot()
    {
        // Returns a copy so callers can loop over it while calls are added or removed.
        lock (_listLock) return new List<Call>(_calls);
    }

    public int LiveCount
    {
        get { lock (_listLock) return _calls.Count; }
    }

    public void OnIncomingCall(SipCallLeg leg)
    {
        // The key is the normalised caller number. An empty key (no usable number) is never
        // remembered or matched.
        var callerKey = PhoneNumberFormatter.ToKey(leg.CallerNumber);
        // Checked before forwarding, blocking and policy, so a call presented again right after a
        // refusal is never forwarded or refused a second time.
        if (WasJustRejected(callerKey))
        {
            // Représentation bénigne : l'opérateur présente à nouveau l'appel juste après notre
            // refus. On fait sonner ce nouvel appel en silence.
            _log.Info(Category, $"{leg.CallerNumber} : appel représenté par l'opérateur juste après un refus, laissé sonner sans notification.");
            RingSilently(leg, callerKey);
            return;
        }

        var policy = PolicyFor(leg.LineId);
        var forwardTo = policy.ForwardTo;
        // Blocked numbers are never forwarded; they fall through to the refusal below.
        if (forwardTo is not null && !BlockList.IsBlocked(leg.CallerNumber))
        {
            // Renvoi d'appel : l'appel est transmis tel quel au numéro voulu, avant toute décision
            // liée à la politique d'accueil. Un numéro illisible laisse l'appel sonner normalement.
            var uri = _numberUriBuilder(forwardTo, leg.LineId);
            if (uri is not null)
            {
                var forwardText = PhoneNumberFormatter.Format(forwardTo);
                _log.Info(Category, $"{leg.CallerNumber} : appel renvoyé vers {forwardText}.");
                var at = DateTimeOffset.Now;
                // Forwarded calls never enter the live list. Their history row is written and
                // closed with 0 s and "renvoye" in one step.
                TryRun(() =>
                {
                    var id = _history.InsertIncoming(leg.SipCallId, leg.CallerNumber, leg.CallerName,
                        leg.CalledNumber, at, LineLabelOf(leg));
                    _history.UpdateNotes(id, "Renvoyé vers " + forwardText);
                    _history.Close(id, at, 0, "renvoye");
                }, "historique (renvoi)");
                TryRun(() => leg.Redirect(uri), "renvoi d'appel");
                // Disposed 5 s later so the redirect response can still go out on the leg.
                _ = Task.Delay(5000).ContinueWith(_ => TryRun(() => leg.Dispose(), "libération SIP"));
                HistoryChanged?.Invoke();
                return;
            }
        }

        var blocked = BlockList.IsBlocked(leg.CallerNumber);
        // The priority-contact exception only applies to MainPolicy. A line with its own policy
        // refuses or diverts every caller while its mode is on.
        var doNotDisturb = policy.DoNotDisturb
            && (policy != MainPolicy || DoNotDisturbException?.Invoke(leg.CallerNumber) != true);
        if (policy.DoNotDisturb && !doNotDisturb)
            _log.Info(Category, $"{leg.CallerNumber} : contact prioritaire, l'appel sonne malgré le mode Focus.");
        // Voicemail never takes a blocked caller, for do-not-disturb or for closure.
        var openToVoicemail = !blocked && doNotDisturb && VoicemailTakesDoNotDisturb(policy);
        var openClosedToVoicemail = !blocked && policy.Closed && VoicemailAllowed;
        // A call passes only if each active status (do-not-disturb, closed) has voicemail to take
        // it. For example, closed with voicemail allowed but do-not-disturb on and no voicemail on
        // do-not-disturb is refused.
        if (blocked || !((!doNotDisturb || openToVoicemail) && (!policy.Closed || openClosedToVoicemail)))
        {
            // Blocked wins over closed, which wins over do-not-disturb, in the notes and the log.
            var reason = blocked ? "Numéro bloqué" :
                         policy.Closed ? "Bureaux fermés" : "Ne pas déranger";
            _log.Info(Category, $"{leg.CallerNumber} : appel refusé ({reason.ToLowerInvariant()}).");
            var now = DateTimeOffset.Now;
            // Stays 0 if the history write fails; the SMS then carries 0 as its history id.
            long rejectedId = 0;
            TryRun(() =>
            {
                var id = _history.InsertIncoming(leg.SipCallId, leg.CallerNumber, leg.CallerName,
                    leg.CalledNumber, now, LineLabelOf(leg));
                rejectedId = id;
                _history.UpdateNotes(id, reason);
                // Blocked calls are logged as "refuse", the others as "manque".
                _history.Close(id, now, 0, blocked ? "refuse" : "manque");
            }, $"historique ({reason.ToLowerInvariant()})");
            if (!blocked)
                // Ne pas déranger ou fermeture, selon la raison ci-dessus.
                RaiseSms(policy.Closed ? SmsTrigger.Closed : SmsTrigger.DoNotDisturb, leg.CallerNumber, leg.LineId, rejectedId);
            // The leg's Reject receives blocked as its only argument, while user rejects pass
            // RejectWithDecline.
            TryRun(() => leg.Reject(blocked), $"refus ({reason.ToLowerInvariant()})");
            // A refusal by policy is remembered too, so the operator presenting the same call
            // again within 5 s rings silently.
            RememberRejection(callerKey);
            _ = Task.Delay(5000).ContinueWith(_ => TryRun(() => leg.Dispose(), "libération SIP"));
            HistoryChanged?.Invoke();
            return;
        }

        // SmsReason is set here so Finish sends the closed or do-not-disturb SMS even if the
        // caller hangs up before voicemail answers.
        var call = new Call(leg) { IsVoicemail = openToVoicemail || openClosedToVoicemail,
            IsClosedAnnouncement = openClosedToVoicemail, SmsReason = openClosedToVoicemail ? SmsTrigger.Closed : openToVoicemail ? SmsTrigger.DoNotDisturb : null };
        try
        {
            // A failed history write leaves HistoryId at its default; later updates go through
            // TryRun and only log.
            call.HistoryId = _history.InsertIncoming(leg.SipCallId, call.CallerNumber, call.CallerName,
                call.CalledNumber, call.StartedAt, call.LineLabel);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Écriture de l'historique impossible.", ex);
        }

        // Handlers are attached before the call is added to the list; the cancellation check below
        // covers an end that happened before this point.
        leg.RemoteCancelled += () => OnRemoteEnded(call, CallTrigger.RemoteCancel);
        leg.RemoteHungUp += () => OnRemoteEnded(call, CallTrigger.RemoteHangup);
        leg.RemoteHoldChanged += held =>
        {
            call.IsOnRemoteHold = held;
            RaiseChanged(call);
        };

        lock (_listLock) _calls.Add(call);
        CallAdded?.Invoke(call);

        // The caller may have hung up while this method ran; the call then ends as missed and gets
        // its SMS.
        if (leg.IsCancelledByCaller)
        {
            OnRemoteEnded(call, CallTrigger.RemoteCancel);
            return;
        }

        // Poste unique : si le second appareil du compte est déjà en conversation, l'appel est
        // refusé sans sonner ; la vérification tourne hors du fil d'événements SIP.
        if (SeatBusyCheck is not null && !doNotDisturb && !(policy.Closed && openClosedToVoicemail)
            && !HasConversation(call))
        {
            _ = Task.Run(() => RejectIfSeatBusyAsync(call));
        }

        if (doNotDisturb || (policy.Closed && openClosedToVoicemail))
        {
            _log.Info(Category, $"{leg.CallerNumber} : {(openClosedToVoicemail ? "bureaux fermés, message de fermeture." : "Ne pas déranger, le répondeur prend l'appel.")}");
            _ = Task.Run(() => AnswerWithVoicemailAsync(call));
            return;
        }

        if (VoicemailActive(policy))
        {
            // The ring delay is at least 3 s. For example, a setting of 0 or 2 still rings 3 s
            // before voicemail answers.
            var delay = Math.Max(3, policy.VoicemailDelaySeconds);
            _ = Task.Delay(TimeSpan.FromSeconds(delay)).ContinueWith(_ =>
            {
                // Read without the gate. AnswerWithVoicemailAsync checks the state again through
                // Fire under the gate, so a call answered in between is left alone.
                if (call.State == CallState.Incoming)
                {
                    _log.Info(Category, $"{leg.CallerNumber} : pas de réponse après {delay} s, le répondeur prend l'appel.");
                    _ = AnswerWithVoicemailAsync(call);
                }
            });
        }
    }

    /// <summary>
    /// Interroge l'annuaire hors du fil SIP et refuse l'appel si l'autre poste est en
    /// conversation. Un appel qui ne sonne plus (annulé, décroché) suit son cours.
    /// </summary>
    private async Task RejectIfSeatBusyAsync(Call call)
    {
        string? busyMessage;
        // A failing check is treated as "not busy": the call keeps ringing.
        try { busyMessage = await SeatBusyCheck!().ConfigureAwait(false); }
        catch (Exception ex)
        {
            _log.Warn(Category, "Vérification du poste impossible : l'appel sonne normalement.", ex);
            return;
        }
        if (busyMessage is null) return;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The state is checked again under the gate, because the call may have been answered
            // or cancelled during the lookup.
            if (call.State != CallState.Incoming || !Fire(call, CallTrigger.Reject)) return;
            _log.Info(Category, $"{call.CallerNumber} : refusé « occupé », le poste est en conversation sur un autre appareil.");
            // Counted as a user reject so the history shows "refuse". RejectedWhileBusy stays
            // false, so no busy SMS is sent.
            call.RejectedByUser = true;
            TryRun(() => _history.UpdateNotes(call.HistoryId, "Poste occupé sur un autre appareil"), "historique (poste occupé)");
            TryRun(() => call.Leg.Reject(false), "refus (poste occupé)");
            Finish(call);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string? LineLabelOf(SipCallLeg leg)
        => string.IsNullOrEmpty(leg.LineLabel) ? null : leg.LineLabel;

    private async Task AnswerWithVoicemailAsync(Call call)
    {
        // The policy is read before the gate so the announcement matches the status at the moment
        // of the decision.
        var policy = PolicyFor(call.LineId);
        await _gate.WaitAsync().ConfigureAwait(false);
        CallAudio audio;
        try
        {
            // L'appel est décroché comme par l'utilisateur, puis marqué comme pris par le répondeur.
            if (!Fire(call, CallTrigger.Answer)) return;
            call.IsVoicemail = true;
            RaiseChanged(call);

            try
            {
                audio = CallAudio.CreateVoicemail();
                call.Audio = audio;
            }
            catch (Exception ex)
            {
                _log.Error(Category, "Répondeur : ouverture du flux audio impossible.", ex);
                if (Fire(call, CallTrigger.AnswerFailed))
                {
                    TryRun(() => call.Leg.Reject(false), "refus après échec du répondeur");
                    Finish(call);
                }
                return;
            }

            var answered = false;
            try
            {
                answered = await call.Leg.AnswerAsync(audio).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Error(Category, "Répondeur : échec du décroché.", ex);
            }

            // answered with a refused transition means the call ended (cancel, hangup) while
            // AnswerAsync ran, so the late answer is hung up.
            if (answered && Fire(call, CallTrigger.AnswerSucceeded))
            {
                call.AnsweredAt = DateTimeOffset.Now;
                RaiseChanged(call);
            }
            else
            {
                if (answered)
                    TryRun(() => call.Leg.Hangup(), "raccroché après décroché tardif (répondeur)");
                // AnswerFailed is only sent from Answering, since the call may already have moved
                // on to an end state.
                if (call.State == CallState.Answering && Fire(call, CallTrigger.AnswerFailed))
                    Finish(call);
                return;
            }
        }
        finally
        {
            _gate.Release();
        }

        // The greeting and recording run after the gate is released, so hold, hangup and other
        // commands stay responsive during a message. Only HangupAsync takes the gate again.
        try
        {
            await Task.Delay(400).ConfigureAwait(false); // laisse au flux le temps de s'établir
            if (call.IsClosedAnnouncement)
            {
                // Vacation uses its own greeting, then the closed greeting, then the voicemail
                // greeting, then a beep.
                var closedAnnouncement = policy.Vacation ? policy.VacationGreeting ?? policy.ClosedGreeting : policy.ClosedGreeting;
                await audio.PlayAsync(closedAnnouncement ?? policy.VoicemailGreeting ?? CallRecorder.BuildBeep()).ConfigureAwait(false);
                await Task.Delay(600).ConfigureAwait(false);
                // The caller may hang up during the announcement; that ends the flow without a
                // hangup from here.
                if (call.State != CallState.Active) return;
                if (!policy.ClosedTakesMessage)
                {
                    _log.Info(Category, $"{call.CallerNumber} : message de fermeture diffusé, fin de l'appel.");
                    await HangupAsync(call).ConfigureAwait(false); return;
                }
                _log.Info(Category, $"{call.CallerNumber} : message de fermeture diffusé, puis répondeur.");
                // Cleared so the history status becomes "repondeur", not "ferme", once a message
                // is taken.
                call.IsClosedAnnouncement = false;
            }
            var greeting = policy.VoicemailGreeting ?? CallRecorder.BuildBeep();
            await audio.PlayAsync(greeting).ConfigureAwait(false);
            if (call.State != CallState.Active) return;

            var directory = string.IsNullOrWhiteSpace(policy.VoicemailDirectory)
                ? AppPaths.DefaultVoicemailDirectory : policy.VoicemailDirectory;
            // Only letters and digits are kept for the file name; a number with none becomes
            // "inconnu". For example, "+33 1 23" becomes "33123".
            var clean = new string(call.CallerNumber.Where(char.IsLetterOrDigit).ToArray());
            var fileName = $"{DateTimeOffset.Now:yyyy-MM-dd HH-mm-ss} message de {(clean.Length == 0 ? "inconnu" : clean)}.wav";
            var path = await StartRecordingFileAsync(audio, directory, fileName, AppPaths.FallbackVoicemailDirectory).ConfigureAwait(false);
            call.RecordingPath = path;
            _log.Info(Category, $"{call.CallerNumber} : répondeur, enregistrement du message ({path}).");

            // The message time limit is at least 10 s; the state is polled every 250 ms, so a
            // remote hangup ends the loop within that time.
            var limit = DateTime.UtcNow.AddSeconds(Math.Max(10, VoicemailMaxSeconds));
            while (call.State == CallState.Active && DateTime.UtcNow < limit)
                await Task.Delay(250).ConfigureAwait(false);
            if (call.State == CallState.Active)
            {
                _log.Info(Category, $"{call.CallerNumber} : durée maximale du message atteinte, fin de l'appel.");
                await HangupAsync(call).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Répondeur : déroulement interrompu.", ex);
            if (call.State == CallState.Active)
                await HangupAsync(call).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lance un appel sortant. Retourne null si l'appel est engagé, sinon un message d'erreur
    /// à montrer à l'utilisateur (ligne non connectée). Le cycle de vie du téléphone, lui, ne
    /// dépend pas de ce retour : il suit les réponses SIP.
    /// </summary>
    public async Task<string?> DialAsync(string dialNumber, string? lineId = null)
    {
        // The seat guard is only asked when nothing is in conversation on this device, so placing
        // a second call while one is held is never blocked.
        if (SeatGuard is not null && !HasConversation(null))
        {
            var seatMessage = await SeatGuard().ConfigureAwait(false);
            if (seatMessage is not null) return seatMessage;
        }
        await _gate.WaitAsync().ConfigureAwait(false);
        Call call;
        try
        {
            SipCallLeg leg;
            try
            {
                var outgoing = _outgoingLegFactory(dialNumber, lineId);
                if (outgoing is null)
                    return "La ligne n'est pas connectée : impossible d'appeler pour le moment.";
                leg = outgoing;
            }
            catch (Exception ex)
            {
                _log.Error(Category, "Préparation de l'appel sortant impossible.", ex);
                return "L'appel n'a pas pu être lancé : " + ex.Message;
            }

            call = new Call(leg);
            TryRun(() => call.HistoryId = _history.InsertOutgoing(call.CallerNumber, call.StartedAt, call.LineLabel),
                "historique (appel sortant)");

            leg.RemoteRinging += () =>
            {
                if (call.State == CallState.Dialing && !call.IsRemoteRinging)
                {
                    call.IsRemoteRinging = true;
                    RaiseChanged(call);
                }
            };
            leg.RemoteHungUp += () => OnRemoteEnded(call, CallTrigger.RemoteHangup);
            leg.RemoteHoldChanged += held =>
            {
                call.IsOnRemoteHold = held;
                RaiseChanged(call);
            };

            // The call is listed and shown before audio opens, so an audio failure below still
            // passes through Finish and gets its history row.
            lock (_listLock) _calls.Add(call);
            _log.Info(Category, $"{call.CallerNumber} : appel sortant lancé.");
            CallAdded?.Invoke(call);

            // Other active calls go on hold as soon as the dial starts; they are held again on
            // answer by the remote side.
            await HoldOthersAsync(call).ConfigureAwait(false);

            try { call.Audio = _audioFactory(true); WatchNoiseFilter(call); }
            catch (Exception ex)
            {
                _log.Error(Category, "Ouverture du micro ou du haut-parleur impossible.", ex);
                call.FailureReason = "audio indisponible";
                // Dialing to Ended through DialFailed, then Finish records "non_abouti".
                Fire(call, CallTrigger.DialFailed);
                Finish(call);
                return "Impossible d'ouvrir le micro ou le haut-parleur. Vérifiez les périphériques audio dans les Paramètres.";
            }
        }
        finally
        {
            _gate.Release();
        }

        // The SIP dial can last until the remote answers, so it runs outside the gate; _gate is
        // only taken again to apply the result.
        _ = Task.Run(() => CompleteDialAsync(call));
        return null;
    }

    private async Task CompleteDialAsync(Call call)
    {
        var answered = false;
        try
        {
            answered = await call.Leg.DialAsync(call.Audio!).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Échec de l'appel sortant.", ex);
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A false Fire with answered means the user cancelled during the dial.
            if (answered && Fire(call, CallTrigger.DialAnswered))
            {
                call.AnsweredAt = DateTimeOffset.Now;
                call.IsRemoteRinging = false;
                TryRun(() => _history.MarkAnswered(call.HistoryId, call.AnsweredAt.Value), "historique (réponse)");
                LogAudioLater(call, "après le décroché du correspondant");
                // Calls activated (answered or resumed) during the dial are put on hold again now
                // that this call is live.
                await HoldOthersAsync(call).ConfigureAwait(false);
                RaiseChanged(call);
                await AutoRecordAsync(call).ConfigureAwait(false);
                return;
            }
            if (answered)
            {
                // Décroché arrivé juste après une annulation : on libère ce côté sans toucher à l'état.
                TryRun(() => call.Leg.Hangup(), "raccroché après annulation tardive");
            }
            else if (Fire(call, CallTrigger.DialFailed))
            {
                // FailureReason is set after Fire, so a cancel by the user keeps "annulé" from
                // HangupCore.
                call.FailureReason = call.Leg.FailureText;
                _log.Info(Category, $"{call.CallerNumber} : appel non abouti ({call.Leg.FailureText}). {call.Leg.FailureMessage}");
            }
            Finish(call);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Clôture de l'appel sortant impossible.", ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task AnswerAsync(Call call)
    {
        // HasConversation(call) excludes the ringing call itself; the check only applies when it
        // would be the only conversation.
        if (SeatGuard is not null && !HasConversation(call))
        {
            var seatMessage = await SeatGuard().ConfigureAwait(false);
            if (seatMessage is not null) { UserError?.Invoke(seatMessage); return; }
        }
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!Fire(call, CallTrigger.Answer)) return;
            RaiseChanged(call);

            // Other calls are put on hold before audio opens, so two calls never hold the audio
            // devices at the same time.
            await HoldOthersAsync(call).ConfigureAwait(false);

            try { call.Audio = _audioFactory(call.Leg.OffersSecureMedia); WatchNoiseFilter(call); }
            catch (Exception ex)
            {
                _log.Error(Category, "Ouverture du micro ou du haut-parleur impossible.", ex);
                UserError?.Invoke("Impossible d'ouvrir le micro ou le haut-parleur. Vérifiez les périphériques audio dans les Paramètres.");
                if (Fire(call, CallTrigger.AnswerFailed))
                {
                    TryRun(() => call.Leg.Reject(false), "refus après échec audio");
                    Finish(call);
                }
                return;
            }
            var answered = false;
            try
            {
                answered = await call.Leg.AnswerAsync(call.Audio).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Error(Category, "Échec du décroché.", ex);
            }

            if (answered && Fire(call, CallTrigger.AnswerSucceeded))
            {
                call.AnsweredAt = DateTimeOffset.Now;
                LogAudioLater(call, "après le décroché");
                TryRun(() => _history.MarkAnswered(call.HistoryId, call.AnsweredAt.Value), "historique (réponse)");
                RaiseChanged(call);
                await AutoRecordAsync(call).ConfigureAwait(false);
                return;
            }

            if (answered)
            {
                // Décroché arrivé juste après un raccrochage local : on libère ce côté sans toucher à l'état.
                TryRun(() => call.Leg.Hangup(), "raccroché après décroché tardif");
            }
            else if (call.State == CallState.Answering)
            {
                TryRun(() => call.Leg.Reject(false), "refus après échec du décroché");
            }
            // May be refused if the call has already ended; Finish is idempotent and runs anyway.
            Fire(call, CallTrigger.AnswerFailed);
            Finish(call);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Accepte un appel entrant en mettant immédiatement l'autre correspondant en attente.</summary>
    public async Task AnswerAndHoldAsync(Call call)
    {
        // Taken before answering, since AnswerAsync puts every other active call on hold.
        var previouslyActive = Snapshot().Find(c => c.State == CallState.Active && c != call);
        await AnswerAsync(call).ConfigureAwait(false);
        if (call.State != CallState.Active) return;
        // Goes through HoldAsync, so the new caller hears the hold announcement.
        await HoldAsync(call).ConfigureAwait(false);
        if (previouslyActive is { State: CallState.Held })
            await ResumeAsync(previouslyActive).ConfigureAwait(false);
    }

    public async Task RejectAsync(Call call)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!Fire(call, CallTrigger.Reject)) return;
            // Checked after Fire, so this call is already out of the ringing state and only other
            // live calls count.
            call.RejectedByUser = true;
            // Une conversation est déjà en cours quand on refuse : l'appelant recevra le SMS
            // « occupé » plutôt que rien.
            call.RejectedWhileBusy = Snapshot().Exists(other => !ReferenceEquals(other, call)
                && (other.State == CallState.Active || other.State == CallState.Held));
            TryRun(() => call.Leg.Reject(RejectWithDecline), "refus");
            // The operator often presents the call again right after a refusal; remembered for
            // RepresentationWindow.
            RememberRejection(PhoneNumberFormatter.ToKey(call.CallerNumber));
            Finish(call);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task HoldAsync(Call call)
    {
        short[]? msg;
        // The announcement plays before the gate and before the hold, while the caller can still
        // hear it. A missing entry or a null line id ("") uses the default HoldMessage.
        await PlayToCallerAsync(call, HoldMessages.TryGetValue(call.LineId ?? "", out msg) ? msg : HoldMessage, "mise en attente").ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await HoldCoreAsync(call).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task ResumeAsync(Call call)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked before HoldOthersAsync so a failed resume does not first put the other calls
            // on hold.
            if (call.State != CallState.Held) return;
            // Other calls are put on hold before the resume, so at most one call is active at a
            // time.
            await HoldOthersAsync(call).ConfigureAwait(false);
            if (!Fire(call, CallTrigger.Resume)) return;
            try
            {
                if (call.Audio is not null) await call.Audio.ResumeAsync().ConfigureAwait(false);
                call.Leg.Resume();
                LogAudioLater(call, "après la reprise");
                // Reprise après un appel sortant qui n'a pas abouti : le correspondant entend
                // l'annonce de reprise.
                if (call.TakeBackPending)
                {
                    call.TakeBackPending = false;
                    // The announcement runs on a separate task so the gate is not held during
                    // playback.
                    _ = Task.Run(async () =>
                    {
                        // Laisse au flux le temps de rebasculer avant l'annonce.
                        await Task.Delay(500).ConfigureAwait(false);
                        await PlayToCallerAsync(call, TakeBackMessage, "reprise de l'appel").ConfigureAwait(false);
                    });
                }
            }
            catch (Exception ex) { _log.Error(Category, "Reprise de l'appel impossible.", ex); }
            RaiseChanged(call);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Coupe ou réactive le micro du poste. Indépendant de l'état d'attente du flux.</summary>
    public async Task SetMuteAsync(Call call, bool muted)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Muting needs an active call; a held call cannot change mute.
            if (call.State != CallState.Active || call.Audio is null) return;
            try
            {
                await call.Audio.SetMutedAsync(muted).ConfigureAwait(false);
                // IsMuted changes only after the audio call succeeds, so the flag never claims a
                // state the device did not reach.
                call.IsMuted = muted;
                _log.Info(Category, $"{call.CallerNumber} : micro {(muted ? "coupé" : "réactivé")}.");
            }
            catch (Exception ex) { _log.Error(Category, "Changement de l'état du micro impossible.", ex); }
            RaiseChanged(call);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Droit d'usage du filtre anti-bruit : sans lui, le filtre ne peut pas être allumé.</summary>
    public bool NoiseSuppressionAllowed { get; set; } = false;
    public event Action? NoiseSuppressionLocked;

    /// <summary>Allume ou coupe le filtre anti-bruit voix de l'appel.</summary>
    public void ToggleNoiseSuppression(Call call)
    {
        var filter = call.Audio?.NoiseFilter;
        if (filter is null) return;
        // The right only blocks switching on; a filter already on can always be switched off.
        if (!filter.Enabled && !NoiseSuppressionAllowed) { NoiseSuppressionLocked?.Invoke(); return; }
        filter.Enabled = !filter.Enabled;
        _log.Info(Category, $"{call.CallerNumber} : filtre anti-bruit {(filter.Enabled ? "activé" : "coupé")}.");
        RaiseChanged(call);
    }

    /// <summary>
    /// Branche l'événement de coupure automatique du filtre anti-bruit d'un nouveau flux :
    /// un seul par média, chaque appel repart sur un flux neuf.
    /// </summary>
    private void WatchNoiseFilter(Call call)
    {
        var filter = call.Audio?.NoiseFilter;
        if (filter is null) return;
        // Subscribed once per audio stream; each new stream gets a new subscription, so handlers
        // do not pile up.
        filter.Overloaded += () =>
        {
            _log.Warn(Category, "Filtre anti-bruit coupé : l'ordinateur est trop chargé pour le faire tourner pendant l'appel.");
            UserError?.Invoke("Filtre anti-bruit coupé : l'ordinateur est trop chargé. L'appel continue normalement.");
            RaiseChanged(call);
        };
    }

    /// <summary>Raccourci global : coupe ou réactive le micro du premier appel en cours.</summary>
    public Task ToggleMuteCurrentAsync()
    {
        var call = Snapshot().Find(c => c.State == CallState.Active);
        return call is null ? Task.CompletedTask : SetMuteAsync(call, !call.IsMuted);
    }

    public async Task SendDtmfAsync(Call call, char key)
    {
        if (call.State != CallState.Active) return;
        // code is the numeric event for the default mode (RFC 4733): 0–9 for digits, 10 for *, 11
        // for #. Other keys are ignored.
        byte code;
        if (key is >= '0' and <= '9') code = (byte)(key - '0');
        else if (key == '*') code = 10;
        else if (key == '#') code = 11;
        else return;
        try
        {
            switch (DtmfMode)
            {
                case DtmfMode.SipInfo:
                    await call.Leg.SendDtmfInfoAsync(key).ConfigureAwait(false);
                    break;
                case DtmfMode.Inband:
                    if (call.Audio is not null) await call.Audio.SendInbandDtmfAsync(key).ConfigureAwait(false);
                    break;
                default:
                    await call.Leg.SendDtmfAsync(code).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex) { _log.Warn(Category, "Envoi de la touche impossible.", ex); }
    }

    /// <summary>
    /// Transfert aveugle (blind transfer) : l'annonce de transfert est jouée à l'appelant, une
    /// requête REFER conforme RFC 3515 est envoyée via l'opérateur, et l'appel est raccroché dès
    /// qu'elle est acceptée. Retourne null en cas de succès, sinon un message d'erreur à afficher
    /// dans l'interface.
    /// </summary>
    public async Task<string?> TransferAsync(Call call, string dialNumber)
    {
        if (call.State != CallState.Active && call.State != CallState.Held)
            return "Seul un appel en communication ou en attente peut être transféré.";

        // The URI and guard are checked before any announcement, so a refused transfer plays
        // nothing to the caller.
        var destination = _numberUriBuilder(dialNumber, call.LineId);
        if (destination is null)
            return "La ligne n'est pas configurée : transfert impossible.";
        var transferGuardMessage = TransferGuard?.Invoke(call.LineId);
        if (transferGuardMessage is not null)
            return transferGuardMessage;

        _log.Info(Category, $"{call.CallerNumber} : demande de transfert vers {dialNumber}.");
        short[]? msg;
        await PlayToCallerAsync(call, TransferMessages.TryGetValue(call.LineId ?? "", out msg) ? msg : TransferMessage, "transfert").ConfigureAwait(false);
        // The gate is not held while waiting for the REFER result, so other calls stay
        // controllable.
        bool referAccepted;
        try
        {
            referAccepted = await call.Leg.BlindTransferAsync(destination).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Transfert impossible.", ex);
            return "Le transfert a échoué : " + ex.Message;
        }

        if (!referAccepted)
        {
            _log.Warn(Category, $"{call.CallerNumber} : transfert vers {dialNumber} refusé ou sans réponse.");
            return "Le transfert n'a pas été accepté (refus de l'opérateur ou pas de réponse). L'appel est toujours en cours.";
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _log.Info(Category, $"{call.CallerNumber} : transféré vers {dialNumber}.");
            // TryFire is used directly so the log shows "transfert"; a call already ended by the
            // operator after the REFER is left alone.
            if (call.TryFire(CallTrigger.LocalHangup, out var before, out var after))
            {
                _log.Info(Category, $"{call.CallerNumber} : {before} -> {after} (transfert).");
                TryRun(() => call.Leg.Hangup(), "raccroché après transfert");
                Finish(call);
            }
        }
        finally
        {
            _gate.Release();
        }
        return null;
    }

    /// <summary>
    /// Transfert assisté : met en relation deux appels établis. Un REFER avec remplacement
    /// (RFC 5589) est envoyé sur l'appel de <paramref name="transferee"/> vers celui de
    /// <paramref name="target"/> : l'opérateur met les deux correspondants en relation sans passer
    /// par le poste. Une fois la requête acceptée, les deux appels sont raccrochés localement.
    /// Retourne null si la mise en relation a abouti, sinon un message d'erreur affichable.
    /// </summary>
    public async Task<string?> AttendedTransferAsync(Call transferee, Call target)
    {
        // Same call twice, or a call not active or held, is refused before any SIP request.
        if (ReferenceEquals(transferee, target) || !IsEstablished(transferee) || !IsEstablished(target))
            return "Les deux appels doivent être établis pour être mis en relation.";
        var transferGuardMessage = TransferGuard?.Invoke(transferee.LineId);
        if (transferGuardMessage is not null)
            return transferGuardMessage;
        _log.Info(Category, $"Transfert assisté : mise en relation de {transferee.CallerNumber} avec {target.CallerNumber}.");

        bool referAccepted;
        try
        {
            referAccepted = await transferee.Leg.AttendedTransferAsync(target.Leg).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Transfert assisté impossible.", ex);
            return "Le transfert a échoué : " + ex.Message;
        }
        if (!referAccepted)
        {
            _log.Warn(Category, "Transfert assisté refusé ou sans réponse.");
            return "Le transfert n'a pas été accepté (refus de l'opérateur ou pas de réponse). Les deux appels sont toujours en cours.";
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _log.Info(Category, "Transfert assisté accepté : les deux correspondants sont en relation.");
            // Each leg is hung up on its own; a leg already ended by the operator is skipped.
            foreach (var call in new[] { transferee, target })
            {
                if (call.TryFire(CallTrigger.LocalHangup, out var before, out var after))
                {
                    _log.Info(Category, $"{call.CallerNumber} : {before} -> {after} (transfert assisté).");
                    TryRun(() => call.Leg.Hangup(), "raccroché après transfert assisté");
                    Finish(call);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
        return null;
    }

    /// <summary>Mesure diagnostique : 3 s plus tard, journalise les compteurs audio du flux émis et reçu.</summary>
    private void LogAudioLater(Call call, string moment)
    {
        var audio = call.Audio;
        if (audio is null) return;
        _ = Task.Delay(3000).ContinueWith(_ =>
        {
            // Logged only if the call is still active 3 s later; the captured audio object is read
            // even if call.Audio changed.
            if (call.State == CallState.Active)
                _log.Info(Category, $"{call.CallerNumber} : son 3 s {moment} : {audio.DescribeCounters()}, {audio.DescribeSending()}.");
        });
    }

    private static bool IsEstablished(Call call) =>
        call.State == CallState.Active || call.State == CallState.Held;

    public async Task ToggleRecordingAsync(Call call)
    {
        // Stopping is always allowed, even when the right or quota has since been removed.
        if (call.IsRecording)
        {
            StopRecording(call);
            RaiseChanged(call);
            return;
        }
        if (!RecordingAllowed)
        {
            RecordingLocked?.Invoke();
            return;
        }
        if (!await QuotaAllowsAsync().ConfigureAwait(false))
        {
            RecordingQuotaExceeded?.Invoke();
            return;
        }
        await StartRecordingAsync(call).ConfigureAwait(false);
    }

    private async Task AutoRecordAsync(Call call)
    {
        if (RecordAllCalls && RecordingAllowed)
        {
            if (!await QuotaAllowsAsync().ConfigureAwait(false))
            {
                _log.Info(Category, $"{call.CallerNumber} : enregistrement automatique non démarré (enregistrements gratuits du mois utilisés).");
                RecordingQuotaExceeded?.Invoke();
                return;
            }
            await StartRecordingAsync(call).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Quota mensuel d'enregistrements. Si le quota n'a pas pu être vérifié, l'enregistrement
    /// est autorisé : le contrôle côté serveur reste la garantie.
    /// </summary>
    private async Task<bool> QuotaAllowsAsync()
    {
        var quota = RecordingQuota;
        if (quota is null) return true;
        try { return await quota().ConfigureAwait(false); }
        catch (Exception ex)
        {
            _log.Warn(Category, "Quota d'enregistrement non vérifié : enregistrement autorisé.", ex);
            // A failed quota check allows the recording.
            return true;
        }
    }

    private async Task StartRecordingAsync(Call call)
    {
        var audio = call.Audio;
        // audio.IsRecording stops a second start on the same stream, for example automatic and
        // manual recording together.
        if (audio is null || !IsEstablished(call) || audio.IsRecording) return;
        var directory = string.IsNullOrWhiteSpace(RecordingsDirectory)
            ? AppPaths.DefaultRecordingsDirectory : RecordingsDirectory;
        try
        {
            var clean = new string(call.CallerNumber.Where(char.IsLetterOrDigit).ToArray());
            var fileName = $"{DateTimeOffset.Now:yyyy-MM-dd HH-mm-ss}" +
                           (call.IsOutgoing ? " vers " : " de ") +
                           (clean.Length == 0 ? "inconnu" : clean) + ".wav";
            var path = await StartRecordingFileAsync(audio, directory, fileName,
                AppPaths.FallbackRecordingsDirectory, stereo: true).ConfigureAwait(false);
            call.RecordingPath = path;
            TryRun(() => _history.SetRecording(call.HistoryId, path, true), "historique (enregistrement)");
            _log.Info(Category, $"{call.CallerNumber} : enregistrement démarré ({path}).");
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Enregistrement de l'appel impossible.", ex);
            RecordingFailed?.Invoke(directory, ex.Message);
        }
        // Raised on both success and failure so the view reflects the real recording state.
        RaiseChanged(call);
    }

    /// <summary>
    /// Démarre l'enregistrement dans le dossier choisi ; s'il est inaccessible (disque absent,
    /// droits), retombe sur le dossier de secours du poste et le signale. Renvoie le chemin réel.
    /// </summary>
    private async Task<string> StartRecordingFileAsync(CallAudio audio, string directory,
        string fileName, string fallbackDirectory, bool stereo = false)
    {
        var path = Path.Combine(directory, fileName);
        try
        {
            await audio.StartRecordingAsync(path, beep: true, stereo).ConfigureAwait(false);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the chosen folder already is the fallback, the error is thrown again instead of
            // retrying the same path. The comparison ignores case and a trailing backslash.
            if (string.Equals(Path.GetFullPath(directory).TrimEnd('\\'),
                Path.GetFullPath(fallbackDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw;
            _log.Warn(Category, $"Dossier {directory} inaccessible ({ex.Message}) : enregistrement dans le dossier de secours {fallbackDirectory}.");
            var fallback = Path.Combine(fallbackDirectory, fileName);
            // Failure in the fallback folder propagates to the caller, which reports
            // RecordingFailed.
            await audio.StartRecordingAsync(fallback, beep: true, stereo).ConfigureAwait(false);
            RecordingRedirected?.Invoke(directory, fallbackDirectory);
            return fallback;
        }
    }

    private void StopRecording(Call call)
    {
        var audio = call.Audio;
        if (audio is null) return;
        string? saved = null;
        TryRun(() => saved = audio.StopRecording(), "arrêt de l'enregistrement");
        if (saved != null) _log.Info(Category, $"{call.CallerNumber} : enregistrement terminé ({saved}).");
    }

    public void SaveNote(Call call, string note)
    {
        // HistoryId 0 means no history row was written; the note is dropped.
        if (call.HistoryId > 0)
            TryRun(() => _history.UpdateNotes(call.HistoryId, note), "historique (note)");
    }

    public Task AnswerNextAsync() =>
        Snapshot().Find(c => c.State == CallState.Incoming) is { } call ? AnswerAsync(call) : Task.CompletedTask;

    public Task HangupCurrentAsync()
    {
        var list = Snapshot();
        // Priority for the global key: active, then dialing, then ringing.
        var target = list.Find(c => c.State == CallState.Active)
                  ?? list.Find(c => c.State == CallState.Dialing)
                  ?? list.Find(c => c.State == CallState.Incoming);
        // Seul subsiste un appel mis en attente : c'est lui qu'on raccroche.
        target ??= list.Count == 1 && list[0].State == CallState.Held ? list[0] : null;
        return target is not null ? HangupAsync(target) : Task.CompletedTask;
    }

    public Task ToggleHoldAsync()
    {
        var list = Snapshot();
        if (list.Find(c => c.State == CallState.Active) is { } active) return HoldAsync(active);
        if (list.Find(c => c.State == CallState.Held) is { } held) return ResumeAsync(held);
        return Task.CompletedTask;
    }

    public async Task HangupAsync(Call call)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { HangupCore(call); }
        finally { _gate.Release(); }
    }

    /// <summary>Raccroche tous les appels en cours. Appelé à la fermeture du poste.</summary>
    public void HangupAll()
    {
        // Runs without the gate so shutdown cannot block behind a pending command.
        foreach (var call in Snapshot()) HangupCore(call);
    }

    private void HangupCore(Call call)
    {
        if (call.TryFire(CallTrigger.LocalHangup, out var before, out var after))
        {
            _log.Info(Category, $"{call.CallerNumber} : {before} -> {after} ({CallTrigger.LocalHangup}).");
            // A call still dialing is cancelled, not hung up, and marked "annulé".
            if (before == CallState.Dialing)
            {
                call.CancelledByUser = true;
                call.FailureReason = "annulé";
                TryRun(() => call.Leg.CancelDial(), "annulation de l'appel sortant");
            }
            else
            {
                TryRun(() => call.Leg.Hangup(), "raccroché");
            }
            Finish(call);
            return;
        }
        // LocalHangup is refused on a ringing call, so hanging up a ringing call becomes a user
        // reject.
        if (Fire(call, CallTrigger.Reject))
        {
            call.RejectedByUser = true;
            TryRun(() => call.Leg.Reject(RejectWithDecline), "refus");
            RememberRejection(PhoneNumberFormatter.ToKey(call.CallerNumber));
            Finish(call);
        }
    }

    private async Task HoldOthersAsync(Call except)
    {
        foreach (var call in Snapshot())
        {
            // Checked against each snapshot entry's current state; held and ringing calls are left
            // as they are.
            if (!ReferenceEquals(call, except) && call.State == CallState.Active)
                await HoldCoreAsync(call).ConfigureAwait(false);
        }
    }

    private async Task HoldCoreAsync(Call call)
    {
        if (!Fire(call, CallTrigger.Hold)) return;
        // Mettre un appel en attente sort de la conférence (règle du brief) : l'autre correspondant
        // revient alors au standard ordinaire, sans flux conférence sur le mauvais appel.
        if (call.IsInConference) await StopConferenceCoreAsync().ConfigureAwait(false);
        try
        {
            // The state machine has already moved to Held; an audio or SIP error is only logged,
            // so the call stays marked held.
            if (call.Audio is not null) await call.Audio.HoldAsync().ConfigureAwait(false);
            call.Leg.Hold();
        }
        catch (Exception ex) { _log.Error(Category, "Mise en attente impossible.", ex); }
        RaiseChanged(call);
    }

    private void OnRemoteEnded(Call call, CallTrigger trigger)
    {
        // Only a transition actually made ends the call; a repeated remote event is ignored.
        if (Fire(call, trigger)) Finish(call);
    }

    private bool Fire(Call call, CallTrigger trigger)
    {
        if (call.TryFire(trigger, out var before, out var after))
        {
            _log.Info(Category, $"{call.CallerNumber} : {before} -> {after} ({trigger}).");
            return true;
        }
        // Ignored events are normal (late SIP events, races), so they log at debug level only.
        _log.Debug(Category, $"{call.CallerNumber} : événement {trigger} ignoré dans l'état {before}.");
        return false;
    }

    /// <summary>
    /// Runs at most once per call: FinishedFlag is swapped to 1 atomically, so a remote hangup
    /// racing a local hangup or a delayed reject cannot close the history row twice, dispose audio
    /// twice or send two SMS.
    /// </summary>
    private void Finish(Call call)
    {
        if (Interlocked.Exchange(ref call.FinishedFlag, 1) != 0) return; // idempotent

        var endedAt = DateTimeOffset.Now;
        call.EndedAt = endedAt;

        // Appel sortant qui n'a pas abouti : les appels laissés en attente entendront l'annonce
        // de reprise quand l'utilisateur les reprendra.
        if (call.IsOutgoing && call.AnsweredAt is null)
        {
            foreach (var held in Snapshot().Where(c => c.State == CallState.Held && !ReferenceEquals(c, call)))
                held.TakeBackPending = true;
        }

        int duration;
        string status;
        // Voicemail is tested before AnsweredAt because a voicemail call is also answered; the
        // other way round, a left message would be logged as "repondu" with the full line duration
        // instead of the recorded length.
        if (call.IsVoicemail)
        {
            call.Outcome = CallOutcome.Voicemail;
            status = call.IsClosedAnnouncement ? "ferme" : "repondeur";
            // The recorder duration is read before StopRecording, since after stopping, the
            // recorder may no longer report the length of the message.
            var recordedSeconds = call.Audio?.Recorder?.Duration.TotalSeconds ?? 0;
            StopRecording(call);
            var messagePath = call.RecordingPath;
            // A message shorter than 1.5 s counts as empty (the caller hung up during or right
            // after the greeting): the file is deleted and the history row keeps no path. For
            // example, 1.4 s deletes it, 1.6 s keeps it and logs 2 s.
            if (messagePath is not null && recordedSeconds < 1.5)
            {
                TryRun(() => File.Delete(messagePath), "suppression d'un message vide");
                call.RecordingPath = null;
                messagePath = null;
            }
            duration = (int)Math.Round(recordedSeconds);
            TryRun(() => _history.SetRecording(call.HistoryId, messagePath, false), "historique (message)");
        }
        else if (call.AnsweredAt is { } answeredAt)
        {
            call.Outcome = CallOutcome.Answered;
            status = "repondu";
            // Max(0, …) covers a clock change between the answer and the hangup, so a negative
            // duration is never stored. For example, answered at 10:00:00 and ended at 10:02:05.6
            // gives 126 s.
            duration = Math.Max(0, (int)Math.Round((endedAt - answeredAt).TotalSeconds));
        }
        else if (call.IsOutgoing)
        {
            call.Outcome = CallOutcome.NotConnected;
            status = "non_abouti";
            duration = 0;
        }
        else if (call.RejectedByUser)
        {
            call.Outcome = CallOutcome.Rejected;
            status = "refuse";
            duration = 0;
        }
        else
        {
            call.Outcome = CallOutcome.Missed;
            status = "manque";
            duration = 0;
        }

        // The call leaves the live list before the conference is stopped and events are raised, so
        // handlers that call Snapshot no longer see it.
        lock (_listLock) _calls.Remove(call);

        // Conférence : la raccrocher coupe le mixage ; l'autre correspondant, toujours actif, se
        // rebranche tout seul sur son poste audio ordinaire (le pont ne l'a jamais mis en attente).
        if (call.IsInConference)
        {
            var other = ReferenceEquals(call, _conferenceA) ? _conferenceB : _conferenceA;
            // Waited synchronously because Finish is not async. It runs under _gate or from SIP
            // event handlers; StopConferenceCoreAsync itself never takes _gate.
            StopConferenceCoreAsync().GetAwaiter().GetResult();
            if (other is not null) RaiseChanged(other);
        }

        StopRecording(call);
        TryRun(() => call.Audio?.Dispose(), "libération audio");
        TryRun(() => _history.Close(call.HistoryId, endedAt, duration, status), "historique (fin)");

        // The SIP leg is disposed 5 s later, not at once, so the final SIP exchanges (BYE, CANCEL,
        // reject responses) can still finish on it.
        _ = Task.Delay(5000).ContinueWith(_ => TryRun(() => call.Leg.Dispose(), "libération SIP"));

        _log.Info(Category, $"{call.CallerNumber} : appel terminé ({status}, {duration} s).");
        RaiseChanged(call);

        // SMS automatique pour un appel entrant non décroché ou pris par le répondeur : la raison
        // déjà posée (fermeture, Ne pas déranger), sinon « manqué », sinon « occupé » s'il a été
        // refusé pendant une conversation.
        if (!call.IsOutgoing && (call.IsVoicemail || call.AnsweredAt is null))
        {
            // A reason already set (closed, do-not-disturb) wins. Otherwise a voicemail or missed
            // call sends "missed", and a user reject sends "busy" only if another conversation was
            // running at that moment. A plain reject with no conversation sends nothing.
            var trigger = call.SmsReason
                ?? ((call.IsVoicemail || call.Outcome == CallOutcome.Missed) ? SmsTrigger.Missed
                    : call.RejectedByUser && call.RejectedWhileBusy ? (SmsTrigger?)SmsTrigger.Busy : null);
            if (trigger is not null)
                RaiseSms(trigger.Value, call.CallerNumber, call.LineId, call.HistoryId);
        }
    }

    /// <summary>
    /// Sonnerie muette d'un appel représenté juste après un refus : rien n'apparaît de ce nouvel
    /// appel. L'abandon de l'appelant (ou la borne de sécurité) le termine et libère la ressource.
    /// Ignore le mode « Ne pas déranger », la fermeture, le répondeur : on souhaite seulement
    /// éviter l'effet « un appel sans réponse », pas couper le cours normal de la politique.
    /// </summary>
    private void RingSilently(SipCallLeg leg, string callerKey)
    {
        // One-element array because a local function cannot capture a local for
        // Interlocked.Exchange by ref.
        var finished = new int[1];
        void ReleaseSilent(bool release)
        {
            if (Interlocked.Exchange(ref finished[0], 1) != 0) return; // idempotent
            // Only the safety limit rejects the leg; when the caller ends it, the leg is already
            // gone.
            if (release)
                TryRun(() => leg.Reject(false), "fin de la sonnerie muette");
            // Un nouvel appel de la même personne dans la foulée sonnera lui aussi en silence.
            RememberRejection(callerKey);
            _ = Task.Delay(5000).ContinueWith(_ => TryRun(() => leg.Dispose(), "libération SIP"));
        }

        leg.RemoteCancelled += () => ReleaseSilent(false);
        leg.RemoteHungUp += () => ReleaseSilent(false);
        // After 45 s with no end event, the silent call is refused and freed anyway.
        _ = Task.Delay(SilentRingLimit).ContinueWith(_ => ReleaseSilent(true));

        // L'appelant a pu raccrocher entre l'entrée de l'appel et l'abonnement aux événements.
        if (leg.IsCancelledByCaller)
            ReleaseSilent(false);
    }

    private void RememberRejection(string callerKey)
    {
        // An empty key is never stored, so callers with no number never ring silently.
        if (callerKey.Length == 0) return;
        lock (_recentRejections) _recentRejections[callerKey] = DateTimeOffset.Now;
    }

    private bool WasJustRejected(string callerKey)
    {
        if (callerKey.Length == 0) return false;
        // Entries are never removed; only their age within RepresentationWindow decides a match.
        lock (_recentRejections)
            return _recentRejections.TryGetValue(callerKey, out var at)
                   && DateTimeOffset.Now - at < RepresentationWindow;
    }

    private void RaiseChanged(Call call) => CallChanged?.Invoke(call);

    /// <summary>
    /// Exécute une action de journalisation sans jamais laisser une exception fuir :
    /// l'audit ne doit pas faire tomber le standard.
    /// </summary>
    private void TryRun(Action action, string what)
    {
        // Every exception is caught and logged as a warning; callers carry on as if the action
        // succeeded.
        try { action(); }
        catch (Exception ex) { _log.Warn(Category, $"Opération en échec : {what}.", ex); }
    }
}
