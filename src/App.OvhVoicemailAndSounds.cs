/*
 * Pulls new voicemail messages from OVH lines into the local voicemail folder and history, and
 * pushes each line's configured announcements to OVH. On import, message ids are listed for each
 * line, new ones are downloaded and written as WAV files, and the history entry is added on the UI
 * thread before the id counts as known. On sync, OvhMessagesOf builds a line's list of message
 * sources by chaining add and remove steps. SyncOvhSoundsAsync publishes those sources, applies
 * the answering settings, and only then deletes replaced sounds and stores the updated records.
 * Changes to the history and to _settings go through the Dispatcher.
 */
using System.Windows;
using System.Windows.Threading;
using TelephoneSip.Audio;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Licensing;
using TelephoneSip.Logging;
using TelephoneSip.Ovh;
using TelephoneSip.Sip;

namespace TelephoneSip;

public partial class App : Application
{
    /// <summary>
    /// Returns at once when there is no consumer key, no OVH line, or an import is already running,
    /// so at most one import loop runs from this entry point.
    /// </summary>
    private async Task ImportOvhVoicemailsAsync()
    {
        var ck = SecretProtector.Unprotect(_settings.OvhConsumerKeyProtected);
        if (string.IsNullOrEmpty(ck) || _ovhLines.Count == 0 || _ovhImporting)
            return;
        // Cleared in the finally block, so a failed run does not stop later imports.
        _ovhImporting = true;

        try
        {
            var ovh = new OvhClient(ck);
            // The loop awaits between steps, so it walks a copy of the line dictionary rather than
            // the shared one.
            var lines = new List<KeyValuePair<string, OvhLine>>(_ovhLines);
            // Seeded from the settings. Each id imported in this run is added here, so an id that
            // shows up again later in the run is skipped.
            var known = new HashSet<long>(_settings.OvhImportedVoicemails);
            // A blank folder setting falls back to the default voicemail directory.
            var folder = string.IsNullOrWhiteSpace(_settings.VoicemailFolder)
                ? AppPaths.DefaultVoicemailDirectory : _settings.VoicemailFolder;

            var added = 0;
            string? lastCaller = null;

            // Chaque ligne a son propre répondeur.
            foreach (var pair in lines)
            {
                List<long> ids;
                try
                {
                    // If one line's id list cannot be read, it is logged and the other lines are
                    // still polled.
                    ids = await ovh.GetVoicemailIdsAsync(pair.Value.BillingAccount, pair.Value.ServiceName)
                        .ConfigureAwait(false);
                }
                catch (System.Exception ex)
                {
                    _log.Warn(Category,
                        $"Ligne OVH {pair.Value.ServiceName} : messages du répondeur illisibles ({ex.Message}).");
                    continue;
                }

                // Garde-fou : au plus 50 messages par interrogation, anciens d'abord.
                foreach (var id in ids.Where(id => !known.Contains(id)).OrderBy(i => i).Take(50))
                {
                    // A failure on one message is logged by the catch below. The id is not added
                    // to known, so a later call offers it again. With 70 new ids, for example, the
                    // 50 smallest are handled now and the other 20 stay unknown until a later
                    // call.
                    try
                    {
                        var wav = await ovh.DownloadVoicemailAsync(
                                pair.Value.BillingAccount, pair.Value.ServiceName, id)
                            .ConfigureAwait(false);
                        // A null download is skipped without marking the id known, so it is tried
                        // again on the next import.
                        if (wav is null)
                            continue; // rien à enregistrer

                        var (callee, date, duration) = await ovh.GetVoicemailAsync(
                                pair.Value.BillingAccount, pair.Value.ServiceName, id)
                            .ConfigureAwait(false);

                        // Turns the 0033 international prefix into a national leading 0, e.g.
                        // "0033612345678" becomes "0612345678". Other numbers are kept as they
                        // are.
                        var number = callee.StartsWith("0033", StringComparison.Ordinal)
                            ? "0" + callee[4..] : callee;
                        var localDate = date.ToLocalTime();
                        // The file name carries the local time to the second and only the digits
                        // of the caller number.
                        var name = $"OVH {localDate:yyyy-MM-dd HH-mm-ss} {PhoneNumberFormatter.DigitsOnly(number)}.wav";
                        var target = Path.Combine(folder, name);
                        try
                        {
                            Directory.CreateDirectory(folder);
                            await File.WriteAllBytesAsync(target, wav).ConfigureAwait(false);
                        }
                        catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            // Used only on IO or access errors. If writing to the fallback also
                            // fails, the exception reaches the outer catch and the message stays
                            // unimported.
                            var fallback = AppPaths.FallbackVoicemailDirectory;
                            _log.Warn(Category,
                                $"Dossier {folder} inaccessible ({ex.Message}) : message OVH enregistré dans {fallback}.");
                            Directory.CreateDirectory(fallback);
                            target = Path.Combine(fallback, name);
                            await File.WriteAllBytesAsync(target, wav).ConfigureAwait(false);
                            var blocked = folder;
                            // The user is told about the redirect without waiting for the UI
                            // thread.
                            _ = Dispatcher.BeginInvoke(() => NotifyRecordingRedirected(blocked, fallback));
                        }

                        // The history is written on the UI thread. The code waits for it so the
                        // message counts as imported only once it is recorded.
                        var lineKey = pair.Key;
                        await Dispatcher.InvokeAsync(() => ImportOvhVoicemail(lineKey, id, number, date, duration, target));
                        // Marked known only after the write and the history entry both succeed.
                        known.Add(id);
                        added++;
                        lastCaller = number;
                    }
                    catch (System.Exception ex)
                    {
                        _log.Warn(Category, $"Ligne OVH {pair.Value.ServiceName} : message vocal {id} non récupéré ({ex.Message}).");
                    }
                }
            }

            // Runs only when at least one message was imported. lastCaller holds the number of the
            // last one, in line order then id order.
            if (added > 0)
                await Dispatcher.InvokeAsync(() => FinishOvhVoicemailImport(added, lastCaller));
        }
        finally { _ovhImporting = false; }
    }

    /// <summary>Retire nos messages de fermeture quand on garde celui d'OVH, ou quand le
    /// fichier choisi pour la fermeture est introuvable.</summary>
    private void KeepOvhClosed(List<OvhMessageSource> sources, string closedMode,
        string? closedFile, string lineName)
    {
        // "Lost" means the closed mode is "fichier" with a path set, but the file is missing. A
        // blank path in that mode does not count as lost.
        var lost = closedMode == "fichier" && !string.IsNullOrWhiteSpace(closedFile)
            && !File.Exists(closedFile);
        if (lost)
            _log.Warn(Category,
                $"Ligne « {lineName} » : le fichier du message de fermeture est introuvable ({closedFile}) : le message déjà en place chez OVH est conservé.");
        // For any other mode with the file present, our closed messages stay in the list.
        if (closedMode != "garder" && !lost)
            return;
        // Removing both the closed-announcement and closed-voicemail sources leaves OVH's current
        // messages in place for those cases.
        sources.RemoveAll(s => s.Kind is "ferme" or "messagerie");
    }

    /// <summary>Vrai quand on garde le message de fermeture d'OVH.</summary>
    private bool KeepsOvhClosed(string lineKey) =>
        (lineKey == MainLineKey ? _settings.VoicemailClosedMode :
            _settings.ExtraLines.FirstOrDefault(l => l.Id == lineKey)?.VoicemailClosedMode) == "garder";

    /// <summary>Chemin du fichier s'il existe, sinon null.</summary>
    private static string? ExistingFile(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;

    /// <summary>Ajoute un message pour chaque fermeture exceptionnelle non terminée.</summary>
    private static void AddClosureSources(List<OvhMessageSource> sources, string name,
        IEnumerable<OvhClosure> closures, bool announcementOnly, string mode,
        string? text, string? file)
    {
        // "habituel" adds nothing for any closure.
        if (mode == "habituel")
            return;
        // The audio file is used only in "fichier" mode and only when it exists. Otherwise the
        // source carries text only.
        var audio = mode == "fichier" ? ExistingFile(file) : null;
        // Each closure not yet over as of today gives one source whose kind is the closure's own
        // Kind. A custom text, when set, is shared by all of them.
        foreach (var closure in closures.Where(c => !c.IsOver(DateTime.Today)))
            sources.Add(new OvhMessageSource
            {
                Kind = closure.Kind,
                Text = text ?? OvhClosure.DefaultText(closure.End, name, announcementOnly),
                File = audio, Name = name,
            });
    }

    /// <summary>Message de congé, suivi de l'invitation à laisser un message quand le répondeur est actif.</summary>
    private void AddVacationSource(List<OvhMessageSource> sources, string name,
        string mode, string? text, string? file, bool voicemailEnabled,
        string greetingMode, string? greetingText, string? greetingFile)
    {
        // "habituel" adds no vacation source.
        if (mode == "habituel")
            return;
        // The second part is added only with voicemail enabled and a Pro license. Otherwise the
        // default vacation text is built for a line with no invitation to leave a message.
        var pro = voicemailEnabled && _license.IsPro;
        var vacation = new OvhMessageSource
        {
            Kind = "conge",
            Text = text ?? VoicemailGreeting.DefaultVacationText(name, !pro),
            File = mode == "fichier" ? ExistingFile(file) : null, Name = name,
        };
        if (pro)
        {
            // When OVH's own greeting is kept, a fixed invitation sentence stands in for our
            // greeting text.
            vacation.Text2 = greetingMode == "garder"
                ? "Laissez-nous un message après le signal sonore, nous vous rappellerons à notre retour."
                : (greetingText ?? VoicemailGreeting.DefaultText(name));
            vacation.File2 = greetingMode == "fichier" ? ExistingFile(greetingFile) : null;
        }
        sources.Add(vacation);
    }

    /// <summary>Retire notre message d'indisponibilité quand on garde celui d'OVH.</summary>
    private static void KeepOvhGreeting(List<OvhMessageSource> sources, string greetingMode)
    {
        // Only the unavailable-greeting source is removed. Closed and vacation sources keep their
        // second part.
        if (greetingMode == "garder")
            sources.RemoveAll(s => s.Kind == "indispo");
    }

    /// <summary>Sans répondeur (Pro), le message de ligne occupée remplace celui d'indisponibilité.</summary>
    private void BusyAsGreeting(List<OvhMessageSource> sources, bool voicemailEnabled,
        string busyMode, string? busyText, string? busyFile, string name)
    {
        // Applies only when the line has a Pro license and voicemail off, the same case in which
        // AnnouncementOnly is true.
        if (voicemailEnabled || !_license.IsPro)
            return;

        // For busy modes other than "message" and "fichier", no unavailable source remains.
        // SyncOvhSoundsAsync then passes 0 for that sound.
        sources.RemoveAll(s => s.Kind == "indispo");
        if (busyMode is "message" or "fichier")
            sources.Add(new OvhMessageSource
            {
                Kind = "indispo",
                Text = busyText ?? "Tous nos conseillers sont actuellement en ligne. Nous vous invitons à renouveler votre appel dans quelques instants. Nous vous remercions de votre compréhension.",
                File = busyMode == "fichier" ? ExistingFile(busyFile) : null,
                Name = name,
            });
    }

    /// <summary>
    /// True only for a Pro license with voicemail off.
    /// </summary>
    private bool AnnouncementOnly(bool voicemailEnabled) =>
        _license.IsPro && !voicemailEnabled;

    /// <summary>Vrai quand on garde le message d'indisponibilité d'OVH.</summary>
    private bool KeepsOvhGreeting(string lineKey) =>
        (lineKey == MainLineKey ? _settings.VoicemailGreetingMode :
            _settings.ExtraLines.FirstOrDefault(l => l.Id == lineKey)?.VoicemailGreetingMode) == "garder";

    /// <summary>
    /// Combines the closed text with a greeting as a second part. The closed file is used whenever
    /// it exists, whatever the closed mode. The greeting file is used only in "fichier" greeting
    /// mode.
    /// </summary>
    private static OvhMessageSource ClosedVoicemailSource(string closedText, string? closedFile,
        string greetingMode, string? greetingText, string? greetingFile, string name) => new()
    {
        Kind = "messagerie", Text = closedText, File = ExistingFile(closedFile), Name = name,
        Text2 = greetingMode == "garder"
            ? "Laissez-nous un message après le signal sonore, nous vous rappellerons dès que possible."
            : (greetingText ?? VoicemailGreeting.DefaultText(name)),
        File2 = greetingMode == "fichier" ? ExistingFile(greetingFile) : null,
    };

    /// <summary>Message d'accueil et musique d'attente.</summary>
    private void AddGreetingSources(List<OvhMessageSource> sources, string name,
        string? welcomeMode, string? welcomeText, string? welcomeFile,
        string? holdMode, string? holdFile)
    {
        // The welcome file is passed as given, without the existence check used elsewhere.
        // Recording follows the global record-all-calls setting.
        if (welcomeMode == "message")
            sources.Add(new OvhMessageSource
            {
                Kind = "accueil", Text = welcomeText, File = welcomeFile, Name = name,
                Recording = _settings.RecordAllCalls,
            });

        // Hold music is added only when its file exists, and it is marked Raw.
        if (holdMode == "fichier" && !string.IsNullOrWhiteSpace(holdFile) && File.Exists(holdFile))
            sources.Add(new OvhMessageSource { Kind = "attente", File = holdFile, Name = name, Raw = true });
    }

    /// <summary>Oublie les messages d'accueil ou d'attente envoyés à OVH pour une ligne.</summary>
    private Task ForgetOvhSoundsAsync(string lineKey, bool ringback, bool onHold) => Dispatcher.InvokeAsync(() =>
    {
        // Runs on the UI thread. An unknown extra-line key gets an empty throwaway list, so
        // nothing is removed or saved.
        var list = lineKey == MainLineKey ? _settings.OvhSounds
            : _settings.ExtraLines.FirstOrDefault(l => l.Id == lineKey)?.OvhSounds ?? [];
        // Ringback removes "accueil" records, onHold removes "attente" records. The settings are
        // saved only when something was actually removed.
        if (list.RemoveAll(r => ringback && r.Kind == "accueil" || onHold && r.Kind == "attente") > 0)
            _settingsStore.Save(_settings);
    }).Task;

    /// <summary>Envoie à OVH les messages configurés de chaque ligne et applique les
    /// réglages du répondeur.</summary>
    private async Task SyncOvhSoundsAsync(OvhModesClient client, string ck, Dictionary<string, OvhLine> managed)
    {
        // Lines are handled one after another. A failure on one source or on the settings call
        // does not stop the other lines.
        var ovh = new OvhClient(ck);
        foreach (var (lineKey, ovhLine) in managed)
        {
            // The line setup is read on the UI thread, where the settings are changed.
            var (records, sources, announcementOnly, delay, welcomeMode, holdMode, voicemail) =
                await Dispatcher.InvokeAsync(() => OvhLineSetupOf(lineKey));

            // Maps each source kind published in this pass to its OVH sound id. A kind that failed
            // to publish is missing and is passed as 0 below.
            var ids = new Dictionary<string, long>();
            var obsolete = new List<long>();
            // Set when the records need storing again, after an upload, a replacement, a removed
            // vacation record or a busy-greeting change.
            var changed = false;
            foreach (var source in sources)
                try
                {
                    // Each source is published together with the stored record of the same kind,
                    // if any, so an existing sound can be reused or replaced.
                    var (record, replaced, uploaded) =
                        await PublishMessageAsync(source, records.FirstOrDefault(r => r.Kind == source.Kind), ovh, ovhLine)
                            .ConfigureAwait(false);
                    // The new record replaces any record of the same kind. On failure the old
                    // record stays in the list.
                    ids[source.Kind] = record.SoundId;
                    records.RemoveAll(r => r.Kind == source.Kind);
                    records.Add(record);
                    changed |= uploaded || replaced is not null;
                    // A replaced sound id is queued for deletion unless it is the id that was just
                    // kept.
                    if (replaced is { } old && old != record.SoundId)
                        obsolete.Add(old);
                }
                catch (Exception ex)
                {
                    _log.Warn(Category,
                        $"Ligne OVH {ovhLine.ServiceName} : message « {source.Kind} » non envoyé ({ex.Message}).");
                }

            // Congés retirés : leurs messages sont supprimés chez OVH.
            foreach (var extra in records.Where(r => IsUnusedHolidayRecord(r, sources)).ToList())
            {
                // These records are dropped from the stored list and their sounds deleted after
                // the settings step.
                obsolete.Add(extra.SoundId);
                records.Remove(extra);
                changed = true;
            }
            // Only kinds with the "conge-" prefix count here, so the plain vacation kind "conge"
            // is left out. From a key such as "conge-AAAAAAAA-BBBBBBBB", Substring(6, 8) takes the
            // 8 characters after the prefix and Substring(15, 8) takes the 8 after the next
            // separator.
            var closures = ids.Where(p => p.Key.StartsWith("conge-", StringComparison.Ordinal))
                .Select(p => (p.Key.Substring(6, 8), p.Key.Substring(15, 8), p.Value)).ToList();

            try
            {
                // Kinds not published pass 0. The welcome sound is always passed as null. Hold
                // mode "fichier" is passed as null when no hold source exists, i.e. the file is
                // missing. Only OvhException is caught here. Any other exception ends the whole
                // sync.
                await client.SetSettingsAsync(ovhLine.ServiceName,
                    announcementOnly: announcementOnly, noReplyDelay: delay,
                    unavailable: ids.GetValueOrDefault("indispo"),
                    closedVoicemail: ids.GetValueOrDefault("messagerie"),
                    closedAnnouncement: ids.GetValueOrDefault("ferme"),
                    welcomeMode: welcomeMode,
                    welcome: null,
                    holdMode: holdMode == "fichier" && sources.All(s => s.Kind != "attente") ? null : holdMode,
                    closures: closures,
                    keepOvhClosed: KeepsOvhClosed(lineKey),
                    keepOvhGreeting: KeepsOvhGreeting(lineKey), voicemail: voicemail,
                    vacation: ids.GetValueOrDefault("conge")).ConfigureAwait(false);
            }
            catch (OvhException ex)
            {
                // On failure this line skips the deletions, the busy greeting and the storing of
                // its records.
                _log.Warn(Category, $"Ligne OVH {ovhLine.ServiceName} : réglages du répondeur non appliqués ({ex.Message}).");
                continue; // anciens messages conservés : le numéro ne joue pas de silence
            }

            // Supprimés chez OVH seulement une fois le réglage appliqué.
            foreach (var old in obsolete)
            {
                // Each deletion is tried on its own, and one failure does not stop the rest.
                try { await ovh.DeleteSoundAsync(old).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    _log.Warn(Category, $"Ancien message OVH {old} non supprimé ({ex.Message}).");
                }
            }

            try
            {
                // Read on the UI thread like the other settings.
                var (busyMode, busyText, busyFile, busyVoice) = await Dispatcher.InvokeAsync(() => OvhBusySettingsOf(lineKey));
                // Handled after the settings step and outside the source loop. Whether it changed
                // anything adds to the store decision.
                changed |= await EnsureBusyGreetingAsync(ovh, ovhLine, records, busyMode,
                    busyText ?? "Tous nos conseillers sont actuellement en ligne. Nous vous invitons à renouveler votre appel dans quelques instants. Nous vous remercions de votre compréhension.",
                    ExistingFile(busyFile), busyVoice).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn(Category, $"Ligne OVH {ovhLine.ServiceName} : message de ligne occupée non envoyé ({ex.Message}).");
            }

            if (changed)
            {
                // records now holds the final state. StoreOvhSounds runs on the UI thread only
                // when something changed.
                var final = records;
                await Dispatcher.InvokeAsync(() => StoreOvhSounds(lineKey, final));
            }
        }
    }

    /// <summary>Messages à envoyer à OVH pour une ligne, avec les sons déjà envoyés et les
    /// options du répondeur.</summary>
    private (List<OvhSoundRecord> Records, List<OvhMessageSource> Sources, bool AnnouncementOnly, int Delay) OvhMessagesOf(string lineKey)
    {
        // The main line reads its values from the top-level settings. Other keys are looked up
        // among the extra lines.
        if (lineKey == MainLineKey)
        {
            // A blank display name becomes an empty name in the default texts.
            var name = string.IsNullOrWhiteSpace(_settings.CallerDisplayName) ? "" : _settings.CallerDisplayName.Trim();
            var sources = new List<OvhMessageSource>
            {
                new() { Kind = "indispo", Text = _settings.VoicemailGreetingText ?? VoicemailGreeting.DefaultText(name),
                    File = ExistingFile(_settings.VoicemailGreetingFile), Name = name },
                ClosedVoicemailSource(_settings.VoicemailClosedText ?? VoicemailGreeting.DefaultClosedText(AvailabilitySchedule.FromSettings(_settings), name),
                    _settings.VoicemailClosedFile, _settings.VoicemailGreetingMode, _settings.VoicemailGreetingText, _settings.VoicemailGreetingFile, name),
                new() { Kind = "ferme", Text = _settings.VoicemailClosedText ?? VoicemailGreeting.DefaultClosedText(AvailabilitySchedule.FromSettings(_settings), name),
                    File = ExistingFile(_settings.VoicemailClosedFile), Name = name },
            }
                .Also(s => AddGreetingSources(s,
                    name, _settings.OvhWelcomeMode, _settings.OvhWelcomeText, _settings.OvhWelcomeFile,
                    _settings.OvhHoldMode, _settings.OvhHoldFile))
                .Also(s => AddVacationSource(s, name, _settings.OvhClosureMode, _settings.OvhClosureText, _settings.OvhClosureFile,
                    _settings.VoicemailEnabled, _settings.VoicemailGreetingMode, _settings.VoicemailGreetingText, _settings.VoicemailGreetingFile))
                .Also(s => AddClosureSources(s, name, _settings.OvhClosures, AnnouncementOnly(_settings.VoicemailEnabled),
                    _settings.OvhClosureMode ?? "", _settings.OvhClosureText, _settings.OvhClosureFile))
                .Also(s => KeepOvhClosed(s, _settings.VoicemailClosedMode, _settings.VoicemailClosedFile, name))
                .Also(s => KeepOvhGreeting(s, _settings.VoicemailGreetingMode))
                .Also(s => BusyAsGreeting(s, _settings.VoicemailEnabled, _settings.OvhBusyMode, _settings.OvhBusyText, _settings.OvhBusyFile, name))
                .Also(s => s.ForEach(x => x.Voice = AiVoice.Normalize(_settings.AiVoice)));
            // The records are cloned, so SyncOvhSoundsAsync edits copies. The settings change only
            // through StoreOvhSounds.
            return (_settings.OvhSounds.ConvertAll(s => s.Clone()), sources,
                AnnouncementOnly(_settings.VoicemailEnabled), _settings.VoicemailDelaySeconds);
        }

        // First throws when no extra line has this id.
        var line = _settings.ExtraLines.First(l => l.Id == lineKey);
        // Falls back to the line's display label when no caller name is set.
        var lineName = string.IsNullOrWhiteSpace(line.CallerDisplayName) ? line.DisplayLabel : line.CallerDisplayName.Trim();
        var extra = new List<OvhMessageSource>
        {
            new() { Kind = "indispo", Text = line.VoicemailGreetingText ?? VoicemailGreeting.DefaultText(lineName),
                File = ExistingFile(line.VoicemailGreetingFile), Name = lineName },
            ClosedVoicemailSource(line.VoicemailClosedText ?? VoicemailGreeting.DefaultClosedText(AvailabilitySchedule.FromLine(line), lineName),
                line.VoicemailClosedFile, line.VoicemailGreetingMode, line.VoicemailGreetingText, line.VoicemailGreetingFile, lineName),
            new() { Kind = "ferme", Text = line.VoicemailClosedText ?? VoicemailGreeting.DefaultClosedText(AvailabilitySchedule.FromLine(line), lineName),
                File = ExistingFile(line.VoicemailClosedFile), Name = lineName },
        }
            .Also(s => AddGreetingSources(s,
                lineName, line.OvhWelcomeMode, line.OvhWelcomeText, line.OvhWelcomeFile,
                line.OvhHoldMode, line.OvhHoldFile))
            .Also(s => AddVacationSource(s, lineName, line.OvhClosureMode, line.OvhClosureText, line.OvhClosureFile,
                line.VoicemailEnabled, line.VoicemailGreetingMode, line.VoicemailGreetingText, line.VoicemailGreetingFile))
            .Also(s => AddClosureSources(s, lineName, line.OvhClosures, AnnouncementOnly(line.VoicemailEnabled),
                line.OvhClosureMode ?? "", line.OvhClosureText, line.OvhClosureFile))
            .Also(s => KeepOvhClosed(s, line.VoicemailClosedMode, line.VoicemailClosedFile, lineName))
            .Also(s => KeepOvhGreeting(s, line.VoicemailGreetingMode))
            .Also(s => BusyAsGreeting(s, line.VoicemailEnabled, line.OvhBusyMode, line.OvhBusyText, line.OvhBusyFile, lineName))
            .Also(s => s.ForEach(x => x.Voice = AiVoice.Normalize(line.AiVoice)));
        // The steps above are chained in the same order as for the main line. Removals follow the
        // additions, the busy greeting can re-add an unavailable source after KeepOvhGreeting, and
        // the voice is set last so it covers every source.
        return (line.OvhSounds.ConvertAll(s => s.Clone()), extra,
            AnnouncementOnly(line.VoicemailEnabled), line.VoicemailDelaySeconds);
    }
}
