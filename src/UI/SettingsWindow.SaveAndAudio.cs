/*
 * Turns the settings form into a saved result and drives the audio tests and the data page.
 * OnSaveClick runs its checks in a fixed order, and the first one that fails shows its message and
 * returns, leaving Result unset and the window open. Once every check passes, it fills a clone of
 * _original from the controls and from the state the import and account code keep (_hasMain,
 * _mainProtectedPassword, _lines, _startupChoice), then sets Result and DialogResult. The
 * microphone and speaker buttons go through _audioTester, and the clear buttons pass this window
 * to their event handlers and show the message they return.
 */
using System.Linq;
using System.Windows;
using TelephoneSip.Audio;
using TelephoneSip.Configuration;
using TelephoneSip.Core;

namespace TelephoneSip.UI;

public partial class SettingsWindow
{
    /// <summary>
    /// Validate the whole form into a copy of the settings, or show the first error and keep the window open.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // The account being edited is committed first, so the checks and the extra lines copied
        // below see its latest values.
        if (!CommitAccount())
            return;

        var user = UserBox.Text.Trim();
        var server = ServerBox.Text.Trim();
        var password = PasswordInput.Password;

        // A phone without an account is a configuration the softphone supports: every SIP
        // field is then optional, and the main line is saved blank at the end.
        if (_hasMain && user.Length == 0)
        {
            ShowMainError("Indiquez l'identifiant (numéro) de la ligne SIP.");
            return;
        }
        if (_hasMain && (server.Length == 0 || server.Contains(' ') || server.Contains('/')))
        {
            ShowMainError("Indiquez le serveur SIP, par exemple sip.operateur.fr (sans « sip: » ni port).");
            return;
        }

        var port = 5060;
        // Because && binds tighter than ||, TryParse runs only when there is an account; without
        // one, port keeps 5060 and is saved as is. With an account, "abc" fails the parse and
        // "70000" parses but is out of range, and both show the error.
        if (_hasMain && !int.TryParse(PortBox.Text.Trim(), out port) || (_hasMain && (port < 1 || port > 65535)))
        {
            ShowMainError("Le port doit être un nombre entre 1 et 65535 (5060 en général).");
            return;
        }

        // An empty password box is accepted when a protected password is already kept for the main
        // line; the import clears that value, so an imported account needs its password typed.
        if (_hasMain && password.Length == 0 && string.IsNullOrEmpty(_mainProtectedPassword))
        {
            ShowMainError("Indiquez le mot de passe de la ligne SIP.");
            return;
        }

        // The line's display name is announced in the welcome message: required with an account.
        var displayName = DisplayNameBox.Text.Trim();
        var presentedNumber = PresentedNumberBox.Text.Trim();
        if (_hasMain && displayName.Length == 0)
        {
            ShowMainError("Indiquez le nom affiché de la ligne (onglet Configuration) : il est annoncé dans le message de bienvenue.");
            return;
        }
        // Unlike the required-name check, this applies with or without an account.
        if (displayName.Contains('"') || displayName.Contains('<') || displayName.Contains('>'))
        {
            ShowMainError("Le nom affiché ne peut pas contenir de guillemets ni les caractères < et >.");
            return;
        }

        // The number presented instead of the SIP number on outgoing calls: same
        // format as the call box, never mangled silently.
        if (presentedNumber.Length > 0 && PhoneNumberFormatter.ToDialString(presentedNumber, out _) == null)
        {
            ShowMainError("Le numéro présenté doit être au format international, par exemple +33972123456, ou laissé vide.");
            return;
        }

        // Call forwarding: an empty number turns it off, any other must be valid.
        var forward = ForwardNumberBox.Text.Trim();
        // ToDialString returns null on an invalid number and gives its reason through
        // forwardError, with a generic text when it gives none.
        if (forward.Length > 0 && PhoneNumberFormatter.ToDialString(forward, out var forwardError) is null)
        {
            ShowMainError($"Numéro de renvoi : {forwardError ?? "numéro invalide."}", 2);
            return;
        }

        // Opening hours: valid start and end hours and at least one day when the schedule is on.
        var scheduleEnabled = ScheduleBox.IsChecked == true;
        // One '1' or '0' character per day box in Day0..Day6 order, so the Monday-to-Friday
        // default of OnScheduleToggled gives "1111100".
        var dayBoxes = new[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 };
        var days = new char[dayBoxes.Length];
        for (var day = 0; day < dayBoxes.Length; day++)
            days[day] = dayBoxes[day].IsChecked == true ? '1' : '0';
        var start = AvailabilitySchedule.ParseTime(ScheduleStartBox.Text);
        var end = AvailabilitySchedule.ParseTime(ScheduleEndBox.Text);
        // end <= start rejects equal hours and any span across midnight, such as 22:00 to 06:00;
        // with the schedule off, unreadable hours pass and fall back to 09:00 and 18:00 below.
        if (scheduleEnabled && (start == null || end == null || end <= start))
        {
            ShowMainError("Horaires d'ouverture : indiquez une heure de début et une heure de fin valides (par exemple 09:00 et 18:00).", 1);
            return;
        }
        if (scheduleEnabled && !days.Contains('1'))
        {
            ShowMainError("Horaires d'ouverture : cochez au moins un jour.", 1);
            return;
        }
        TimeSpan? breakStart = null, breakEnd = null;
        // Break hours are read only when the break box is checked, and are checked only when the
        // schedule is on; otherwise an unreadable break hour is stored as null.
        if (BreakBox.IsChecked == true)
        {
            breakStart = AvailabilitySchedule.ParseTime(BreakStartBox.Text);
            breakEnd = AvailabilitySchedule.ParseTime(BreakEndBox.Text);
            if (scheduleEnabled && (breakStart == null || breakEnd == null || breakEnd <= breakStart))
            {
                ShowMainError("Horaires d'ouverture : la pause doit avoir une heure de début et une heure de fin valides.", 1);
                return;
            }
        }

        // Settings that this form does not assign keep their values from the clone of _original.
        var result = _original.Clone();
        result.CallerDisplayName = displayName.Length > 0 ? displayName : null;
        result.CallerNameSpoken = SpokenNameBox.Text.Trim().Length > 0 ? SpokenNameBox.Text.Trim() : null;
        result.PresentedNumber = presentedNumber.Length > 0 ? presentedNumber : null;
        result.ForwardNumber = forward.Length > 0 ? forward : null;
        result.ScheduleEnabled = ScheduleBox.IsChecked == true;
        result.ScheduleDays = new string(days);
        result.ScheduleStart = start is { } startTime ? AvailabilitySchedule.Format(startTime) : "09:00";
        result.ScheduleEnd = end is { } endTime ? AvailabilitySchedule.Format(endTime) : "18:00";
        result.ScheduleBreakStart = breakStart is { } bStart ? AvailabilitySchedule.Format(bStart) : null;
        result.ScheduleBreakEnd = breakEnd is { } bEnd ? AvailabilitySchedule.Format(bEnd) : null;
        result.ScheduleAction = ScheduleActionBox.SelectedIndex == 1 ? "forward" : "closed";
        // The forward action needs a number; failing here is still harmless because Result is
        // assigned only at the very end.
        if (result.ScheduleEnabled && result.ScheduleAction == "forward" && result.ForwardNumber == null)
        {
            ShowMainError("Horaires d'ouverture : le renvoi hors horaires demande un numéro de renvoi (section Renvoi d'appels).", 1);
            return;
        }
        // The extra lines, cloned so the pending form never aliases a line that is live.
        result.ExtraLines = _lines.Select(l => l.Clone()).ToList();

        // The account: the main line can be blank (workspace without account).
        result.SipUser = user;
        result.SipServer = server;
        result.SipPort = port;
        // Index 2 is TLS, 1 is TCP and anything else is UDP, the same mapping the import uses to
        // set TransportBox.
        result.Transport = TransportBox.SelectedIndex == 2 ? "TLS"
            : TransportBox.SelectedIndex == 1 ? "TCP" : "UDP";
        var authUser = AuthUserBox.Text.Trim();
        var proxy = ProxyBox.Text.Trim();
        result.SipAuthUser = authUser.Length > 0 ? authUser : null;
        result.OutboundProxy = proxy.Length > 0 ? proxy : null;
        result.UseSrtp = SrtpBox.IsChecked == true;
        result.KeepPlusPrefix = PlusBox.SelectedIndex == 1;
        result.DtmfMode = DtmfBox.SelectedIndex == 1 ? "SipInfo"
            : DtmfBox.SelectedIndex == 2 ? "Inband" : "RtpEvent";
        result.AudioInputDevice = DeviceName(InputBox);
        result.AudioOutputDevice = DeviceName(OutputBox);
        result.StartWithWindows = StartupBox.IsChecked == true;
        // SaveSms writes its own fields into result and stops the save when it returns false.
        if (!SaveSms(result))
            return;
        result.MenuCompact = MenuCompactBox.IsChecked == true;
        // The startup line: remembered only when it is one the list still offers.
        result.StartupLine = StartupChoices().Any(c => c.Id == _startupChoice) ? _startupChoice : null;
        result.VerboseSipLog = VerboseBox.IsChecked == true;
        result.GlobalShortcuts = ShortcutsBox.IsChecked == true;
        result.DeclineOnReject = DeclineBox.IsChecked == true;
        result.CallerMessages = CallerMessagesBox.IsChecked == true;
        result.NotifyPopup = NotifyPopupBox.IsChecked == true;
        result.NotifyWindows = NotifyWindowsBox.IsChecked == true;
        // Missed-call notification is derived, with no box of its own: on when either the popup or
        // the Windows notification is on.
        result.NotifyMissedCalls = result.NotifyPopup || result.NotifyWindows;
        result.AutoUpdate = AutoUpdateBox.IsChecked == true;
        result.TimeTracking = TimeTrackingBox.IsChecked == true;
        result.CompanyLogos = CompanyLogosBox.IsChecked == true;
        result.AddressSuggestions = AddressSuggestionsBox.IsChecked == true;
        result.VoicemailEnabled = VoicemailBox.IsChecked == true;
        // The delay is checked even when voicemail is off: an empty box, "2" or "121" all stop the
        // save.
        if (!int.TryParse(VoicemailDelayBox.Text.Trim(), out var voicemailDelay)
            || voicemailDelay < 3 || voicemailDelay > 120)
        {
            ShowMainError("Répondeur : le délai de décroché doit être compris entre 3 et 120 secondes.", 2);
            return;
        }
        result.VoicemailDelaySeconds = voicemailDelay;
        result.VoicemailOnDoNotDisturb = VoicemailDndBox.IsChecked == true;
        result.OvhControl = MainOvhControlBox.IsChecked == true;
        // Save returns an error text, or null with the messages to apply.
        var messageError = MainMessages.Save(out var messages);
        if (messageError != null)
        {
            ShowMainError(messageError, 3);
            return;
        }
        messages.ApplyTo(result, true);
        // A greeting left at its default text is not stored, so it follows the display name.
        result.VoicemailGreetingText = result.VoicemailGreetingText
            == VoicemailGreeting.DefaultText(result.CallerDisplayName) ? null : result.VoicemailGreetingText;
        // Closures are reset to an empty list on every save.
        result.OvhClosures = new List<Ovh.OvhClosure>();
        // Follows the voicemail box, as OnVoicemailToggled switches the messages page to
        // announcement only when it is off.
        result.ClosedVoicemailMode = result.VoicemailEnabled ? "messagerie" : "annonce";
        result.ClosedVoicemailText = null;
        var folder = VoicemailFolderBox.Text.Trim();
        result.VoicemailFolder = folder.Length == 0 ? null : folder;
        // The closed text is dropped when it equals the current or the legacy default, both built
        // from the hours and display name just saved, so a default text follows later changes to
        // them.
        result.VoicemailClosedText = result.VoicemailClosedText
            == VoicemailGreeting.DefaultClosedText(AvailabilitySchedule.FromSettings(result), result.CallerDisplayName)
            || result.VoicemailClosedText == VoicemailGreeting.LegacyClosedText(AvailabilitySchedule.FromSettings(result), result.CallerDisplayName)
            ? null : result.VoicemailClosedText;
        result.RecordAllCalls = RecordAllBox.IsChecked == true;
        result.FocusEnabled = FocusBox.IsChecked == true;
        // Exactly one outcome: forwarding only when its radio is checked, otherwise do not disturb.
        result.FocusAction = FocusForwardRadio.IsChecked == true ? "forward" : "dnd";
        result.FocusGoogle = FocusGoogleBox.IsChecked == true;
        result.FocusMicrosoft = FocusMicrosoftBox.IsChecked == true;
        // Each checked box in the panel contributes its Tag, cast to string.
        result.FocusLines = FocusLinesPanel.Children.OfType<System.Windows.Controls.CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
        var priority = FocusPriorityBox.Text.Trim();
        result.FocusPriorityNumbers = priority.Length == 0 ? null : priority;
        result.AiTranscription = AiTranscriptionBox.IsChecked == true;
        result.AiSummary = AiSummaryBox.IsChecked == true;
        result.AiWhenIdleOnly = AiIdleBox.IsChecked == true;
        // Index 0 gives 30, 2 gives 365 and 3 gives 0; index 1, any other index and no selection
        // (-1) give 90.
        result.AiRetentionDays = AiRetentionBox.SelectedIndex switch { 0 => 30, 2 => 365, 3 => 0, _ => 90 };
        result.NoiseSuppression = NoiseBox.IsChecked == true;
        result.AiVoiceSpeed = AiSpeedBox.SelectedIndex == 0 ? "lente"
            : AiSpeedBox.SelectedIndex == 2 ? "rapide" : "normale";
        result.AiVoicePause = AiPauseBox.SelectedIndex == 0 ? "courtes"
            : AiPauseBox.SelectedIndex == 2 ? "longues" : "normales";
        var recordFolder = RecordFolderBox.Text.Trim();
        result.RecordingsFolder = recordFolder.Length == 0 ? null : recordFolder;
        // Math.Round rounds halves to even, so a slider value of 72.5 is saved as 72 and 73.5 as
        // 74.
        result.OutputVolume = (int)Math.Round(VolumeSlider.Value);
        // Without an account, the main line's fields and password are saved blank.
        result.ProtectedPassword = password.Length > 0 ? SecretProtector.Protect(password) : _mainProtectedPassword;
        // This runs last and overrides the values set above, while port, transport and the other
        // SIP options are still saved from the form.
        if (!_hasMain)
        {
            result.SipUser = "";
            result.SipServer = "";
            result.ProtectedPassword = null;
        }
        // In WPF, setting DialogResult closes a window shown with ShowDialog, so Result is
        // assigned first for the caller to read.
        Result = result;
        DialogResult = true;
    }

    /// <summary>
    /// With no subscriber, the click does nothing.
    /// </summary>
    private void OnTestRingtoneClick(object sender, RoutedEventArgs e) =>
        TestRingtoneRequested?.Invoke();

    /// <summary>The device index of the selected item, or -1 when none is selected.</summary>
    private static int DeviceIndex(System.Windows.Controls.ComboBox box) =>
        box.SelectedItem is AudioDevice d ? d.Index : -1;

    /// <summary>
    /// The same button starts and stops the test, and its caption shows which action comes next;
    /// async void is the event-handler form, so every failure is caught here.
    /// </summary>
    private async void OnTestMicClick(object sender, RoutedEventArgs e)
    {
        // Any earlier test error is hidden before a new attempt.
        AudioTestText.Visibility = Visibility.Collapsed;
        try
        {
            if (_audioTester.IsMicrophoneRunning)
            {
                await _audioTester.StopMicrophoneAsync();
                MicTestButton.Content = "Tester le micro";
                MicLevelBar.Value = 0;
                return;
            }
            // -1 from DeviceIndex is passed through when no input device is selected.
            await _audioTester.StartMicrophoneAsync(DeviceIndex(InputBox));
            MicTestButton.Content = "Arrêter le test";
        }
        catch (Exception ex)
        {
            // After a failure the caption goes back to the start text, so the next click tries to
            // open the microphone again.
            MicTestButton.Content = "Tester le micro";
            ShowAudioTestError($"Le micro n'a pas pu être ouvert : {ex.Message}");
        }
    }

    private async void OnTestSpeakerClick(object sender, RoutedEventArgs e)
    {
        AudioTestText.Visibility = Visibility.Collapsed;
        // Disabled during playback so that clicks cannot overlap tones; finally enables it again,
        // even after an error.
        SpeakerTestButton.IsEnabled = false;
        try
        {
            var index = DeviceIndex(OutputBox);
            // The tone plays at the slider's volume, the level that saving stores as OutputVolume.
            TelephoneSip.Audio.AudioDevices.SetOutputVolume(index, (int)Math.Round(VolumeSlider.Value));
            await _audioTester.PlayTestToneAsync(index);
        }
        catch (Exception ex)
        {
            ShowAudioTestError($"Le haut-parleur n'a pas pu être testé : {ex.Message}");
        }
        finally
        {
            SpeakerTestButton.IsEnabled = true;
        }
    }

    private void OnVolumeSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise ValueChanged while the window is still initializing, before
        // VolumeText exists, hence the null guard.
        if (VolumeText != null) VolumeText.Text = $"{(int)Math.Round(e.NewValue)} %";
    }

    private void ShowAudioTestError(string message)
    {
        AudioTestText.Text = message;
        AudioTestText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The handler receives this window and returns a message; with no subscriber, the
    /// null-conditional call gives null and nothing is shown.
    /// </summary>
    private void OnClearHistoryClick(object sender, RoutedEventArgs e) =>
        ShowDataInfo(ClearHistoryRequested?.Invoke(this));

    private void OnClearLogsClick(object sender, RoutedEventArgs e) =>
        ShowDataInfo(ClearLogsRequested?.Invoke(this));

    /// <summary>
    /// A null message leaves the text already shown in place.
    /// </summary>
    private void ShowDataInfo(string? message)
    {
        if (message != null)
        {
            DataInfoText.Text = message;
            DataInfoText.Visibility = Visibility.Visible;
        }
    }
}
