/*
 * Handles the user commands and secondary windows of the application: routing search to the
 * visible page, the Pro and trial banner with its timed reminders, the settings dialog, help,
 * about, bug reports, call transfer, notes, blocking, recordings, voicemail and shutdown. Most
 * commands open a dialog owned by the main window when that window is visible, write the result
 * through the history, contact or settings stores, and then reload the views that show the changed
 * data. `_settings` is replaced only after a save succeeds, and each follow-up step reads the new
 * object. `ExitApplication` sets `_exiting` before hanging up calls, which silences reminders and
 * call notifications during shutdown. `OnExit` then releases services in order, starts a pending
 * installer and closes the log last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using TelephoneSip.Audio;
using TelephoneSip.Calls;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Licensing;
using TelephoneSip.Ovh;
using TelephoneSip.Sip;
using TelephoneSip.Todo;
using TelephoneSip.UI;

namespace TelephoneSip;

public partial class App : System.Windows.Application
{
    private readonly List<(string Id, string Status)> _focusAppliedLines = new();
    private readonly Dictionary<string, LineRule> _lineRules = new();
    /// <summary>
    /// Reminder windows for tasks are handed to this collection in `ShowTodoReminder`, instead of
    /// being shown directly.
    /// </summary>
    private readonly UI.NotificationPopups _notifications = new();
    private readonly DateTime _notificationsStartedAt = DateTime.Now;
    private readonly SemaphoreSlim _ovhSync = new(1, 1);
    private readonly Dictionary<string, string> _ovhServices = new();
    private readonly Dictionary<string, OvhLine> _ovhLines = new();
    private readonly Dictionary<string, RegistrationState> _lineStates = new();
    private readonly HashSet<string> _ovhOnline = new();
    private readonly Dictionary<string, string> _ovhSentMode = new();
    private readonly HashSet<string> _ovhWarned = new();
    private readonly Dictionary<string, SipService> _lines = new();
    private AvailabilitySchedule _schedule = new();

    private readonly UpdateChecker _updates = new();
    private DateTime _aiProgressShown = DateTime.MinValue;

    private void ApplySearch(string query)
    {
        // Only the page shown at that moment receives the query. Pages not listed here, such as
        // the time page, ignore it. Contacts and companies share one view.
        switch (_mainWindow.CurrentPage)
        {
            case MainPage.Dial:
                _mainViewModel.SearchText = query;
                break;
            case MainPage.Contacts or MainPage.Companies:
                _contactsView.SetSearch(query);
                break;
            case MainPage.Notes:
                _notesView.SetSearch(query);
                break;
            case MainPage.Todo:
                _todoView.SetSearch(query);
                break;
            case MainPage.History:
                _historyView.SetSearch(query);
                break;
            case MainPage.Blocked:
                _blockedView.SetSearch(query);
                break;
            case MainPage.Voicemail:
                _voicemailView.SetSearch(query);
                break;
            case MainPage.Recordings:
                _recordingsView.SetSearch(query);
                break;
            case MainPage.Conversations:
                _conversationsView.SetSearch(query);
                break;
        }
    }

    private void RefreshProBlock()
    {
        // Both resets run first, so every branch starts from a visible block with no day counter.
        // Only an active licence hides the block.
        _mainWindow.SetTrialDays(null);
        _mainWindow.SetProBlockVisible(true);
        switch (_license.Status)
        {
            case LicenseStatus.Trial:
                if (_license.IsBeta)
                {
                    _mainWindow.SetProBlock("ValdaRa Pro offert", "Bêta gratuite · en savoir plus");
                    break;
                }
                // Worked values: `DaysLeft` 3 gives "3 jours restants sur 14", 1 gives "1 jour
                // restant sur 14", 0 or less gives the last-day text, and null gives the generic
                // text. A beta trial takes the branch above and never shows a day count.
                _mainWindow.SetProBlock(
                    "Essai ValdaRa Pro",
                    _license.DaysLeft is { } days
                        ? (days > 0 ? $"{days} jour{(days > 1 ? "s" : "")} restant{(days > 1 ? "s" : "")} sur 14" : "Dernier jour d'essai")
                        : "Essai en cours");
                _mainWindow.SetTrialDays(_license.DaysLeft);
                break;
            case LicenseStatus.Active:
                _mainWindow.SetProBlockVisible(false);
                break;
            case LicenseStatus.Expired:
                _mainWindow.SetProBlock("ValdaRa Pro",
                    _license.Token is null || _license.Token.IsTrial ? "Essai terminé · passer en Pro" : "Licence expirée · renouveler");
                break;
            case LicenseStatus.NeedsCheck:
                _mainWindow.SetProBlock("ValdaRa Pro", "Vérification en ligne requise");
                break;
            default:
                _mainWindow.SetProBlock("ValdaRa Pro", "En savoir plus");
                break;
        }
    }

    private void CheckContextualReminders()
    {
        // Only trial, expired and needs-check licences get reminders. Any other status returns at
        // once.
        if (_license.Status != LicenseStatus.Trial && _license.Status != LicenseStatus.Expired && _license.Status != LicenseStatus.NeedsCheck)
            return;
        // At most one reminder is open at a time. None appears during a live call, or before the
        // time set by the previous check.
        if (_exiting || _nudge is not null || _calls.LiveCount > 0 || DateTime.Now < _nextNudgeCheck)
            return;
        // ValdaRa visible et aucune fenêtre propre ouverte : on ne coupe jamais l'utilisateur.
        if (!_mainWindow.IsVisible || _mainWindow.WindowState == WindowState.Minimized || _mainWindow.OwnedWindows.Cast<Window>().Any(w => w.IsVisible))
            return;
        // The next check is pushed ten minutes ahead before any work is done. An exception, or a
        // check that shows nothing, still waits ten minutes before the next attempt.
        _nextNudgeCheck = DateTime.Now.AddMinutes(10);
        try
        {
            // 1) Hors horaires : plusieurs appels manqués cette nuit déclenchent une suggestion de répondeur.
            if (_nudges.CanShow("hors_horaires"))
            {
                // Looks 16 hours back across all lines, capped at 50000 records.
                var lastNight = _history.GetSince(DateTimeOffset.Now.AddHours(-16), 50000, allLines: true);
                int missed = lastNight.Count(c =>
                {
                    var start = c.StartedAt.LocalDateTime;
                    // Out of hours means before 08:00, from 19:00 on, or any time on Saturday or
                    // Sunday. For example, a missed incoming call at 07:30 on a Tuesday counts,
                    // and one at 18:59 does not.
                    bool outOfHours = start.Hour < 8 || start.Hour >= 19 || start.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
                    return c.CallType == "entrant" && c.IsMissed && outOfHours;
                });
                // Two or more such calls are needed. The return keeps the monthly summary from
                // also appearing in the same check.
                if (missed >= 2)
                {
                    ShowNudge("hors_horaires", $"{missed} appels manqués hors de vos heures de bureau",
                        $"Depuis hier soir, {missed} appelants sont tombés sur un téléphone qui ne répondait pas. Le répondeur ValdaRa Pro les aurait pris, avec votre annonce.",
                        "Découvrir le répondeur", null);
                    return;
                }
            }

            // 2) Bilan du dernier mois, une fois par mois (premiers jours du mois).
            var today = DateTime.Today;
            // `lastMonth` is the first day of the previous month, so on the 5th of a month the key
            // names the previous month in yyyy-MM form.
            var lastMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
            string monthKey = lastMonth.ToString("yyyy-MM");
            // The summary is considered only during the first seven days of the month.
            // `SummaryMonth` holds the month already summarised, which limits the summary to once
            // per month.
            if (today.Day <= 7 && _nudges.SummaryMonth != monthKey && _nudges.CanShow("bilan_mensuel"))
            {
                // Calendaire, en heure locale : tout le mois de l'utilisateur, sans déborder sur le suivant.
                var since = _history.GetSince(new DateTimeOffset(lastMonth), 50000, allLines: true);
                var monthEnd = lastMonth.AddMonths(1);
                // `GetSince` also returns calls from the current month. This filter keeps incoming
                // calls that started before `monthEnd`.
                var inbound = since.FindAll(c => c.CallType == "entrant" && c.StartedAt.LocalDateTime < monthEnd);
                var missed = inbound.FindAll(c => c.IsMissed && !string.IsNullOrWhiteSpace(c.CallerNumber));
                // « Jamais rappelés » : ni appel sortant vers ce numéro, ni appel répondu de ce numéro par la suite.
                int never = missed.Count(m => !since.Exists(c =>
                    c.StartedAt > m.StartedAt && SameNumber(c.CallerNumber, m.CallerNumber) && (c.CallType == "sortant" || c.Status == "repondu")));
                // With fewer than five incoming calls nothing is shown or marked, so a later check
                // in the same seven days evaluates the month again.
                if (inbound.Count >= 5)
                {
                    string name = lastMonth.ToString("MMMM", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
                    // The French month name decides the article: names starting with "a" or "o"
                    // take "d'", the others "de ".
                    ShowNudge("bilan_mensuel", $"Votre bilan {(name.StartsWith("a") || name.StartsWith("o") ? "d'" : "de ")}{name}",
                        $"{inbound.Count} appels reçus, {missed.Count} manqués, dont {never} jamais rappelés. Les statistiques ValdaRa Pro détaillent vos appels par jour, par heure et par numéro.",
                        "Voir les statistiques", monthKey);
                }
            }
        }
        catch (Exception ex) { _log.Warn(Category, "Rappel contextuel non calculé : " + ex.Message); }
    }

    // Correspondance tolérante de numéros (+33 / 0 / format rapporté) — les 9 derniers chiffres ou un suffixe commun.
    private static bool SameNumber(string? a, string? b)
    {
        // Worked example: "+33 6 12 34 56 78" gives 33612345678 and keeps 612345678, while "06 12
        // 34 56 78" gives 0612345678 and keeps 612345678. Each then ends with the other's tail, so
        // the numbers match.
        string da = new(Array.FindAll((a ?? "").ToCharArray(), char.IsDigit));
        string db = new(Array.FindAll((b ?? "").ToCharArray(), char.IsDigit));
        // Fewer than six digits on either side never matches, so empty or hidden numbers are not
        // paired with anything.
        if (da.Length < 6 || db.Length < 6)
            return false;
        string ta = da.Length > 9 ? da[^9..] : da;
        string tb = db.Length > 9 ? db[^9..] : db;
        return da.EndsWith(tb) || db.EndsWith(ta);
    }

    private void ShowNudge(string key, string title, string message, string action, string? month)
    {
        // The reminder is recorded as shown before the window opens, together with the month key
        // for the monthly summary.
        _nudges.MarkShown(key, month);
        _log.Info(Category, $"Rappel contextuel affiché : {key}.");
        // The window receives two callbacks: one opens the Pro window, the other snoozes this
        // reminder key.
        _nudge = new NudgeWindow(_mainWindow, title, message, action, () => ShowPro(), () => _nudges.Snooze(key));
        // Clearing `_nudge` on close is what lets `CheckContextualReminders` show another reminder
        // later.
        _nudge.Closed += (_, _) => _nudge = null;
        _nudge.Show();
    }

    private int ImportContacts(List<(string Name, string Number)> contacts)
    {
        // Duplicate key for a number, made of its digits only. Worked example: "+33 6 12 34 56 78"
        // becomes 33612345678 (11 digits) and then 0612345678, the same key as "06 12 34 56 78". A
        // "0033" prefix is rewritten the same way at any length.
        static string Key(string number)
        {
            string digits = new(Array.FindAll(number.ToCharArray(), char.IsDigit));
            if (digits.StartsWith("0033"))
                digits = "0" + digits[4..];
            else if (digits.StartsWith("33") && digits.Length == 11)
                digits = "0" + digits[2..];
            return digits;
        }

        // Seeded with the numbers already in the address book, so imported numbers that are
        // already present are skipped.
        var existing = new HashSet<string>();
        foreach (var contact in _contacts.GetAll())
            existing.Add(Key(contact.Number));

        int added = 0;
        foreach (var (name, number) in contacts)
        {
            string key = Key(number);
            // `HashSet.Add` returns false for a key already seen, so duplicates inside the
            // imported list are skipped too. Numbers without any digit are also skipped.
            if (key.Length == 0 || !existing.Add(key))
                continue;
            _contacts.Save(new Contact { Name = name, Number = number.Trim() });
            added++;
        }
        // The returned count goes back to the settings window that raised the import.
        _contactsView.ReloadAll();
        _log.Info(Category, $"Import de contacts : {added} ajouté(s) sur {contacts.Count}.");
        return added;
    }

    private void CheckTrialMilestones()
    {
        // Appel en cours : on patiente jusqu'à la prochaine vérification.
        if (_exiting || _calls.LiveCount > 0)
            return;
        // A non-null value triggers the end-of-trial notification. A value of 1 selects the
        // last-day text, and any other value selects the three-days-left text.
        if (_license.TakeTrialReminder() is { } daysLeft)
        {
            NotifyWindowsOnly(
                "Essai ValdaRa Pro",
                daysLeft == 1
                    ? "Dernier jour d'essai : les fonctions Pro s'arrêtent demain. Choisissez votre offre pour les garder."
                    : "Plus que 3 jours d'essai Pro. Gardez le répondeur, l'enregistrement et les horaires dès 19 € TTC par an.",
                () => ShowPro());
            _log.Info(Category, $"Rappel de fin d'essai affiché (J-{daysLeft}).");
        }
        if (_license.TakeTrialEndSummary())
        {
            // When dates are unknown, the summary ends now and starts 14 days before its end.
            var end = _license.ExpiresAt ?? DateTimeOffset.Now;
            var start = _license.TrialStartedAt ?? end.AddDays(-14);
            var summary = TrialEndWindow.Create(_mainWindow.IsVisible ? _mainWindow : null, _history, start, end,
                _license.MigrationCode);
            _log.Info(Category, "Bilan de fin d'essai affiché.");
            // Modal. The licence page opens only after the summary closes, and only if the user
            // asked for it there.
            summary.ShowDialog();
            if (summary.LicenceRequested)
                ShowSettings(licence: true);
        }
    }

    private void ShowPro(System.Windows.Window? owner = null)
    {
        // An explicit owner wins. Otherwise the main window is the owner when visible, and the
        // window is centred on screen when there is none.
        Window? proOwner = owner ?? (_mainWindow.IsVisible ? _mainWindow : null);
        // Pendant la bêta, les fonctions Pro sont offertes : la fenêtre de la phase de test.
        if (_license.IsBeta)
        {
            new BetaWindow(_license) { Owner = proOwner, WindowStartupLocation = proOwner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner }.ShowDialog();
            return;
        }
        var pro = new ProWindow(_license);
        if (proOwner is not null)
            pro.Owner = proOwner;
        else
            pro.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        bool openLicence = false;
        pro.KeyRequested += () => openLicence = true;
        pro.ShowDialog();
        // When the Pro window was opened from the settings window, no second settings window is
        // opened on top of it.
        if (openLicence && owner is not SettingsWindow)
            ShowSettings(licence: true);
    }

    private void ShowSettings(bool licence = false, List<Configuration.ImportSource>? offerImport = null,
        bool forward = false, string? forwardLine = null, bool calls = false)
    {
        // All events are wired before `ShowDialog`, because the dialog runs them while it is open.
        // The opening page is chosen in the order licence, then calls, then the import offer.
        var window = new SettingsWindow(_settings, _license);
        if (forward)
            window.ShowLineForward(forwardLine);
        window.ProRequested += () => ShowPro(window);
        window.ContactSync = _contactSync;
        window.ContactsImportRequested += ImportContacts;
        window.OvhConnectionChanged += OnOvhConnectionChanged;
        window.Imported += software => _license.RequestMigrationCodeAsync(software);
        if (licence)
            window.ShowLicenceCategory();
        else if (calls)
            window.ShowCallsCategory();
        else if (offerImport is not null && offerImport.Count > 0)
        {
            _log.Info(Category, $"Configuration d'un autre logiciel détectée : {string.Join(", ", offerImport.ConvertAll(s => s.Software))}, import proposé.");
            window.OfferImport(offerImport);
        }
        window.TestRingtoneRequested += TestRingtone;
        window.ClearHistoryRequested += ClearHistory;
        window.ClearLogsRequested += ClearLogs;
        if (_mainWindow.IsVisible)
        {
            window.Owner = _mainWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // Cancelling, or closing without a result, leaves the current settings untouched.
        if (window.ShowDialog() != true || window.Result is null)
            return;

        var updated = window.Result;

        // Extra lines are compared through their joined `LineConnectionKey` values, so any change
        // to an extra line's connection counts as a SIP change, as do the main account fields.
        bool sipChanged =
            string.Join("\n", updated.ExtraLines.ConvertAll(LineConnectionKey)) != string.Join("\n", _settings.ExtraLines.ConvertAll(LineConnectionKey))
            || updated.SipUser != _settings.SipUser
            || updated.SipServer != _settings.SipServer
            || updated.SipPort != _settings.SipPort
            || updated.Transport != _settings.Transport
            || updated.SipAuthUser != _settings.SipAuthUser
            || updated.OutboundProxy != _settings.OutboundProxy
            || updated.ProtectedPassword != _settings.ProtectedPassword
            || updated.VerboseSipLog != _settings.VerboseSipLog;
        // With calls in progress, the user must accept that they end. Refusing returns before
        // anything is saved.
        if (sipChanged && _calls.LiveCount > 0)
        {
            if (!MessageWindow.Confirm(_mainWindow, "Modifier le compte SIP",
                "Modifier le compte SIP va terminer les appels en cours. Continuer ?", "Continuer", "Annuler"))
                return;
            _calls.HangupAll();
        }

        try
        {
            // The new settings are saved before they replace `_settings`. On failure the previous
            // settings stay in use.
            _settingsStore.Save(updated);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Enregistrement des paramètres impossible.", ex);
            MessageWindow.Info(_mainWindow, "Paramètres non enregistrés",
                $"Les paramètres n'ont pas pu être enregistrés.\n\n{ex.Message}");
            return;
        }

        // The old startup line is kept so the dial view is updated only when that value really
        // changed.
        string? previousStartup = _settings.StartupLine;
        _settings = updated;
        // The sync service writes its tokens and cursors into the settings the app now saves.
        _contactSync?.UseSettings(_settings);
        ApplyAiVoice();
        _mainWindow.SetMenuCompact(updated.MenuCompact);
        ApplyTimeTracking();
        ApplyConversationsMenu();
        if (updated.StartupLine != previousStartup)
            _mainViewModel.SetStartupLine(updated.StartupLine);
        VoiceDictation.InputDeviceName = updated.AudioInputDevice;
        _mainViewModel.Volume = updated.OutputVolume;

        // A SIP change, or a main registration that is not connected, goes through the full
        // `ApplySettings`. Otherwise only the lighter parts are reapplied, without touching the
        // registrations.
        if (sipChanged || _sip.State != RegistrationState.Connected)
            ApplySettings();
        else
        {
            ApplyCallerIdentity();
            ApplyLineRules();
            ApplyShortcuts();
            ApplyVolume();
            ApplyCallSettings();
            StartOvhModes();
            try
            {
                // Startup registration with Windows is left alone in demo mode.
                if (!AppPaths.IsDemo)
                    StartupRegistration.Apply(_settings.StartWithWindows);
            }
            catch (Exception ex)
            {
                _log.Warn(Category, "Réglage du démarrage automatique impossible.", ex);
            }
        }
    }

    private void ShowHistory()
    {
        _mainWindow.ShowAndActivate();
        _mainWindow.ShowPage(MainPage.History);
    }

    /// <summary>Fenêtre « À propos », une seule à la fois ; la recherche de mise à jour n'y est offerte qu'hors Store.</summary>
    private void ShowAbout()
    {
        if (_aboutWindow is not null)
        {
            _aboutWindow.Activate();
            return;
        }
        _aboutWindow = new AboutWindow(PackageInfo.IsPackaged ? null : CheckForUpdateFromAboutAsync);
        _aboutWindow.ReleaseNotesRequested += () => ShowHelpTopic(HelpWindow.ReleaseNotesTopic);
        // Clearing the field on close makes the next call create a fresh window instead of
        // activating a closed one.
        _aboutWindow.Closed += (_, _) => _aboutWindow = null;
        if (_mainWindow.IsVisible)
            _aboutWindow.Owner = _mainWindow;
        _aboutWindow.ShowDialog();
    }

    private void ShowHelp() => ShowHelpTopic(null);

    /// <summary>L'aide, dans une seule fenêtre, ouverte sur une rubrique au besoin.</summary>
    private void ShowHelpTopic(int? topic)
    {
        if (_helpWindow is null)
        {
            _helpWindow = new HelpWindow();
            // Clearing the field on close lets the next request build a new help window.
            _helpWindow.Closed += (_, _) => _helpWindow = null;
        }
        if (topic is { } index)
            _helpWindow.ShowTopic(index);
        _helpWindow.Show();
        _helpWindow.Activate();
    }

    /// <summary>
    /// Premier démarrage d'une nouvelle version : ses nouveautés s'ouvrent dans l'aide. Rien à la
    /// première installation.
    /// </summary>
    private void ShowReleaseNotesAfterUpdate()
    {
        // Versions are compared on three components.
        var current = CurrentVersion.ToString(3);
        var previous = _settings.LastRunVersion;
        // The version is saved even on first install, where `previous` is null. The notes are
        // skipped in that case, so the next start of the same version shows nothing.
        if (previous == current)
            return;
        _settings.LastRunVersion = current;
        // A failed save is only logged. The notes then appear again at the next start.
        try { _settingsStore.Save(_settings); }
        catch (Exception ex) { _log.Warn(Category, "Version lancée non enregistrée.", ex); }
        if (previous is not null && ReleaseNotes.Load().Count > 0)
            ShowHelpTopic(HelpWindow.ReleaseNotesTopic);
    }

    /// <summary>
    /// « Signaler un problème » : la description et le journal du jour sont réunis dans un fichier
    /// à joindre au courriel que la messagerie ouvre pour le support.
    /// </summary>
    private void ShowBugReport()
    {
        var window = new BugReportWindow();
        if (_mainWindow.IsVisible)
            window.Owner = _mainWindow;
        if (window.ShowDialog() != true)
            return;
        _log.Info(Category, "Signalement d'un problème : " + window.Description);
        try
        {
            // Picks the log file whose name sorts last.
            var log = new DirectoryInfo(AppPaths.LogsDirectory).GetFiles("*.log").MaxBy(f => f.Name);
            var text = "";
            if (log is not null)
            {
                // The log is open for writing: it is read with shared access.
                using var reader = new StreamReader(new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                text = reader.ReadToEnd();
            }
            var report = Path.Combine(AppPaths.DataDirectory, "signalement.txt");
            // The report is rewritten in the data directory on each use, with the version, the
            // description and the whole log.
            File.WriteAllText(report, $"Version {CurrentVersion.ToString(3)}\n\n{window.Description}\n\n{text}");
            // The mail body only names the report path. Explorer is then opened with the report
            // selected so the user can attach it. Any failure in these steps shows a warning.
            Process.Start(new ProcessStartInfo("mailto:support@assistance.example?subject=" + Uri.EscapeDataString("Signalement d'un problème")
                + "&body=" + Uri.EscapeDataString(window.Description + "\n\nJournal joint : " + report)) { UseShellExecute = true });
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{report}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Signalement non préparé.", ex);
            MessageWindow.Info(_mainWindow, "Signalement impossible", ex.Message, warning: true);
        }
    }

    /// <summary>
    /// Transfert d'un appel : vers le numéro saisi (transfert direct), ou, laissé vide, vers l'autre
    /// appel établi (transfert assisté).
    /// </summary>
    private async void ShowTransfer(CallViewModel source)
    {
        var call = source.Call;
        // The other call is the first one in the snapshot that is active or held, excluding the
        // call being transferred.
        var other = _calls.Snapshot().Find(c => !ReferenceEquals(c, call) && c.State is CallState.Active or CallState.Held);
        var number = InputWindow.Ask(_mainWindow, "Transférer l'appel", "Numéro du destinataire",
            other is null ? "Le correspondant est transféré vers ce numéro."
                : $"Laissez vide pour mettre le correspondant en relation avec {ContactDirectory.FindName(other.CallerNumber) ?? PhoneNumberFormatter.Format(other.CallerNumber)}.",
            "06 12 34 56 78")?.Trim();
        // A cancelled prompt gives null and stops here. An empty entry stops only when there is no
        // second call to connect to.
        if (number is null || number.Length == 0 && other is null)
            return;
        string? error;
        // An empty entry means an attended transfer. `other` is non-null here because of the check
        // above.
        if (string.IsNullOrEmpty(number))
            error = await _calls.AttendedTransferAsync(call, other!);
        else if (PhoneNumberFormatter.ToDialString(number, out var problem) is { } dial)
            error = await _calls.TransferAsync(call, dial);
        else
            error = problem ?? "Numéro invalide.";
        if (error is not null)
            MessageWindow.Info(_mainWindow, "Transfert impossible", error, warning: true);
    }

    private void ShowContacts(string? number, string? name)
    {
        _mainWindow.ShowAndActivate();
        _mainWindow.ShowPage(MainPage.Contacts);
        _contactsView.StartNew(number, name);
    }

    private void ShowCompanies(string number, string? name)
    {
        _mainWindow.ShowAndActivate();
        _mainWindow.ShowPage(MainPage.Companies);
        // A missing name becomes an empty string for the new company form.
        _contactsView.StartNewCompany(number, name ?? "");
    }

    /// <summary>Le clavier ouvert avec le numéro prêt à composer (lien tel:).</summary>
    private void OpenDialPadWith(string number)
    {
        _mainWindow.ShowAndActivate();
        _mainViewModel.DialNumber = number;
        _mainWindow.FocusDialField();
    }

    /// <summary>Une seconde instance a été lancée : la fenêtre revient et ouvre le clavier avec le numéro du lien tel: qu'elle a laissé.</summary>
    private void OnActivationRequested()
    {
        _mainWindow.ShowAndActivate();
        string? number = null;
        try
        {
            // The file is deleted after reading, so the same number is not dialled again on the
            // next activation. Read errors are logged, and the window is still shown.
            if (File.Exists(AppPaths.PendingDialFile))
            {
                number = File.ReadAllText(AppPaths.PendingDialFile).Trim();
                File.Delete(AppPaths.PendingDialFile);
            }
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Numéro à composer illisible.", ex);
        }
        if (!string.IsNullOrEmpty(number))
            OpenDialPadWith(number);
    }

    /// <summary>Note d'un appel, avec son dossier et sa durée facturable quand le suivi du temps est actif.</summary>
    private void EditNote(CallRecord record)
    {
        // `cases` stays null when time tracking is off.
        SortedSet<string>? cases = null;
        if (_settings.TimeTracking)
        {
            // Les dossiers du carnet et ceux qui ont un taux.
            cases = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var contact in ContactDirectory.GetAll())
                if (!string.IsNullOrWhiteSpace(contact.CaseName))
                    cases.Add(contact.CaseName.Trim());
            // If the rates cannot be read, the names taken from contacts are still offered.
            try { cases.UnionWith(_history.GetCaseRates().Keys); }
            catch (Exception ex) { _log.Warn(Category, "Taux des dossiers illisibles.", ex); }
        }
        var window = new NoteWindow(record, cases);
        if (_mainWindow.IsVisible)
            window.Owner = _mainWindow;
        if (window.ShowDialog() != true)
            return;
        try
        {
            _history.SaveNote(record.Id, window.Note, window.Pinned, window.Level);
            // Billing is saved only when the window carries billing data and the note was not
            // deleted.
            if (window.HasBilling && !window.Deleted)
                _history.SaveBilling(record.Id, window.CaseName, window.AdjustedSeconds, window.Billable);
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Note non enregistrée.", ex);
            MessageWindow.Info(_mainWindow, "Note non enregistrée", ex.Message, warning: true);
            return;
        }
        RefreshNotes();
    }

    private void DeleteNote(CallRecord record)
    {
        if (!MessageWindow.Confirm(_mainWindow, "Supprimer cette note ?",
            $"La note de l'appel avec {record.DisplayText} du {record.DateTimeText} sera supprimée.", "Supprimer", "Annuler", danger: true))
            return;
        // A null note, unpinned, with a null level, is what clears the note. The lists reload even
        // when this fails.
        try { _history.SaveNote(record.Id, null, false, null); }
        catch (Exception ex) { MessageWindow.Info(_mainWindow, "Suppression impossible", ex.Message, warning: true); }
        RefreshNotes();
    }

    /// <summary>Une note a changé : les listes qui la montrent sont relues.</summary>
    private void RefreshNotes()
    {
        // Recent calls and the notes page always reload. History, time and conversations reload
        // only when they are the current page.
        _mainViewModel.RefreshRecentCalls();
        _notesView.Reload();
        if (_mainWindow.CurrentPage == MainPage.History) _historyView.Reload();
        else if (_mainWindow.CurrentPage == MainPage.Time) _timeView.Reload();
        else if (_mainWindow.CurrentPage == MainPage.Conversations) _conversationsView.Reload();
    }

    /// <summary>Effacement de l'historique (paramètres, page Historique) ; null si l'utilisateur renonce.</summary>
    private string? ClearHistory(Window owner)
    {
        if (!MessageWindow.Confirm(owner, "Effacer l'historique ?",
            "Tous les appels de l'historique seront effacés, avec leurs notes. Les fichiers des enregistrements et des messages restent sur le disque.",
            "Effacer", "Annuler", danger: true))
            return null;
        int count;
        // Returns null when the user cancels, otherwise a status text for the caller to display.
        // For example, a count of 3 gives "3 appels effacés", and 0 reports that the history was
        // already empty.
        try { count = _history.Clear(); }
        catch (Exception ex)
        {
            _log.Warn(Category, "Effacement de l'historique impossible.", ex);
            return "Effacement impossible : " + ex.Message;
        }
        _log.Info(Category, $"Historique effacé ({count} appel(s)).");
        _mainViewModel.RefreshRecentCalls();
        _historyView.Reload();
        _notesView.Reload();
        // The voicemail badge is recounted because voicemail entries are part of the cleared
        // history.
        RefreshVoicemailBadge();
        return count == 0 ? "L'historique était déjà vide." : $"{count} appel{(count > 1 ? "s" : "")} effacé{(count > 1 ? "s" : "")}.";
    }

    /// <summary>Effacement des journaux techniques (paramètres).</summary>
    private string ClearLogs(Window owner)
    {
        // The log line that follows is written after clearing, so the new log starts with it.
        var count = _log.Clear();
        _log.Info(Category, "Journaux effacés.");
        return count == 0 ? "Aucun journal à effacer." : $"{count} fichier{(count > 1 ? "s" : "")} de journal effacé{(count > 1 ? "s" : "")}.";
    }

    /// <summary>Blocage d'un numéro depuis une liste (historique, contacts, fenêtre principale), après confirmation.</summary>
    private void BlockNumber(string number, string? name)
    {
        // The text shown falls back from the given name to the address-book name, and then to the
        // formatted number.
        var shown = name ?? ContactDirectory.FindName(number) ?? PhoneNumberFormatter.Format(number);
        if (MessageWindow.Confirm(_mainWindow, "Bloquer ce numéro ?",
            $"Les appels de {shown} seront refusés sans sonner. Vous pourrez le débloquer depuis la page Numéros bloqués.",
            "Bloquer", "Annuler", danger: true))
            AddBlocked(number, name);
    }

    /// <summary>Blocage d'un numéro saisi (page Numéros bloqués).</summary>
    private void BlockTypedNumber()
    {
        var number = InputWindow.Ask(_mainWindow, "Bloquer un numéro", "Numéro à bloquer",
            "Ses appels seront refusés sans sonner.", "06 12 34 56 78");
        if (!string.IsNullOrWhiteSpace(number))
            AddBlocked(number, null);
    }

    private void AddBlocked(string number, string? name)
    {
        try
        {
            // A false result means the number was refused. An empty `ToKey` value separates an
            // invalid number from one that is already blocked.
            if (!_blocked.Add(number, name))
            {
                MessageWindow.Info(_mainWindow, "Numéro non bloqué", PhoneNumberFormatter.ToKey(number).Length == 0
                    ? "Ce numéro n'est pas valide." : "Ce numéro est déjà bloqué.");
                return;
            }
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Blocage impossible.", ex);
            MessageWindow.Info(_mainWindow, "Blocage impossible", ex.Message, warning: true);
            return;
        }
        _log.Info(Category, $"Numéro bloqué : {PhoneNumberFormatter.Format(number)}.");
        ReloadBlocked();
    }

    private void UnblockNumber(BlockedNumber number)
    {
        // A failed removal is only logged. The list is reloaded either way, so the page shows what
        // the store really holds.
        try { _blocked.Remove(number.Id); }
        catch (Exception ex) { _log.Warn(Category, "Déblocage impossible.", ex); }
        _log.Info(Category, $"Numéro débloqué : {number.NumberText}.");
        ReloadBlocked();
    }

    /// <summary>La liste des numéros bloqués relue : la page et le filtre des appels entrants.</summary>
    private void ReloadBlocked()
    {
        List<BlockedNumber> all;
        // If the read fails, both the page and the filter of incoming calls keep their previous
        // list.
        try { all = _blocked.GetAll(); }
        catch (Exception ex)
        {
            _log.Warn(Category, "Lecture des numéros bloqués impossible.", ex);
            return;
        }
        BlockList.Load(all);
        _blockedView.Show(all);
    }

    private void ReconnectAll(string reason)
    {
        // Reconnects the main registration and then every extra line, giving each the same reason.
        _sip.Reconnect(reason);
        foreach (var line in _lines.Values)
            line.Reconnect(reason);
    }

    private void SafeCleanup(Action action)
    {
        // Each shutdown step runs in isolation, so one failure does not stop the steps after it.
        // The logging is guarded as well, because the log itself may fail during shutdown.
        try
        {
            action();
        }
        catch (Exception ex)
        {
            try
            {
                _log?.Warn(Category, "Erreur sans gravité pendant la fermeture.", ex);
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// The very-silent form also suppresses message boxes and restarts. The plain form is only
    /// silent.
    /// </summary>
    private string InstallerArguments => _silentInstall ? "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART" : "/SILENT";

    private void StartInstaller(string installerPath)
    {
        try
        {
            // The first attempt starts the installer without the shell. Its failure leads to the
            // shell-based retry below.
            Process.Start(new ProcessStartInfo(installerPath, InstallerArguments));
            _log?.Info(Category, $"Installateur de la mise à jour lancé : {installerPath}");
        }
        catch (Exception ex)
        {
            // Protégé par le programme d'installation (droits d'administrateur requis) : on laisse Windows
            // demander l'élévation, comme lorsqu'on lance soi-même l'installateur téléchargé.
            _log?.Warn(Category, "Lancement direct de l'installateur impossible, nouvel essai par Windows.", ex);
            try
            {
                Process.Start(new ProcessStartInfo(installerPath, InstallerArguments) { UseShellExecute = true });
                _log?.Info(Category, $"Installateur de la mise à jour lancé (par Windows) : {installerPath}");
            }
            catch (Exception ex2)
            {
                _log?.Error(Category, "L'installateur de la mise à jour n'a pas pu être lancé.", ex2);
            }
        }
    }

    private void OnHiddenToTray()
    {
        // After the first time, this flag stays set here, so the tray hint appears once per run
        // and never during exit.
        if (_trayHintShown || _exiting)
            return;
        _trayHintShown = true;
        NotifyWindowsOnly("ValdaRa reste actif",
            "Les appels continuent d'arriver. Pour quitter : clic droit sur l'icône, puis Quitter.");
    }

    private void NotifyMissedCall(Call call)
    {
        if (_exiting || !NotificationsEnabled)
            return;
        // A blank number is shown as hidden. A name counts only if it differs from both the
        // formatted and the raw number, so the popup never shows the number twice. Example:
        // "Dupont" as title and "06 12 34 56 78 · à 14:05" below. The time comes from the end of
        // the call, or from now if that is unknown.
        string number = string.IsNullOrWhiteSpace(call.CallerNumber) ? "Numéro masqué" : PhoneNumberFormatter.Format(call.CallerNumber);
        string? known = ContactDirectory.FindName(call.CallerNumber) ?? call.CallerName;
        bool hasName = !string.IsNullOrWhiteSpace(known) && known != number && known != call.CallerNumber;
        string when = (call.EndedAt ?? DateTimeOffset.Now).ToLocalTime().ToString("HH:mm");
        NotifyMissedCallPopup(hasName ? known! : number, call.CallerNumber, hasName ? known : null,
            $"{(hasName ? number + " · " : "")}à {when}");
        _log.Info(Category, "Notification d'appel manqué affichée : " + number + ".");
    }

    private void UpdateDoNotDisturbLabel()
    {
        // "Répondeur" replaces the do-not-disturb label only when the licence is Pro, voicemail is
        // on, and voicemail is set to answer during do-not-disturb.
        bool voicemail = _license.IsPro && _settings.VoicemailEnabled && _settings.VoicemailOnDoNotDisturb;
        _mainViewModel.DoNotDisturbLabel = voicemail ? "Répondeur" : "Ne pas déranger";
        _mainViewModel.ClosedMessageAvailable = _license.IsPro;
    }
    private void NotifyVoicemail(Call call)
    {
        if (_exiting || !NotificationsEnabled)
            return;
        string number = string.IsNullOrWhiteSpace(call.CallerNumber) ? "Numéro masqué" : PhoneNumberFormatter.Format(call.CallerNumber);
        string? known = ContactDirectory.FindName(call.CallerNumber) ?? call.CallerName;
        bool hasName = !string.IsNullOrWhiteSpace(known) && known != number && known != call.CallerNumber;
        string who = hasName ? known! : number;
        string extra = hasName ? number + " · " : "";
        // With a recording and a Pro licence, a voicemail popup appears. Without a recording, a
        // missed-call popup names either the closed-hours message or a hang-up. A recording
        // without Pro shows nothing.
        if (call.RecordingPath is not null && _license.IsPro)
            NotifyVoicemailPopup(who, call.CallerNumber, hasName ? known : null, extra + "a laissé un message sur le répondeur.");
        else if (call.RecordingPath is null)
            NotifyMissedCallPopup(who, call.CallerNumber, hasName ? known : null, extra + (call.IsClosedAnnouncement ? "a entendu le message de fermeture." : "a raccroché sans laisser de message."));
    }

    private void ShowVoicemail()
    {
        _mainWindow.ShowAndActivate();
        _mainWindow.ShowPage(MainPage.Voicemail);
    }

    private void RefreshVoicemailBadge()
    {
        // The menu pages are refreshed before the count. A failed count is only logged and leaves
        // the badge as it was.
        ApplyMenuPages();
        try
        {
            _mainWindow.SetVoicemailBadge(_history.CountUnheardVoicemails());
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Comptage des messages non écoutés impossible.", ex);
        }
    }

    private void DeleteRecording(CallRecord record)
    {
        if (!MessageWindow.Confirm(_mainWindow, "Supprimer cet enregistrement ?",
            $"L'enregistrement de l'appel avec {record.DisplayText} du {record.DateTimeText} sera supprimé définitivement.",
            "Supprimer", "Annuler", danger: true))
            return;
        try
        {
            // The file is deleted only if it exists, then the record's recording link is cleared.
            // Errors are shown, and the lists reload in every case.
            if (record.RecordingPath is not null && File.Exists(record.RecordingPath))
                File.Delete(record.RecordingPath);
            _history.SetRecording(record.Id, null);
        }
        catch (Exception ex)
        {
            MessageWindow.Info(_mainWindow, "Suppression impossible", ex.Message);
        }
        _recordingsView.Reload();
        ApplyMenuPages();
    }

    private void DeleteVoicemail(CallRecord record)
    {
        if (!MessageWindow.Confirm(_mainWindow, "Supprimer ce message ?",
            $"Le message de {record.DisplayText} du {record.DateTimeText} sera supprimé définitivement.",
            "Supprimer", "Annuler", danger: true))
            return;
        try
        {
            // Same removal steps as for a recording. The badge and recent calls are then
            // refreshed, because the message no longer counts.
            if (record.RecordingPath is not null && File.Exists(record.RecordingPath))
                File.Delete(record.RecordingPath);
            _history.SetRecording(record.Id, null);
        }
        catch (Exception ex)
        {
            MessageWindow.Info(_mainWindow, "Suppression impossible", ex.Message);
        }
        _voicemailView.Reload();
        RefreshVoicemailBadge();
        _mainViewModel.RefreshRecentCalls();
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Only a resume matters. The reconnect runs on a thread-pool thread after a four-second
        // delay, not on the UI thread.
        if (e.Mode != PowerModes.Resume)
            return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(4000);
            ReconnectAll("sortie de veille");
        });
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _log.Error(Category, "Exception non gérée dans l'interface.", e.Exception);
        // Marking the exception as handled keeps WPF from ending the application after a UI
        // exception. The exception is only logged.
        e.Handled = true;
    }

    private void ExitApplication()
    {
        if (_updateWindow is not null)
            _updateWindow.AllowClose = true;
        // With live calls, the user must confirm. Refusing leaves the application running.
        if (_calls.LiveCount > 0 &&
            !MessageWindow.Confirm(_mainWindow, "Quitter ValdaRa", "Des appels sont en cours. Quitter va les terminer. Continuer ?", "Quitter", "Annuler", danger: true))
            return;
        // `_exiting` is set before calls are hung up, so the notifications and reminders raised
        // during shutdown are suppressed.
        _exiting = true;
        _log.Info(Category, "Arrêt demandé.");
        OvhGoOfflineOnExit();
        _popups.CloseAll();
        _calls.HangupAll();
        _helpWindow?.Close();
        // `AllowClose` is set before `Close`, so the main window lets the close request through.
        _mainWindow.AllowClose = true;
        _mainWindow.Close();
        Shutdown();
    }

    private void StartTodoNotifier()
    {
        // The delegates read `_settings` and the licence at each call, so the notifier sees
        // settings replaced later. A balloon without its own click action opens the task page.
        _todoNotifier = new TodoNotifier(_todo, _log)
        {
            Settings = () => _settings,
            IsPro = () => _license.IsPro,
            SettingsChanged = () => _settingsStore.Save(_settings),
            ShowBalloon = (title, text, onClick) => _tray.ShowBalloon(title, text, onClick ?? (() =>
            {
                _mainWindow.ShowAndActivate();
                _mainWindow.ShowPage(MainPage.Todo);
            })),
            ShowReminder = ShowTodoReminder,
            Changed = () => _todoView.Reload(),
        };
        _todoNotifier.Start();
    }

    private void ShowTodoReminder(TodoTask task, bool overdue)
    {
        var window = new ReminderWindow(_todo, task, overdue);
        window.OpenRequested += id =>
        {
            _mainWindow.ShowAndActivate();
            _mainWindow.ShowPage(MainPage.Todo);
            _todoView.OpenTask(id);
        };
        window.Changed += () => _todoView.Reload();
        // Tells the notifier that this task's reminder window is gone.
        window.Closed += (_, _) => _todoNotifier?.ReminderClosed(task.Id);
        _notifications.Show(window);
    }

    private void ShowTodoSettings()
    {
        var window = new TodoSettingsWindow(_settings, _license.IsPro, _settings.IsSmsActive) { Owner = _mainWindow };
        if (window.ShowDialog() == true && window.Result is not null)
        {
            // The result replaces the settings, is handed to contact sync, and is saved, after
            // which the notifier checks the tasks again.
            _settings = window.Result;
            _contactSync?.UseSettings(_settings);
            _settingsStore.Save(_settings);
            _todoNotifier?.Check(false);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // These four services are stopped in every case. The remaining cleanup runs only when this
        // instance holds `_singleInstance`.
        _todoNotifier?.Stop();
        _aiQueue?.Dispose();
        _focus?.Dispose();
        _contactSync?.Dispose();
        if (_singleInstance is { } singleInstance)
        {
            SafeCleanup(() => Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged);
            SafeCleanup(OvhGoOfflineOnExit);
            SafeCleanup(() => _hotkeys?.Dispose());
            SafeCleanup(() => _showWindowWait?.Unregister(null));
            SafeCleanup(() => _showWindowEvent?.Dispose());
            SafeCleanup(() => _sip?.Dispose());
            foreach (var line in _lines.Values)
                SafeCleanup(line.Dispose);
            SafeCleanup(() => _tray?.Dispose());
            SafeCleanup(() => _ringtone?.Dispose());
            // The mutex is released before it is disposed. The pending installer starts only after
            // the services and the mutex are gone, and before the log closes, so its launch is
            // still logged.
            SafeCleanup(() => singleInstance.ReleaseMutex());
            SafeCleanup(() => singleInstance.Dispose());
            if (_pendingInstaller is not null)
                StartInstaller(_pendingInstaller);
            SafeCleanup(() =>
            {
                _log?.Info(Category, "Arrêt.");
                _log?.Dispose();
            });
        }
        base.OnExit(e);
    }
}
