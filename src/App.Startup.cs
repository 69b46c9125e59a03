using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using SIPSorcery;
using TelephoneSip.Audio;
using TelephoneSip.Calls;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Licensing;
using TelephoneSip.Logging;
using TelephoneSip.Sip;
using TelephoneSip.UI;
using Call = TelephoneSip.Calls.Call;

namespace TelephoneSip;

/// <summary>
/// Application d'accueil téléphonique : démarrage (instance unique, initialisation).</summary>
public partial class App : Application
{
    /// <summary>Démarre l'application, en instance unique : une seconde instance passe la main à la première.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var dialTarget = TelLink.ExtractNumber(e.Args);

        // The mutex name depends on AppPaths.IsDemo, so a demo build and a regular build can run
        // side by side, each limited to one instance of itself.
        _singleInstance = new Mutex(true, AppPaths.IsDemo
            ? "TelephoneSip.SingleInstance.Demo" : SingleInstanceName, out var firstInstance);
        // A second instance never initialises anything: it hands its tel: number over through
        // PendingDialFile, signals the first instance's show-window event and shuts down.
        if (!firstInstance)
        {
            try
            {
                // The number is written to the file before the event is set, so the first instance
                // can read it when it wakes up.
                if (dialTarget != null)
                {
                    AppPaths.EnsureCreated();
                    File.WriteAllText(AppPaths.PendingDialFile, dialTarget);
                }
                // OpenExisting throws if the first instance has not yet created the event (it does
                // so late in startup); the empty catch drops the activation request rather than
                // crash a process that is exiting anyway.
                EventWaitHandle.OpenExisting(ShowWindowEventName).Set();
            }
            catch
            {
            }
            // The reference is cleared because this process never owns the mutex, so no later
            // cleanup should try to release it.
            _singleInstance = null;
            Shutdown();
            return;
        }

        // Services applicatifs.
        AppPaths.EnsureCreated();
        // The log is created before any handler that writes to it is attached, and everything
        // below depends on it.
        _log = new FileLog(AppPaths.LogsDirectory);
        var version = GetType().Assembly.GetName().Version?.ToString(3) ?? "?";
        _log.Info(Category, $"Démarrage (version {version}).");

        // Handlers are attached before settings, database and SIP are set up, so failures there
        // are logged as well.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            _log.Error(Category, "Exception non gérée.", args.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _log.Error(Category, "Exception de tâche non observée.", args.Exception);
            // Marking the exception as observed keeps an unobserved task failure from being
            // escalated by the runtime; it is only logged.
            args.SetObserved();
        };
        // Les actions qui échouent remontent au journal.
        AsyncCommand.ErrorHandler = ex => _log.Error(Category, "Erreur pendant une action.", ex);

        // La bibliothèque SIP écrit ses propres journaux via
        // Microsoft.Extensions.Logging ; sans ceci, ils sont perdus.
        LogFactory.Set(new FileLogLoggerFactory(_log));

        _settingsStore = new SettingsStore(AppPaths.SettingsFile, _log);
        _settings = _settingsStore.Load();
        // Line rules are migrated right after loading, before any code below reads the settings.
        MigrateLineRules();
        // Nouveau réglage (fonctionnement détaillé) : activé par défaut, une fois.
        if (!_settings.VerboseLogDefaultApplied)
        {
            // VerboseLogDefaultApplied makes this a one-time default: once saved, a user who later
            // turns verbose logging off is not overridden at the next start.
            _settings.VerboseSipLog = true;
            _settings.VerboseLogDefaultApplied = true;
            // A failed save only logs a warning; the flag is still set in memory, so the default
            // is retried at the next launch.
            try { _settingsStore.Save(_settings); }
            catch (Exception ex) { _log.Warn(Category, "Journal détaillé : réglage non enregistré.", ex); }
        }
        VoiceDictation.InputDeviceName = _settings.AudioInputDevice;
        // The license is loaded before any view or call feature reads IsPro.
        _license = new LicenseManager(_log, CurrentVersion.ToString(3));
        _license.Load();
        _nudges = new ProNudges(Path.Combine(AppPaths.DataDirectory, "rappels.json"));

        // The repositories are built before Initialize, outside the try, so they exist even when
        // the database cannot be opened; the app keeps taking calls, but history is not recorded.
        var database = new Database(AppPaths.DatabaseFile, _log);
        _history = new CallHistoryRepository(database);
        _contacts = new ContactRepository(database);
        _todo = new TodoRepository(database);
        _blocked = new BlockedNumberRepository(database);
        try
        {
            // The schema is set up first; the directory and block list are then loaded from it
            // into memory for caller lookup.
            database.Initialize();
            ContactDirectory.LoadCompanies(new CompanyRepository(database).GetAll());
            ContactDirectory.Load(_contacts.GetAll());
            BlockList.Load(_blocked.GetAll());
            // Appels laissés ouverts par une fin brutale : on les clôt proprement.
            var dangling = _history.CloseDanglingRecords();
            // L'IA a rejoint l'onglet Conversations : plus de résumé dans les notes.
            var stripped = _history.StripSummariesFromNotes();
            // Both counts are logged only when non-zero, to keep a normal start quiet.
            if (stripped > 0) _log.Info(Category,
                stripped + " note(s) débarrassée(s) du résumé IA (désormais dans la page Conversations).");
            if (dangling > 0) _log.Warn(Category,
                dangling + " appel(s) non clôturé(s) lors de la session précédente.");
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Initialisation de la base SQLite impossible.", ex);
            // The last argument is passed as true, and no owner window exists yet at this point in
            // startup.
            MessageWindow.Info(null, "Historique indisponible",
                "La base de l'historique n'a pas pu être ouverte. Les appels fonctionneront, mais l'historique ne sera pas enregistré.\n\n" + ex.Message, true);
        }

        _sip = new SipService(_log);
        // Outgoing calls and number URIs use the extra line whose id matches lineId; a null or
        // unknown id falls back to the main SIP service.
        _calls = new CallManager(_history, CreateCallAudio, (number, lineId) =>
            (lineId != null && _lines.TryGetValue(lineId, out var s) ? s : _sip).CreateOutgoingCall(number),
            (number, lineId) => (lineId != null && _lines.TryGetValue(lineId, out var s) ? s : _sip).BuildNumberUri(number),
            _log);
        // Incoming calls are routed to the call manager, which creates call records and raises the
        // events handled below.
        _sip.IncomingCall += _calls.OnIncomingCall;
        // Un transfert en double appel ne doit pas emporter la communication accueillie.
        _calls.TransferGuard = CheckTransferChannels;
        // Le cycle de vie client du standard, y compris après une rupture réseau.
        _sip.StateChanged += (state, _) => Dispatcher.BeginInvoke(() => OnOvhLineState(MainLineKey, state));

        // Vous n'avez pas pu démarrer un enregistrement : la Pro se débloque
        // sur place, là où vous cliquiez.
        _calls.RecordingLocked += () => Dispatcher.BeginInvoke(() => ShowPro(_mainWindow));
        // Un second appel pendant une communication : la conférence à trois est Pro.
        _calls.ConferenceLocked += () => Dispatcher.BeginInvoke(() => ShowPro(_mainWindow));
        // Like recording and conference, noise suppression shows the Pro window when it is used on
        // a free license.
        _calls.NoiseSuppressionLocked += () => Dispatcher.BeginInvoke(() => ShowPro(_mainWindow));
        // Micro et hautparleur configurés : choisis dès le début de la communication.
        _calls.AudioDeviceResolver = () => (
            AudioDevices.ResolveIndex(_settings.AudioInputDevice, AudioDevices.GetInputs()),
            AudioDevices.ResolveIndex(_settings.AudioOutputDevice, AudioDevices.GetOutputs()));
        // Un enregistrement qui ne démarre pas s'explique.
        _calls.RecordingFailed += (folder, detail) =>
            Dispatcher.BeginInvoke(() => ExplainRecordingFailure(folder, detail));
        // L'enregistrement a basculé vers un autre dossier : on le signale.
        _calls.RecordingRedirected += (blocked, used) =>
            Dispatcher.BeginInvoke(() => NotifyRecordingRedirected(blocked, used));

        // The view model and window are built only after the call manager has all of its hooks.
        _mainViewModel = new MainViewModel(_calls, _sip, _history, Dispatcher);
        _mainWindow = new MainWindow(_mainViewModel);
        _mainWindow.SetMenuCompact(_settings.MenuCompact);
        _mainViewModel.SetStartupLine(_settings.StartupLine);
        // The menu mode is saved at each toggle, and this save is not wrapped in a try.
        _mainWindow.MenuCompactChanged += compact =>
        {
            _settings.MenuCompact = compact;
            _settingsStore.Save(_settings);
        };
        CompanyLogoSync.Enabled = _settings.CompanyLogos;
        AddressSuggest.Enabled = _settings.AddressSuggestions;
        _contactsView = new ContactsView(_contacts,
            new CompanyRepository(database), new RelationTypeRepository(database));
        // Filtre entreprise : passe par la recherche globale.
        _contactsView.CompanyFilterRequested += name =>
        {
            _mainWindow.ShowPage(MainPage.Contacts);
            _mainWindow.SetSearchText(name);
        };
        // Contacts and Companies share one view; only its mode changes.
        _mainWindow.PageChanged += page =>
        {
            if (page == MainPage.Contacts) _contactsView.SetMode(false);
            else if (page == MainPage.Companies) _contactsView.SetMode(true);
        };
        // Synchronisation des contacts téléphoniques.
        _contactSync = new Contacts.ContactSyncService(_contacts, _settings, _settingsStore, _log,
            () => _license.IsPro);
        // Sync events can come from a background thread, so the reload is marshalled to the
        // dispatcher.
        _contactSync.ContactsChanged += () => Dispatcher.BeginInvoke(() => _contactsView.ReloadAll());
        _contactsView.CallRequested += number =>
        {
            _mainWindow.ShowAndActivate();
            _mainViewModel.Dial(number);
        };
        _historyView = new HistoryView(_history);
        _historyView.NoteRequested += EditNote;
        _historyView.AnalyzeRequested += AnalyzeCall;
        _notesView = new NotesView(_history);
        _notesView.EditRequested += EditNote;
        _notesView.DeleteRequested += DeleteNote;
        // L'IA (Pro) : transcription et résumé des enregistrements d'appels, hors
        // appels en cours.
        _aiQueue = new Ai.CallAnalysisQueue(_history, _log,
            () => _calls.HasConversationInProgress,
            () => (_settings.AiTranscription, _settings.AiSummary, _settings.AiWhenIdleOnly),
            AiContext);
        // Queue events are marshalled to the UI thread because the analysis runs in the
        // background.
        _aiQueue.Completed += (id, status) => Dispatcher.BeginInvoke(() => OnAiCompleted(id, status));
        _aiQueue.Progress += (id, step, fraction) =>
            Dispatcher.BeginInvoke(() => ShowAiProgress(id, step, fraction));
        // Une nouvelle communication met l'analyse en cours en pause.
        _calls.CallAdded += _ => _aiQueue.Pause();
        // Rétention : les transcriptions et résumés de plus de N jours sont purgés
        // au démarrage.
        if (_settings.AiRetentionDays > 0)
        {
            // A retention of 0 or less keeps everything; a failed purge only logs a warning.
            try { _history.PurgeAi(_settings.AiRetentionDays); }
            catch (Exception ex) { _log.Warn(Category, "Purge des transcriptions impossible.", ex); }
        }
        _notesView.CallRequested += number =>
        {
            _mainWindow.ShowAndActivate();
            _mainViewModel.Dial(number);
        };
        // Notes et blocage reviennent du menu latéral, depuis chaque liste qui en a.
        _mainWindow.NoteRequested += EditNote;
        // Blocking from the main window, history and contacts all go through the same handler.
        _mainWindow.BlockRequested += BlockNumber;
        _historyView.BlockRequested += BlockNumber;
        _contactsView.BlockRequested += BlockNumber;
        _blockedView = new BlockedView();
        _blockedView.UnblockRequested += UnblockNumber;
        _blockedView.BlockRequested += () => BlockTypedNumber();
        _statsView = new StatsView(_history, _license);
        _statsView.ProRequested += () => ShowPro(null);
        // Suivi du temps : les règles par numéro vivent dans les réglages.
        _billingRules = new Core.BillingRules
        {
            DefaultRate = _settings.BillingRate,
            RoundingMinutes = _settings.BillingRounding,
            MinimumMinutes = _settings.BillingMinimum,
        };
        // The view shares the rule object; RulesChanged copies the edited values back into the
        // settings and saves them.
        _timeView = new TimeView(_history, _license, _billingRules);
        _timeView.ProRequested += () => ShowPro(null);
        // Depuis la page de suivi : l'appel s'ouvre pour y renseigner la facturabilité.
        _timeView.EditRequested += EditNote;
        _timeView.RulesChanged += () =>
        {
            _settings.BillingRate = _billingRules.DefaultRate;
            _settings.BillingRounding = _billingRules.RoundingMinutes;
            _settings.BillingMinimum = _billingRules.MinimumMinutes;
            _settingsStore.Save(_settings);
        };
        _voicemailView = new VoicemailView(_history, _license);
        _voicemailView.ProRequested += () => ShowPro(null);
        // All arguments false or null: the settings open with no preselected section.
        _voicemailView.SettingsRequested += () =>
            ShowSettings(false, null, false, null, false);
        _voicemailView.HeardChanged += RefreshVoicemailBadge;
        _voicemailView.DeleteRequested += DeleteVoicemail;
        // Depuis le répondeur : rappeler le numéro.
        _voicemailView.CallRequested += number =>
        {
            _mainWindow.ShowAndActivate();
            _mainViewModel.Dial(number);
        };
        _recordingsView = new RecordingsView(_history, _license);
        _recordingsView.ProRequested += () => ShowPro(null);
        _recordingsView.SettingsRequested += () =>
            ShowSettings(false, null, false, null, false);
        _recordingsView.DeleteRequested += DeleteRecording;
        _recordingsView.AnalyzeRequested += AnalyzeCall;
        // Depuis la page Enregistrements : rappeler le numéro.
        _recordingsView.CallRequested += number =>
        {
            _mainWindow.ShowAndActivate();
            _mainViewModel.Dial(number);
        };

        _historyView.ClearRequested += owner => ClearHistory(owner);
        _historyView.AddContactRequested += number => ShowContacts(number, null);
        _historyView.AddCompanyRequested += number => ShowCompanies(number, null);
        _historyView.NotesChanged += () => _mainViewModel.RefreshRecentCalls();
        _historyView.CallRequested += number =>
        {
            _mainWindow.ShowAndActivate();
            _mainViewModel.Dial(number);
        };
        _conversationsView = new ConversationsView(_history);
        _conversationsView.SettingsRequested += () => ShowSettings(false, null, false, null, true);
        _conversationsView.AddContactRequested += (number, name) => ShowContacts(number, name);
        _conversationsView.AddCompanyRequested += (number, name) => ShowCompanies(number, name);
        _conversationsView.NoteRequested += EditNote;
        _conversationsView.PlayRequested += PlayConversationRecording;
        _conversationsView.CallRequested += number =>
        {
            _mainWindow.ShowAndActivate();
            _mainViewModel.Dial(number);
        };
        _todoView = new TodoView(_todo);
        _todoView.SettingsRequested += ShowTodoSettings;
        // The default slot is the configured availability window, and only when it is enabled and
        // ends after it starts; otherwise it is 08:00 to 19:00.
        _todoView.DefaultSlot = () =>
        {
            var schedule = TelephoneSip.Configuration.AvailabilitySchedule.FromSettings(_settings);
            return schedule.Enabled && schedule.End > schedule.Start
                ? (schedule.Start, schedule.End)
                : (TimeSpan.FromHours(8), TimeSpan.FromHours(19));
        };
        _todoView.Changed += () => _mainWindow.SetTodoBadge(_todoView.AttentionCount);
        _mainWindow.SetPages(_contactsView, _notesView, _historyView, _blockedView, _statsView,
            _voicemailView, _recordingsView, _timeView, _conversationsView, _todoView);
        _mainWindow.SetTodoBadge(_todoView.AttentionCount);
        // These run after SetPages, once the pages they show or hide exist.
        ApplyTimeTracking();
        ApplyConversationsMenu();
        _mainViewModel.LineFilterChanged += key => Dispatcher.BeginInvoke(() => ApplyLineFilter(key));
        // L'appel en cours s'affiche sur chaque standard, pas seulement sur le principal.
        _mainViewModel.ExtraLineStatusRequested += (id, status) =>
            Dispatcher.BeginInvoke(() => SetExtraLineStatus(id, status));

        // Recherche globale sur les pages à liste (répertoire, notes, historique).
        _mainWindow.SearchChanged += ApplySearch;
        // Every page switch reapplies the search and stops playback on the other audio pages, so
        // voicemail or recordings never keep playing while hidden.
        _mainWindow.PageShown += page =>
        {
            ApplySearch(_mainWindow.SearchQuery);
            if (page != MainPage.Voicemail) _voicemailView.StopPlayback();
            if (page != MainPage.Recordings) _recordingsView.StopPlayback();
            if (page == MainPage.Voicemail) _voicemailView.Reload();
            else if (page == MainPage.Recordings) _recordingsView.Reload();
            else if (page == MainPage.Conversations) _conversationsView.Reload();
            else if (page == MainPage.History) _historyView.Reload();
            else if (page == MainPage.Notes) _notesView.Reload();
            else if (page == MainPage.Todo) _todoView.Reload();
            else if (page == MainPage.Blocked) ReloadBlocked();
            else if (page == MainPage.Stats) _statsView.Reload();
            else if (page == MainPage.Time) _timeView.Reload();
        };

        // Clic sur les voyants : reconnecter, ou se déconnecter.
        _mainWindow.ReconnectRequested += () => ApplySettings();
        _mainWindow.DisconnectRequested += DisconnectLine;

        // L'alerte des appels manqués et le compteur reprennent là où ils s'étaient arrêtés.
        _mainViewModel.MissedSeenAt = _settings.MissedSeenAt;
        // The missed-call marker is saved at each change, so the alert and counter survive a
        // restart.
        _mainViewModel.MissedSeenChanged += seenAt =>
        {
            _settings.MissedSeenAt = seenAt;
            try { _settingsStore.Save(_settings); }
            catch (Exception ex) { _log.Warn(Category, "Enregistrement des paramètres impossible.", ex); }
        };
        _mainViewModel.RefreshRecentCalls();

        _mainWindow.SettingsRequested += () => ShowSettings(false, null, false, null, false);
        _mainWindow.AddContactRequested += number => ShowContacts(number, null);
        _mainWindow.AddCompanyRequested += number => ShowCompanies(number, null);
        _mainWindow.AnalyzeRequested += AnalyzeCall;
        _mainWindow.AboutRequested += ShowAbout;
        _mainWindow.BugReportRequested += ShowBugReport;
        _mainWindow.ForwardSettingsRequested += lineId => ShowSettings(false, null, true, lineId, false);
        _mainWindow.HelpRequested += ShowHelp;
        // Renommer ou enrichir dans les Contacts corrige aussi l'historique.
        ContactDirectory.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            _mainViewModel.RefreshRecentCalls();
            _historyView.Reload();
        });
        _mainViewModel.TransferRequested += ShowTransfer;

        _hotkeys = new GlobalHotkeys(_mainWindow);

        _mainWindow.HiddenToTray += OnHiddenToTray;

        _ringtone = new Ringtone();
        // SMS automatiques (Pro).
        _sms = new Sms.SmsEngine(_log, _history)
        {
            Settings = () => _settings,
            Allowed = () => _license.IsPro
        };
        _calls.SmsTriggered += _sms.OnTrigger;
        _sms.Reported += (text, ok) => Dispatcher.BeginInvoke(() =>
        {
            _mainViewModel.RefreshRecentCalls();
            if (!ok) NotifyWindowsOnly("SMS automatique", text,
                () => ShowSettings(false, null, false, null, false));
        });
        _popups = new IncomingCallPopups(_mainViewModel, _ringtone, number => _history.FindMemo(number));
        _popups.CloseOfficeRequested += call =>
            Dispatcher.BeginInvoke(() => CloseOfficeForCall(call.Call.LineId));

        _tray = new TrayIcon();
        _tray.OpenRequested += () => _mainWindow.ShowAndActivate();
        StartTodoNotifier();
        _tray.HistoryRequested += ShowHistory;
        _tray.SettingsRequested += () => ShowSettings(false, null, false, null, false);
        _tray.ReconnectRequested += () => ReconnectAll("demande de l'utilisateur");
        _tray.ExitRequested += ExitApplication;
        _tray.DoNotDisturbToggleRequested += () => _mainViewModel.IsDoNotDisturb = !_mainViewModel.IsDoNotDisturb;
        _tray.ForwardToggleRequested += ToggleForwarding;
        _mainWindow.ForwardRequested += ToggleForwarding;
        _mainViewModel.MainForwardRequested += ToggleForwarding;
        _mainWindow.ProRequested += () => ShowPro(null);
        // License changes come from timers and async calls; every update of Pro state is done on
        // the UI thread.
        _license.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            RefreshProBlock();
            _mainWindow.SetProLocked(!_license.IsPro, _license.ServerBeta);
            ApplyConversationsMenu();
            ApplyConversationsMenu();
            ApplyRecordingQuota();
            _calls.NoiseSuppressionAllowed = _license.IsPro;
            _calls.VoicemailAllowed = _license.IsPro;
            _calls.ConferenceAllowed = _license.IsPro;
            // The main line's greetings, its closed-hours message and its status label follow Pro.
            ApplyCallerIdentity();
            // Retour au gratuit : la fermeture exceptionnelle et les bureaux fermés
            // sont levés.
            if (!_license.IsPro)
            {
                // Closed and vacation states are Pro features, so both are cleared on a return to
                // the free license.
                if (_mainViewModel.IsClosed || _mainViewModel.IsOnVacation)
                {
                    _mainViewModel.IsClosed = false;
                    _mainViewModel.IsOnVacation = false;
                }
            }
            // Les standards du poste (Pro seulement) : on les met en ligne ou on les
            // rend, selon l'état de la licence.
            if ((_lines.Count > 0) != (_license.IsPro &&
                _settings.ExtraLines.Exists(l => l.Enabled && l.IsComplete)))
                ApplyExtraLines();
            if (_mainWindow.CurrentPage == MainPage.Voicemail) _voicemailView.Reload();
            if (_mainWindow.CurrentPage == MainPage.Stats) _statsView.Reload();
            if (_mainWindow.CurrentPage == MainPage.Time) _timeView.Reload();
            ApplySchedule();
        });
        // The same Pro state is applied once at startup, since Changed may not fire for the
        // license already loaded.
        RefreshProBlock();
        _mainWindow.SetProLocked(!_license.IsPro, _license.ServerBeta);
        ApplyConversationsMenu();
        ApplyRecordingQuota();
        _calls.RecordingQuotaExceeded += () =>
            Dispatcher.BeginInvoke(NotifyRecordingQuota);
        _calls.NoiseSuppressionAllowed = _license.IsPro;
        _calls.VoicemailAllowed = _license.IsPro;
        _calls.ConferenceAllowed = _license.IsPro;
        RefreshVoicemailBadge();

        // Vérification périodique : abonnement expiré, ou vente achevée et licence à rejouer.
        var licenseTimer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromSeconds(30) };
        // One 30-second timer drives license refresh, schedule, SMS queue, trial milestones and
        // reminders.
        licenseTimer.Tick += (_, _) => _license.Refresh();
        licenseTimer.Tick += (_, _) =>
        {
            ApplySchedule();
            // La file de SMS part en même temps que la disponibilité.
            _sms?.FlushQueue();
        };
        // Les étapes de l'essai sont aussi vérifiées pendant que l'application est ouverte.
        licenseTimer.Tick += (_, _) => CheckTrialMilestones();
        // Le rappel de rendez-vous arrive aussi quand aucun appel ne déclenche.
        licenseTimer.Tick += (_, _) => CheckContextualReminders();
        licenseTimer.Start();
        // Both license calls run in the background and are not awaited.
        _license.RevalidateIfDueAsync();
        if (!AppPaths.IsDemo) _license.StartAutomaticTrialAsync();
        // L'état serveur peut changer sans qu'on lance l'application (résiliation,
        // nouvelle licence) : on le revérifie toutes les douze heures.
        var licenseServerTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(12) };
        licenseServerTimer.Tick += (_, _) => { _license.RevalidateIfDueAsync(); RefreshProBlock(); };
        licenseServerTimer.Start();

        _mainViewModel.ForwardingChanged += enabled =>
        {
            _tray.SetForwarding(enabled);
            _log.Info(Category, enabled
                ? "Renvoi d'appels activé vers " + _mainViewModel.ForwardNumberText + "."
                : "Renvoi d'appels désactivé.");
        };

        // Siège d'appel de la licence : pris pendant une communication, renouvelé
        // tant qu'elle dure, rendu ensuite.
        _calls.SeatGuard = () => _license.AcquireCallSeatAsync();
        _calls.SeatBusyCheck = () => _license.SeatBusyElsewhereAsync();
        var seatTimer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromSeconds(15) };
        // Every 15 s the license call seat is renewed while a conversation is in progress and
        // released otherwise, so a seat held after a lost end event is released within one tick.
        seatTimer.Tick += (_, _) =>
        {
            if (_calls.HasConversationInProgress) _ = _license.RenewCallSeatAsync();
            else _ = _license.ReleaseCallSeatAsync();
        };
        seatTimer.Start();
        _calls.CallChanged += call =>
        {
            // The seat is released and the analysis queue resumed only when the last conversation
            // ends, not at the end of each call.
            if (call.State == CallState.Ended && !_calls.HasConversationInProgress)
            {
                _ = _license.ReleaseCallSeatAsync();
                _aiQueue?.Poke();
            }
            // The branches exclude each other: a missed call is only notified, a recorded call
            // other than voicemail refreshes the Recordings page, and voicemail refreshes its
            // badge.
            if (call.State == CallState.Ended && call.Outcome == CallOutcome.Missed)
                Dispatcher.BeginInvoke(() => NotifyMissedCall(call));
            // Un appel avec enregistrement : les pages du menu et la page
            // Enregistrements se mettent à jour.
            else if (call.State == CallState.Ended && call.RecordingPath != null
                     && call.Outcome != CallOutcome.Voicemail)
                Dispatcher.BeginInvoke(() =>
                {
                    ApplyMenuPages();
                    if (_mainWindow.CurrentPage == MainPage.Recordings) _recordingsView.Reload();
                });
            else if (call.State == CallState.Ended && call.Outcome == CallOutcome.Voicemail)
                Dispatcher.BeginInvoke(() =>
                {
                    RefreshVoicemailBadge();
                    if (_mainWindow.CurrentPage == MainPage.Voicemail) _voicemailView.Reload();
                    NotifyVoicemail(call);
                });
        };

        // Ces abonnements consignent le changement et mettent à jour le voyant.
        _mainViewModel.DoNotDisturbChanged += enabled =>
        {
            _tray.SetDoNotDisturb(enabled);
            _log.Info(Category, enabled ? "Ne pas déranger activé." : "Ne pas déranger désactivé.");
        };
        _mainViewModel.ClosedChanged += enabled =>
            _log.Info(Category, enabled ? "Bureaux fermés activé." : "Bureaux fermés désactivé.");
        // Closed, vacation, do-not-disturb and forwarding all recalculate the OVH status of the
        // main line.
        _mainViewModel.ClosedChanged += _ => OnOvhMainStatusChanged();
        WireStatusNotifications();
        _mainViewModel.VacationChanged += enabled =>
            _log.Info(Category, enabled ? "Fermeture exceptionnelle activée." : "Fermeture exceptionnelle désactivée.");
        _mainViewModel.VacationChanged += _ => OnOvhMainStatusChanged();
        _mainViewModel.VacationChanged += enabled =>
        {
            // Le statut est mémorisé dans les réglages.
            _settings.VacationMain = enabled;
            try { _settingsStore.Save(_settings); }
            catch (Exception ex) { _log.Warn(Category, "Statut Fermeture exceptionnelle non enregistré.", ex); }
        };
        // Et repris au démarrage ; la fermeture exceptionnelle est une fonction Pro.
        if (_settings.VacationMain && _license.IsPro)
            _mainViewModel.IsOnVacation = true;
        // Le statut OVH du standard se recalcule aussi quand ne pas déranger ou le
        // renvoi bascule.
        _mainViewModel.DoNotDisturbChanged += _ => OnOvhMainStatusChanged();
        _mainViewModel.ForwardingChanged += _ => OnOvhMainStatusChanged();

        InitializeFocus();

        _mainViewModel.Volume = _settings.OutputVolume;
        _mainViewModel.VolumeChanged += OnVolumeChanged;

        _mainViewModel.StatusChanged += () =>
            _tray.SetStatus(_mainViewModel.State, _mainViewModel.StatusText);

        // Created after the window exists, so a later instance's signal can always bring it to the
        // front; the wait stays registered (executeOnlyOnce false) and handles every signal.
        _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
        _showWindowWait = ThreadPool.RegisterWaitForSingleObject(
            _showWindowEvent, (_, _) => Dispatcher.BeginInvoke(OnActivationRequested), null, -1, false);
        // Mise en veille / reprise du poste.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // Lancée au démarrage de Windows : la fenêtre s'ouvre réduite.
        if (Configuration.StartupRegistration.LaunchedAtStartup(e.Args))
            _mainWindow.WindowState = WindowState.Minimized;
        // The window is shown before ApplySettings connects the lines, so line state changes have
        // a window to update.
        _mainWindow.Show();

        ApplySettings();

        // Premier lancement : on ouvre directement les paramètres à la place
        // d'une fenêtre principale vide et inutilisable tel quel. Un logiciel
        // concurrent installé sur le poste apporte déjà son compte : on le
        // propose au lieu d'une saisie vide.
        if (!_settings.IsComplete)
        {
            // Show is called again because the window may have been minimized by the startup
            // launch; the settings open at idle priority, after the main window has rendered.
            _mainWindow.Show();
            Dispatcher.BeginInvoke(
                () => ShowSettings(false, CompetitorImport.Detect(), false, null, false),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // Liaison tel: : Windows appelle l'application à chaque clic sur un numéro
        // (hors version Store et démonstration).
        try { if (!AppPaths.IsDemo && !PackageInfo.IsPackaged) TelLinkRegistration.Apply(); }
        catch (Exception ex) { _log.Warn(Category, "Déclaration des liens tel: impossible.", ex); }

        // Lancée par un clic sur un numéro : le formulaire d'appel s'ouvre
        // déjà rempli.
        if (dialTarget != null)
        {
            var target = dialTarget;
            // The number is copied into a local, and the dial pad opens at idle priority, after
            // the settings and the first render.
            Dispatcher.BeginInvoke(() => OpenDialPadWith(target),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // Premier démarrage après une mise à jour : on montre ce qui change.
        Dispatcher.BeginInvoke(ShowReleaseNotesAfterUpdate,
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // Mises à jour : version autonome interrogée au démarrage puis toutes
        // les 6 h ; version Store mise à jour par le Store, rien à faire ici.
        if (!PackageInfo.IsPackaged)
        {
            // The update check runs on the thread pool and its task is discarded, so network
            // failures never block or break startup.
            _ = System.Threading.Tasks.Task.Run(CheckForUpdateQuietlyAsync);
            var updateTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromHours(6) };
            updateTimer.Tick += (_, _) =>
                _ = System.Threading.Tasks.Task.Run(CheckForUpdateQuietlyAsync);
            updateTimer.Start();
        }
        else if (!AppPaths.IsDemo)
        {
            // Version Microsoft Store : signal d'usage au démarrage, puis une fois
            // par jour.
            _ = System.Threading.Tasks.Task.Run(SignalStoreUsageAsync);
            var usageTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromHours(24) };
            usageTimer.Tick += (_, _) => _ = System.Threading.Tasks.Task.Run(SignalStoreUsageAsync);
            usageTimer.Start();
        }
    }
}
