/*
 * Lets the app control OVH-hosted SIP lines remotely once an OVH consumer key is stored.
 * StartOvhModes creates a modes client, a 45-second heartbeat timer and a block-list hook, then
 * SyncOvhAsync enrolls the device, matches OVH lines to the configured SIP accounts and records
 * them in _ovhServices and _ovhLines. Local status changes and line registrations push modes out
 * through OnOvhLocalStatus and OnOvhLineState. Modes arriving from elsewhere go through
 * ReflectOvhMode, where _ovhReflecting stops the echo and _ovhSentMode drops repeats. Shared
 * dictionaries are touched on the dispatcher and network calls run off it; StopOvhModes and the
 * offline methods tear everything down.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using TelephoneSip.Audio;
using TelephoneSip.Calls;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using TelephoneSip.Licensing;
using TelephoneSip.Ovh;
using TelephoneSip.Sip;
using TelephoneSip.UI;

namespace TelephoneSip;

public partial class App : Application
{
    /// <summary>
    /// Notifies only when the computed label differs from the last one seen.
    /// </summary>
    private void NotifyStatus()
    {
        var label = CurrentStatusLabel();
        if (label == _lastStatusNotified || !NotificationsEnabled)
        {
            // The label is recorded even when notifications are off, so turning them back on
            // reports only later changes, not one that already happened.
            _lastStatusNotified = label;
            return;
        }
        _lastStatusNotified = label;

        // La tonalité traduit l'état réel : accueil ouvert, fermé, renvoi, etc.
        var (tone, icon, body) = label switch
        {
            "Disponible" => (NotificationTone.Green, "Icon.Available", "Vos appels sonnent ici."),
            "Renvoi d'appels" => (NotificationTone.Accent, "Icon.PhoneForwarded", $"Vos appels sont renvoyés vers {PhoneNumberFormatter.Format(_settings.ForwardNumber ?? "")}."),
            "Répondeur" => (NotificationTone.Amber, "Icon.Voicemail", "Les appelants sont pris par le répondeur."),
            "Ne pas déranger" => (NotificationTone.Amber, "Icon.Moon", "Les appels sont refusés sans sonner."),
            _ => (NotificationTone.Red, "Icon.Building", "Les appelants entendent le message de fermeture."),
        };
        // Un changement de statut propose d'en changer : bouton Changer
        Notify("Statut", "CHANGEMENT DE STATUT", tone, icon, label, body, null, () => _mainWindow.ShowAndActivate(), "Changer", "Icon.Settings", null, null);
    }

    /// <summary>
    /// A line counts as managed only after SyncOvhAsync has mapped its key to an OVH service name;
    /// StopOvhModes empties that map.
    /// </summary>
    private bool IsOvhManaged(string lineKey) => _ovhServices.ContainsKey(lineKey);

    /// <summary>Compte OVH connecté ou déconnecté : la clé protégée est enregistrée et le pilotage redémarre.</summary>
    private void OnOvhConnectionChanged(string? protectedKey)
    {
        // The same key as stored, including null on both sides, means there is nothing to restart.
        if (_settings.OvhConsumerKeyProtected == protectedKey)
            return;
        // A null key means disconnection: online lines are reported offline and the service is
        // asked to forget the device. A new key passes false twice, so no call goes out and the
        // local state is simply cleared.
        StopOvhModes(protectedKey is null, protectedKey is null);
        _settings.OvhConsumerKeyProtected = protectedKey;
        // The device token belonged to the previous connection, so it is dropped and the next
        // client starts without it.
        _settings.OvhModesTokenProtected = null;
        try
        {
            // A save failure is only logged; the in-memory settings keep the new key.
            _settingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Connexion OVH non enregistrée.", ex);
        }
        _log.Info(Category, protectedKey is null ? "Compte OVH déconnecté." : "Compte OVH connecté et enregistré.");
        // With a null key, StartOvhModes finds no key, stops again and returns.
        StartOvhModes();
    }

    /// <summary>
    /// Only logs a hint when the line declares fewer than two simultaneous calls at OVH; every path
    /// returns null.
    /// </summary>
    private string? CheckTransferChannels(string? lineId)
    {
        // A null line id stands for the main line.
        var key = lineId ?? MainLineKey;
        if (_ovhLines.TryGetValue(key, out var line) && line.SimultaneousLines < 2)
            _log.Info(Category, $"Ligne OVH {line.NumberText} : transfert tenté avec un seul appel simultané déclaré chez OVH.");
        return null;
    }

    private void StartOvhModes()
    {
        var key = SecretProtector.Unprotect(_settings.OvhConsumerKeyProtected);
        if (string.IsNullOrEmpty(key))
        {
            // No usable key: the stop also reports offline any lines that were online.
            StopOvhModes(true);
            return;
        }
        // _ovhModes is null after every stop, so the flag keeps BlockList.Changed from collecting
        // a second handler on each restart. The handler posts to the dispatcher because the block
        // sync reads settings and _ovhLines.
        if (_ovhModes is null && !_ovhBlockedHooked)
        {
            _ovhBlockedHooked = true;
            BlockList.Changed += () => Dispatcher.BeginInvoke(() => _ = SyncOvhBlockedAsync());
        }
        // ??= keeps the existing client on repeated starts; a new one is built only after
        // StopOvhModes has set it to null.
        _ovhModes ??= new OvhModesClient(DeviceId.Value, SecretProtector.Unprotect(_settings.OvhModesTokenProtected));
        // Mêmes identifiants dans le client AlloDesk : les mêmes paquets, quel que soit le canal
        OvhClient.Device = DeviceId.Value;
        OvhClient.Token = SecretProtector.Unprotect(_settings.OvhModesTokenProtected);
        // Only one timer exists at a time; StopOvhModes stops it and sets it to null, so a restart
        // creates a fresh one.
        if (_ovhHeartbeat is null)
        {
            _ovhHeartbeat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
            _ovhHeartbeat.Tick += (_, _) =>
            {
                // Not awaited; the heartbeat itself returns early while no line is online. Every
                // 13th tick of 45 s comes after 585 s.
                _ = OvhHeartbeatAsync();
                // Messages : rapatriement tous les 13 signaux de vie (environ 10 minutes)
                if (++_ovhTicks % 13 == 0)
                    _ = ImportOvhVoicemailsAsync();
            };
            _ovhHeartbeat.Start();
        }
        // The first sync runs unawaited, so start-up does not wait on the network.
        _ = SyncOvhAsync(key);
    }

    /// <param name="forget">Déconnexion du compte : le service oublie le poste (Bureaux fermés s'il était seul).</param>
    private void StopOvhModes(bool goOffline, bool forget = false)
    {
        _ovhHeartbeat?.Stop();
        _ovhHeartbeat = null;
        // A call goes out only if a client exists and either lines were reported online (when
        // going offline) or the device must be forgotten.
        if (((goOffline && _ovhOnline.Count > 0) || forget) && _ovhModes is not null)
        {
            // The client and the offline flag are captured now, because _ovhModes is set to null
            // and _ovhOnline is cleared below before the task runs.
            var client = _ovhModes;
            var offline = goOffline && _ovhOnline.Count > 0;
            // Not awaited: teardown goes on at once, and a failure there is only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (offline)
                    {
                        await client.OfflineAsync(null).ConfigureAwait(false);
                    }
                    if (forget)
                    {
                        await client.ForgetAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex) { _log.Warn(Category, "Lignes OVH : fermeture non signalée au service AlloDesk.", ex); }
            });
        }
        // Cleared synchronously, so IsOvhManaged turns false at once and the ApplyOvhLocalPolicies
        // call below gives voicemail back to the local rules.
        _ovhServices.Clear();
        _ovhLines.Clear();
        _ovhOnline.Clear();
        // Forgetting the sent modes means the next status after a restart is sent even if it
        // matches an earlier one.
        _ovhSentMode.Clear();
        _ovhModes = null;
        ApplyOvhLocalPolicies();
    }

    private void RequestOvhSync()
    {
        var key = SecretProtector.Unprotect(_settings.OvhConsumerKeyProtected);
        // SyncOvhAsync also returns at once when StartOvhModes has not created a client.
        if (!string.IsNullOrEmpty(key))
            _ = SyncOvhAsync(key);
    }

    /// <summary>
    /// Pilotage des lignes OVH : le poste se rattache au service AlloDesk, déclare les
    /// lignes pilotées, puis synchronise les sons, les messages et les numéros bloqués.
    /// </summary>
    private async Task SyncOvhAsync(string ck)
    {
        // Snapshot: if the modes are stopped during the awaits, this run keeps using the client it
        // started with.
        var client = _ovhModes;
        if (client is null)
            return;
        // Serializes whole syncs, so requests from start-up, RequestOvhSync and heartbeat
        // re-enrollment run one after another.
        await _ovhSync.WaitAsync().ConfigureAwait(false);
        try
        {
            // A client without a token enrolls before declaring lines.
            if (!client.IsEnrolled)
                await EnrollOvhAsync(client, ck).ConfigureAwait(false);
            var ovhLines = await new OvhClient(ck).GetLinesAsync().ConfigureAwait(false);
            var managed = new Dictionary<string, OvhLine>();
            // Matching runs on the dispatcher because it reads settings and _lines.
            await Dispatcher.InvokeAsync(() =>
            {
                // The main line is matched only when its own OvhControl switch is on.
                var main = _settings.OvhControl
                    ? ovhLines.FirstOrDefault(l => SameSipUser(l.ServiceName, _settings.SipUser))
                    : null;
                if (main is not null)
                    managed[MainLineKey] = main;
                // An extra line must be enabled, complete, opted in and present in _lines.
                foreach (var line in _settings.ExtraLines.Where(l =>
                    l.Enabled && l.IsComplete && l.OvhControl && _lines.ContainsKey(l.Id)))
                {
                    var match = ovhLines.FirstOrDefault(l => SameSipUser(l.ServiceName, line.SipUser));
                    if (match is not null)
                        managed[line.Id] = match;
                }
            });
            try
            {
                // Two keys can match the same OvhLine object when they share a SIP user; Distinct
                // sends it once.
                await client.SetLinesAsync(managed.Values.Distinct()).ConfigureAwait(false);
            }
            catch (OvhException ex) when (ex.Unauthorized)
            {
                // Poste inconnu du service AlloDesk : on s'y rattache puis l'on recommence.
                await EnrollOvhAsync(client, ck).ConfigureAwait(false);
                // The retry after re-enrollment has no guard of its own; a second failure ends in
                // the outer catch.
                await client.SetLinesAsync(managed.Values.Distinct()).ConfigureAwait(false);
            }
            await Dispatcher.InvokeAsync(() =>
            {
                // Both maps are replaced whole, on the dispatcher, so readers there never see a
                // half-built set.
                _ovhServices.Clear();
                _ovhLines.Clear();
                foreach (var pair in managed)
                {
                    _ovhServices[pair.Key] = pair.Value.ServiceName;
                    _ovhLines[pair.Key] = pair.Value;
                }
                _log.Info(Category, "Lignes OVH pilotées (renvois et répondeur chez OVH) : " +
                    (managed.Count == 0 ? "aucune" : string.Join(", ", managed.Values.Select(l => l.NumberText))) + ".");
                // Messagerie et statuts des lignes déjà enregistrées
                ApplyOvhLocalPolicies();
                // Lines that registered before this mapping existed get their open or closed
                // signal now; OnOvhLineState skips services already in _ovhOnline.
                foreach (var key in managed.Keys)
                    if (_lineStates.TryGetValue(key, out var state) && state == RegistrationState.Connected)
                        OnOvhLineState(key, state);
            });
            // Sons des lignes pilotées synchronisés chez OVH
            await SyncOvhSoundsAsync(client, ck, managed).ConfigureAwait(false);
            // Messages laissés sur la messagerie d'OVH
            _ = ImportOvhVoicemailsAsync();
            // Numéros bloqués envoyés au filtrage d'appels d'OVH sur chaque ligne
            _ = SyncOvhBlockedAsync();
            // Sons absents chez OVH : oubliés puis importés à nouveau
            var lost = new Dictionary<string, OvhLine>();
            // Checked once per OVH service, even when several line keys share it.
            foreach (var service in managed.Values.Select(l => l.ServiceName).Distinct())
            {
                try
                {
                    var absent = await client.CheckEcartsAsync(service).ConfigureAwait(false);
                    // Only these two sound keys are acted on; any other reported entry is ignored.
                    var ringback = absent.Contains("sons.ringback");
                    var onHold = absent.Contains("sons.onHold");
                    if (ringback || onHold)
                    {
                        foreach (var pair in managed.Where(p => p.Value.ServiceName == service))
                        {
                            // Every line key on that service goes through ForgetOvhSoundsAsync and
                            // into lost for the second sound pass.
                            await ForgetOvhSoundsAsync(pair.Key, ringback, onHold).ConfigureAwait(false);
                            lost[pair.Key] = pair.Value;
                        }
                        // With both sounds missing the text reads "son de sonnerie et d'attente
                        // absent…"; with only the hold sound it reads "son d'attente absent…".
                        _log.Info(Category, $"Ligne OVH {service} : son " + (ringback ? "de sonnerie " : "")
                            + (ringback && onHold ? "et " : "") + (onHold ? "d'attente " : "")
                            + "absent chez OVH, nouvel import.");
                    }
                }
                catch (OvhException ex)
                {
                    // A failed check on one service does not stop the others.
                    _log.Warn(Category, $"Ligne OVH {service} : contrôle impossible ({ex.Message}).");
                }
            }
            // The second pass covers only lines that lost a sound.
            if (lost.Count > 0)
                await SyncOvhSoundsAsync(client, ck, lost).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other failure abandons the rest of the sync; the finally always releases the
            // semaphore.
            _log.Warn(Category, "Lignes OVH : synchronisation avec le service AlloDesk impossible.", ex);
        }
        finally { _ovhSync.Release(); }
    }

    /// <summary>Le poste rejoint le service AlloDesk avec le jeton d'API du compte OVH.</summary>
    private async Task EnrollOvhAsync(TelephoneSip.Ovh.OvhModesClient client, string ck)
    {
        // Three version parts, for example 1.7.2; the literal is used when the assembly has no
        // version.
        var version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.7";
        var token = await client.EnrollAsync(ck, DeviceId.Name, version).ConfigureAwait(false);
        // The static OvhClient gets the same device id and token, so both channels authenticate
        // alike.
        TelephoneSip.Ovh.OvhClient.Device = DeviceId.Value;
        TelephoneSip.Ovh.OvhClient.Token = token;
        // Stored on the dispatcher and protected before it reaches the settings file.
        await Dispatcher.InvokeAsync(() =>
        {
            // Protégé sur la machine locale, comme la clé du compte OVH.
            _settings.OvhModesTokenProtected = SecretProtector.Protect(token);
            _settingsStore.Save(_settings);
        });
        _log.Info(Category, "Lignes OVH : poste rattaché au service AlloDesk.");
    }

    private static bool SameSipUser(string ovhService, string sipUser)
    {
        var a = PhoneNumberFormatter.DigitsOnly(ovhService);
        var b = PhoneNumberFormatter.DigitsOnly(sipUser);
        // The length check keeps two strings with no digits from matching each other.
        return a.Length > 0 && a == b;
    }

    /// <summary>Lignes pilotées : la messagerie d'OVH remplace celle du poste.</summary>
    private void ApplyOvhLocalPolicies()
    {
        // A managed main line with voicemail on and a Pro license gets no local voicemail and a
        // closed state that takes messages. An unmanaged line keeps its voicemail setting and
        // never takes messages when closed.
        _calls.VoicemailEnabled = _settings.VoicemailEnabled && !IsOvhManaged(MainLineKey);
        _calls.ClosedTakesMessage = _settings.VoicemailEnabled && _license.IsPro && IsOvhManaged(MainLineKey);
        // The same rule applies to each extra line, using that line's own voicemail setting.
        foreach (var entry in _lineRules)
        {
            entry.Value.Policy.VoicemailEnabled = entry.Value.Line.VoicemailEnabled && !IsOvhManaged(entry.Key);
            entry.Value.Policy.ClosedTakesMessage = entry.Value.Line.VoicemailEnabled && _license.IsPro && IsOvhManaged(entry.Key);
        }
    }

    /// <summary>La ligne est enregistrée : le poste se signale ouvert (ou fermé, selon l'horaire).</summary>
    private void OnOvhLineState(string lineKey, RegistrationState state)
    {
        // The state is recorded for every line, managed or not, so a later sync can replay the
        // lines that are already Connected.
        _lineStates[lineKey] = state;
        // Only the first Connected report for a service sends anything. The service is added
        // before the task starts, so another key on the same service returns here.
        if (state != RegistrationState.Connected || _ovhModes is null
            || !_ovhServices.TryGetValue(lineKey, out var service) || _ovhOnline.Contains(service))
            return;
        _ovhOnline.Add(service);
        // The schedule is read on the calling thread, before the background task starts.
        var closedBySchedule = IsClosedBySchedule(lineKey);
        var client = _ovhModes;
        _ = Task.Run(async () =>
        {
            try
            {
                if (closedBySchedule)
                {
                    // Recording "ferme|" first makes a matching local closed status count as
                    // already sent in OnOvhLocalStatus.
                    _ovhSentMode[service] = "ferme|";
                    // Fermé selon l'horaire enregistré : on signale le mode, pas la connexion,
                    // pour ne pas activer le renvoi chez OVH juste parce que la ligne ouvre.
                    await ApplyOvhModeAsync(client, service, "ferme", null, "ferme|");
                }
                else
                {
                    // Set first: the mode OVH answers with is reflected, and replaces it.
                    _ovhSentMode[service] = "disponible|";
                    await SignalOvhLineOpenAsync(client, service, false, lineKey);
                }
            }
            catch (Exception ex) { _log.Warn(Category, $"Ligne OVH {service} : connexion non signalée ({ex.Message})."); }
            // Logged even when the signal failed and the catch has already warned.
            var status = closedBySchedule ? "hors des horaires enregistrés" : "ouverte, Bureaux ouverts";
            _log.Info(Category, $"Ligne OVH {service} : {status} (AlloDesk).");
        });
    }

    /// <summary>Horaire enregistré de la ligne : fermé en ce moment ?</summary>
    private bool IsClosedBySchedule(string lineKey)
    {
        // Without Pro, a line is never closed by its schedule.
        if (!_license.IsPro) return false; // horaire sans licence Pro : ignoré
        var schedule = lineKey == MainLineKey
            ? AvailabilitySchedule.FromSettings(_settings)
            : _lineRules.TryGetValue(lineKey, out var rule) ? rule.Schedule : new AvailabilitySchedule();
        return schedule.Enabled && !schedule.IsAvailableAt(DateTime.Now);
    }

    /// <summary>
    /// La ligne a changé de mode côté OVH (espace client, autre poste) : on reflète
    /// dans AlloDesk, à l'affichage et aux réglages enregistrés.
    /// </summary>
    private void ReflectOvhMode(string lineKey, OvhLineMode mode)
    {
        // While set, OnOvhLocalStatus returns without sending, so the changes made here are not
        // sent back to OVH.
        _ovhReflecting = true;
        try
        {
            // Stored in the same "mode|number" form OnOvhLocalStatus builds: "dnd|" for
            // do-not-disturb, "renvoi|" plus the number for forwarding.
            _ovhSentMode[mode.Service] = mode.Mode + "|" + (mode.Mode == "renvoi" ? mode.ForwardNumber : "");
            if (lineKey == MainLineKey)
            {
                // On the main line, forwarding is switched on only if a forward number is set
                // locally. Vacation is only switched on, and any mode other than renvoi or dnd
                // clears do-not-disturb.
                if (mode.Mode == "renvoi" && !_mainViewModel.IsForwarding && !string.IsNullOrWhiteSpace(_settings.ForwardNumber))
                    _mainViewModel.IsForwarding = true;
                else if (mode.Mode == "conge" && !_mainViewModel.IsOnVacation)
                    _mainViewModel.IsOnVacation = true;
                else if (mode.Mode != "renvoi" && mode.Mode != "dnd" && _mainViewModel.IsDoNotDisturb)
                    _mainViewModel.IsDoNotDisturb = false;
            }
            else if (_lineRules.TryGetValue(lineKey, out var rule))
            {
                var closed = IsClosedBySchedule(lineKey);
                // renvoi becomes forward, conge becomes vacation; any other mode keeps the local
                // status, except that a local forward falls back to available.
                var status = mode.Mode == "renvoi" ? "forward"
                    : mode.Mode == "conge" ? "vacation"
                    : (rule.Line.Status == "forward" ? "available" : rule.Line.Status);
                // dnd always becomes available here, and so does closed when no schedule applied
                // it and the schedule says open.
                if (status is "dnd" || (status == "closed" && rule.ScheduleApplied is null && !closed))
                    status = "available";
                // When a change happens, ScheduleApplied is saved and put back if "available"
                // arrives while the schedule says closed. After that, a closed schedule with
                // nothing applied and an available line resets ScheduleAvailable, and
                // ApplyLineSchedules then runs below.
                if (status != rule.Line.Status)
                {
                    var saved = rule.ScheduleApplied;
                    SetExtraLineStatus(lineKey, status);
                    // Disponible venu d'ailleurs (espace client, autre poste) :
                    // l'horaire reprend la main, comme à l'ouverture.
                    if (status == "available" && saved is not null && closed)
                        rule.ScheduleApplied = saved;
                }
                // OVH indique l'état le plus récent : la ligne n'est plus en retard sur l'horaire.
                if (closed && rule.ScheduleApplied is null && rule.Line.Status == "available")
                    rule.ScheduleAvailable = null;
            }
        }
        finally { _ovhReflecting = false; }
        // Runs after the flag is cleared, so the main status is recomputed and passed on;
        // _ovhSentMode already holds the reflected key, so an unchanged mode is not sent again.
        if (lineKey == MainLineKey) OnOvhMainStatusChanged();
        else if (_lineRules.TryGetValue(lineKey, out var lineRule))
        {
            if (lineRule.ScheduleAvailable is null) ApplyLineSchedules();
            ApplyLineStatus(lineRule);
        }
    }

    /// <summary>Statut local (menu AlloDesk) envoyé à la ligne OVH correspondante.</summary>
    private void OnOvhLocalStatus(string lineKey, string status, string? forwardNumber)
    {
        // Nothing is sent while modes are off, during a reflection, or for an unmanaged line.
        if (_ovhModes is null || _ovhReflecting
            || !_ovhServices.TryGetValue(lineKey, out var service))
            return;
        // Forward with a blank number, and any unknown status, fall back to "disponible".
        var mode = status switch
        {
            "dnd" => "dnd",
            "forward" when !string.IsNullOrWhiteSpace(forwardNumber) => "renvoi",
            "closed" => "ferme",
            "vacation" => "conge",
            _ => "disponible",
        };
        // Forwarding to N gives "renvoi|N"; every other mode ends in a bare "|".
        var key = mode + "|" + (mode == "renvoi" ? forwardNumber : "");
        // The same mode and number as last sent or reflected is not sent again.
        if (_ovhSentMode.TryGetValue(service, out var sent) && sent == key)
            return;
        _ovhSentMode[service] = key;
        var client = _ovhModes;
        _ = Task.Run(async () =>
        {
            try { await ApplyOvhModeAsync(client, service, mode, forwardNumber, key); }
            catch (Exception ex) { _log.Warn(Category, $"Ligne OVH {service} : statut non envoyé ({ex.Message})."); }
        });
    }

    private void OnOvhMainStatusChanged()
    {
        // Priority: forwarding, then vacation, then closed, then do-not-disturb; with forwarding
        // and do-not-disturb both set, "forward" is sent.
        var status = _mainViewModel.IsForwarding ? "forward"
            : _mainViewModel.IsOnVacation ? "vacation"
            : _mainViewModel.IsClosed ? "closed"
            : _mainViewModel.IsDoNotDisturb ? "dnd"
            : "available";
        OnOvhLocalStatus(MainLineKey, status, _settings.ForwardNumber);
    }

    private async Task OvhHeartbeatAsync()
    {
        var client = _ovhModes;
        // No heartbeat before enrollment or while no line is online.
        if (client is null || !client.IsEnrolled || _ovhOnline.Count == 0)
            return;
        try
        {
            var reports = await client.HeartbeatAsync().ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                foreach (var report in reports)
                {
                    // HashSet.Add returns false for a key it already holds, so each service's
                    // multi-device warning appears once per _ovhWarned lifetime. Errors are keyed
                    // by their text, so a new error text warns again.
                    if (report.Devices > 1 && _ovhWarned.Add("postes|" + report.Service))
                    {
                        _log.Warn(Category, $"Ligne OVH {report.Service} ouverte sur {report.Devices} ordinateurs : un seul sonne.");
                        NotifyWindowsOnly("Ligne ouverte sur un autre ordinateur",
                            "Cette ligne est aussi ouverte sur un autre ordinateur : chez OVH, un seul des deux sonne. Pour faire sonner plusieurs postes, utilisez une ligne par personne.");
                    }
                    if (!string.IsNullOrEmpty(report.Error) && _ovhWarned.Add("erreur|" + report.Service + "|" + report.Error))
                        _log.Warn(Category, $"Ligne OVH {report.Service} : {report.Error}");
                }
            });
        }
        catch (OvhException ex) when (ex.Unauthorized)
        {
            // Poste inconnu du service : il s'y rattache de nouveau.
            var ck = SecretProtector.Unprotect(_settings.OvhConsumerKeyProtected);
            // Clearing _ovhOnline on the dispatcher lets the lines signal again once the unawaited
            // sync below has remapped them.
            if (!string.IsNullOrEmpty(ck))
            {
                await Dispatcher.InvokeAsync(() => _ovhOnline.Clear());
                await EnrollOvhAsync(client, ck).ConfigureAwait(false);
                _ = SyncOvhAsync(ck);
            }
        }
        catch (Exception ex)
        {
            _log.Warn(Category, $"Lignes OVH : signal de vie non transmis ({ex.Message}).");
        }
    }

    /// <summary>Fermeture de l'application : signale le poste comme déconnecté (Bureaux fermés si c'était le dernier).</summary>
    private void OvhGoOfflineOnExit()
    {
        // With an update installer pending, the exit is not reported.
        if (_pendingInstaller is not null) return; // mise à jour en attente : la fermeture n'est pas signalée
        var client = _ovhModes;
        if (client is null || _ovhOnline.Count == 0)
            return;
        try
        {
            // Avant la fermeture de l'application : on attend brièvement l'accusé du service.
            Task.Run(() => client.OfflineAsync(null)).Wait(TimeSpan.FromSeconds(3));
            _log.Info(Category, "Lignes OVH : fermeture signalée (Bureaux fermés si aucun autre poste n'est ouvert).");
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Lignes OVH : fermeture non signalée (le serveur s'en apercevra faute de signal de vie).", ex);
        }
        // Cleared whether or not the notice went through.
        _ovhOnline.Clear();
    }

    /// <summary>Le poste se déconnecte vite, sans attendre le service.</summary>
    private void OvhGoOffline()
    {
        var client = _ovhModes;
        if (client is null || _ovhOnline.Count == 0)
            return;
        // Cleared before the task starts, so a second call returns early and heartbeats stop at
        // once.
        _ovhOnline.Clear();
        _ = Task.Run(async () =>
        {
            try { await client.OfflineAsync(null).ConfigureAwait(false); }
            catch (Exception ex) { _log.Warn(Category, $"Lignes OVH : déconnexion non signalée ({ex.Message})."); }
        });
    }
    #region Numéros bloqués envoyés au filtrage d'appels d'OVH

    /// <summary>Numéro AlloDesk vers le format OVH (0033... ou 00...), sinon null.</summary>
    private static string? ToOvhNumber(string number)
    {
        // "+33 6 12 34 56 78" gives "0033612345678"; "0612345678" gives the same; "0044…" with at
        // least 10 digits is kept as it is. A nine-digit national number gives null.
        var digits = PhoneNumberFormatter.DigitsOnly(number);
        if (number.Trim().StartsWith("+", StringComparison.Ordinal))
            return digits.Length < 8 ? null : "00" + digits;
        if (digits.StartsWith("00", StringComparison.Ordinal))
            return digits.Length < 10 ? null : digits;
        return digits.Length == 10 && digits[0] == '0' ? "0033" + digits[1..] : null;
    }

    /// <summary>
    /// Envoie les numéros bloqués au filtrage OVH : les numéros de la liste sont ajoutés (ou retirés) sur chaque
    /// ligne, et le filtrage est activé en liste noire.
    /// </summary>
    private async Task SyncOvhBlockedAsync()
    {
        var accessToken = SecretProtector.Unprotect(_settings.OvhConsumerKeyProtected);
        // The flag drops overlapping calls instead of queuing them; a change made during a run
        // waits for the next trigger.
        if (string.IsNullOrEmpty(accessToken) || _ovhLines.Count == 0 || _ovhBlockedSyncing)
            return;
        _ovhBlockedSyncing = true;
        try
        {
            var ovh = new OvhClient(accessToken);
            // Numbers that cannot be converted are dropped, and the set removes duplicates.
            var wanted = new HashSet<string>(
                BlockList.Numbers.Select(ToOvhNumber).Where(n => n is not null)!);
            var changed = false;
            // A snapshot of distinct lines, because _ovhLines can be replaced on the dispatcher
            // during the awaits.
            foreach (var line in _ovhLines.Values.Distinct().ToList())
            {
                try
                {
                    // ours holds only the numbers this app added on that service, so numbers added
                    // at OVH by hand are never removed. A list found in settings is changed in
                    // place.
                    var ours = _settings.OvhBlockedAdded.TryGetValue(line.ServiceName, out var list) ? list : new List<string>();
                    var present = await ovh.GetIncomingBlacklistAsync(line.BillingAccount, line.ServiceName).ConfigureAwait(false);
                    // present maps each blacklisted number to its OVH entry id.
                    foreach (var number in wanted.Where(n => !present.ContainsKey(n)))
                    {
                        await ovh.AddIncomingBlacklistAsync(line.BillingAccount, line.ServiceName, number).ConfigureAwait(false);
                        if (!ours.Contains(number)) ours.Add(number);
                        changed = true;
                    }
                    // ToList, because ours is changed inside the loop.
                    foreach (var number in ours.Where(n => !wanted.Contains(n)).ToList())
                    {
                        // An entry already gone at OVH is only forgotten locally.
                        if (present.TryGetValue(number, out var id))
                            await ovh.DeleteScreenEntryAsync(line.BillingAccount, line.ServiceName, id).ConfigureAwait(false);
                        ours.Remove(number);
                        changed = true;
                    }
                    // La liste noire ne sert à rien si le filtrage est coupé : on le met.
                    var screening = await ovh.GetIncomingScreenAsync(line.BillingAccount, line.ServiceName).ConfigureAwait(false);
                    // Screening is switched to blacklist only when it is disabled and there are
                    // numbers to block; whitelist mode is reported and left as it is.
                    if (wanted.Count > 0 && screening == "disabled")
                        await ovh.SetIncomingScreenAsync(line.BillingAccount, line.ServiceName, "blacklist").ConfigureAwait(false);
                    else if (wanted.Count > 0 && screening == "whitelist")
                        _log.Warn(Category, $"Ligne OVH {line.ServiceName} : filtrage en liste blanche chez OVH, numéros bloqués non appliqués.");
                    var final = ours;
                    // Written back on the dispatcher, where the settings are saved.
                    await Dispatcher.InvokeAsync(() => _settings.OvhBlockedAdded[line.ServiceName] = final);
                }
                catch (Exception ex)
                {
                    _log.Warn(Category, $"Ligne OVH {line.ServiceName} : numéros bloqués non envoyés chez OVH ({ex.Message}).");
                }
            }
            // Saved once, and only when some number was added or removed.
            if (changed)
            {
                await Dispatcher.InvokeAsync(() => _settingsStore.Save(_settings));
                _log.Info(Category, $"Numéros bloqués envoyés au filtrage d'appels d'OVH ({wanted.Count}).");
            }
        }
        finally { _ovhBlockedSyncing = false; }
    }
    #endregion
}
