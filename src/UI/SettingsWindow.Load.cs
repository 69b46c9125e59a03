/*
 * Fills the settings window from a saved AppSettings snapshot: each control receives its stored
 * value, licence-gated sections are enabled or show a lock overlay, and several toggle handlers
 * run once so dependent controls start consistent. The original settings and the licence are kept
 * in fields. Extra lines are cloned and, unless they keep their own rules, take the main line's
 * rules. FillDevices selects the saved audio devices. DeviceName reads a selection back, treating
 * an entry whose Index is -1 as no named device.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Audio;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Ovh;
using TelephoneSip.Licensing;
using TelephoneSip.Contacts;
using TelephoneSip.Sip;
using Forms = System.Windows.Forms;

namespace TelephoneSip.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Subscribers receive this window and return a string; with several handlers attached, only
    /// the last handler's return value reaches the caller.
    /// </summary>
    public event Func<Window, string>? ClearHistoryRequested;
    public event Func<Window, string>? ClearLogsRequested;
    public event Action? TestRingtoneRequested;
    /// <summary>
    /// Only this class can assign it, and the constructor below never does, so it is still null
    /// once construction ends.
    /// </summary>
    public AppSettings? Result { get; private set; }

    public SettingsWindow(AppSettings current, LicenseManager license)
    {
        InitializeComponent();
        Title = "Paramètres";
        // The text boxes built in SettingsWindow.Layout carry their label in Tag, which the HintBox
        // style shows while a box is empty.
        Resources.Add(typeof(TextBox), FindResource("HintBox"));
        // The layout's natural height is capped at the work area minus 20 pixels: a natural 900 on
        // a 740-pixel work area gives 720.
        var naturalHeight = Height;
        var work = SystemParameters.WorkArea;
        Height = Math.Min(naturalHeight, work.Height - 20);
        // Deferred to Loaded, which WPF raises once the window's content has been laid out.
        Loaded += (_, _) => HookProFrames();
        TimeBox.Attach(ScheduleStartBox, ScheduleEndBox, BreakStartBox, BreakEndBox, SmsStartBox, SmsEndBox);
        _original = current;
        _license = license;
        RefreshLicence();
        UserBox.Text = current.SipUser;
        ServerBox.Text = current.SipServer;
        PortBox.Text = current.SipPort.ToString();
        // TLS wins over TCP: UseTls gives index 2 even when UseTcp is also set, UseTcp alone gives
        // 1, and neither gives 0.
        TransportBox.SelectedIndex = current.UseTls ? 2 : current.UseTcp ? 1 : 0;
        AuthUserBox.Text = current.SipAuthUser ?? "";
        ProxyBox.Text = current.OutboundProxy ?? "";
        SrtpBox.IsChecked = current.UseSrtp;
        PlusBox.SelectedIndex = current.KeepPlusPrefix ? 1 : 0;
        // Compared case-insensitively, so "sipinfo" selects 1; null or any unrecognised mode falls
        // back to 0.
        DtmfBox.SelectedIndex = string.Equals(current.DtmfMode, "SipInfo", StringComparison.OrdinalIgnoreCase) ? 1
            : string.Equals(current.DtmfMode, "Inband", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
        DisplayNameBox.Text = current.CallerDisplayName ?? "";
        SpokenNameBox.Text = current.CallerNameSpoken ?? "";
        PresentedNumberBox.Text = current.PresentedNumber ?? "";
        ForwardNumberBox.Text = current.ForwardNumber ?? "";
        var schedule = AvailabilitySchedule.FromSettings(current);
        ScheduleBox.IsChecked = schedule.Enabled;
        var days = new[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 };
        // Day0 to Day6 map to schedule.Days[0] to [6], so Days must hold at least seven entries.
        for (var d = 0; d < 7; d++)
            days[d].IsChecked = schedule.Days[d];
        ScheduleStartBox.Text = AvailabilitySchedule.Format(schedule.Start);
        ScheduleEndBox.Text = AvailabilitySchedule.Format(schedule.End);
        // The break counts as enabled when BreakStart has a value; BreakEnd is formatted
        // separately and may be empty.
        BreakBox.IsChecked = schedule.BreakStart != null;
        BreakStartBox.Text = schedule.BreakStart == null ? "" : AvailabilitySchedule.Format(schedule.BreakStart.Value);
        BreakEndBox.Text = schedule.BreakEnd == null ? "" : AvailabilitySchedule.Format(schedule.BreakEnd.Value);
        // Only the exact, case-sensitive string "forward" selects index 1; any other action
        // selects 0.
        ScheduleActionBox.SelectedIndex = schedule.Action == "forward" ? 1 : 0;
        // Called directly so the panels depending on these check boxes match the loaded values
        // even if no Checked or Unchecked event fired during filling.
        OnScheduleToggled(this, new RoutedEventArgs());
        OnBreakToggled(this, new RoutedEventArgs());
        var pro = license.IsPro;
        // Opacity is forced to 1 so a disabled panel is not dimmed; the lock overlay alone marks
        // it as Pro-only.
        SchedulePanel.IsEnabled = pro; SchedulePanel.Opacity = 1;
        ScheduleLock.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        RecordAllBox.IsChecked = current.RecordAllCalls;
        RecordFolderBox.Text = current.RecordingsFolder ?? "";
        // Recording stays editable for free users; they only see the lock with their monthly quota
        // text.
        RecordPanel.IsEnabled = true; RecordPanel.Opacity = 1;
        RecordLock.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        if (!pro) RecordLockText.Text = "Version gratuite : " + license.RecordingQuotaText
            + " Au-delà, AlloDesk Pro enregistre sans limite. Essai gratuit 14 jours.";
        FocusBox.IsChecked = current.FocusEnabled;
        FocusForwardRadio.IsChecked = current.FocusAction == "forward";
        FocusDndRadio.IsChecked = current.FocusAction != "forward";
        // A calendar box is ticked only when the saved flag is set, _contactSync exists and the
        // provider has granted calendar access; this constructor never assigns _contactSync.
        FocusGoogleBox.IsChecked = current.FocusGoogle && _contactSync != null && _contactSync.CalendarGranted("google");
        FocusMicrosoftBox.IsChecked = current.FocusMicrosoft && _contactSync != null && _contactSync.CalendarGranted("microsoft");
        FocusPriorityBox.Text = current.FocusPriorityNumbers ?? "";
        FillFocusLines(current);
        FocusBox.IsEnabled = pro;
        RefreshFocusPanel();
        ContactsSyncPanel.IsEnabled = pro; ContactsSyncPanel.Opacity = 1;
        ContactsSyncLock.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        RefreshContactsSyncStatus();
        AiTranscriptionBox.IsChecked = current.AiTranscription;
        AiSummaryBox.IsChecked = current.AiSummary;
        AiIdleBox.IsChecked = current.AiWhenIdleOnly;
        // Maps saved days to list positions: 30 gives 0, 365 gives 2, 0 gives 3, and any other
        // value, such as 90, gives 1.
        AiRetentionBox.SelectedIndex = current.AiRetentionDays switch { 30 => 0, 365 => 2, 0 => 3, _ => 1 };
        AiPanel.IsEnabled = true; AiPanel.Opacity = 1;
        AiLock.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        if (!pro) AiLockText.Text = "Version gratuite : la transcription et le résumé fonctionnent sur vos "
            + license.RecordingQuotaLimit + " enregistrements gratuits du mois. AlloDesk Pro : sans limite.";
        RefreshAiStatus();
        // Unrecognised speed or pause strings fall back to the middle choice, index 1.
        AiSpeedBox.SelectedIndex = current.AiVoiceSpeed == "lente" ? 0 : current.AiVoiceSpeed == "rapide" ? 2 : 1;
        AiPauseBox.SelectedIndex = current.AiVoicePause == "courtes" ? 0 : current.AiVoicePause == "longues" ? 2 : 1;
        AiVoiceStatus.Text = "";
        NoiseBox.IsChecked = current.NoiseSuppression;
        // Needs both a Pro licence and a usable suppressor; the hint below explains only the
        // second case.
        NoisePanel.IsEnabled = pro && NoiseSuppressor.IsAvailable;
        NoisePanel.Opacity = 1;
        NoiseLock.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        if (!NoiseSuppressor.IsAvailable)
            NoiseHint.Text = "Le filtre anti-bruit ne peut pas démarrer sur cet ordinateur (composant Windows Visual C++ manquant).";
        VoicemailBox.IsChecked = current.VoicemailEnabled;
        VoicemailDelayBox.Text = current.VoicemailDelaySeconds.ToString();
        VoicemailDndBox.IsChecked = current.VoicemailOnDoNotDisturb;
        VoicemailFolderBox.Text = current.VoicemailFolder ?? "";
        MainOvhControlBox.IsChecked = current.OvhControl;
        // Messages de la ligne : éditeur unique (les autres lignes l'obtiennent
        // grâce à l'option de partage).
        MainMessages.LineName = current.CallerDisplayName ?? "";
        // Later edits are trimmed before reaching the editor, while the initial name is used as
        // saved.
        DisplayNameBox.TextChanged += (_, _) => MainMessages.LineName = DisplayNameBox.Text.Trim();
        MainMessages.RecordingActive = current.RecordAllCalls;
        // Evaluated on each call, so the default closed-hours text reflects the schedule and name
        // currently in the form, not the saved ones.
        MainMessages.DefaultClosedText = () => VoicemailGreeting.DefaultClosedText(ScheduleFromForm(), DisplayNameBox.Text.Trim());
        MainMessages.AnnouncementOnly = !current.VoicemailEnabled;
        // Forwarded through ProRequested?.Invoke, so an unsubscribed window ignores the request.
        MainMessages.ProRequested += () => ProRequested?.Invoke();
        MainMessages.Configure(true, pro);
        MainMessages.Load(LineMessages.FromSettings(current));
        LineEditor.ProRequested += () => ProRequested?.Invoke();
        LineEditor.Pro = pro;
        LineEditor.RecordingActive = current.RecordAllCalls;
        OnVoicemailToggled(this, new RoutedEventArgs());
        VoicemailPanel.IsEnabled = pro; VoicemailPanel.Opacity = 1;
        VoicemailLock.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        StartupBox.IsChecked = current.StartWithWindows;
        LoadSms(current);
        MenuCompactBox.IsChecked = current.MenuCompact;
        _startupChoice = current.StartupLine;
        VerboseBox.IsChecked = current.VerboseSipLog;
        ShortcutsBox.IsChecked = current.GlobalShortcuts;
        DeclineBox.IsChecked = current.DeclineOnReject;
        CallerMessagesBox.IsChecked = current.CallerMessages;
        NotifyPopupBox.IsChecked = current.NotifyPopup;
        NotifyWindowsBox.IsChecked = current.NotifyWindows;
        AutoUpdateBox.IsChecked = current.AutoUpdate;
        // La mise à jour automatique ne s'applique pas à l'installation via le
        // magasin Windows (les mises à jour y arrivent par le magasin) : la case
        // est masquée ici pour ne pas promettre un mécanisme qui ne joue pas.
        // Elle reste masquée aussi en test bêta : le mécanisme de mise à jour
        // ne s'y applique pas.
        AutoUpdatePanel.Visibility = PackageInfo.IsPackaged || license.ServerBeta
            ? Visibility.Collapsed : Visibility.Visible;
        TimeTrackingBox.IsChecked = current.TimeTracking;
        CompanyLogosBox.IsChecked = current.CompanyLogos;
        AddressSuggestionsBox.IsChecked = current.AddressSuggestions;
        PasswordHint.Visibility = string.IsNullOrEmpty(current.ProtectedPassword) ? Visibility.Collapsed : Visibility.Visible;
        _mainProtectedPassword = current.ProtectedPassword;
        _hasMain = !string.IsNullOrWhiteSpace(current.SipUser);
        // Les lignes sont gérées ici même.
        _lines = current.ExtraLines.Select(l => l.Clone()).ToList();
        // Toutes les lignes répondent selon les mêmes règles (une seule liste de
        // blocage/contacts partagée). Une ligne cochée « avoir ses propres
        // règles » garde les siennes.
        foreach (var l in _lines.Where(l => !l.HasOwnConfig))
            l.CopyRulesFrom(current);
        LinesLock.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        LineEditor.IsEnabled = pro;
        LineEditor.Opacity = pro ? 1 : 0.55;
        if (!current.IsSmsActive) ResetAllSmsRules();
        // The account list is rebuilt whenever a line name, the display name or the SIP user
        // changes.
        LineEditor.NameChanged += () => FillAccounts();
        DisplayNameBox.TextChanged += (_, _) => FillAccounts();
        UserBox.TextChanged += (_, _) => FillAccounts();
        RefreshLines();
        // An incomplete configuration opens directly on the accounts category; any other opens
        // on the first, so that one page shows rather than all of them.
        if (!current.IsComplete)
            CategoryList.SelectedIndex = CatAccounts;
        else
            CategoryList.SelectedIndex = 0;
        VolumeSlider.Value = current.OutputVolume;
        VolumeText.Text = $"{current.OutputVolume} %";
        // Queued onto the window's dispatcher so the bar is updated on the UI thread whichever
        // thread raises the event; a level of 0.42 shows as 42.
        _audioTester.LevelChanged += l => Dispatcher.BeginInvoke(
            new Action(() => MicLevelBar.Value = l * 100));
        // Disposed on Closed so the tester does not outlive the window.
        Closed += (_, _) => _audioTester.Dispose();
        FillDevices(InputBox, AudioDevices.GetInputs(), current.AudioInputDevice);
        FillDevices(OutputBox, AudioDevices.GetOutputs(), current.AudioOutputDevice);
    }

    /// <summary>
    /// Picks the entry whose name matches the saved one case-insensitively, skipping entries with
    /// Index -1; with no match, the first entry is selected. An empty list throws at devices[0].
    /// </summary>
    private static void FillDevices(ComboBox box, List<AudioDevice> devices, string savedName)
    {
        box.ItemsSource = devices;
        var current = devices.FirstOrDefault(d => d.Index != -1 && string.Equals(d.Name, savedName, StringComparison.OrdinalIgnoreCase));
        box.SelectedItem = current ?? devices[0];
    }

    /// <summary>
    /// Returns null when nothing is selected or the selected entry has Index -1.
    /// </summary>
    private static string? DeviceName(ComboBox box)
        => box.SelectedItem is AudioDevice d && d.Index != -1 ? d.Name : null;
}
