using System.IO;
using System.Text.Json;
using TelephoneSip.Core;
using TelephoneSip.Logging;

namespace TelephoneSip.Licensing;

/// <summary>
/// État de la licence sur ce poste. Le jeton signé est stocké dans licence.json du dossier de données ; l'essai est un état
/// LOCAL (date de premier démarrage) qui ne dépend pas du serveur et ne se réinitialise pas tout seul.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Log category shared by every entry this class writes.
    /// </summary>
    private const string Category = "Licence";
    /// <summary>Délai de grâce quand le serveur ne répond plus : au-delà, l'état redevient « à vérifier »
    /// (les fonctions Pro ne fonctionnent plus, mais aucune donnée n'est perdue).</summary>
    private static readonly TimeSpan GracePeriod = TimeSpan.FromDays(30);

    private readonly FileLog _log;
    private readonly LicenseClient _client;
    private readonly string _file;
    private readonly string _trialFile;
    private LicenseToken? _token;
    private bool _checking;

    public LicenseManager(FileLog log, string appVersion)
    {
        _log = log;
        _client = new LicenseClient(appVersion);
        _file = Path.Combine(AppPaths.DataDirectory, "licence.json");
        _trialFile = Path.Combine(AppPaths.DataDirectory, "licence-essai.json");
        // Only the first dot-separated part counts: "2026.1.0" gives 2026. A non-numeric first
        // part leaves major at 0, and Math.Max then raises it to 1.
        _ = int.TryParse(appVersion.Split('.')[0], out var major);
        AppMajorVersion = Math.Max(1, major);
    }

    /// <summary>Durée des essais.</summary>
    public const int TrialDays = 14;

    /// <summary>Version majeure de cette installation (2026.1.0 → 2026). Une licence à vie est liée à une version majeure.</summary>
    public int AppMajorVersion { get; }

    /// <summary>Vrai si les fonctions Pro sont actuellement offertes.</summary>
    public bool IsPro => Status is LicenseStatus.Trial or LicenseStatus.Active;

    /// <summary>Vrai pendant l'essai de 14 jours (fonctions Pro temporaires).</summary>
    public bool IsTrial => Status == LicenseStatus.Trial;

    /// <summary>Vrai pendant une bêta : toutes les fonctions Pro sont offertes gratuitement jusqu'à l'ouverture des ventes.</summary>
    public bool IsBeta => Status == LicenseStatus.Trial && (_token?.IsBeta ?? false);

    /// <summary>Vrai pour l'offre entreprise (type ou plan).</summary>
    public bool IsEnterprise => IsPro && (_token?.Type == "entreprise" || _token?.Plan == "entreprise");

    /// <summary>Vrai quand AlloDesk utilise son essai automatique local tant que le serveur n'a pas pu créer le jeton officiel.</summary>
    public bool IsProvisionalTrial => _token == null && Status == LicenseStatus.Trial;

    /// <summary>Vrai si cette licence couvre la version majeure donnée (ex. 2026).</summary>
    public bool Covers(int major)
    {
        if (!IsPro) return false;
        // A token that names no major version covers every version.
        if (_token?.MajorVersion == null) return true;
        // A token for 2026 covers 2026 and earlier majors, never 2027.
        return _token.MajorVersion >= major;
    }

    /// <summary>Nom commercial du plan d'un jeton.</summary>
    public static string PlanName(string type, string? plan = null) => type switch
    {
        "pro_annuel" => "AlloDesk Pro annuel",
        "pro_vie" => "AlloDesk Pro à vie",
        "equipe" => "AlloDesk Équipe",
        "entreprise" => "AlloDesk Entreprise",
        _ => plan switch
        {
            "solo" => "AlloDesk Solo",
            "max" => "AlloDesk Max",
            "entreprise" => "AlloDesk Entreprise",
            _ => "AlloDesk Pro",
        },
    };

    /// <summary>Vrai si une vraie licence (pas un jeton d'essai) est installée localement.</summary>
    public bool HasKey => _token != null && !_token.IsTrial;

    /// <summary>Date de fin de la période affichée : échéance de licence ou fin d'essai.</summary>
    public DateTimeOffset? ExpiresAt => _token?.ExpiresAt ?? ProvisionalTrialEnd;

    /// <summary>Fin de l'essai automatique réellement démarré, même avant que le serveur n'ait émis son jeton chiffré.</summary>
    private DateTimeOffset? ProvisionalTrialEnd =>
        _trial.LocalStartedAt is { } started ? started.AddDays(TrialDays) : null;

    /// <summary>Vrai si l'essai de 14 jours de ce poste a déjà été consommé (un essai par poste, même après expiration).</summary>
    public bool TrialUsed => _trial.Refused || (_token?.IsTrial ?? false);

    /// <summary>
    /// Only Evaluate sets this. It is recomputed from the token, the trial file and the local
    /// clock.
    /// </summary>
    public LicenseStatus Status { get; private set; }
    public LicenseToken? Token => _token;

    /// <summary>Date de début de l'essai : déduite du jeton d'essai, sinon mémorisée localement.</summary>
    public DateTimeOffset? TrialStartedAt =>
        _token is { IsTrial: true, ExpiresAt: { } e } ? e.AddDays(-TrialDays) : _trial.LocalStartedAt;

    /// <summary>Jours restants avant la fin de la période affichée (null si aucune date de fin).</summary>
    public int? DaysLeft => ExpiresAt is { } e ? (int)Math.Ceiling((e - DateTimeOffset.Now).TotalDays) : null;

    /// <summary>Libellé du plan ou de l'offre (« AlloDesk Pro… », « Essai AlloDesk Pro »).</summary>
    public string PlanLabel
    {
        get
        {
            if (_token == null) return Status == LicenseStatus.Trial ? "Essai AlloDesk Pro" : "AlloDesk (version gratuite)";
            if (_token.IsTrial)
            {
                return _token.IsBeta && Status == LicenseStatus.Trial
                    ? "AlloDesk Pro offert (bêta)"
                    : "Essai AlloDesk Pro";
            }
            return PlanName(_token.Type, _token.Plan);
        }
    }

    /// <summary>Message d'état affiché dans l'interface (essai, validité, blocage).</summary>
    public string StatusText
    {
        get
        {
            switch (Status)
            {
                case LicenseStatus.Trial:
                    if (IsBeta)
                        return "Bêta gratuite : toutes les fonctions Pro sont offertes jusqu'à l'ouverture des ventes. Vous serez prévenu et garderez 14 jours pour choisir une offre.";
                    // A missing end date is treated as 0, which shows the "last day" text.
                    var left = DaysLeft ?? 0;
                    return left > 0 ? $"Essai en cours : {left} jour{(left > 1 ? "s" : "")} restant{(left > 1 ? "s" : "")}."
                                    : "Essai en cours : dernier jour.";
                case LicenseStatus.Active:
                    // Compute returns Active only when a token exists, so _token is not null here.
                    if (_token!.ExpiresAt == null)
                        return _token.MajorVersion is { } maj
                            ? $"Licence à vie pour la version {maj} d'AlloDesk, active sur ce poste."
                            : "Licence perpétuelle, active sur ce poste.";
                    return $"Active jusqu'au {_token.ExpiresAt.Value.LocalDateTime:dd/MM/yyyy}.";
                case LicenseStatus.Expired:
                    // A non-trial token only reaches Expired through its own "exp", so ExpiresAt
                    // has a value here.
                    if (_token != null && !_token.IsTrial)
                        return $"Licence arrivée à échéance le {_token.ExpiresAt!.Value.LocalDateTime:dd/MM/yyyy}.";
                    return "La période d'essai est terminée.";
                case LicenseStatus.NeedsCheck:
                    return "Vérification en ligne nécessaire : connectez cet ordinateur à Internet pour réactiver les fonctions Pro.";
                default:
                    return "Les fonctions Pro ne sont pas activées sur ce poste.";
            }
        }
    }

    /// <summary>
    /// Raised when Status changes. Store and Clear also raise it on their own, because they change
    /// the plan or token even when Status stays the same.
    /// </summary>
    public event Action? Changed;

    /// <summary>Charge l'état depuis le disque. À appeler au démarrage.</summary>
    public void Load()
    {
        try
        {
            if (File.Exists(_file))
            {
                // Expected content is {"token": "..."}. Any read, JSON or signature failure leaves
                // the station without a token.
                using var doc = JsonDocument.Parse(File.ReadAllText(_file));
                if (doc.RootElement.TryGetProperty("token", out var t))
                    _token = LicenseToken.Parse(t.GetString());
            }
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Lecture du fichier de licence impossible : " + ex.Message);
            _token = null;
        }
        // The trial file is read even when the licence file failed, so a local trial keeps
        // running.
        _trial = TrialState.Load(_trialFile);
        Evaluate();
        _log.Info(Category, $"{PlanLabel} : {Status}.");
    }

    /// <summary>À appeler régulièrement : met à jour l'état d'après l'horloge locale.</summary>
    public void Refresh() => Evaluate();

    private void Evaluate()
    {
        var old = Status;
        Status = Compute();
        // Nothing is raised when the status is unchanged.
        if (Status != old) Changed?.Invoke();
    }

    private LicenseStatus Compute()
    {
        var now = DateTimeOffset.Now;
        // Essai automatique : état 100 % local, fonctionne sans serveur et ne repart pas tout seul à l'arrêt d'AlloDesk.
        if (_token == null)
        {
            // A refusal recorded by the server beats a local start date, so the status falls back
            // to Free.
            if (_trial.LocalStartedAt is { } started && !_trial.Refused)
            {
                // A start on day 1 at 10:00 expires on day 15 at 10:00 (14 days).
                if (now >= started.AddDays(TrialDays)) return LicenseStatus.Expired;
                return LicenseStatus.Trial;
            }
            return LicenseStatus.Free;
        }
        // Un jeton ne vaut que sur l'appareil pour lequel il a été émis.
        if (!string.Equals(_token.DeviceId, DeviceId.Value, StringComparison.OrdinalIgnoreCase))
            return LicenseStatus.Free;
        if (_token.ExpiresAt is { } exp && exp < now) return LicenseStatus.Expired;
        // Serveur injoignable depuis longtemps : on redemande (sans rien effacer).
        var offlineLimit = _token.OfflineUntil ?? (_token.RevalidateBy + GracePeriod);
        if (now > offlineLimit) return LicenseStatus.NeedsCheck;
        return _token.IsTrial ? LicenseStatus.Trial : LicenseStatus.Active;
    }

    /// <summary>
    /// Démarre l'essai de 14 jours dès le premier lancement, sans demander l'adresse e-mail. L'état est d'abord
    /// mémorisé localement (immédiat), puis le serveur émet un vrai jeton lié au poste. S'il n'est pas joignable,
    /// l'essai local reste actif et la même demande est reprise plus tard.
    /// </summary>
    public async Task StartAutomaticTrialAsync()
    {
        // _checking is shared by every server round trip here. A call made while another is in
        // flight returns at once.
        if (_token != null || _trial.Refused || _checking) return;
        // The start date is written only once, so a restart or a failed server call never moves
        // it.
        if (_trial.LocalStartedAt == null)
        {
            _trial.LocalStartedAt = DateTimeOffset.Now;
            _trial.Save(_trialFile);
            _log.Info(Category, "Essai automatique : début (premier lancement).");
            Evaluate();
        }
        _checking = true;
        try
        {
            // The local trial is already active before this await, so a slow or failed server does
            // not delay Pro features.
            var response = await _client.StartTrialAsync().ConfigureAwait(false);
            if (response.Ok && response.Token != null)
                Store(response.Token, "essai automatique");
            else if (response.Reached)
            {
                _log.Info(Category, $"Essai automatique refusé ({response.ErrorCode}) : {response.Message}");
                // Reached but not Ok means the server answered with a refusal, not a network
                // failure.
                _trial.Refused = true;   // essai déjà consommé : on ne re-sollicite pas le serveur
                _trial.Save(_trialFile);
                Evaluate();
                // Raised again even if Status did not change, because TrialUsed changes.
                Changed?.Invoke();
            }
            else
                _log.Info(Category, "Essai provisoire : serveur injoignable, nouvel essai à la prochaine vérification.");
        }
        finally { _checking = false; }
    }

    /// <summary>Revalide le jeton auprès du serveur s'il approche de l'échéance de revalidation (appel périodique).</summary>
    public async Task RevalidateIfDueAsync()
    {
        Evaluate();
        // Pas de jeton, ou jeton d'essai expiré : on reprend l'essai automatique local s'il est en cours ;
        // sinon, on retente l'essai pour la bêta, au plus une fois par jour.
        if (_token == null || (_token.IsTrial && Status == LicenseStatus.Expired))
        {
            // The automatic trial resumes only while a local trial is under way. Every other case
            // goes through the daily beta retry.
            if (_token == null && _trial.LocalStartedAt != null && !_trial.Refused)
                await StartAutomaticTrialAsync().ConfigureAwait(false);
            else
                await RetryTrialForBetaAsync().ConfigureAwait(false);
            return;
        }
        // Nothing is sent before "chk", nor during a backoff set by an earlier rate-limit or
        // server error.
        if (_checking || DateTimeOffset.Now < _token.RevalidateBy || DateTimeOffset.Now < _retryAfter) return;
        _checking = true;
        try
        {
            // A trial token is renewed by asking for the trial again. A paid token is revalidated
            // with its key.
            var response = _token.IsTrial
                ? await _client.StartTrialAsync().ConfigureAwait(false)
                : await _client.ValidateAsync(_token.Key).ConfigureAwait(false);
            if (response.Ok && response.Token != null)
            {
                Store(response.Token, "revalidation");
            }
            else if (response.ErrorCode is "rate_limited" or "server")
            {
                _log.Info(Category, $"Revalidation reportée : {response.Message}");
                // The delay is a random 30 to 59 minutes, so stations do not all retry at the same
                // moment.
                _retryAfter = DateTimeOffset.Now.AddMinutes(30 + Random.Shared.Next(30));
            }
            else if (response.Reached)
            {
                // Réponse autoritative du serveur (licence expirée, révoquée…) : on efface le jeton local.
                _log.Warn(Category, $"Revalidation refusée ({response.ErrorCode}) : {response.Message}");
                if (response.ErrorCode == "trial_used") { _trial.Refused = true; _trial.Save(_trialFile); }   // essai interdit à l'échéance
                // "expired" and "trial_used" keep the token and file so the status text can still
                // show the end date. Every other refusal deletes them.
                Clear(keepForMessage: response.ErrorCode is "expired" or "trial_used");
                LastServerMessage = response.Message;
            }
            else
                _log.Info(Category, "Revalidation reportée : serveur injoignable.");
        }
        finally { _checking = false; }
    }

    /// <summary>
    /// MinValue means no backoff until the first rate-limit or server error.
    /// </summary>
    private DateTimeOffset _retryAfter = DateTimeOffset.MinValue;

    /// <summary>
    /// Bêta : un poste sans licence dont l'essai avait été refusé ou a expiré retente discrètement l'essai, jusqu'à ce
    /// qu'il aboutisse (la bêta rouvre alors l'essai). Une seule demande par jour au plus.
    /// </summary>
    private async Task RetryTrialForBetaAsync()
    {
        if (_checking || HasKey) return;
        // The timestamp is saved before the request, so a failed or unanswered request also uses
        // up the day.
        if (_trial.LastTrialRequest is { } last && DateTimeOffset.Now - last < TimeSpan.FromHours(24)) return;
        _checking = true;
        try
        {
            _trial.LastTrialRequest = DateTimeOffset.Now;
            _trial.Save(_trialFile);
            var response = await _client.StartTrialAsync().ConfigureAwait(false);
            if (response.Ok && response.Token != null)
            {
                // A reopened trial starts clean: refusal lifted, and the summary and J-3/J-1
                // reminders can show again.
                _trial.Refused = false;   // la bêta rouvre l'essai sur ce poste
                _trial.SummaryShown = false;
                _trial.Reminders.Clear();
                _trial.Save(_trialFile);
                Store(response.Token, "essai rouvert");
            }
        }
        finally { _checking = false; }
    }

    /// <summary>
    /// Transmet au serveur l'adresse e-mail à prévenir pendant la bêta (par exemple à l'ouverture des ventes).
    /// </summary>
    public async Task<LicenseResult> NotifyAtLaunchAsync(string email)
    {
        email = (email ?? "").Trim();
        // Only a loose shape check: at least 5 characters, with an "@" and a ".".
        if (email.Length < 5 || !email.Contains('@') || !email.Contains('.'))
            return new LicenseResult(false, "Saisissez une adresse e-mail valide.");
        var response = await _client.BetaNotifyAsync(email).ConfigureAwait(false);
        return new LicenseResult(response.Ok, response.Message);
    }

    /// <summary>Dernier message d'erreur serveur (effacé dès qu'un nouveau jeton prouve à nouveau la licence).</summary>
    public string? LastServerMessage { get; private set; }

    /// <summary>Étape 1 de l'activation : l'e-mail d'achat reçoit un code à 6 chiffres (aucun secret à retrouver).</summary>
    public async Task<LicenseResult> RequestCodeAsync(string email)
    {
        email = (email ?? "").Trim();
        if (email.Length < 5 || !email.Contains('@') || !email.Contains('.'))
            return new LicenseResult(false, "Saisissez l'adresse e-mail utilisée pour l'achat de la licence.");
        var response = await _client.LoginStartAsync(email).ConfigureAwait(false);
        return new LicenseResult(response.Ok, response.Ok
            ? $"Un code à 6 chiffres vient d'être envoyé à {email}. Pensez à regarder dans les indésirables."
            : response.Message);
    }

    /// <summary>
    /// Étape 2 de l'activation par e-mail : le code reçu permet d'obtenir le jeton de ce poste ; en cas d'appareils
    /// épuisés, les postes enregistrés sont proposés pour libération.
    /// </summary>
    public async Task<ActivationOutcome> VerifyCodeAsync(string email, string code)
    {
        // Non-digits are dropped, so "123 456" and "123-456" both give "123456". Anything other
        // than exactly 6 digits is rejected locally.
        var digits = new string((code ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length != 6)
            return new ActivationOutcome { Message = "Saisissez les 6 chiffres du code reçu par e-mail." };
        return Outcome(await _client.LoginVerifyAsync((email ?? "").Trim(), digits).ConfigureAwait(false),
            "activation par e-mail");
    }

    /// <summary>État de la bêta publié par le serveur et revérifié périodiquement.</summary>
    public bool ServerBeta { get; private set; } = true;

    public async Task RefreshServerBetaAsync()
    {
        var beta = await _client.BetaStatusAsync().ConfigureAwait(false);
        // Null means no answer. The last known value, true at start, is kept.
        if (beta != null) ServerBeta = beta.Value;
    }

    // ---------- Version gratuite : 5 enregistrements par mois ----------

    /// <summary>Plafond gratuit des enregistrements par mois (5 par défaut, mis à jour d'après la réponse du serveur).</summary>
    public int RecordingQuotaLimit { get; private set; } = FreeRecordingsPerMonth;
    public const int FreeRecordingsPerMonth = 5;

    /// <summary>Enregistrements déjà utilisés ce mois-ci (version gratuite).</summary>
    public int RecordingQuotaUsed { get; private set; }

    /// <summary>
    /// Consomme un enregistrement du quota gratuit. Renvoie <c>true</c> si l'enregistrement peut démarrer (Pro, ou
    /// quota gratuit pas encore atteint) ; <c>false</c> s'il faut proposer AlloDesk Pro. Hors-ligne : on autorise
    /// (jamais bloquer l'utilisateur sur un problème réseau).
    /// </summary>
    public async Task<bool> TryUseRecordingAsync()
    {
        if (IsPro) return true;
        var response = await _client.QuotaAsync("recording", "use").ConfigureAwait(false);
        // Offline or an error reply lets the recording start and leaves the counters as they were.
        if (!response.Reached || !response.Ok) return true;
        RecordingQuotaUsed = response.Used;
        // A limit of 0 or less from the server falls back to 5.
        RecordingQuotaLimit = response.Limit > 0 ? response.Limit : FreeRecordingsPerMonth;
        if (!response.Allowed) _log.Info(Category, $"Version gratuite : les {RecordingQuotaLimit} enregistrements du mois sont utilisés.");
        return response.Allowed;
    }

    /// <summary>Consulte le quota gratuit sans le consommer (panneau Licence). Ignoré en Pro ou hors-ligne.</summary>
    public async Task RefreshRecordingQuotaAsync()
    {
        if (IsPro) return;
        var response = await _client.QuotaAsync("recording", "peek").ConfigureAwait(false);
        if (response.Reached && response.Ok)
        {
            RecordingQuotaUsed = response.Used;
            RecordingQuotaLimit = response.Limit > 0 ? response.Limit : FreeRecordingsPerMonth;
        }
    }

    /// <summary>Libellé du panneau Licence : « X enregistrements sur N utilisés ce mois-ci ».</summary>
    public string RecordingQuotaText =>
        $"{RecordingQuotaUsed} enregistrement{(RecordingQuotaUsed > 1 ? "s" : "")} gratuit{(RecordingQuotaUsed > 1 ? "s" : "")} " +
        $"sur {RecordingQuotaLimit} utilisé{(RecordingQuotaUsed > 1 ? "s" : "")} ce mois-ci.";

    // ---------- Place d'appel partagée ----------

    /// <summary>
    /// Licence installée sur ce poste : une seule conversation à la fois est autorisée par licence ; le poste tient
    /// la place d'appel tant qu'il est en communication.
    /// </summary>
    private bool SeatShared => IsPro && HasKey && _token != null;
    /// <summary>
    /// Whether this station currently holds the seat. It decides between "begin" and "renew".
    /// </summary>
    private bool _seatHeld;

    /// <summary>
    /// Réserve la place d'appel partagée avant une communication. Renvoie un message d'attente si un collègue
    /// appelle déjà avec la même licence (l'appel est refusé), <c>null</c> sinon. Hors-ligne : pas de blocage.
    /// </summary>
    public async Task<string?> AcquireCallSeatAsync()
    {
        if (!SeatShared) return null;
        // The first request begins the seat. Later calls while it is held renew it.
        var response = await _client.CallLockAsync(_token!.Key, _seatHeld ? "renew" : "begin").ConfigureAwait(false);
        if (response.Ok) { _seatHeld = true; return null; }
        if (response.ErrorCode == "call_busy")
        {
            _log.Info(Category, "Conversation refusée : " + response.Message);
            return response.Message;
        }
        // Errors other than "call_busy", and no answer at all, never block the call.
        return null;
    }

    /// <summary>
    /// Vérifie, sans la réserver, si la place est occupée ailleurs.
    /// Renvoie le message « place occupée » si un collègue appelle déjà avec la même licence, <c>null</c> sinon.
    /// </summary>
    public async Task<string?> SeatBusyElsewhereAsync()
    {
        if (!SeatShared) return null;
        var response = await _client.CallLockAsync(_token!.Key, "peek").ConfigureAwait(false);
        // Read-only check: the seat is neither taken nor renewed.
        return response.ErrorCode == "call_busy" ? response.Message : null;
    }

    /// <summary>Renouvelle la place tenue par ce poste pendant un appel.</summary>
    public async Task RenewCallSeatAsync()
    {
        if (_seatHeld && SeatShared) await _client.CallLockAsync(_token!.Key, "renew").ConfigureAwait(false);
    }

    /// <summary>Libère immédiatement la place à la fin d'une conversation (le prochain collègue n'attend pas l'expiration).</summary>
    public async Task ReleaseCallSeatAsync()
    {
        if (!_seatHeld) return;
        // The flag is cleared before the network call, so a failed "end" still leaves this station
        // free to begin again.
        _seatHeld = false;
        if (_token != null && HasKey) await _client.CallLockAsync(_token.Key, "end").ConfigureAwait(false);
    }

    /// <summary>
    /// Étape 3 (appareils épuisés) : libère un poste listé lors de l'activation PUIS termine l'activation en attente.
    /// <paramref name="session"/> vient de la réponse « device_limit ».
    /// </summary>
    public async Task<ActivationOutcome> ReleaseAndActivateAsync(string session, long deviceId)
    {
        // session comes from the earlier "device_limit" reply. The server frees the device and
        // then finishes that activation.
        var response = await _client.ReleaseAsync(session, deviceId).ConfigureAwait(false);
        return Outcome(response, "libération d'un appareil");
    }

    /// <summary>Convertit une réponse serveur en résultat d'activation (succès, erreur ou poste à libérer).</summary>
    private ActivationOutcome Outcome(LicenseResponse response, string reason)
    {
        // A reply that is Ok but carries an unsigned token, or one for another device, is reported
        // as a failure.
        if (response.Ok && response.Token != null)
        {
            if (!Store(response.Token, reason))
                return new ActivationOutcome { Message = "Le jeton reçu n'est pas valide pour ce poste. Contactez support@vendor.example." };
            return new ActivationOutcome
            {
                Ok = true,
                Message = $"{PlanLabel} est activé sur cet ordinateur.",
                SharedWith = response.SharedWith,
                Team = response.Team,
            };
        }
        // Only "device_limit" with a session gives the caller a list of devices to free through
        // ReleaseAndActivateAsync.
        if (response.ErrorCode == "device_limit" && response.Session != null)
            return new ActivationOutcome
            {
                Message = response.Message, Session = response.Session, Limit = response.Limit, Devices = response.Devices,
            };
        return new ActivationOutcome { Message = response.Message };
    }

    /// <summary>Active une clé saisie par l'utilisateur. Renvoie (ok, message à afficher).</summary>
    public async Task<LicenseResult> ActivateAsync(string key)
    {
        // Keys are compared in upper case. Anything shorter than 20 characters is rejected without
        // a server call.
        key = (key ?? "").Trim().ToUpperInvariant();
        if (key.Length < 20) return new LicenseResult(false, "Saisissez la clé complète, de la forme ALLO-XXXX-XXXX-XXXX-XXXX.");
        var response = await _client.ActivateAsync(key).ConfigureAwait(false);
        if (!response.Ok || response.Token == null) return new LicenseResult(false, response.Message);
        if (!Store(response.Token, "activation")) return new LicenseResult(false, "Le jeton reçu n'est pas valide pour ce poste. Contactez support@vendor.example.");
        return new LicenseResult(true, $"{PlanLabel} est activé sur cet ordinateur.");
    }

    /// <summary>Démarre l'essai de 14 jours à la demande de l'utilisateur.</summary>
    public async Task<LicenseResult> StartTrialAsync()
    {
        var response = await _client.StartTrialAsync().ConfigureAwait(false);
        if (!response.Ok || response.Token == null)
        {
            if (response.ErrorCode == "trial_used") { _trial.Refused = true; _trial.Save(_trialFile); }   // interdit aussi au niveau serveur
            return new LicenseResult(false, response.Message);
        }
        if (!Store(response.Token, "essai")) return new LicenseResult(false, "Le jeton reçu n'est pas valide pour ce poste. Contactez support@vendor.example.");
        return new LicenseResult(true, "Votre essai de 14 jours a commencé : toutes les fonctions Pro sont disponibles.");
    }

    /// <summary>Libère l'activation de ce poste côté serveur et repasse en version gratuite.</summary>
    public async Task<LicenseResult> DeactivateAsync()
    {
        // No token, or a trial token: there is no server seat to free, so the station is cleared
        // locally and this counts as success.
        if (_token == null || _token.IsTrial) { Clear(keepForMessage: false); return new LicenseResult(true, "Ce poste est repassé en version gratuite."); }
        var response = await _client.DeactivateAsync(_token.Key).ConfigureAwait(false);
        // An answer of any kind, even a refusal, lets the station be cleared below.
        if (!response.Reached)
        {
            // Serveur injoignable : on conserve la licence ici (sinon l'appareil resterait compté et l'utilisateur
            // perdrait l'accès alors qu'aucune place n'a été libérée côté serveur).
            return new LicenseResult(false, response.Message);
        }
        // From here on this station no longer asks for an automatic trial.
        _trial.Refused = true;   // un poste désactivé ne retente pas l'essai (anti-abus)
        _trial.Save(_trialFile);
        Clear(keepForMessage: false);
        return new LicenseResult(true, "Ce poste est libéré : la licence peut être activée sur un autre ordinateur.");
    }

    // ---------- Essai premier lancement : migration et rappels ----------

    /// <summary>Code de migration mémorisé sur ce poste (null tant que le serveur ne l'a pas émis).</summary>
    public string? MigrationCode => _trial.MigrationCode;

    /// <summary>
    /// Déclare sur le serveur un import depuis <paramref name="source"/> et obtient un code de migration, mémorisé
    /// localement. Renvoie le code connu sur ce poste (éventuellement celui déjà mémorisé si la demande échoue).
    /// </summary>
    public async Task<string?> RequestMigrationCodeAsync(string source)
    {
        var response = await _client.MigrationAsync(source).ConfigureAwait(false);
        // A failed request keeps any code already saved.
        if (response.Ok && !string.IsNullOrEmpty(response.Code))
        {
            _trial.MigrationCode = response.Code;
            _trial.Save(_trialFile);
            _log.Info(Category, $"Code de migration obtenu après un import depuis {source}.");
        }
        return _trial.MigrationCode;
    }

    /// <summary>
    /// Rappel d'essai à afficher UNE fois (J-3 puis J-1) : ne signale plus une date passée ni un rappel déjà envoyé.
    /// </summary>
    public int? TakeTrialReminder()
    {
        // Only exactly 3 or 1 days left qualify. Each value is saved once, so each reminder shows
        // at most once.
        if (Status != LicenseStatus.Trial || IsBeta || DaysLeft is not ({ } left and (3 or 1))) return null;
        if (_trial.Reminders.Contains(left)) return null;
        _trial.Reminders.Add(left);
        _trial.Save(_trialFile);
        return left;
    }

    /// <summary>Vrai si le résumé de fin d'essai doit s'afficher (une seule fois, sur les 7 premiers jours de retour en version gratuite).</summary>
    public bool TakeTrialEndSummary()
    {
        // The end date must fall within the last 7 days. A paid token that expired is not a trial
        // end.
        if (Status != LicenseStatus.Expired || (_token != null && !_token.IsTrial) || ExpiresAt is not { } end
            || end <= DateTimeOffset.Now.AddDays(-7)) return false;
        if (_trial.SummaryShown) return false;
        _trial.SummaryShown = true;
        _trial.Save(_trialFile);
        return true;
    }

    private bool Store(string raw, string reason)
    {
        var parsed = LicenseToken.Parse(raw);
        // A rejected token leaves the current token and file untouched.
        if (parsed == null || !string.Equals(parsed.DeviceId, DeviceId.Value, StringComparison.OrdinalIgnoreCase))
        {
            _log.Warn(Category, $"Jeton rejeté ({reason}) : signature ou poste incorrect.");
            return false;
        }
        // The in-memory token is replaced before the disk write. If the write fails, the licence
        // still holds for this session.
        _token = parsed;
        LastServerMessage = null;
        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // The raw signed text is what gets saved. Load verifies the signature again from it.
            File.WriteAllText(_file, JsonSerializer.Serialize(new { token = raw, verifiedAt = DateTimeOffset.Now }));
        }
        catch (Exception ex) { _log.Warn(Category, "Enregistrement du fichier de licence impossible : " + ex.Message); }
        _log.Info(Category, $"Jeton enregistré ({reason}) : {(parsed.Type.Length > 0 ? parsed.Type : parsed.Plan)}{(parsed.IsTrial ? " (essai)" : "")}");
        Evaluate();
        // Always raised, because the plan can change while Status stays Active.
        Changed?.Invoke();
        return true;
    }

    private void Clear(bool keepForMessage)
    {
        // keepForMessage keeps both token and file. The status is still recomputed.
        if (!keepForMessage)
        {
            _token = null;
            try { if (File.Exists(_file)) File.Delete(_file); } catch { }
        }
        Evaluate();
        Changed?.Invoke();
    }

    /// <summary>État d'essai local de ce poste.</summary>
    private TrialState _trial = new();

    /// <summary>
    /// État de l'essai persisté dans son propre fichier, séparé de <c>licence.json</c> : date de début,
    /// refus déjà constaté, message de fin affiché, code de migration et rappels J-3/J-1 délivrés.
    /// </summary>
    private sealed class TrialState
    {
        /// <summary>Date locale du premier départ de l'essai sur ce poste.</summary>
        public DateTimeOffset? LocalStartedAt { get; set; }
        /// <summary>Le serveur a déjà refusé l'essai : pas de tentative locale supplémentaire.</summary>
        public bool Refused { get; set; }
        /// <summary>Le résumé de fin d'essai n'est affiché qu'une fois.</summary>
        public bool SummaryShown { get; set; }
        /// <summary>Code de migration retransmis par le serveur lors d'un import ; aucun état ne l'invente localement.</summary>
        public string? MigrationCode { get; set; }
        /// <summary>Rappels J-3/J-1 déjà affichés ; évite l'affichage répété.</summary>
        public List<int> Reminders { get; set; } = [];
        /// <summary>Dernière demande d'essai en bêta (re-tentative d'un essai refusé) : limite à une fois par jour.</summary>
        public DateTimeOffset? LastTrialRequest { get; set; }

        /// <summary>Charge l'état ou crée un état vide que le premier essai complétera.</summary>
        public static TrialState Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<TrialState>(File.ReadAllText(path)) ?? new();
            }
            catch (Exception) { }
            return new();
        }
        /// <summary>Persiste l'état dans son fichier ; un échec disque n'arrête pas l'interface.</summary>
        public void Save(string path)
        {
            try
            {
                // Creates the data folder if it is missing. Every error here is swallowed.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(this));
            }
            catch (Exception) { }
        }
    }
}
