using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TelephoneSip.Agenda;
using TelephoneSip.Audio;
using TelephoneSip.Calls;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Ovh;
using TelephoneSip.UI;

namespace TelephoneSip;

public partial class App : Application
{
    private DateTime? FocusReturnAt()
    {
        // No return time is given unless a focus period has been applied, even if one is current.
        if (_focusApplied is null) return null;
        var current = _focus?.Current;
        return current?.End.LocalDateTime;
    }

    /// <summary>
    /// Greeting emitted when the caller is kept on hold: the chosen file, or a synthesized recording
    /// rendered from the chosen mode's text (its own text when set, the generic line otherwise) in the
    /// given voice. None when the mode is "aucun".
    /// </summary>
    internal static short[]? BuildHoldGreeting(string mode, string? text, string? file,
        string? name, string fallback, string? voice) => mode switch
    {
        "aucun" => null,
        "fichier" when !string.IsNullOrWhiteSpace(file) && File.Exists(file) => VoicemailGreeting.Build(null, file, name, voice),
        _ => VoicemailGreeting.Synthesize(string.IsNullOrWhiteSpace(text) ? fallback : text.Trim(), voice),
    };

    /// <summary>
    /// A line with its call policy and its availability schedule; the status applied by the schedule,
    /// when there is one, wins over the line's own.
    /// </summary>
    private sealed class LineRule
    {
        public SipLine Line = null!;
        public string? ScheduleApplied;
        public bool? ScheduleAvailable;
        public string EffectiveStatus => ScheduleApplied ?? Line.Status;
        public LinePolicy Policy = new LinePolicy();
        public AvailabilitySchedule Schedule = new AvailabilitySchedule();
    }

    private sealed class OvhMessageSource
    {
        public string? Text;
        public string? File;
        public bool Recording;
        public bool Raw;
        public string? Text2;
        public string? File2;
        public string Kind = "";
        public string Name = "";
        public string Voice = "fr-femme";
    }

    /// <summary>
    /// Tells OVH that the line is open again and reflects the mode it answers with. On failure the
    /// service is forgotten so that the next pass tries again.
    /// </summary>
    private async Task SignalOvhLineOpenAsync(OvhModesClient client, string service, bool closedBySchedule, string lineKey)
    {
        try
        {
            var mode = await client.OnlineAsync(service, closedBySchedule, default).ConfigureAwait(false);
            if (mode is not null)
                await Dispatcher.InvokeAsync(() => ReflectOvhMode(lineKey, mode));
        }
        catch (Exception error)
        {
            // Removing the service from the online set is what lets the next pass signal the
            // opening again; the removal runs on the dispatcher like the other accesses to this
            // set.
            await Dispatcher.InvokeAsync(() => _ovhOnline.Remove(service));
            _log.Warn(Category, $"Ligne OVH {service} : ouverture non signalée au service ValdaRa ({error.Message}).", null);
        }
    }

    /// <summary>
    /// Applies a mode at OVH, with one more try a minute later if the same mode is still the one
    /// wanted for the line; the user is told when the second try fails too.
    /// </summary>
    private async Task ApplyOvhModeAsync(OvhModesClient client, string service, string mode, string? forwardNumber, string key)
    {
        try
        {
            // The forward number is sent only for "renvoi"; every other mode gets null, whatever
            // number is configured.
            await client.SetModeAsync(service, mode, mode == "renvoi" ? forwardNumber : null, default).ConfigureAwait(false);
            _log.Info(Category, $"Ligne OVH {service} : mode « {mode} » appliqué chez OVH.");
        }
        catch (Exception error)
        {
            _log.Warn(Category, $"Ligne OVH {service} : mode « {mode} » non appliqué ({error.Message}), nouvel essai dans une minute.", null);
            // The wait releases the calling thread, so the state read after it may have changed in
            // between.
            await Task.Delay(TimeSpan.FromSeconds(60)).ConfigureAwait(false);
            try
            {
                // The retry runs only if no newer mode was requested during the minute's wait; a
                // changed key means a later call already owns this service, so resending the old
                // mode would override it.
                if (_ovhSentMode.TryGetValue(service, out var sent) && sent == key)
                {
                    await client.SetModeAsync(service, mode, mode == "renvoi" ? forwardNumber : null, default).ConfigureAwait(false);
                    _log.Info(Category, $"Ligne OVH {service} : mode « {mode} » appliqué chez OVH (second essai).");
                }
            }
            catch (Exception again)
            {
                // Forgetting the sent mode makes the next pass treat the line as unsynchronised
                // and push the mode again instead of assuming the operator already has it.
                await Dispatcher.InvokeAsync(() => _ovhSentMode.Remove(service));
                _log.Warn(Category, $"Ligne OVH {service} : mode « {mode} » non appliqué ({again.Message}).", null);
                await Dispatcher.InvokeAsync(() => NotifyWindowsOnly("Ligne OVH",
                    "Le changement de statut n'a pas pu être appliqué chez OVH : " + again.Message, null));
            }
        }
    }

    /// <summary>
    /// Records one voicemail fetched from OVH in the history, under the label of the line it was left on.
    /// </summary>
    private void ImportOvhVoicemail(string lineKey, long id, string number, DateTimeOffset date, int duration, string path)
    {
        // The main line is recorded with no label; an extra line missing from the settings also
        // gets none.
        var label = lineKey == MainLineKey ? null : _settings.ExtraLines.FirstOrDefault(l => l.Id == lineKey)?.DisplayLabel;
        _history.ImportVoicemail(number, date, duration, label, path);
        _settings.OvhImportedVoicemails.Add(id);
    }

    /// <summary>
    /// After an OVH voicemail import: keeps the last 2000 imported ids, refreshes the views and tells
    /// the user about the new messages.
    /// </summary>
    private void FinishOvhVoicemailImport(int added, string? lastCaller)
    {
        // Only the newest 2000 ids are kept, the oldest at the front are dropped: with 2150 ids,
        // the first 150 go. An id older than that window could be imported again.
        if (_settings.OvhImportedVoicemails.Count > 2000)
            _settings.OvhImportedVoicemails.RemoveRange(0, _settings.OvhImportedVoicemails.Count - 2000);
        _settingsStore.Save(_settings);
        RefreshVoicemailBadge();
        _mainViewModel.RefreshRecentCalls();
        if (_mainWindow.CurrentPage == MainPage.Voicemail)
            _voicemailView.Reload();
        _log.Info(Category, $"{added} message(s) du répondeur OVH récupéré(s).");
        // History, badge and views are refreshed before this check, so a message is always
        // imported even when no notification is shown during exit, with notifications off or
        // without the Pro licence.
        if (_exiting || !NotificationsEnabled || !_license.IsPro) return;

        var name = ContactDirectory.FindName(lastCaller);
        var shown = name ?? PhoneNumberFormatter.Format(lastCaller ?? "");
        // A single message gets its own popup with the caller; several get one summary naming only
        // the last caller.
        if (added == 1)
        {
            NotifyVoicemailPopup(shown, lastCaller, name,
                (name != null ? PhoneNumberFormatter.Format(lastCaller ?? "") + " · " : "") + "a laissé un message sur le répondeur.");
            return;
        }
        Notify("Messagerie vocale", "NOUVEAUX MESSAGES", NotificationTone.Accent, "Icon.Voicemail",
            $"{added} nouveaux messages", "Dernier : " + shown, null, ShowVoicemail, "Écouter", "Icon.Play",
            null, null, Array.Empty<NotificationAction>());
    }

    /// <summary>
    /// Everything needed to upload a line's OVH messages: its records and sources, its welcome and
    /// hold modes, and whether its voicemail counts (always, without the Pro licence).
    /// </summary>
    private (List<OvhSoundRecord> Records, List<OvhMessageSource> Sources, bool AnnouncementOnly, int Delay,
        string WelcomeMode, string HoldMode, bool Voicemail) OvhLineSetupOf(string lineKey)
    {
        var (records, sources, announcementOnly, delay) = OvhMessagesOf(lineKey);
        // A key that matches no extra line falls back to the main line's settings, not to
        // defaults.
        var line = lineKey == MainLineKey ? null : _settings.ExtraLines.FirstOrDefault(l => l.Id == lineKey);
        var welcomeMode = line != null ? line.OvhWelcomeMode : _settings.OvhWelcomeMode;
        var holdMode = line != null ? line.OvhHoldMode : _settings.OvhHoldMode;
        // Without the Pro licence voicemail is always on, whatever the line's setting says.
        var voicemail = !_license.IsPro || (line != null ? line.VoicemailEnabled : _settings.VoicemailEnabled);
        return (records, sources, announcementOnly, delay, welcomeMode, holdMode, voicemail);
    }

    // Holiday record that none of the line's current sources plays any more.
    private static bool IsUnusedHolidayRecord(OvhSoundRecord record, List<OvhMessageSource> sources) =>
        record.Kind.StartsWith("conge-", StringComparison.Ordinal) && sources.All(s => s.Kind != record.Kind);

    private (string BusyMode, string BusyText, string BusyFile, string BusyVoice) OvhBusySettingsOf(string lineKey)
    {
        // As elsewhere, an unknown line key reads the main line's busy settings.
        var line = lineKey == MainLineKey ? null : _settings.ExtraLines.FirstOrDefault(l => l.Id == lineKey);
        return (line != null ? line.OvhBusyMode : _settings.OvhBusyMode,
            line != null ? line.OvhBusyText : _settings.OvhBusyText,
            line != null ? line.OvhBusyFile : _settings.OvhBusyFile,
            line != null ? line.AiVoice : _settings.AiVoice);
    }

    private void StoreOvhSounds(string lineKey, List<OvhSoundRecord> final)
    {
        if (lineKey == MainLineKey)
        {
            _settings.OvhSounds = final;
        }
        else
        {
            var line = _settings.ExtraLines.FirstOrDefault(l => l.Id == lineKey);
            // A key that matches no extra line stores nothing, but the settings are still saved.
            if (line != null) line.OvhSounds = final;
        }
        _settingsStore.Save(_settings);
    }
}
