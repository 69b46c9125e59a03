using System.Globalization;
using System.IO;
using System.Text.Json;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Logging;

namespace TelephoneSip.Sms;

/// <summary>
/// Envoi des SMS après un appel manqué. On n'écrit pas à n'importe qui : un numéro masqué,
/// un fixe ou un numéro surtaxé ne reçoit jamais de SMS.
/// On en renvoie un seul par numéro dans la fenêtre de temps prévue, avec une plage horaire
/// journalière pour ne rien envoyer la nuit. Les SMS produits hors plage sont mis en attente.
/// </summary>
public sealed class SmsEngine
{
    public const string Category = "SMS";

    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Fournisseur optionnel de l'heure de rappel en ne-pas-déranger ; sans lui, le délai fixe.</summary>
    public static Func<DateTime?>? CallbackOverride { get; set; }

    /// <summary>
    /// Regions counted as domestic: metropolitan France plus the overseas departments whose mobiles
    /// are accepted without the international option.
    /// </summary>
    private static readonly HashSet<string> DomesticRegions = new(StringComparer.Ordinal) { "FR", "GP", "MQ", "GF", "RE", "YT" };

    /// <summary>Plages des mobiles d'outre-mer : 06xx + indicatif du département/territoire français.</summary>
    private static readonly (string Prefix, string Country)[] OverseasMobiles =
    {
        ("0690", "590"), ("0691", "590"),       // Guadeloupe
        ("0692", "262"), ("0693", "262"),       // La Réunion
        ("0639", "262"),                        // Mayotte (les fixes sont en 0269)
        ("0694", "594"),                        // Guyane
        ("0696", "596"), ("0697", "596")        // Martinique
    };

    private readonly FileLog _log;
    private readonly CallHistoryRepository _history;
    private readonly string _statePath;
    private readonly object _lock = new();
    private SmsState _state;

    public SmsEngine(FileLog log, CallHistoryRepository history)
    {
        _log = log;
        _history = history;
        _statePath = Path.Combine(AppPaths.DataDirectory, "sms.json");
        _state = LoadState();
    }

    /// <summary>Réglages courants ; la lecture se fait au moment de l'appel pour suivre les changements.</summary>
    public Func<AppSettings>? Settings { get; set; }

    /// <summary>Indicateur « les SMS sont autorisés » du produit.</summary>
    public Func<bool> Allowed { get; set; } = () => false;

    /// <summary>Compte rendu destiné à la pastille de notification de la barre des tâches.</summary>
    public event Action<string, bool>? Reported;

    /// <summary>Point d'entrée : un motif existe, l'appel vient de se terminer.</summary>
    public void OnTrigger(SmsTrigger trigger, string callerNumber, string? lineId, long historyId)
    {
        var settings = Settings?.Invoke();
        if (settings == null || !Allowed() || !settings.IsSmsActive)
        {
            return;
        }
        var (rules, lineName, schedule) = RulesFor(settings, lineId);
        if (rules is null || !rules.Enabled || !rules.IsTriggerOn(trigger))
        {
            _log.Info(Category, (rules is null || !rules.Enabled)
                ? callerNumber + " : pas de SMS (SMS automatique désactivé sur la ligne « " + lineName + " »)."
                : $"{callerNumber} : pas de SMS (motif {trigger} non coché sur la ligne « {lineName} »).");
            return;
        }
        if (CheckMobile(callerNumber, settings.SmsInternational, out var rejection) is not { } to)
        {
            _log.Info(Category, callerNumber + " : pas de SMS (" + rejection + ").");
            return;
        }
        if (BlockList.IsBlocked(callerNumber))
        {
            return;           // jamais de SMS à un numéro bloqué
        }

        lock (_lock)
        {
            var key = PhoneNumberFormatter.ToKey(callerNumber);
            // Throttle window in hours, never below 1 even if the setting is 0 or negative; keys
            // are normalised so differently formatted spellings of one number share a slot.
            if (_state.LastSent.TryGetValue(key, out var last) && DateTime.UtcNow - last < TimeSpan.FromHours(Math.Max(1, settings.SmsMaxPerNumberHours)))
            {
                _log.Info(Category, $"{callerNumber} : pas de SMS, un SMS a déjà été envoyé à ce numéro depuis moins de {settings.SmsMaxPerNumberHours} h.");
                return;
            }
            // The slot is taken before sending and is kept even if the send later fails or is
            // queued, so a second call in the window gets no message.
            _state.LastSent[key] = DateTime.UtcNow;          // réservé tout de suite pour éviter un doublon
            SaveState();
        }

        var text = Render(rules.TextFor(trigger), rules, lineName, callerNumber, trigger, schedule, DateTime.Now);
        // Sender precedence: the line's own sender, then for OVH one derived from the line name,
        // else null so the provider default applies.
        var sender = rules.Sender ?? (settings.SmsProvider == "ovh" ? SmsRules.DefaultSenderFor(lineName) : null);
        var item = new SmsQueued { To = to, Text = text, HistoryId = historyId, Number = callerNumber, Sender = sender };
        // The window is checked after rendering, so a queued message keeps the callback time
        // computed when the call ended.
        if (!InWindow(settings, DateTime.Now))
        {
            lock (_lock)
            {
                _state.Queue.Add(item);
                SaveState();
            }
            _log.Info(Category, callerNumber + " : SMS mis en attente jusqu'à " + settings.SmsWindowStart + " (hors plage d'envoi).");
            TryRun(() => _history.SetSms(historyId, "en_attente", text));
            return;
        }
        // Fire and forget: SendAsync catches its own errors, so nothing is lost by not awaiting
        // it.
        _ = SendAsync(item, settings);
    }

    /// <summary>Envoie les SMS en attente dès que la plage horaire le permet.</summary>
    public void FlushQueue()
    {
        var settings = Settings?.Invoke();
        // Outside the window nothing is taken from the queue; the items stay on disk for the next
        // flush.
        if (settings == null || !Allowed() || !InWindow(settings, DateTime.Now))
        {
            return;
        }
        List<SmsQueued> ready;
        lock (_lock)
        {
            if (_state.Queue.Count == 0)
            {
                return;
            }
            // The queue is copied and cleared under the lock before sending, so a concurrent flush
            // cannot send the same item twice.
            ready = new List<SmsQueued>(_state.Queue);
            _state.Queue.Clear();
            SaveState();
        }
        foreach (var item in ready)
        {
            _ = SendAsync(item, settings);
        }
    }

    /// <summary>Envoi d'un SMS de test depuis le formulaire ; lève l'exception du fournisseur.</summary>
    public static async Task<string> SendTestAsync(AppSettings settings, string number, string text, string? sender = null)
    {
        // Tests always allow foreign mobiles, whatever the international setting.
        var to = CheckMobile(number, true, out var reason)
            ?? throw new InvalidOperationException("Ce numéro ne peut pas recevoir de SMS : " + reason + ".");
        var provider = CreateProvider(settings, sender) ?? throw new InvalidOperationException("Aucun fournisseur de SMS configuré.");
        return await provider.SendAsync(to, text, CancellationToken.None).ConfigureAwait(false);
    }

    private async Task SendAsync(SmsQueued item, AppSettings settings)
    {
        var provider = CreateProvider(settings, item.Sender);
        if (provider is null)
        {
            _log.Warn(Category, "SMS non envoyé : aucun fournisseur configuré.");
            TryRun(() => _history.SetSms(item.HistoryId, "erreur", item.Text + " (aucun fournisseur configuré)"));
            return;
        }
        try
        {
            var reference = await provider.SendAsync(item.To, item.Text, CancellationToken.None).ConfigureAwait(false);
            _log.Info(Category, $"{item.Number} : SMS envoyé par {provider.Name} ({reference}).");
            TryRun(() => _history.SetSms(item.HistoryId, "envoye", item.Text));
            Reported?.Invoke("SMS envoyé à " + PhoneNumberFormatter.Format(item.Number), true);
        }
        catch (Exception ex)
        {
            _log.Warn(Category, item.Number + " : SMS non envoyé.", ex);
            TryRun(() => _history.SetSms(item.HistoryId, "erreur", item.Text + " (" + ex.Message + ")"));
            Reported?.Invoke("SMS non envoyé à " + PhoneNumberFormatter.Format(item.Number) + " : " + ex.Message, false);
        }
    }

    /// <summary>Fournisseur de SMS correspondant aux réglages ; null s'il n'est pas configuré.</summary>
    public static ISmsProvider? CreateProvider(AppSettings settings, string? sender = null)
    {
        // A blank or whitespace sender becomes null so the configured default is used.
        sender = string.IsNullOrWhiteSpace(sender) ? null : sender.Trim();   // vide = expéditeur par défaut du fournisseur
        if (settings.SmsProvider == "ovh" && !string.IsNullOrWhiteSpace(settings.OvhSmsService))
        {
            var consumerKey = SecretProtector.Unprotect(settings.OvhConsumerKeyProtected);
            // A missing or unreadable consumer key yields null, reported as "no provider
            // configured".
            return string.IsNullOrEmpty(consumerKey) ? null : new OvhSmsProvider(consumerKey, settings.OvhSmsService, sender ?? settings.OvhSmsSender);
        }
        if (settings.SmsProvider == "twilio" && !string.IsNullOrWhiteSpace(settings.TwilioAccountSid) && !string.IsNullOrWhiteSpace(settings.TwilioFrom))
        {
            var token = SecretProtector.Unprotect(settings.TwilioAuthTokenProtected);
            return string.IsNullOrEmpty(token) ? null : new TwilioSmsProvider(settings.TwilioAccountSid, token, sender ?? settings.TwilioFrom);
        }
        return null;
    }

    /// <summary>Réglages SMS de la ligne de l'appel et le nom affiché dans les messages (celui de la ligne).</summary>
    private static (SmsRules Rules, string LineName, AvailabilitySchedule Schedule) RulesFor(AppSettings settings, string? lineId)
    {
        if (lineId is not null)
        {
            var line = settings.ExtraLines.Find(l => l.Id == lineId);
            if (line is not null)
            {
                var extraName = string.IsNullOrWhiteSpace(line.CallerDisplayName) ? line.DisplayLabel : line.CallerDisplayName.Trim();
                return (line.Sms, extraName, AvailabilitySchedule.FromLine(line));
            }
        }
        // The main line may have no display name; the company then defaults to an empty string
        // unless the rules set one.
        var name = string.IsNullOrWhiteSpace(settings.CallerDisplayName) ? "" : settings.CallerDisplayName.Trim();
        return (settings.Sms, name, AvailabilitySchedule.FromSettings(settings));
    }

    /// <summary>Compose le texte envoyé à l'appelant (remplace prenom/entreprise/heure_rappel/lien_rdv).</summary>
    public static string Render(string template, SmsRules rules, string lineName, string callerNumber, SmsTrigger trigger, AvailabilitySchedule schedule, DateTime now)
    {
        var first = (ContactDirectory.FindName(callerNumber) ?? "").Trim();
        // A multi-word personal name keeps only its first word, e.g. "Marie Dupont" gives "Marie";
        // company-like names are dropped.
        if (first.Contains(' ') && !LooksLikeCompany(first))
        {
            first = first.Split(' ')[0];          // un contact personne n'est pas une société
        }
        else if (LooksLikeCompany(first))
        {
            first = "";                           // jamais d'entreprise dans un message personnalisé
        }
        var company = string.IsNullOrWhiteSpace(rules.Company) ? lineName : rules.Company.Trim();
        // En ne-pas-déranger, l'heure fournie par CallbackOverride prime ; sinon le délai fixe.
        var predicted = trigger == SmsTrigger.DoNotDisturb ? CallbackOverride?.Invoke() : null;
        // The override only counts when it is in the future and gets 5 minutes of margin;
        // otherwise the delay is at least 5 minutes, e.g. 14:02 with 30 gives 14:32.
        var at = predicted is { } p && p > now ? p.AddMinutes(5) : now.AddMinutes(Math.Max(5, rules.CallbackDelayMinutes));
        var callback = trigger == SmsTrigger.Closed ? NextOpeningText(schedule, now) : CallbackText(at, now);
        var text = template
            .Replace("{prenom}", first)
            .Replace("{entreprise}", company)
            .Replace("{heure_rappel}", callback)
            .Replace("{lien_rdv}", (rules.BookingLink ?? "").Trim());
        // Empty placeholders leave double spaces and stray spaces before punctuation; e.g.
        // "Bonjour {prenom}, ..." with no name becomes "Bonjour, ...".
        while (text.Contains("  "))
        {
            text = text.Replace("  ", " ");
        }
        return text.Replace(" ,", ",").Replace(" .", ".").Trim();
    }

    private static bool LooksLikeCompany(string name)
    {
        // Any digit, or an empty name, is treated as a company so no placeholder name is inserted.
        if (name.Length == 0 || name.Any(char.IsDigit))
        {
            return true;
        }
        string[] words = { "SARL", "SAS", "Cabinet", "Agence", "Garage", "Studio", "Société", "Pharmacie", "Boulangerie", "Imprimerie" };
        return words.Any(w => name.StartsWith(w, StringComparison.CurrentCultureIgnoreCase) || name.EndsWith(w, StringComparison.CurrentCultureIgnoreCase));
    }

    private static string CallbackText(DateTime at, DateTime now)
    {
        // Rounds up to the next 5 minutes: 14:32 becomes 14:35, 14:35 stays, 23:58 becomes 0:00
        // the next day and reads "demain".
        var rounded = new DateTime(at.Year, at.Month, at.Day, at.Hour, at.Minute / 5 * 5, 0).AddMinutes(at.Minute % 5 == 0 ? 0 : 5);
        var time = rounded.Hour + " h " + rounded.Minute.ToString("00");
        return rounded.Date == now.Date ? time : "demain à " + time;
    }

    /// <summary>Prochaine ouverture telle qu'on la dit dans un SMS (« aujourd'hui à 9 h 30 », « jeudi à 9 h »).</summary>
    public static string NextOpeningText(AvailabilitySchedule schedule, DateTime now)
    {
        var next = NextOpening(schedule, now);
        if (next is null)
        {
            return "dès que possible";
        }
        var clock = next.Value.Hour + " h " + next.Value.Minute.ToString("00");
        if (next.Value.Date == now.Date)
        {
            return "aujourd'hui à " + clock;
        }
        return next.Value.Date == now.Date.AddDays(1) ? "demain à " + clock : next.Value.ToString("dddd", French) + " à " + clock;
    }

    /// <summary>Prochain moment où la ligne est de nouveau décrochée : ouverture ou fin de pause.</summary>
    public static DateTime? NextOpening(AvailabilitySchedule schedule, DateTime now)
    {
        if (!schedule.Enabled)
        {
            return null;
        }
        // Eight days covers the same weekday next week, when today's opening has already passed.
        for (var offset = 0; offset < 8; offset++)
        {
            var day = now.Date.AddDays(offset);
            // DayOfWeek starts on Sunday; this shifts it so Monday is index 0 and Sunday is 6.
            if (!schedule.Days[((int)day.DayOfWeek + 6) % 7])        // Monday index = 0
            {
                continue;
            }
            var candidates = new List<DateTime> { day + schedule.Start };
            if (schedule.BreakEnd.HasValue)
            {
                candidates.Add(day + schedule.BreakEnd.Value);
            }
            foreach (var candidate in candidates.OrderBy(c => c))
            {
                // IsAvailableAt rejects candidates that fall in a closed period, such as a break
                // end outside the opening hours.
                if (candidate > now && schedule.IsAvailableAt(candidate))
                {
                    return candidate;
                }
            }
        }
        return null;
    }

    /// <summary>Longueur du message et nombre de SMS consommés (70/67 caractères en Unicode, 160/153 en GSM 7 bits).</summary>
    public static (int Length, int Parts) Count(string text)
    {
        const string gsm7 = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        const string ext = "^{}\\[~]|€";
        var unicode = text.Any(c => gsm7.IndexOf(c) < 0 && ext.IndexOf(c) < 0);
        // Extension characters take an escape plus the character in GSM 7-bit, hence two units
        // each; in Unicode each UTF-16 unit counts one.
        var length = unicode ? text.Length : text.Sum(c => ext.IndexOf(c) >= 0 ? 2 : 1);   // « € » et crochets comptent double
        var single = unicode ? 70 : 160;
        var multi = unicode ? 67 : 153;
        // Multi-part messages lose room to the concatenation header: 161 GSM characters give
        // ceil(161/153) = 2 parts.
        var parts = length == 0 ? 0 : length <= single ? 1 : (int)Math.Ceiling(length / (double)multi);
        return (length, parts);
    }

    /// <summary>Numéro en E.164 (<c>+33…</c>) s'il est un mobile pouvant recevoir un SMS ; sinon null.</summary>
    public static string? ToMobileE164(string number, bool international) => CheckMobile(number, international, out _);

    /// <summary>
    /// Le même contrôle, avec la raison du refus (fixe, surtaxé, VoIP, étranger…) pour que
    /// l'écran et le journal disent pourquoi aucun SMS n'est parti. <br/>
    /// <c>international</c> : autoriser les mobiles étrangers.
    /// </summary>
    public static string? CheckMobile(string number, bool international, out string reason)
    {
        var raw = (number ?? "").Trim();
        var digits = PhoneNumberFormatter.DigitsOnly(raw);
        if (digits.Length == 0)
        {
            reason = "numéro masqué";
            return null;
        }
        var assumeE164 = raw.StartsWith("+", StringComparison.Ordinal);
        // A leading "+" or "00" marks an international number; otherwise the digits are parsed as
        // French national.
        var candidate = assumeE164 ? "+" + digits
                      : digits.StartsWith("00", StringComparison.Ordinal) ? "+" + digits[2..] : digits;
        // Mobiles d'outre-mer composés au format national : 0690 12 34 56 → +590 690 12 34 56.
        if (!assumeE164 && digits.Length == 10)
        {
            foreach (var (prefix, country) in OverseasMobiles)
            {
                if (digits.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // The trunk 0 is replaced by the overseas country code: 0692123456 becomes
                    // +262692123456.
                    candidate = "+" + country + digits[1..];
                    break;
                }
            }
        }
        var util = PhoneNumbers.PhoneNumberUtil.GetInstance();
        PhoneNumbers.PhoneNumber parsed;
        try
        {
            parsed = util.Parse(candidate, "FR");
        }
        catch (PhoneNumbers.NumberParseException)
        {
            reason = "numéro invalide";
            return null;
        }
        if (!util.IsValidNumber(parsed))
        {
            // Numéros courts, à valeur ajoutée ou invalides : aucun SMS.
            reason = "numéro court, surtaxé ou invalide";
            return null;
        }
        var region = util.GetRegionCodeForNumber(parsed) ?? "";
        var domestic = DomesticRegions.Contains(region);
        if (!domestic && !international)
        {
            reason = "numéro étranger (option « mobiles étrangers » désactivée)";
            return null;
        }
        var kind = util.GetNumberType(parsed);
        // France : MOBILE uniquement. Étranger : FIXED_LINE_OR_MOBILE accepté aussi, faute de distinction.
        var isMobile = kind == PhoneNumbers.PhoneNumberType.MOBILE || (!domestic && kind == PhoneNumbers.PhoneNumberType.FIXED_LINE_OR_MOBILE);
        if (!isMobile)
        {
            reason = kind switch
            {
                PhoneNumbers.PhoneNumberType.FIXED_LINE => "numéro fixe",
                PhoneNumbers.PhoneNumberType.PREMIUM_RATE => "numéro surtaxé",
                PhoneNumbers.PhoneNumberType.SHARED_COST => "numéro à coût partagé",
                PhoneNumbers.PhoneNumberType.TOLL_FREE => "numéro vert",
                PhoneNumbers.PhoneNumberType.VOIP => "numéro VoIP (box, standard)",
                _ => "pas un numéro de mobile"
            };
            return null;
        }
        reason = "";
        return util.Format(parsed, PhoneNumbers.PhoneNumberFormat.E164);
    }

    private static bool InWindow(AppSettings settings, DateTime now)
    {
        var start = AvailabilitySchedule.ParseTime(settings.SmsWindowStart) ?? new TimeSpan(8, 30, 0);
        var end = AvailabilitySchedule.ParseTime(settings.SmsWindowEnd) ?? new TimeSpan(20, 0, 0);
        var time = now.TimeOfDay;
        // Start is inclusive and end exclusive; a window that crosses midnight (start after end)
        // never matches.
        return time >= start && time < end;
    }

    private SmsState LoadState()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                // A file holding JSON null also gives an empty state.
                return JsonSerializer.Deserialize<SmsState>(File.ReadAllText(_statePath)) ?? new SmsState();
            }
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "État des SMS illisible, remis à zéro.", ex);
        }
        return new SmsState();
    }

    private void SaveState()
    {
        try
        {
            // Entries older than 7 days are pruned on every save, so a throttle window over a week
            // no longer applies.
            foreach (var key in _state.LastSent.Where(kv => DateTime.UtcNow - kv.Value > TimeSpan.FromDays(7)).Select(kv => kv.Key).ToList())
            {
                _state.LastSent.Remove(key);     // on n'a plus besoin de l'historique au-delà d'une semaine
            }
            File.WriteAllText(_statePath, JsonSerializer.Serialize(_state));
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "État des SMS non enregistré.", ex);
        }
    }

    private void TryRun(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)                          // la trace dans l'historique est accessoire
        {
            _log.Warn(Category, "Trace du SMS dans l'historique impossible.", ex);
        }
    }

    /// <summary>Un SMS construit (numéro en E.164, texte rendu) mis en attente hors plage.</summary>
    private sealed class SmsQueued
    {
        public string To { get; set; } = "";
        public string Text { get; set; } = "";
        public long HistoryId { get; set; }
        public string Number { get; set; } = "";
        /// <summary>Expéditeur retenu : celui de la ligne ; à défaut, pour OVH, dérivé du nom de la ligne.</summary>
        public string? Sender { get; set; }
    }

    private sealed class SmsState
    {
        /// <summary>
        /// Times are UTC so the throttle is not disturbed by daylight-saving changes.
        /// </summary>
        public Dictionary<string, DateTime> LastSent { get; set; } = new();
        public List<SmsQueued> Queue { get; set; } = new();
    }
}
