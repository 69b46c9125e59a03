/*
 * Carries the saved settings into the running services and drives update checks, the recording
 * quota, recording playback and the progress of on-device call transcription. ApplySettings is the
 * main entry: it decrypts the main password and runs the caller-identity, shortcut, volume, voice
 * and call-setting appliers. It then starts or stops the main SIP registration and rebuilds the
 * extra lines, while ApplyCallSettings in turn prepares caller messages, focus and schedule. Most
 * methods read the shared _settings, _license, _calls and _mainViewModel fields, which must
 * already be set. SIP start and stop and message synthesis run on the thread pool, with results
 * sent back to the UI through the Dispatcher, and both update paths end by storing an installer in
 * _pendingInstaller and calling ExitApplication.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Logging;
using TelephoneSip.Sip;
using TelephoneSip.UI;

namespace TelephoneSip;

public partial class App : Application
{
    /// <summary>
    /// Sends one GET with a 15-second timeout and a user agent carrying the current version in
    /// three parts, then drops the response unread; any exception, including a timeout, is
    /// swallowed so the caller never sees a failure.
    /// </summary>
    private static async Task SignalStoreUsageAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ValdaRa-Store/" + CurrentVersion.ToString(3));
            using var response = await http.GetAsync("https://updates.example/version.json").ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Recording stays allowed for everyone. The quota is checked through a callback only on the
    /// free licence, where RecordingQuota calls TryUseRecordingAsync; Pro gets no callback. On the
    /// free licence the count is also refreshed in the background, and that task is not awaited.
    /// </summary>
    private void ApplyRecordingQuota()
    {
        _calls!.RecordingAllowed = true;
        _calls.RecordingQuota = _license!.IsPro ? null : () => _license.TryUseRecordingAsync();
        if (!_license.IsPro)
        {
            _ = _license.RefreshRecordingQuotaAsync();
        }
    }

    /// <summary>
    /// Warns that the free recordings of the month are used up, quoting RecordingQuotaLimit.
    /// Clicking opens the offers dialog modally over the main window, and the settings open on the
    /// licence page only if the user then asks to enter a key.
    /// </summary>
    private void NotifyRecordingQuota()
    {
        NotifyWindowsOnly(
            "Enregistrements gratuits utilisés",
            $"Les {_license!.RecordingQuotaLimit} enregistrements gratuits du mois sont utilisés : cet appel n'est pas enregistré. ValdaRa Pro : enregistrements illimités. Cliquez pour voir les offres.",
            () =>
            {
                var offers = new ProOffersWindow(_license) { Owner = _mainWindow };
                offers.ShowDialog();
                if (offers.KeyRequested) ShowSettings(licence: true);
            });
    }

    /// <summary>
    /// Queues a transcription of one recorded call. It stops early when there is no queue or no
    /// recording, or when EnsureInstalled reports the speech components missing. While
    /// CurrentCallId is set, another call is being processed and the request is refused with a
    /// notice. Asking for an analysis turns the transcription setting on and saves it.
    /// </summary>
    private void AnalyzeCall(Data.CallRecord record)
    {
        if (_aiQueue is null || !record.HasRecording)
        {
            return;
        }
        if (!SpeechSetupWindow.EnsureInstalled(_mainWindow))
        {
            return;
        }
        if (_aiQueue.CurrentCallId != null)
        {
            NotifyWindowsOnly("Analyse déjà en cours", "Une transcription est en cours de calcul. Attendez qu'elle se termine : l'avancement s'affiche en bas de l'historique et dans la page Transcriptions.", null);
            return;
        }
        if (!_settings!.AiTranscription)
        {
            _settings.AiTranscription = true;
            _settingsStore!.Save(_settings);
        }
        _aiQueue.Request(record.Id);
        // The text promises a summary only when the summary setting is on and the summary model is
        // installed; otherwise it announces the transcription alone.
        NotifyWindowsOnly("Analyse de l'appel", "La transcription" +
            (_settings.AiSummary && Ai.SummaryModel.IsInstalled ? " et le résumé arrivent" : " arrive") +
            " dans la note de l'appel d'ici quelques minutes, calculée sur cet ordinateur.", null);
    }

    /// <summary>
    /// Builds a one-sentence French description of the call. A contact name beats the caller name,
    /// and the number is added in brackets after a name. Without names, number 0102 gives "le
    /// 0102", and no number at all gives "un correspondant". Voicemail status wins over call
    /// direction when the opening words are chosen.
    /// </summary>
    private string AiContext(Data.CallRecord record)
    {
        var who = record.ContactName.Length > 0 ? record.ContactName : (record.CallerName ?? "");
        var num = record.NumberText;
        var person = who.Length > 0 ? who + (num.Length > 0 ? " (" + num + ")" : "") : num.Length > 0 ? "le " + num : "un correspondant";
        // The date is formatted with the French culture whatever the machine's culture, so day and
        // month names come out in French.
        var date = record.StartedAt.ToLocalTime().ToString("dddd d MMMM yyyy 'à' H 'h' mm", new System.Globalization.CultureInfo("fr-FR"));
        var kind = record.Status == "repondeur"
            ? "Message laissé sur le répondeur par "
            : record.CallType == "sortant" ? "Appel sortant vers " : "Appel entrant de ";
        return $"{kind}{person}, le {date}.";
    }

    /// <summary>
    /// Shows one call's analysis progress in a popup and in the status lines of the history and
    /// conversations pages; an empty step means the analysis ended, and everything is closed.
    /// </summary>
    private void ShowAiProgress(long callId, string step, double? fraction)
    {
        if (step.Length == 0)
        {
            CloseAiProgress();
            return;
        }
        // L'avancement d'une même analyse est rafraîchi au plus toutes les 500 ms
        var incremental = callId == _aiProgressId && _aiProgressWindow != null;
        // Throttling applies only to a further update of the same call, with its popup open and a
        // known fraction below 1; a null fraction or a final 1 always passes. Example: updates at
        // 0, 200 and 600 ms show the first and the third, because the time is measured from the
        // last update shown.
        if (incremental && fraction.HasValue && fraction.Value < 1
            && (DateTime.UtcNow - _aiProgressShown).TotalMilliseconds < 500)
        {
            return;
        }
        // The timestamp is taken for every displayed update, including the first one, which opens
        // the popup.
        _aiProgressShown = DateTime.UtcNow;
        var record = _history!.Get(callId);
        var title = record == null ? "Appel" : (record.DisplayText.Length > 0 ? record.DisplayText : "Appel");
        var subtitle = record == null ? ""
            : (record.CallType == "sortant" ? "Appel sortant" : "Appel entrant") + " du "
              + record.StartedAt.LocalDateTime.ToString("dd/MM 'à' HH:mm");
        // Capitalizes the first letter of the step; step[0] cannot fail because an empty step
        // returned above. An unknown fraction adds an ellipsis instead of a number.
        var text = char.ToUpperInvariant(step[0]) + step[1..] + (fraction.HasValue ? "" : "…");
        var body = subtitle.Length > 0 ? subtitle + " · " + text : text;
        // A new call or a closed popup replaces the popup. With the popup setting off, no window
        // is made and _aiProgressWindow stays null, so every later update takes this path and is
        // never throttled.
        if (!incremental || _aiProgressWindow == null)
        {
            CloseAiProgress();
            _aiProgressId = callId;
            if (_settings!.NotifyPopup)
            {
                var popup = new NotificationWindow(
                    "Transcriptions", "ANALYSE EN COURS", NotificationTone.Accent, "Icon.Sparkles",
                    title, body, null,
                    new[] { new NotificationAction("Masquer", "Icon.Close", NotificationTone.Neutral) },
                    Initials(record?.KnownName), record?.Avatar);
                // The handler clears the field only if this popup is still the current one, so
                // closing an old popup cannot drop a newer one.
                popup.Closed += (_, _) => { if (_aiProgressWindow == popup) { _aiProgressWindow = null; } };
                _aiProgressWindow = popup;
                _notifications.Show(popup);
            }
        }
        _aiProgressWindow?.SetProgress(body, fraction);
        // The percentage is Math.Round of fraction times 100 with .NET's default
        // round-half-to-even: 0.456 shows 46 % and 0.125 shows 12 %.
        var banner = "Analyse de " + (record == null ? "l'appel" : "l'appel " + (record.DisplayText.Length > 0 ? "de " + record.DisplayText + " " : "") + "du "
            + record.StartedAt.LocalDateTime.ToString("dd/MM 'à' HH:mm")) + " : " + step + (fraction.HasValue ? " " + Math.Round(fraction.Value * 100) + " %" : "…");
        _historyView!.SetAiStatus(banner, false);
        _conversationsView!.SetStatus(banner);
    }

    /// <summary>
    /// The field is cleared before Close so that the popup's Closed handler no longer finds it
    /// current and does nothing; both status lines are emptied.
    /// </summary>
    private void CloseAiProgress()
    {
        var window = _aiProgressWindow;
        _aiProgressWindow = null;
        _aiProgressId = 0;
        window?.Close();
        _historyView!.SetAiStatus("", true);
        _conversationsView!.SetStatus("");
    }

    /// <summary>
    /// Runs when an analysis ends. Only the statuses "transcrit" and "resume" refresh the menu and
    /// announce the conversation. A summary reloads the Notes page when it is on screen and returns
    /// there, so History is reloaded only in the other cases, and only while it is the current
    /// page.
    /// </summary>
    private void OnAiCompleted(long callId, string status)
    {
        CloseAiProgress();
        if (status == "transcrit" || status == "resume")
        {
            ApplyMenuPages();
            NotifyConversationReady(callId);
        }
        if (status == "resume" && _mainWindow!.CurrentPage == MainPage.Notes)
        {
            _notesView!.Reload();
            return;
        }
        if (_mainWindow!.CurrentPage == MainPage.History)
        {
            _historyView!.Reload();
        }
    }

    private void ApplyConversationsMenu()
    {
        ApplyMenuPages();
    }

    private void ApplyMenuPages()
    {
        // Until the main window and the conversations view exist there is nothing to update, so
        // calls made during startup do nothing.
        if (_mainWindow is null || _conversationsView is null)
        {
            return;
        }
        try
        {
            var (voicemails, recordings, transcribed) = _history!.CountMenuPages();
            // Each menu page shows only when it has at least one call; the transcriptions page
            // also needs the transcription setting and a Pro licence. A counting failure is logged
            // and leaves the menu as it was.
            _mainWindow.SetMenuPages(voicemails > 0, recordings > 0, transcribed > 0 && _settings!.AiTranscription && _license!.IsPro);
        }
        catch (Exception ex)
        {
            _log!.Warn(Category, "Comptage des pages du menu impossible.", ex);
        }
    }

    /// <summary>
    /// Works as a play/stop toggle: a running player is stopped and disposed first, and if it was
    /// playing this same call, the click only stops it. A blank or missing recording path shows a
    /// warning instead.
    /// </summary>
    private void PlayConversationRecording(Data.CallRecord record)
    {
        try
        {
            if (_conversationPlayer != null)
            {
                _conversationPlayer.Stop();
                _conversationPlayer.Dispose();
                _conversationPlayer = null;
                if (_conversationPlayingId == record.Id)
                {
                    _conversationPlayingId = 0;
                    return;
                }
            }
            if (string.IsNullOrWhiteSpace(record.RecordingPath) || !File.Exists(record.RecordingPath))
            {
                MessageWindow.Info(_mainWindow!, "Enregistrement introuvable", "Le fichier de cet enregistrement n'existe plus.", warning: true);
                return;
            }
            // SoundPlayer.Play returns at once and plays on another thread, so the player is kept
            // in a field to be stopped later.
            _conversationPlayer = new System.Media.SoundPlayer(record.RecordingPath);
            _conversationPlayer.Play();
            _conversationPlayingId = record.Id;
        }
        catch (Exception ex)
        {
            MessageWindow.Info(_mainWindow!, "Lecture impossible", ex.Message, warning: true);
        }
    }

    /// <summary>
    /// Copies four display options into the main window, the contacts view and the static switches
    /// of logo sync and address suggestion; nothing is saved here.
    /// </summary>
    private void ApplyTimeTracking()
    {
        _mainWindow!.SetTimeTracking(_settings!.TimeTracking);
        _contactsView!.SetTimeTracking(_settings.TimeTracking);
        Data.CompanyLogoSync.Enabled = _settings.CompanyLogos;
        Core.AddressSuggest.Enabled = _settings.AddressSuggestions;
    }

    // ===== Mise à jour automatique =====

    private static Version CurrentVersion =>
        typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// CurrentVersion falls back to 0.0.0 when the assembly has no version, so ToString(3) still
    /// has three parts.
    /// </summary>
    private Task<UpdateInfo?> CheckForUpdateAsync() => _updates.CheckAsync(CurrentVersion);

    // Vérification discrète au démarrage
    private async Task CheckForUpdateQuietlyAsync()
    {
        try
        {
            // The beta flag is fetched before the update check because it decides both the Pro
            // lock shown in the window and whether the update installs itself.
            await _license!.RefreshServerBetaAsync().ConfigureAwait(false);
            // After ConfigureAwait(false) this method may run off the UI thread, so the window is
            // touched only through the Dispatcher.
            await Dispatcher.InvokeAsync(() => _mainWindow?.SetProLocked(!_license.IsPro, _license.ServerBeta));
            var update = await CheckForUpdateAsync().ConfigureAwait(false);
            if (update is null)
            {
                return;
            }
            _log!.Info(Category, "Mise à jour disponible : version " + update.VersionText + ".");
            // Installée automatiquement en mode automatique ou bêta
            if (_settings!.AutoUpdate || _license.ServerBeta)
            {
                // Jamais sur le compte démo
                if (!AppPaths.IsDemo)
                {
                    await AutoInstallUpdateAsync(update).ConfigureAwait(false);
                    return;
                }
            }
            // Reached when automatic install is off, or on the demo account. ShowUpdatePrompt may
            // still decide to show nothing, and any exception in the whole check is only logged at
            // debug level.
            await Dispatcher.BeginInvoke(() => ShowUpdatePrompt(update, null, requestedByUser: false));
        }
        catch (Exception ex)
        {
            _log!.Debug(Category, "Recherche de mise à jour impossible : " + ex.Message);
        }
    }

    // Vérification à la demande, depuis la fenêtre À propos
    private async Task<string> CheckForUpdateFromAboutAsync()
    {
        UpdateInfo? update;
        try
        {
            // With no ConfigureAwait(false) here, the method resumes on the UI thread, where
            // ShowUpdatePrompt creates its window.
            update = await CheckForUpdateAsync();
        }
        catch (Exception ex)
        {
            _log!.Warn(Category, "Recherche de mise à jour impossible.", ex);
            // A failed check returns a message for the About window instead of throwing.
            return "Le serveur de mise à jour est injoignable pour le moment.";
        }
        if (update is null)
        {
            return "ValdaRa est à jour (version " + CurrentVersion.ToString(3) + ").";
        }
        // With the About window visible the prompt is modal, so the availability message is
        // returned only after the prompt closes.
        ShowUpdatePrompt(update, _aboutWindow, requestedByUser: true);
        return "La version " + update.VersionText + " est disponible.";
    }

    /// <summary>
    /// Shows at most one update window at a time. Automatic prompts are withheld while a call is
    /// live or while this same version is postponed; a check requested by the user bypasses both
    /// rules. Closing the window without starting the install postpones that version for 24 hours,
    /// however the window was opened.
    /// </summary>
    private void ShowUpdatePrompt(UpdateInfo update, Window? owner, bool requestedByUser)
    {
        if (_exiting)
        {
            return;
        }
        if (_updateWindow != null)
        {
            _updateWindow.Activate();
            return;
        }
        if (!requestedByUser)
        {
            if (_calls!.LiveCount > 0)
            {
                return; // on proposera à la prochaine vérification
            }
            // The postponement covers one version only: a newer version is offered at once, even
            // within the 24 hours.
            if (update.Version == _postponedUpdate && DateTime.UtcNow < _postponedUntilUtc)
            {
                return; // reportée 24 h
            }
        }
        // InstallUpdateAsync is handed to the window as its install action.
        var window = new UpdateWindow(update, CurrentVersion.ToString(3), InstallUpdateAsync);
        _updateWindow = window;
        window.Closed += (_, _) =>
        {
            _updateWindow = null;
            if (!window.InstallStarted)
            {
                _postponedUpdate = update.Version;
                _postponedUntilUtc = DateTime.UtcNow.AddHours(24);
            }
        };
        // Modal and centred over a visible owner; otherwise modeless and brought to the front.
        if (owner != null && owner.IsVisible)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ShowDialog();
        }
        else
        {
            window.Show();
            window.Activate();
        }
    }

    // Téléchargement en arrière-plan puis installation silencieuse.
    // Les appels ne sont jamais coupés : l'installation attend une minute sans aucun appel en cours.
    private async Task AutoInstallUpdateAsync(UpdateInfo update)
    {
        // A second call while an install is already waiting, or during exit, does nothing. The
        // flag is cleared in finally on every way out, so a later check can try again.
        if (_autoUpdating || _exiting)
        {
            return;
        }
        _autoUpdating = true;
        try
        {
            _log!.Info(Category, "Mise à jour automatique : téléchargement de la version " + update.VersionText + ".");
            var installer = await _updates.DownloadAsync(update).ConfigureAwait(false);
            // quiet counts consecutive 15-second checks without a live call, and any live call
            // resets it to 0. Four in a row are needed, so at least 60 seconds of silence: if a
            // call is seen at the third check, four more quiet checks are required.
            var quiet = 0;
            while (quiet < 4 && !_exiting)
            {
                await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                quiet = _calls!.LiveCount > 0 ? 0 : quiet + 1;
            }
            if (_exiting)
            {
                return;
            }
            // Warns the user before exiting, then waits 8 seconds and checks once more for a call
            // or an exit.
            await Dispatcher.InvokeAsync(() => NotifyWindowsOnly(
                "Mise à jour d'ValdaRa",
                "Installation de la version " + update.VersionText + " : ValdaRa redémarre dans quelques secondes.", () => { }));
            await Task.Delay(8000).ConfigureAwait(false); // le temps de répondre à un appel qui sonnerait
            if (_calls!.LiveCount > 0 || _exiting)
            {
                _log.Info(Category, "Mise à jour automatique reportée : un appel a commencé.");
                return;
            }
            _log.Info(Category, "Mise à jour automatique : installation de la version " + update.VersionText + ", ValdaRa redémarre.");
            await Dispatcher.InvokeAsync(() =>
            {
                // The installer and the silent flag are stored on the UI thread just before
                // ExitApplication; the install from the update window sets only the installer.
                _pendingInstaller = installer;
                _silentInstall = true;
                ExitApplication();
            });
        }
        catch (Exception ex)
        {
            // Download and other failures land here and are logged as a warning; this method does
            // not retry.
            _log!.Warn(Category, "Mise à jour automatique impossible pour le moment (nouvel essai plus tard).", ex);
        }
        finally
        {
            _autoUpdating = false;
        }
    }

    /// <summary>
    /// Install action of the update window. It throws InvalidOperationException when a call is
    /// live, both before downloading and again after, because a call may start during the download.
    /// Unlike the automatic path, there is no quiet wait and no notice before the exit.
    /// </summary>
    private async Task InstallUpdateAsync(UpdateInfo update, IProgress<double>? progress)
    {
        if (_calls!.LiveCount > 0)
        {
            throw new InvalidOperationException("terminez d'abord les appels en cours.");
        }
        _log!.Info(Category, "Téléchargement de la version " + update.VersionText + ".");
        // progress reports the download to the window and may be null.
        var installer = await _updates.DownloadAsync(update, progress);
        // Dernière garde : on ne ferme pas si un appel a commencé pendant le téléchargement
        if (_calls.LiveCount > 0)
        {
            throw new InvalidOperationException("un appel a commencé pendant le téléchargement. Réessayez après l'appel.");
        }
        _log.Info(Category, "Installation de la version " + update.VersionText + " : fermeture de l'application.");
        _pendingInstaller = installer;
        ExitApplication();
    }

    // ===== Réglages appliqués au démarrage et à l'enregistrement =====

    private void ApplySettings()
    {
        // Unprotect may give an empty result when the stored password cannot be read; that value
        // decides below between starting SIP and the two disconnected messages.
        var password = SecretProtector.Unprotect(_settings!.ProtectedPassword);

        ApplyCallerIdentity();
        ApplyShortcuts();
        ApplyVolume();
        ApplyAiVoice();
        ApplyCallSettings();
        // The decrypted password is handed to the logger as a secret before the SIP start below.
        _log!.SetSecrets(new[] { password });
        // Verbose SIP logging lowers the app's level to Debug and the library's level from Warning
        // to Debug.
        _log.MinimumLevel = _settings.VerboseSipLog ? LogLevel.Debug : LogLevel.Information;
        _log.LibraryMinimumLevel = _settings.VerboseSipLog ? LogLevel.Debug : LogLevel.Warning;

        try
        {
            if (!AppPaths.IsDemo)
            {
                // Startup registration is left alone on the demo account; a failure is logged and
                // the rest of the method still runs.
                StartupRegistration.Apply(_settings.StartWithWindows);
            }
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Réglage du démarrage automatique impossible.", ex);
        }

        // The main SIP connection starts only with complete settings and a readable password.
        if (_settings.IsComplete && !string.IsNullOrEmpty(password))
        {
            // The transport is TLS first, then TCP, then UDP. The registration expiry is at least
            // 30 seconds: 20 becomes 30, while 600 stays 600.
            var account = new SipAccount(_settings.SipUser.Trim(), password, _settings.SipServer.Trim(), _settings.SipPort,
                _settings.UseTls ? SipTransportKind.Tls : _settings.UseTcp ? SipTransportKind.Tcp : SipTransportKind.Udp,
                Math.Max(30, _settings.RegisterExpirySeconds),
                _settings.SipAuthUser, _settings.OutboundProxy);
            var trace = _settings.VerboseSipLog;
            // Start runs on the thread pool, off the UI thread; an exception there is logged and
            // shown as an Error status through the Dispatcher.
            _ = Task.Run(() =>
            {
                try
                {
                    _sip!.Start(account, trace);
                }
                catch (Exception ex)
                {
                    _log!.Error(Category, "Démarrage de la connexion SIP impossible.", ex);
                    _ = Dispatcher.BeginInvoke(() =>
                        _mainViewModel!.SetStatus(RegistrationState.Error, "Démarrage de la connexion SIP impossible : " + ex.Message));
                }
            });
        }
        else
        {
            // With no stored password, or a readable one, the account is just incomplete; a stored
            // password that decrypts to empty means it cannot be read under this Windows account.
            var detail = string.IsNullOrEmpty(_settings.ProtectedPassword) || !string.IsNullOrEmpty(password)
                ? "Compte SIP non configuré. Ouvrez les Paramètres."
                : "Le mot de passe enregistré est illisible sur ce compte Windows. Saisissez-le à nouveau dans les Paramètres.";
            _ = Task.Run(() =>
            {
                _sip!.Stop();
                _ = Dispatcher.BeginInvoke(() => _mainViewModel!.SetStatus(RegistrationState.Disconnected, detail));
            });
        }
        // Extra lines and the following modes are applied whatever happened to the main line.
        ApplyExtraLines();
        StartOvhModes();
    }

    // Lignes supplémentaires (Pro) : chacune avec son propre enregistrement SIP et son numéro affiché
    private void ApplyExtraLines()
    {
        // Every previous extra-line service is disposed and removed first, so reapplying the
        // settings starts from an empty set of lines.
        foreach (var sip in _lines.Values)
        {
            SafeCleanup(sip.Dispose);
        }
        _lines.Clear();

        // Ligne principale d'abord, puis les lignes supplémentaires en Pro
        var lines = new List<(string Id, string Label, string ShownNumber)>();
        var mainName = string.IsNullOrWhiteSpace(_settings!.CallerDisplayName) ? "Ligne principale" : _settings.CallerDisplayName.Trim();
        var mainNumber = string.IsNullOrWhiteSpace(_settings.PresentedNumber) ? "" : PhoneNumberFormatter.Format(_settings.PresentedNumber);
        // The main line comes first with a null id; its number stays empty when no presented
        // number is set.
        lines.Add((null, mainName, mainNumber));

        // Without Pro, only the main line is listed and no extra registration starts.
        if (_license!.IsPro)
        {
            var trace = _settings.VerboseSipLog;
            foreach (var line in _settings.ExtraLines)
            {
                if (!line.Enabled || !line.IsComplete)
                {
                    continue;
                }
                // An enabled, complete line whose password cannot be decrypted is skipped with a
                // warning and does not appear in the list of lines.
                var password = SecretProtector.Unprotect(line.ProtectedPassword);
                if (string.IsNullOrEmpty(password))
                {
                    _log!.Warn(Category, "Ligne « " + line.DisplayLabel + " » : mot de passe illisible, ligne ignorée.");
                    continue;
                }
                // Each line gets its own service that passes incoming calls to the call manager's
                // OnIncomingCall and reports state changes to the view model on the UI thread.
                var sip = new SipService(_log!) { LineId = line.Id, LineLabel = line.DisplayLabel };
                sip.SetCallerIdentity(line.CallerDisplayName, string.IsNullOrWhiteSpace(line.PresentedNumber) ? null : PhoneNumberFormatter.ToDialString(line.PresentedNumber, out _));
                sip.SetDialFormat(_settings.KeepPlusPrefix);
                sip.IncomingCall += _calls!.OnIncomingCall;
                // id and label are copied to locals that the state handler captures, so it keeps
                // this line's values.
                var id = line.Id;
                var label = line.DisplayLabel;
                sip.StateChanged += (state, detail) => _ = Dispatcher.BeginInvoke(() =>
                {
                    _mainViewModel!.SetLineState(id, state);
                    OnOvhLineState(id, state);
                    if (state == RegistrationState.Error)
                    {
                        _log!.Warn(Category, "Ligne « " + label + " » : " + (detail ?? "erreur de connexion") + ".");
                    }
                });
                _lines[line.Id] = sip;
                // A line without a presented number shows its SIP user instead.
                var shown = string.IsNullOrWhiteSpace(line.PresentedNumber) ? PhoneNumberFormatter.Format(line.SipUser) : PhoneNumberFormatter.Format(line.PresentedNumber);
                lines.Add((line.Id, line.DisplayLabel, shown));
                var account = new SipAccount(line.SipUser.Trim(), password, line.SipServer.Trim(), line.SipPort,
                    line.UseTls ? SipTransportKind.Tls : line.UseTcp ? SipTransportKind.Tcp : SipTransportKind.Udp,
                    Math.Max(30, _settings.RegisterExpirySeconds),
                    line.SipAuthUser, line.OutboundProxy);
                // Each line starts on the thread pool; a failure is logged with the line's label
                // and does not stop the other lines.
                _ = Task.Run(() =>
                {
                    try
                    {
                        sip.Start(account, trace);
                    }
                    catch (Exception ex)
                    {
                        _log!.Error(Category, "Ligne « " + label + " » : démarrage impossible.", ex);
                    }
                });
            }
        }
        // Greeting names are then set for every configured line, including disabled or skipped
        // ones and lines without Pro, using the display name or, when it is blank, the label.
        _mainViewModel!.SetLines(lines);
        foreach (var line in _settings.ExtraLines)
        {
            _mainViewModel.SetLineGreeting(line.Id, string.IsNullOrWhiteSpace(line.CallerDisplayName) ? line.DisplayLabel : line.CallerDisplayName);
        }
        ApplyLineRules();
    }

    /// <summary>
    /// Switches the history to one line, and an unchanged key does nothing. Notes, voicemail and
    /// recordings reload at once, while history, statistics and time reload only when on screen.
    /// The voicemail badge is recounted for the new filter.
    /// </summary>
    private void ApplyLineFilter(string lineKey)
    {
        if (_history!.LineFilter == lineKey)
        {
            return;
        }
        _history.LineFilter = lineKey;
        _mainViewModel!.RefreshRecentCalls();
        _notesView!.Reload();
        _voicemailView!.Reload();
        _recordingsView!.Reload();
        // La page affichée se rafraîchit aussi
        switch (_mainWindow!.CurrentPage)
        {
            case MainPage.History:
                _historyView!.Reload();
                break;
            case MainPage.Stats:
                _statsView!.Reload();
                break;
            case MainPage.Time:
                _timeView!.Reload();
                break;
        }
        _mainWindow.SetVoicemailBadge(_history.CountUnheardVoicemails());
    }

    /// <summary>
    /// Hold and transfer messages are rebuilt first. The take-back message is cleared when caller
    /// messages are off and kept when already prepared; otherwise it is synthesized once on the
    /// thread pool, and a failure is logged and leaves it null.
    /// </summary>
    private void ApplyCallerMessages()
    {
        ApplyHoldMessages();
        if (!_settings!.CallerMessages)
        {
            _calls!.TakeBackMessage = null;
            return;
        }
        if (_calls!.TakeBackMessage != null)
        {
            return;
        }
        _ = Task.Run(() =>
        {
            try
            {
                _calls.TakeBackMessage = Audio.VoicemailGreeting.Synthesize(
                    "Votre correspondant n'est pas disponible, nous reprenons votre appel.");
            }
            catch (Exception ex)
            {
                _log!.Warn(Category, "Messages à l'appelant impossibles à préparer.", ex);
            }
        });
    }


    private void ApplyHoldMessages()
    {
        // The wanted messages are copied from the settings on the calling thread, main line first
        // under the empty id, so the background task works from this snapshot. The main line
        // normalizes its voice with AiVoice.Normalize, while extra lines pass theirs as stored,
        // and a line with no display name speaks its label.
        var wanted = new List<(string Id, string HoldMode, string HoldText, string HoldFile, string XferMode, string XferText, string XferFile, string Voice, string TtsVoice)>
        {
            ("", _settings!.HoldMessageMode, _settings.HoldMessageText, _settings.HoldMessageFile, _settings.TransferMessageMode, _settings.TransferMessageText, _settings.TransferMessageFile, _settings.CallerDisplayName, Audio.AiVoice.Normalize(_settings.AiVoice)),
        };
        foreach (var line in _settings.ExtraLines)
        {
            wanted.Add((line.Id, line.HoldMessageMode, line.HoldMessageText, line.HoldMessageFile, line.TransferMessageMode, line.TransferMessageText, line.TransferMessageFile, line.CallerDisplayName ?? line.DisplayLabel, line.AiVoice));
        }
        // The single hold and transfer messages are cleared every time; the per-line messages are
        // keyed by line id.
        _calls!.HoldMessage = null;
        _calls.TransferMessage = null;
        if (!_settings.CallerMessages)
        {
            _calls.HoldMessages.Clear();
            _calls.TransferMessages.Clear();
            return;
        }
        // Built on the thread pool one line at a time; a failure is logged and the loop goes on
        // with the next line. If a line's hold message fails, its transfer message is not built in
        // that pass.
        _ = Task.Run(() =>
        {
            foreach (var item in wanted)
            {
                try
                {
                    // BuildHoldGreeting gets the line's mode, text, file and voice, with the fixed
                    // French sentence passed as the default wording.
                    _calls.HoldMessages[item.Id] = BuildHoldGreeting(item.HoldMode, item.HoldText, item.HoldFile, item.Voice,
                        "Nous vous remercions de votre appel. Afin de vous offrir le meilleur service, nous vous prions de bien vouloir patienter. Un conseiller va vous répondre dans quelques instants.", item.TtsVoice);
                    _calls.TransferMessages[item.Id] = BuildHoldGreeting(item.XferMode, item.XferText, item.XferFile, item.Voice,
                        "Nous vous remercions de votre patience. Votre appel est en cours de transfert vers un conseiller. Nous vous prions de bien vouloir rester en ligne, il va vous répondre dans quelques instants.", item.TtsVoice);
                }
                catch (Exception ex)
                {
                    _log!.Warn(Category, "Messages de mise en attente ou de transfert impossibles à préparer.", ex);
                }
            }
        });
    }

    private void ApplyAiVoice()
    {
        // The voice engine's warnings go to the app log under this category.
        Audio.AiVoice.Warn = (m, ex) => _log!.Warn(Category, m, ex);
        // Le prénom parlé de la standardiste (et des lignes) prime sur leur nom affiché
        Audio.AiVoice.Configure(_settings!.AiVoiceSpeed, _settings.AiVoicePause,
            new[] { (_settings.CallerDisplayName, _settings.CallerNameSpoken) }
                .Concat(_settings.ExtraLines.Select(l => (l.CallerDisplayName, l.CallerNameSpoken))));
        // The Installed handler is attached once, guarded by _aiVoiceHooked, so repeated
        // ApplySettings calls do not add copies. Once a voice is installed, identity, line rules
        // and sync are redone on the UI thread so the messages are rebuilt with it.
        if (!_aiVoiceHooked)
        {
            _aiVoiceHooked = true;
            Audio.AiVoiceSetup.Installed += () => _ = Dispatcher.BeginInvoke(() =>
            {
                _log!.Info(Category, "Voix IA locale installée : messages régénérés.");
                ApplyCallerIdentity();
                ApplyLineRules();
                RequestOvhSync();
            });
        }
        // Installation is requested for the main voice and for each extra line's voice, including
        // lines that are disabled.
        Audio.AiVoiceSetup.Request(_settings.AiVoice);
        foreach (var line in _settings.ExtraLines)
        {
            Audio.AiVoiceSetup.Request(line.AiVoice);
        }
    }

    /// <summary>
    /// Identité de la ligne principale (nom et numéro présentés, format des numéros envoyés) et
    /// son accueil : réglages du répondeur et annonces, préparées comme celles des autres lignes.
    /// </summary>
    private void ApplyCallerIdentity()
    {
        // A blank presented number gives null; otherwise the number is converted to a dial string.
        _sip!.SetCallerIdentity(_settings!.CallerDisplayName, string.IsNullOrWhiteSpace(_settings.PresentedNumber)
            ? null : PhoneNumberFormatter.ToDialString(_settings.PresentedNumber, out _));
        _sip.SetDialFormat(_settings.KeepPlusPrefix);
        // The main policy object is changed in place, so the call manager sees the new delay,
        // switch and folder; a null folder becomes empty.
        var policy = _calls!.MainPolicy;
        policy.VoicemailDelaySeconds = _settings.VoicemailDelaySeconds;
        policy.VoicemailOnDoNotDisturb = _settings.VoicemailOnDoNotDisturb;
        policy.VoicemailDirectory = _settings.VoicemailFolder ?? "";
        // Voicemail on the device, or left to OVH when it manages the line.
        ApplyOvhLocalPolicies();
        UpdateDoNotDisturbLabel();
        // The greetings are built from the main line's rules copied onto a line with no label, so
        // a blank display name gives no name, as in OvhMessagesOf.
        var main = new SipLine { CallerDisplayName = _settings.CallerDisplayName };
        main.CopyRulesFrom(_settings);
        PrepareLineGreetings(new LineRule { Line = main, Policy = policy, Schedule = AvailabilitySchedule.FromSettings(_settings) });
    }

    /// <summary>Réglages des appels remis au gestionnaire d'appels, à l'écran principal, aux messages et au focus.</summary>
    private void ApplyCallSettings()
    {
        // The DTMF setting is parsed ignoring case; an empty or unknown name falls back to
        // RtpEvent.
        _calls!.DtmfMode = Enum.TryParse<DtmfMode>(_settings!.DtmfMode, true, out var dtmf) ? dtmf : DtmfMode.RtpEvent;
        _calls.RejectWithDecline = _settings.DeclineOnReject;
        _calls.RecordingsDirectory = _settings.RecordingsFolder ?? "";
        _calls.RecordAllCalls = _settings.RecordAllCalls;
        _mainViewModel!.SetForwardNumber(_settings.ForwardNumber ?? "");
        ApplyCallerMessages();
        ApplyFocusSettings();
        ApplySchedule();
    }

    /// <summary>Raccourcis globaux Ctrl+Maj : décrocher (D), raccrocher (R), mettre en attente (A), couper le micro (M).</summary>
    private void ApplyShortcuts()
    {
        // Nothing happens until the hotkey helper exists. All shortcuts are unregistered before
        // registering again, so applying the settings twice does not stack them, and with the
        // option off, none remain.
        if (_hotkeys is null)
        {
            return;
        }
        _hotkeys.UnregisterAll();
        if (!_settings!.GlobalShortcuts)
        {
            return;
        }
        var taken = new List<string>();
        // The action's task is started and discarded, so the hotkey callback returns at once.
        foreach (var (key, action) in new (System.Windows.Input.Key, Func<Task>)[]
        {
            (System.Windows.Input.Key.D, _calls!.AnswerNextAsync), (System.Windows.Input.Key.R, _calls.HangupCurrentAsync),
            (System.Windows.Input.Key.A, _calls.ToggleHoldAsync), (System.Windows.Input.Key.M, _calls.ToggleMuteCurrentAsync),
        })
        {
            // A combination another application already owns is left to it.
            if (!_hotkeys.Register(key, () => _ = action()))
            {
                taken.Add("Ctrl+Maj+" + key);
            }
        }
        // Taken combinations are reported together in one warning.
        if (taken.Count > 0)
        {
            _log!.Warn(Category, "Raccourcis déjà pris par une autre application : " + string.Join(", ", taken) + ".");
        }
    }

    /// <summary>Le volume choisi, réglé sur le haut-parleur des appels.</summary>
    private void ApplyVolume()
    {
        try
        {
            // The saved device is resolved to an index among the outputs present now; any error is
            // logged and the volume left unchanged.
            Audio.AudioDevices.SetOutputVolume(
                Audio.AudioDevices.ResolveIndex(_settings!.AudioOutputDevice, Audio.AudioDevices.GetOutputs()), _settings.OutputVolume);
        }
        catch (Exception ex)
        {
            _log!.Warn(Category, "Réglage du volume impossible.", ex);
        }
    }

    /// <summary>Le curseur de volume : appliqué tout de suite, enregistré une seconde après le dernier mouvement.</summary>
    private void OnVolumeChanged(int volume)
    {
        // The setting changes in memory and applies at once; only the save waits.
        _settings!.OutputVolume = volume;
        ApplyVolume();
        if (_volumeSaveTimer is null)
        {
            // The timer is made once and reused. Its Tick stops it before saving, so one pause
            // gives one save, and a failed save is logged. Example: moves at 0, 0.3 and 0.6 s each
            // restart it, and the settings are saved once, near 1.6 s.
            _volumeSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _volumeSaveTimer.Tick += (_, _) =>
            {
                _volumeSaveTimer.Stop();
                try { _settingsStore!.Save(_settings); }
                catch (Exception ex) { _log!.Warn(Category, "Volume non enregistré.", ex); }
            };
        }
        // Each move restarts the wait, so a drag of the slider is saved once.
        _volumeSaveTimer.Stop();
        _volumeSaveTimer.Start();
    }

    /// <summary>
    /// L'horaire de la ligne principale (Pro) : hors horaires, la ligne disponible passe en renvoi
    /// ou en bureaux fermés ; à la réouverture, ce que l'horaire a posé est levé, sans toucher à un
    /// statut choisi à la main. Puis les horaires des autres lignes. Vérifié toutes les 30 s.
    /// </summary>
    private void ApplySchedule()
    {
        // The schedule is rebuilt from the settings on every call, so edited hours take effect at
        // the next check.
        _schedule = AvailabilitySchedule.FromSettings(_settings!);
        // Without Pro or an enabled schedule, availability is unknown (null), which withdraws
        // what the schedule applied.
        bool? available = _license!.IsPro && _schedule.Enabled ? _schedule.IsAvailableAt(DateTime.Now) : null;
        // Only a change of availability acts, so a status changed by hand within the same period
        // is not overridden at each check.
        if (available != _scheduleAvailable)
        {
            _scheduleAvailable = available;
            if (available == false)
            {
                // Out of hours, a status chosen by hand is kept.
                if (_mainViewModel!.IsAvailable)
                {
                    // Scheduled forwarding needs a forward number; otherwise the offices close.
                    _scheduleApplied = _schedule.Action == "forward" && _mainViewModel.CanForward ? "forward" : "closed";
                    if (_scheduleApplied == "forward")
                        _mainViewModel.IsForwarding = true;
                    else
                        _mainViewModel.IsClosed = true;
                    _log!.Info(Category, $"Ligne principale : hors horaires, statut {LineStatus.Label(_scheduleApplied, "Ne pas déranger")}.");
                }
            }
            else if (_scheduleApplied != null)
            {
                // Only the switch the schedule set is turned off, and only if it is still on.
                if (_scheduleApplied == "forward" && _mainViewModel!.IsForwarding)
                    _mainViewModel.IsForwarding = false;
                else if (_scheduleApplied == "closed" && _mainViewModel!.IsClosed)
                    _mainViewModel.IsClosed = false;
                _scheduleApplied = null;
                _log!.Info(Category, "Ligne principale : retour dans les horaires, statut Disponible.");
            }
            else if (available == true && _mainViewModel!.IsClosed)
            {
                // Offices closed by hand reopen when the hours start again, as the other lines do.
                _mainViewModel.IsClosed = false;
            }
        }
        // The other lines' schedules are applied on every call, even when the main line's
        // availability did not change.
        ApplyLineSchedules();
    }

    /// <summary>Fait entendre la sonnerie quelques secondes (bouton des paramètres).</summary>
    private void TestRingtone()
    {
        // Each test rings for 4 seconds using a timer of its own that stops itself on the first
        // tick.
        _ringtone!.StartRinging();
        var stop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        stop.Tick += (_, _) =>
        {
            stop.Stop();
            // A call that started ringing meanwhile keeps the ringtone.
            if (!_calls!.Snapshot().Exists(c => c.State == Calls.CallState.Incoming))
            {
                _ringtone.Stop();
            }
        };
        stop.Start();
    }

    /// <summary>Le son d'un appel : micro et haut-parleur choisis, SRTP si le réglage le demande, réduction de bruit (Pro).</summary>
    private Audio.CallAudio CreateCallAudio(bool secure)
    {
        // The devices come from the call manager's resolver. SRTP needs both a secure call and the
        // SRTP setting, and noise suppression needs both the setting and Pro.
        var (capture, playback) = _calls!.AudioDeviceResolver();
        return new Audio.CallAudio(capture, playback, secure && _settings!.UseSrtp, _settings!.NoiseSuppression && _license!.IsPro);
    }

    /// <summary>Un enregistrement n'a pas démarré : la raison, et les paramètres pour choisir un autre dossier.</summary>
    private void ExplainRecordingFailure(string folder, string detail) => Notify(
        "Enregistrements", "ENREGISTREMENT IMPOSSIBLE", NotificationTone.Red, "Icon.Alert", "Appel non enregistré",
        $"Le dossier « {folder} » n'est pas utilisable : {detail}", null,
        () => ShowSettings(calls: true), "Paramètres", "Icon.Settings");

    /// <summary>
    /// Un dossier choisi (enregistrements, messages) est inaccessible et les fichiers vont au
    /// dossier de secours : signalé une fois par session.
    /// </summary>
    private void NotifyRecordingRedirected(string blocked, string used)
    {
        // _redirectionNotified is set on the first call and is not reset here, so a later redirect
        // to another folder in the same session is not reported.
        if (_redirectionNotified)
        {
            return;
        }
        _redirectionNotified = true;
        Notify("Enregistrements", "DOSSIER INACCESSIBLE", NotificationTone.Amber, "Icon.Alert", "Dossier inaccessible",
            $"« {blocked} » est inaccessible (disque, carte SD ou droits) : les fichiers sont enregistrés dans « {used} ».",
            null, () => RecordingPlayer.OpenFolder(_mainWindow, used), "Ouvrir", "Icon.ExternalLink");
    }

    /// <summary>Déconnexion demandée depuis le voyant : les lignes se désenregistrent, OVH apprend que le poste est fermé.</summary>
    private void DisconnectLine()
    {
        // OvhGoOffline runs first on the UI thread. The lines are copied to a list so the
        // background task does not enumerate _lines while it may be rebuilt.
        OvhGoOffline();
        var lines = _lines.Values.ToList();
        // Off the UI thread, like the start; each line reports its state through StateChanged.
        _ = Task.Run(() =>
        {
            // The main line is stopped before the extra lines, in the same background task.
            _sip!.Stop();
            foreach (var line in lines)
            {
                line.Stop();
            }
        });
    }

    /// <summary>Renvoi d'appels de la ligne principale : bascule, ou les paramètres du renvoi quand il n'a pas de numéro.</summary>
    private void ToggleForwarding()
    {
        // Switching on without a forward number opens the forwarding settings instead; switching
        // off is always allowed.
        if (!_mainViewModel!.IsForwarding && !_mainViewModel.CanForward)
        {
            ShowSettings(forward: true);
            return;
        }
        _mainViewModel.IsForwarding = !_mainViewModel.IsForwarding;
    }
}
