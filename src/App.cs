/*
 * Ties calendar focus, per-line rules for the extra SIP lines and user notifications into the WPF
 * application. FocusService raises Changed, which queues ApplyFocus on the dispatcher. ApplyFocus
 * switches the main line or the chosen extra lines to do-not-disturb or forwarding during a
 * meeting, then restores them when it ends; the _focus* fields record what it changed, so manual
 * choices are left alone. ApplyLineRules builds one LineRule per running extra line and hands its
 * policy to CallManager; ApplyLineStatus and ApplyLineSchedules then turn the chosen status and
 * the schedule into that policy and the view model. Main-line status changes are merged into one
 * notification, and Notify shows a popup, a tray balloon or both, according to the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TelephoneSip.Ai;
using TelephoneSip.Audio;
using TelephoneSip.Calls;
using TelephoneSip.Configuration;
using TelephoneSip.Contacts;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Licensing;
using TelephoneSip.Logging;
using TelephoneSip.Sip;
using TelephoneSip.Sms;
using TelephoneSip.Todo;
using TelephoneSip.UI;
using TelephoneSip.Agenda;
using TelephoneSip.Ovh;

namespace TelephoneSip
{
    public partial class App : Application
    {
        // État du focus selon l'agenda.
        private FocusService? _focus;
        /// <summary>
        /// Only non-null while focus has actually switched something; DoNotDisturbException reads
        /// it, so priority numbers bypass do-not-disturb only during an applied meeting.
        /// </summary>
        private string? _focusApplied;       // id de réunion au statut appliqué
        /// <summary>
        /// Holds the action really applied, so it is "dnd" when forwarding was configured but the
        /// main line could not forward.
        /// </summary>
        private string? _focusAppliedStatus; // "dnd" ou "forward" — sert à rétablir le statut au retour à disponible
        private bool _focusAppliedMain;      // le statut a été appliqué à la ligne principale (sinon aux lignes supplémentaires cochées)
        /// <summary>
        /// Compared with the current meeting id in ApplyFocus; it keeps its value after the meeting
        /// ends but only ever matches that one meeting.
        /// </summary>
        private string? _focusSkipped;       // réunion au cours de laquelle l'utilisateur a remis à disponible
        /// <summary>
        /// Set inside try/finally around every view-model write made by focus, so the handlers in
        /// InitializeFocus do not mistake those writes for manual changes.
        /// </summary>
        private bool _focusChanging;         // bascule interne du statut par le focus, pour ne pas annuler son propre effet
        /// <summary>
        /// Restarted on each main-line status change and fires once, 1.5 s after the last one.
        /// </summary>
        private DispatcherTimer? _statusNotifyTimer;
        /// <summary>
        /// Label of the last status announced, the baseline for the next comparison.
        /// </summary>
        private string _lastStatusNotified = "";

        private const string MainLineKey = "main";
        private OvhModesClient? _ovhModes;
        private DispatcherTimer? _ovhHeartbeat;
        private int _ovhTicks;
        private bool _ovhBlockedHooked;
        private bool _ovhBlockedSyncing;
        private bool _ovhImporting;
        private bool _ovhReflecting;
        private const string Category = "App";
        private const string SingleInstanceName = "TelephoneSip.SingleInstance";
        private const string ShowWindowEventName = "TelephoneSip.ShowWindow";
        private Mutex? _singleInstance;
        private EventWaitHandle? _showWindowEvent;
        private RegisteredWaitHandle? _showWindowWait;
        /// <summary>
        /// The null! initialisers only silence nullable warnings; these fields must be assigned
        /// during startup before any of the methods below run.
        /// </summary>
        private FileLog _log = null!;
        private SettingsStore _settingsStore = null!;
        private AppSettings _settings = null!;
        private CallHistoryRepository _history = null!;
        private ContactRepository _contacts = null!;
        private ContactsView? _contactsView;
        private HistoryView? _historyView;
        private NotesView? _notesView;
        private TodoView? _todoView;
        private TodoRepository _todo = null!;
        private TodoNotifier? _todoNotifier;
        private CallAnalysisQueue? _aiQueue;
        private ContactSyncService? _contactSync;
        private VoicemailView? _voicemailView;
        private RecordingsView? _recordingsView;
        private ConversationsView? _conversationsView;
        private SoundPlayer? _conversationPlayer;
        private long _conversationPlayingId;
        private BlockedView? _blockedView;
        private StatsView? _statsView;
        private TimeView? _timeView;
        private SmsEngine? _sms;
        private BillingRules _billingRules = null!;
        private bool? _scheduleAvailable;
        private string? _scheduleApplied;
        private BlockedNumberRepository _blocked = null!;
        private LicenseManager _license = null!;
        private SipService _sip = null!;
        private CallManager _calls = null!;
        private ProNudges? _nudges;
        private NudgeWindow? _nudge;
        private DateTime _nextNudgeCheck;
        private Ringtone? _ringtone;
        private MainViewModel? _mainViewModel;
        private MainWindow? _mainWindow;
        private IncomingCallPopups? _popups;
        private TrayIcon _tray = null!;
        private GlobalHotkeys? _hotkeys;
        private HelpWindow? _helpWindow;
        private DispatcherTimer? _volumeSaveTimer;
        private UpdateWindow? _updateWindow;
        private AboutWindow? _aboutWindow;
        private Version? _postponedUpdate;
        private DateTime _postponedUntilUtc;
        private string? _pendingInstaller;
        private bool _silentInstall;
        private bool _autoUpdating;
        private bool _trayHintShown;
        private bool _exiting;
        private long _aiProgressId;
        private NotificationWindow? _aiProgressWindow;
        private bool _aiVoiceHooked;
        private bool _redirectionNotified;

        /// <summary>
        /// Notifie les changements de statut de la ligne principale. Le délai d'attente fusionne
        /// les bascules successives (la fermeture de la vacance sur expiration enchaîne deux statuts)
        /// en une seule notification finale.
        /// </summary>
        private void WireStatusNotifications()
        {
            // Captured before the handlers are attached, so the first real change is compared with
            // the state at wiring time.
            _lastStatusNotified = CurrentStatusLabel();
            // Example: when a vacation expires, VacationChanged and then another toggle fire
            // within milliseconds; each restarts this timer, so NotifyStatus runs once, 1.5 s
            // after the second.
            _statusNotifyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _statusNotifyTimer.Tick += (_, _) =>
            {
                // Stopping first makes each burst of changes produce a single tick.
                _statusNotifyTimer!.Stop();
                NotifyStatus();
            };
            // The bool argument is ignored because the label is recomputed from all four toggles.
            Action<bool> changed = _ =>
            {
                // Within 20 s of _notificationsStartedAt, toggles only refresh the baseline, so
                // the startup state is never announced as a change.
                if ((DateTime.Now - _notificationsStartedAt).TotalSeconds < 20)
                {
                    // Premières secondes de démarrage : le statut de départ est établi, on
                    // réinitialise la base de comparaison sans notifier.
                    _lastStatusNotified = CurrentStatusLabel();
                    return;
                }
                // Stop then Start makes the countdown begin again from this latest change.
                _statusNotifyTimer!.Stop();
                _statusNotifyTimer.Start();
            };
            // The same handler serves all four toggles, because any of them can alter
            // CurrentStatusLabel.
            _mainViewModel.DoNotDisturbChanged += changed;
            _mainViewModel.ClosedChanged += changed;
            _mainViewModel.VacationChanged += changed;
            _mainViewModel.ForwardingChanged += changed;
        }

        /// <summary>
        /// Fixed priority: vacation, then closed, then do-not-disturb (using the view model's
        /// label), then forwarding, else available. Example: closed and do-not-disturb both on
        /// gives "Bureaux fermés".
        /// </summary>
        private string CurrentStatusLabel()
        {
            if (_mainViewModel.IsOnVacation)
            {
                return "Fermeture exceptionnelle";
            }
            if (_mainViewModel.IsClosed)
            {
                return "Bureaux fermés";
            }
            return _mainViewModel.IsDoNotDisturb ? _mainViewModel.DoNotDisturbLabel
                : _mainViewModel.IsForwarding ? "Renvoi d'appels" : "Disponible";
        }

        /// <summary>
        /// Without a contact sync service _focus stays null, and ApplyFocus then returns at once.
        /// </summary>
        private void InitializeFocus()
        {
            if (_contactSync == null)
            {
                return;
            }
            // FocusSources is passed as a delegate, so settings and licence are read again on each
            // call instead of being fixed here.
            _focus = new FocusService(_contactSync, _log, FocusSources);
            // BeginInvoke queues ApplyFocus on the UI dispatcher, so the view model is changed
            // only from that thread, whichever thread raised Changed.
            _focus.Changed += () => Dispatcher.BeginInvoke(new Action(ApplyFocus));
            _calls.DoNotDisturbException = number => _focusApplied != null && IsFocusPriority(number);
            // When the focus callback setting is on, SMS replies get the local end time of the
            // next busy period; otherwise the override yields null.
            SmsEngine.CallbackOverride = () => _settings.FocusCallbackEnabled
                ? _focus?.NextBusyEnd?.ToLocalTime() : null;
            // Reprendre la main pendant la réunion l'écarte du focus
            // jusqu'à sa fin, comme pour un statut de ligne principale rétabli à la main (note 2.23).
            _mainViewModel.DoNotDisturbChanged += enabled =>
            {
                // Any manual switch-off of do-not-disturb while a meeting is applied, whatever
                // status focus set, marks that meeting as skipped and drops the focus state
                // without restoring anything.
                if (!enabled && !_focusChanging && _focusApplied != null)
                {
                    _focusSkipped = _focusApplied;
                    ClearFocus();
                    _log.Info(Category, "Focus : désactivé à la main, la réunion en cours est ignorée.");
                }
            };
            _mainViewModel.ForwardingChanged += enabled =>
            {
                // A manual forwarding switch-off counts only when focus itself applied forwarding;
                // otherwise it is ignored here.
                if (!enabled && !_focusChanging && _focusApplied != null && _focusAppliedStatus == "forward")
                {
                    _focusSkipped = _focusApplied;
                    ClearFocus();
                    _log.Info(Category, "Focus : renvoi désactivé à la main, la réunion en cours est ignorée.");
                }
            };
        }

        /// <summary>
        /// Calendriers pris en compte pour le focus : ceux qui sont reliés à cette instance,
        /// et qu'elle a choisis (note 0.6.12). Aperçu : note 0.7.3.
        /// </summary>
        private IReadOnlyList<string> FocusSources()
        {
            // An empty list makes ApplyFocus treat the situation as no current meeting, which ends
            // any focus already applied.
            if (!_settings.FocusEnabled || !_license.IsPro)
            {
                return Array.Empty<string>();
            }
            // At most two providers can be added, hence the initial capacity.
            var sources = new List<string>(2);
            if (_settings.FocusGoogle)
            {
                sources.Add("google");
            }
            if (_settings.FocusMicrosoft)
            {
                sources.Add("microsoft");
            }
            return sources;
        }

        /// <summary>Contact prioritaire en focus (note 0.8.7).</summary>
        private bool IsFocusPriority(string number)
        {
            // Both sides go through ToKey, so numbers written differently still match; an empty
            // key returns false and so never matches blank entries.
            var key = PhoneNumberFormatter.ToKey(number);
            if (key.Length == 0)
            {
                return false;
            }
            // Entries may be separated by newlines, semicolons or commas; each is trimmed, and a
            // null setting gives no entries.
            foreach (var line in (_settings.FocusPriorityNumbers ?? "").Split('\n', ';', ','))
            {
                if (PhoneNumberFormatter.ToKey(line.Trim()) == key)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Yields extra lines in ExtraLines order; ids in FocusLines with no matching line are
        /// ignored.
        /// </summary>
        private IEnumerable<string> FocusExtraLineIds() =>
            _settings.ExtraLines.Where(l => _settings.FocusLines != null
                && _settings.FocusLines.Contains(l.Id)).Select(l => l.Id);
        /// <summary>
        /// The main line is stored in FocusLines as the empty string.
        /// </summary>
        private bool FocusIncludesMain => _settings.FocusLines != null
            && _settings.FocusLines.Contains("");

        /// <summary>
        /// Applique l'état du focus : une réunion en cours bascule les lignes choisies
        /// (ligne principale via les interrupteurs généraux, lignes supplémentaires via leur statut,
        /// note 0.9.8) en « Ne pas déranger », ou en « Renvoi d'appels » si l'action configurée le
        /// permet (note 0.7.2). Fin de réunion : statut Disponible rétabli (objet 2.34) sans toucher
        /// à ce que l'entreprise avait choisi à la main.
        /// </summary>
        private void ApplyFocus()
        {
            if (_focus == null || _mainViewModel == null)
            {
                return;
            }
            // Sources turned off or no Pro licence count as no meeting, so a running focus gets
            // undone below.
            var current = FocusSources().Count == 0 ? null : _focus.Current;
            // Fin d'une réunion prise en compte : on rétablit Disponible, sans toucher à ce
            // que l'entreprise a choisi à la main avant la réunion (objet 2.34).
            if (_focusApplied != null && (current == null || current.Id != _focusApplied))
            {
                // Ending branch: the applied meeting is over or was replaced by another one.
                _focusChanging = true;
                try
                {
                    // The main line is restored only if focus switched it and it is still in that
                    // state, so a status chosen by hand since then stays.
                    if (_focusAppliedMain)
                    {
                        if (_focusAppliedStatus == "forward")
                        {
                            if (_mainViewModel.IsForwarding)
                            {
                                _mainViewModel.IsForwarding = false;
                            }
                        }
                        else if (_focusAppliedStatus == "dnd" && _mainViewModel.IsDoNotDisturb)
                        {
                            _mainViewModel.IsDoNotDisturb = false;
                        }
                    }
                    // Iterates over a snapshot, so a change to the list made during
                    // SetExtraLineStatus does not break the loop.
                    foreach (var (id, status) in _focusAppliedLines.ToList())
                    {
                        // An extra line goes back to available only if it still shows the status
                        // focus gave it.
                        var option = _mainViewModel.Lines.FirstOrDefault(l => !l.IsAll && l.Id == id);
                        if (option != null && option.Status == status)
                        {
                            SetExtraLineStatus(id, "available");
                        }
                    }
                }
                finally
                {
                    _focusChanging = false;
                }
                // Runs after the finally block so the state is reset even when nothing needed
                // restoring; a following meeting can then be applied in the same call.
                ClearFocus();
                _log.Info(Category, "Focus : fin de la réunion, statut Disponible rétabli.");
            }
            // Stops when there is no meeting, the same meeting is already applied, or the user
            // dismissed this meeting.
            if (current == null || _focusApplied != null || current.Id == _focusSkipped)
            {
                return;
            }
            // Any setting other than "forward" means do-not-disturb.
            var action = _settings.FocusAction == "forward" ? "forward" : "dnd";
            var appliedMain = false;
            var applied = new List<(string Id, string Status)>();
            _focusChanging = true;
            try
            {
                // The main line is switched only when it is fully available; any other state
                // counts as a manual choice and stays.
                if (FocusIncludesMain && !_mainViewModel.IsDoNotDisturb && !_mainViewModel.IsForwarding
                    && !_mainViewModel.IsClosed && !_mainViewModel.IsOnVacation)
                {
                    // If the main line cannot forward, it falls back to do-not-disturb and action
                    // is rewritten, so extra lines and the stored status follow that fallback.
                    if (action == "forward" && _mainViewModel.CanForward)
                    {
                        _mainViewModel.IsForwarding = true;
                    }
                    else
                    {
                        _mainViewModel.IsDoNotDisturb = true;
                        action = "dnd";
                    }
                    appliedMain = true;
                }
                foreach (var id in FocusExtraLineIds())
                {
                    var option = _mainViewModel.Lines.FirstOrDefault(l => !l.IsAll && l.Id == id);
                    // Only lines that are currently available are switched.
                    if (option == null || option.Status != "available")
                    {
                        continue;
                    }
                    // An extra line forwards only when it has a forward text; otherwise it gets
                    // do-not-disturb.
                    var lineAction = action == "forward" && option.ForwardText != null ? "forward" : "dnd";
                    SetExtraLineStatus(id, lineAction);
                    // Each line's own status is kept, so the ending branch can check whether the
                    // line still holds it.
                    applied.Add((id, lineAction));
                }
            }
            finally
            {
                _focusChanging = false;
            }
            // Nothing switched means nothing is recorded, so a later ApplyFocus tries the same
            // meeting again, for example once a line becomes available.
            if (!appliedMain && applied.Count == 0)
            {
                return;
            }
            _focusApplied = current.Id;
            // Must be set before FocusBannerText runs, because the banner text depends on it.
            _focusAppliedStatus = action;
            _focusAppliedMain = appliedMain;
            _focusAppliedLines.Clear();
            _focusAppliedLines.AddRange(applied);
            _mainViewModel.FocusText = FocusBannerText(current);
            _log.Info(Category, $"Focus : réunion « {current.Title} » jusqu'à "
                + $"{current.End.LocalDateTime:HH:mm}, statut {LineStatus.Label(action, "Ne pas déranger")} "
                + $"sur {(appliedMain ? 1 : 0) + applied.Count} ligne(s).");
        }

        /// <summary>
        /// Leaves _focusSkipped untouched, so a dismissed meeting stays ignored until a different
        /// meeting is current.
        /// </summary>
        private void ClearFocus()
        {
            _focusApplied = null;
            _focusAppliedStatus = null;
            _focusAppliedMain = false;
            _focusAppliedLines.Clear();
            if (_mainViewModel != null)
            {
                _mainViewModel.FocusText = null;
            }
        }

        private string FocusBannerText(BusyEvent current)
        {
            // Example: 14:00 becomes "14 h 00" and then "14 h"; 9:30 stays "9 h 30".
            var end = current.End.LocalDateTime.ToString("H 'h' mm").Replace(" h 00", " h");
            var title = string.IsNullOrWhiteSpace(current.Title) ? "réunion" : $"« {current.Title.Trim()} »";
            // The wording follows the applied action and, for do-not-disturb, whether the main
            // line's label says calls go to the answering machine.
            var action = _focusAppliedStatus == "forward" ? "les appels sont renvoyés"
                : _mainViewModel.DoNotDisturbLabel == "Répondeur" ? "les appels sont pris par le répondeur"
                : "les appels sont refusés";
            // The clause about priority contacts appears whenever any priority number is
            // configured.
            var extra = string.IsNullOrWhiteSpace(_settings.FocusPriorityNumbers)
                ? "" : ", vos contacts prioritaires sonnent quand même";
            return $"Réunion en cours : {title} jusqu'à {end} : {action}{extra}.";
        }

        /// <summary>
        /// Poke makes the service refresh, and ApplyFocus runs at once so new settings take effect
        /// without waiting for the next Changed event.
        /// </summary>
        private void ApplyFocusSettings()
        {
            _focus?.Poke();
            ApplyFocus();
        }

        /// <summary>
        /// 1.7. Avant la 1.7, les lignes supplémentaires héritaient des réglages.
        /// Pour chaque ligne qui n'en a pas : on copie les réglages actuels de la ligne principale,
        /// une seule fois, puis les deux réglent leurs règles à part.
        /// </summary>
        private void MigrateLineRules()
        {
            // The settings are saved only when at least one line had its rules copied.
            bool migrated = false;
            foreach (var line in _settings.ExtraLines)
            {
                if (!line.HasOwnConfig)
                {
                    line.CopyRulesFrom(_settings);
                    migrated = true;
                }
            }
            if (migrated)
            {
                _settingsStore.Save(_settings);
                _log.Info(Category, "Lignes supplémentaires : règles copiées depuis la ligne principale (passage en 1.7).");
            }
        }
        private void ApplyLineRules()
        {
            // Collects the ids handled in this pass; rules for any other id are removed
            // afterwards.
            var kept = new HashSet<string>();
            foreach (var line in _settings.ExtraLines)
            {
                // Lines without an entry in _lines get no rule, and any rule they had is dropped
                // by the cleanup loop.
                if (!_lines.ContainsKey(line.Id))
                {
                    continue; // ligne désactivée, tourne sans service
                }
                kept.Add(line.Id);
                if (!_lineRules.TryGetValue(line.Id, out var rule))
                {
                    rule = new LineRule();
                    _lineRules[line.Id] = rule;
                }
                var schedule = AvailabilitySchedule.FromLine(line);
                // Schedules are compared through their JSON form; the first pass (rule.Line still
                // null) always counts as changed.
                var scheduleChanged = rule.Line == null
                    || System.Text.Json.JsonSerializer.Serialize(AvailabilitySchedule.FromLine(line))
                    != System.Text.Json.JsonSerializer.Serialize(rule.Schedule);
                rule.Line = line;
                rule.Schedule = schedule;
                if (scheduleChanged)
                {
                    // Les horaires se vérifient toutes les 30 s (4.16). Modifier le tracé
                    // ou un intervalle le prend en compte de suite, pas au prochain relevé.
                    rule.ScheduleApplied = null;
                    // Clearing both values makes the next ApplyLineSchedules pass treat the
                    // schedule as new and act on it at once.
                    rule.ScheduleAvailable = null;
                }
                // The rule keeps one policy object, which is updated field by field here and
                // passed to CallManager again.
                var policy = rule.Policy;
                // Une ligne gérée par OVH n'a pas de répondeur local, même si un parcours antérieur
                // (import de sauvegarde, migration 1.7) a recopié le réglage.
                policy.VoicemailEnabled = line.VoicemailEnabled && !IsOvhManaged(line.Id);
                policy.VoicemailDelaySeconds = line.VoicemailDelaySeconds;
                policy.VoicemailOnDoNotDisturb = line.VoicemailOnDoNotDisturb;
                policy.VoicemailDirectory = line.VoicemailFolder ?? "";
                // Greetings are filled in later on a background thread, so for a short while the
                // policy can hold the previous greetings.
                PrepareLineGreetings(rule);
                _calls.SetLinePolicy(line.Id, policy);
                ApplyLineStatus(rule);
            }
            // Loops over a copy of the keys because entries are removed during the loop; each
            // removed line also gets a null policy.
            foreach (var lostId in new List<string>(_lineRules.Keys))
            {
                if (!kept.Contains(lostId))
                {
                    _lineRules.Remove(lostId);
                    _calls.SetLinePolicy(lostId, null);
                }
            }
            // Schedules are checked after every rule exists, so they act on up-to-date lines and
            // policies.
            ApplyLineSchedules();
        }

        /// <summary>Prépare les annonces d'une ligne (versions 1.9 et 2.2) sur un fil d'arrière-plan.</summary>
        private void PrepareLineGreetings(LineRule rule)
        {
            var line = rule.Line;
            var policy = rule.Policy;
            // Without Pro all three greetings are cleared, so no line-specific announcement is
            // played.
            if (!_license.IsPro)
            {
                // La personnalisation des annonces est une fonctionnalité Pro (2.33) :
                // sans option active, aucune annonce propre à la ligne n'est préparée.
                policy.VoicemailGreeting = null;
                policy.ClosedGreeting = null;
                policy.VacationGreeting = null;
                return;
            }
            // The spoken name is the trimmed caller display name, or the line label when that is
            // blank.
            var name = string.IsNullOrWhiteSpace(line.CallerDisplayName)
                ? line.DisplayLabel : line.CallerDisplayName.Trim();
            var voice = AiVoice.Normalize(line.AiVoice);
            // A null closed text falls back to a default built from the line's schedule and name.
            var closedText = line.VoicemailClosedText
                ?? VoicemailGreeting.DefaultClosedText(rule.Schedule, name);
            var closedFile = !string.IsNullOrWhiteSpace(line.VoicemailClosedFile)
                && File.Exists(line.VoicemailClosedFile) ? line.VoicemailClosedFile : null;
            var text = line.VoicemailGreetingText;
            var file = line.VoicemailGreetingFile;
            var voicemail = line.VoicemailEnabled;
            // Fermeture exceptionnelle : un texte précisé par la ligne prime, sinon on
            // reprend les fermetures habituelles (2.24), sinon le texte standard. Le
            // répondeur fermé de l'annonce ne se propose que si le répondeur est actif.
            var vacationText = line.OvhClosureMode != "habituel"
                && !string.IsNullOrWhiteSpace(line.OvhClosureText)
                ? line.OvhClosureText
                : line.OvhClosureMode == "habituel"
                    ? closedText : VoicemailGreeting.DefaultVacationText(name, !voicemail);
            // "fichier" with an existing file uses it; "habituel" reuses the closed file; any
            // other case is null and the text is synthesized instead.
            var vacationFile = line.OvhClosureMode == "fichier"
                && !string.IsNullOrWhiteSpace(line.OvhClosureFile)
                && File.Exists(line.OvhClosureFile)
                ? line.OvhClosureFile : line.OvhClosureMode == "habituel" ? closedFile : null;
            // Runs off the UI thread; failures are logged and leave the affected greeting null
            // instead of being thrown.
            Task.Run(() =>
            {
                try
                {
                    policy.ClosedGreeting = closedFile != null
                        ? VoicemailGreeting.Build(null, closedFile, name, voice)
                        : VoicemailGreeting.Synthesize(closedText, voice);
                    policy.VacationGreeting = vacationFile != null
                        ? VoicemailGreeting.Build(null, vacationFile, name, voice)
                        : VoicemailGreeting.Synthesize(vacationText, voice);
                }
                catch (Exception ex)
                {
                    // A failure while building either closing message lands here, and the closed
                    // greeting is then cleared.
                    _log.Warn(Category, $"Ligne « {line.DisplayLabel} » : message de fermeture impossible à préparer.", ex);
                    policy.ClosedGreeting = null;
                }
                // With voicemail off, the line gets no voicemail greeting at all.
                if (!voicemail)
                {
                    policy.VoicemailGreeting = null;
                    return;
                }
                try
                {
                    policy.VoicemailGreeting = VoicemailGreeting.Build(text, file, name, voice);
                }
                catch (Exception ex)
                {
                    // Per the log text, a null voicemail greeting means a plain beep is played.
                    _log.Warn(Category, $"Ligne « {line.DisplayLabel} » : annonce du répondeur impossible à préparer, un simple bip sera joué.", ex);
                    policy.VoicemailGreeting = null;
                }
            });
        }

        private void ApplyLineStatus(LineRule rule)
        {
            // Starts from the rule's effective status, then lowers it to one the line can actually
            // honour.
            var status = rule.EffectiveStatus;
            var forwardTo = string.IsNullOrWhiteSpace(rule.Line.ForwardNumber)
                ? null : PhoneNumberFormatter.ToDialString(rule.Line.ForwardNumber, out _);
            // Forwarding without a dialable number behaves as available.
            if (status == "forward" && forwardTo == null)
            {
                status = "available"; // renvoi sans numéro : équivaut à disponible
            }
            // Les fermetures (hebdomadaire et exceptionnelle) sont une fonctionnalité Pro (2.33) :
            // sans option active, appels ou redémarrage avec un ancien statut, la ligne repasse
            // en Disponible.
            if (!_license.IsPro && (status == "closed" || status == "vacation"))
            {
                status = "available";
            }
            // Vacation sets both Closed and Vacation; closed sets only Closed.
            rule.Policy.DoNotDisturb = status == "dnd";
            rule.Policy.Closed = status == "closed" || status == "vacation";
            rule.Policy.Vacation = status == "vacation";
            rule.Policy.ForwardTo = status == "forward" ? forwardTo : null;
            // Calls already ringing are re-checked only when the new status blocks calls.
            if (status == "closed" || status == "vacation" || status == "dnd")
            {
                _calls.ApplyStatusToRingingCalls(rule.Line.Id);
            }
            // The do-not-disturb label reads "Répondeur" only with Pro, voicemail on and voicemail
            // used during do-not-disturb.
            var doNotDisturbLabel = _license.IsPro && rule.Line.VoicemailEnabled
                && rule.Line.VoicemailOnDoNotDisturb ? "Répondeur" : "Ne pas déranger";
            _mainViewModel.SetLineStatus(rule.Line.Id, status,
                LineStatus.Label(status, doNotDisturbLabel),
                forwardTo != null ? PhoneNumberFormatter.Format(rule.Line.ForwardNumber) : null,
                doNotDisturbLabel);
            // The local status is also passed to the OVH side, together with the line's raw
            // forward number.
            OnOvhLocalStatus(rule.Line.Id, status, rule.Line.ForwardNumber);
        }

        /// <summary>
        /// Manual status change for one extra line; unknown ids are ignored.
        /// </summary>
        private void SetExtraLineStatus(string lineId, string status)
        {
            if (!_lineRules.TryGetValue(lineId, out var rule))
            {
                return;
            }
            if (status == "forward")
            {
                // A forward request with no dialable number opens that line's settings and leaves
                // the status unchanged.
                if (string.IsNullOrWhiteSpace(rule.Line.ForwardNumber)
                    || PhoneNumberFormatter.ToDialString(rule.Line.ForwardNumber, out _) == null)
                {
                    _log.Info(Category,
                        $"Ligne « {rule.Line.DisplayLabel} » : renvoi demandé sans numéro de renvoi, ouverture des paramètres.");
                    // On ouvre les paramètres de la ligne pour saisir le numéro de renvoi (2.33 5°).
                    ShowSettings(false, null, true, lineId, false);
                    return;
                }
            }
            rule.Line.Status = status;
            // Clearing the schedule flag lets this manual choice stand until the schedule's
            // availability flips again.
            rule.ScheduleApplied = null; // le choix manuel l'emporte tant que l'horaire ne change pas
            ApplyLineStatus(rule);
            _log.Info(Category, $"Ligne « {rule.Line.DisplayLabel} » : statut {LineStatus.Label(status, "Ne pas déranger")}.");
            // A failed save is only logged; the new status still applies for this session.
            try
            {
                _settingsStore.Save(_settings);
            }
            catch (Exception ex)
            {
                _log.Warn(Category, "Statut de la ligne non enregistré.", ex);
            }
        }

        /// <summary>
        /// Ferme les bureaux pour un appel : par la ligne qui reçoit l'appel ou est appelée (1.2),
        /// à défaut par l'interrupteur général de la ligne principale.
        /// </summary>
        private void CloseOfficeForCall(string? lineId)
        {
            // Unknown or missing line ids fall back to closing the main line.
            if (lineId == null || !_lineRules.ContainsKey(lineId))
            {
                _mainViewModel.IsClosed = true;
                return;
            }
            SetExtraLineStatus(lineId, "closed"); // journalise et enregistre la fermeture
        }

        /// <summary>
        /// Le bureau d'une ligne bascule seul selon son horaire, sans changer
        /// ce qu'on a choisi (note 1.6). Vérification par la minuterie du 30 s.
        /// </summary>
        private void ApplyLineSchedules()
        {
            // Acts only on transitions of schedule availability, checked per line.
            foreach (var rule in _lineRules.Values)
            {
                // Without Pro or with the schedule off, any status the schedule had applied is
                // withdrawn and the line is refreshed.
                if (!_license.IsPro || !rule.Schedule.Enabled)
                {
                    rule.ScheduleAvailable = null;
                    if (rule.ScheduleApplied != null)
                    {
                        rule.ScheduleApplied = null;
                        ApplyLineStatus(rule);
                    }
                    continue;
                }
                var available = rule.Schedule.IsAvailableAt(DateTime.Now);
                // Example: available at 17:59 and unavailable at 18:00 triggers one switch; later
                // checks with the same result do nothing.
                if (rule.ScheduleAvailable == available)
                {
                    continue;
                }
                rule.ScheduleAvailable = available;
                if (!available)
                {
                    // A line not available at that moment keeps the status chosen by hand.
                    if (rule.Line.Status != "available")
                    {
                        continue; // on a déjà choisi à la main
                    }
                    // Forwarding needs a forward number; otherwise the line closes.
                    var action = rule.Schedule.Action == "forward"
                        && !string.IsNullOrWhiteSpace(rule.Line.ForwardNumber)
                        ? "forward" : "closed";
                    rule.ScheduleApplied = action;
                    _log.Info(Category, $"Ligne « {rule.Line.DisplayLabel} » : hors horaires, statut {LineStatus.Label(action, "Ne pas déranger")}.");
                }
                else if (rule.ScheduleApplied != null)
                {
                    rule.ScheduleApplied = null;
                    _log.Info(Category, $"Ligne « {rule.Line.DisplayLabel} » : retour dans les horaires, statut Disponible.");
                }
                else if (rule.Line.Status == "closed")
                {
                    // With no schedule-applied status, a closed line is reopened and the change is
                    // saved.
                    rule.Line.Status = "available"; // l'horaire rouvre les bureaux (1.7)
                    _settingsStore.Save(_settings); // persiste (4.16)
                }
                ApplyLineStatus(rule);
            }
        }

        /// <summary>
        /// Joins the connection fields into one string; two lines with the same key have identical
        /// values for all of these fields.
        /// </summary>
        private static string LineConnectionKey(SipLine line) =>
            string.Join("|", line.Id, line.Label, line.SipUser, line.SipServer, line.SipPort, line.Transport,
                line.SipAuthUser, line.OutboundProxy, line.ProtectedPassword, line.CallerDisplayName,
                line.PresentedNumber, line.Enabled);
        private bool NotificationsEnabled => _settings.NotifyPopup || _settings.NotifyWindows;

        /// <summary>Notification de richesse décroissante : popup, notification Windows.</summary>
        private void Notify(string source, string kind, NotificationTone tone, string icon, string title, string? detail,
            string? description, Action? onOpen, string openLabel, string openIcon, string? initials = null,
            ImageSource? avatar = null, params NotificationAction[] extra)
        {
            // Nothing is shown once the application is exiting.
            if (_exiting)
            {
                return;
            }
            if (_settings.NotifyPopup)
            {
                // Button order: the open action, then the extra actions, then "Fermer".
                var actions = new List<NotificationAction>();
                if (onOpen != null)
                {
                    actions.Add(new NotificationAction(openLabel, openIcon, NotificationTone.Accent, onOpen, true));
                }
                actions.AddRange(extra);
                actions.Add(new NotificationAction("Fermer", "Icon.Close", NotificationTone.Neutral, null, true));
                _notifications.Show(new NotificationWindow(source, kind, tone, icon, title, detail, description,
                    actions, initials, avatar));
            }
            if (_settings.NotifyWindows)
            {
                // The balloon carries only the title and detail, and clicking it runs the open
                // action.
                _tray.ShowBalloon(title, detail ?? "", onOpen);
            }
        }

        private void NotifyWindowsOnly(string title, string text, Action? onClick = null)
        {
            if (!_exiting && _settings.NotifyWindows)
            {
                _tray.ShowBalloon(title, text, onClick);
            }
        }

        /// <summary>
        /// Example: "alpha beta-gamma" splits into alpha, beta, gamma and gives "AG"; a name whose
        /// first part starts with a non-letter, such as a number, gives "".
        /// </summary>
        private static string Initials(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "";
            }
            var parts = name.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !char.IsLetter(parts[0][0]))
            {
                return "";
            }
            return (parts[0][..1] + (parts.Length > 1 ? parts[^1][..1] : "")).ToUpperInvariant();
        }

        /// <summary>Rappel d'un numéro valide (notification d'appel manqué).</summary>
        private NotificationAction[] CallBackAction(string? number)
        {
            // Numbers that cannot be turned into a dial string get no call-back button.
            if (string.IsNullOrWhiteSpace(number) || PhoneNumberFormatter.ToDialString(number, out _) == null)
            {
                return Array.Empty<NotificationAction>();
            }
            return new[]
            {
                new NotificationAction("Rappeler", "Icon.Phone", NotificationTone.Green,
                    () => { _mainWindow!.ShowAndActivate(); _mainViewModel!.Dial(number); }, true)
            };
        }

        /// <summary>Notification des événements de l'activité d'appels (1.8.6).</summary>
        private void NotifyMissedCallPopup(string who, string? number, string? name, string? detail) => Notify(
            "Appels", "APPEL MANQUÉ", NotificationTone.Red, "Icon.PhoneMissed", who, detail, null,
            ShowHistory, "Historique", "Icon.History", Initials(name), ContactDirectory.FindAvatar(number), CallBackAction(number));

        private void NotifyVoicemailPopup(string who, string? number, string? name, string? detail) => Notify(
            "Messagerie vocale", "NOUVEAU MESSAGE", NotificationTone.Accent, "Icon.Voicemail", who, detail, null,
            ShowVoicemail, "Écouter", "Icon.Play", Initials(name), ContactDirectory.FindAvatar(number), CallBackAction(number));

        /// <summary>Annonce qu'un appel vient d'être transcrit (1.9.11), PRO seulement.</summary>
        private void NotifyConversationReady(long callId)
        {
            // Requires Pro, transcription turned on and at least one notification channel.
            if (!_license.IsPro || !_settings.AiTranscription || !NotificationsEnabled)
            {
                return;
            }
            var record = _history.Get(callId);
            if (record == null || !record.HasTranscript)
            {
                return;
            }
            // The date is formatted as day/month/year with the time, for the detail line.
            var when = record.StartedAt.LocalDateTime.ToString("dd/MM/yyyy 'à' HH:mm");
            var kind = record.CallType == "sortant" ? "Appel sortant" : "Appel entrant";
            var detail = $"{kind} du {when}"
                + (record.HasSummary ? " · transcription et résumé prêts" : " · transcription prête");
            // Opening the notification shows the conversations page and reloads it so the new
            // transcript appears.
            Notify("Transcriptions", "APPEL TRANSCRIT", NotificationTone.Accent, "Icon.Sparkles",
                record.DisplayText, detail, null, () =>
                {
                    _mainWindow!.ShowAndActivate();
                    _mainWindow.ShowPage(MainPage.Conversations);
                    _conversationsView!.Reload();
                }, "Voir", "Icon.Sparkles", Initials(record.KnownName), record.Avatar);
        }
    }
}
