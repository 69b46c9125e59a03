/*
 * Binds one SipLine to a form split into four sub-pages. Load copies the line into the controls
 * under the _loading guard, then calls the toggle handlers by hand. The toggle handlers keep
 * enablement and default values consistent while the user edits. Save validates the form in page
 * order and writes it back into a target SipLine, returning the first error message or null.
 * ErrorPage records the page of that error: 0 connection, 1 schedule, 2 voicemail, 3 messages. The
 * embedded Messages page is kept in step through RefreshMessagesAccess, which combines the
 * OvhClosedPanel visibility, the OvhControlBox state and the _pro flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Audio;
using TelephoneSip.Configuration;

namespace TelephoneSip.UI;

/// <summary>
/// Onglet de configuration d'une ligne SIP : connexion (identifiant, serveur,
/// transport, nom affiché, numéro présenté), horaires, répondeur et messages.
/// </summary>
public partial class LineEditor : UserControl
{
    SipLine _line = new SipLine();
    /// <summary>
    /// True only while Load runs, so that OnNameChanged, fired by Load's own text assignments,
    /// neither pushes a name to Messages nor raises NameChanged.
    /// </summary>
    bool _loading;
    public event Action? NameChanged;
    /// <summary>relaie la demande Pro émise depuis la page de messages</summary>
    public event Action? ProRequested;
    /// <summary>
    /// Starts as true until the Pro setter is used; every RefreshMessagesAccess passes it to
    /// Messages.Configure.
    /// </summary>
    bool _pro = true;

    public LineEditor()
    {
        InitializeComponent();
        // Relays the messages page's request outward, so a host subscribes only to this control.
        Messages.ProRequested += () => ProRequested?.Invoke();
        TimeBox.Attach(ScheduleStartBox, ScheduleEndBox, BreakStartBox, BreakEndBox);
    }

    /// <summary>
    /// Builds a fresh array on each access, and Day0 sits at index 0. Indices match schedule.Days
    /// in Load and the characters of the ScheduleDays string built in Save.
    /// </summary>
    CheckBox[] Days => new[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 };

    /// <summary>affiche la sous-page identifiée par son index visible (0 connexion, 1 horaires, 2 répondeur, 3 messages)</summary>
    public void ShowPage(int page)
    {
        // Any value outside 0–3 collapses all four pages.
        PageConnexion.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        PageHoraires.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        PageRepondeur.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
        PageMessages.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Write-only: setting it re-evaluates message access at once, without reloading the line.
    /// </summary>
    public bool Pro
    {
        set
        {
            _pro = value;
            RefreshMessagesAccess();
        }
    }

    /// <summary>met le focus sur le numéro de renvoi</summary>
    public void FocusForward() => ForwardNumberBox.Focus();

    /// <summary>page concernée par la dernière erreur renvoyée par Save</summary>
    public int ErrorPage { get; private set; }

    /// <summary>charge une ligne dans le formulaire</summary>
    public void Load(SipLine line)
    {
        _loading = true;
        _line = line;
        LabelBox.Text = line.Label;
        UserBox.Text = line.SipUser;
        ServerBox.Text = line.SipServer;
        PortBox.Text = line.SipPort.ToString();
        // Index 2 is TLS, 1 is TCP and 0 is UDP, and TLS wins if both flags are set. Save maps the
        // same indices back to the Transport string.
        TransportBox.SelectedIndex = line.UseTls ? 2 : (line.UseTcp ? 1 : 0);
        AuthUserBox.Text = line.SipAuthUser ?? "";
        ProxyBox.Text = line.OutboundProxy ?? "";
        // Falls back to the label, then to an empty string; Save rejects an empty display name.
        DisplayNameBox.Text = line.CallerDisplayName ?? line.Label ?? "";
        SpokenNameBox.Text = line.CallerNameSpoken ?? "";
        PresentedNumberBox.Text = line.PresentedNumber ?? "";
        EnabledBox.IsChecked = line.Enabled;
        // The password box is never filled from storage. PasswordHint only signals that a
        // protected password already exists, and Save keeps that password when the box is left
        // empty.
        PasswordInput.Password = "";
        PasswordHint.Visibility = string.IsNullOrEmpty(line.ProtectedPassword)
            ? Visibility.Collapsed : Visibility.Visible;

        ForwardNumberBox.Text = line.ForwardNumber ?? "";

        var schedule = AvailabilitySchedule.FromLine(line);
        ScheduleBox.IsChecked = line.ScheduleEnabled;
        for (int d = 0; d < 7; d++) Days[d].IsChecked = schedule.Days[d];
        ScheduleStartBox.Text = AvailabilitySchedule.Format(schedule.Start);
        ScheduleEndBox.Text = AvailabilitySchedule.Format(schedule.End);
        BreakBox.IsChecked = schedule.BreakStart != null;
        // Without a stored break, the boxes get 12:30–14:00 as a suggestion while BreakBox stays
        // unchecked.
        BreakStartBox.Text = schedule.BreakStart is { } bs ? AvailabilitySchedule.Format(bs) : "12:30";
        BreakEndBox.Text = schedule.BreakEnd is { } be ? AvailabilitySchedule.Format(be) : "14:00";
        // Any action other than "forward" shows as index 0, which Save writes back as "closed".
        ScheduleActionBox.SelectedIndex = schedule.Action == "forward" ? 1 : 0;

        VoicemailBox.IsChecked = line.VoicemailEnabled;
        VoicemailDelayBox.Text = line.VoicemailDelaySeconds.ToString();
        VoicemailDndBox.IsChecked = line.VoicemailOnDoNotDisturb;

        OvhControlBox.IsChecked = line.OvhControl;
        Messages.LineName = string.IsNullOrWhiteSpace(line.CallerDisplayName) ? line.DisplayLabel : line.CallerDisplayName;
        // A delegate, so the default closed-hours text is built from the form's schedule and name
        // when it is requested, not from the values at load time.
        Messages.DefaultClosedText = () => VoicemailGreeting.DefaultClosedText(ScheduleFromForm(), LineName);
        Messages.AnnouncementOnly = !line.VoicemailEnabled;
        // Configures the messages page for the current access and plan before its content is
        // loaded.
        RefreshMessagesAccess();
        Messages.Load(LineMessages.FromLine(line));

        // With the schedule off, this call blanks the days, times and break boxes that were just
        // filled. Save then stores an all-zero day string with the 09:00/18:00 fallback times.
        OnScheduleToggled(this, new RoutedEventArgs());
        OnBreakToggled(this, new RoutedEventArgs());
        OnVoicemailToggled(this, new RoutedEventArgs());
        _loading = false;
    }

    /// <summary>titre de l'onglet : le libellé saisi, ou l'identifiant à défaut</summary>
    public string CurrentTitle
    {
        get
        {
            var label = LabelBox.Text.Trim();
            return label.Length > 0 ? label : UserBox.Text.Trim();
        }
    }

    /// <summary>identifiant actuellement saisi dans l'onglet</summary>
    public string CurrentUser => UserBox.Text.Trim();

    /// <summary>ligne entièrement vide : à la sauvegarde, elle est effacée au lieu d'être rejetée en erreur</summary>
    public bool IsBlank => UserBox.Text.Trim().Length == 0 && ServerBox.Text.Trim().Length == 0 && PasswordInput.Password.Length == 0;

    /// <summary>pose le focus sur l'identifiant</summary>
    public void FocusUser() => UserBox.Focus();

    /// <summary>transmis à la page de messages : un enregistrement est en cours</summary>
    public bool RecordingActive { set => Messages.RecordingActive = value; }

    /// <summary>état OVH : ligne OVHcloud avec compte connecté, le panneau OVH s'affiche et l'aide hors ligne se masque ; sinon l'inverse</summary>
    public void SetOvhState(bool ovhServer, bool ovhConnected)
    {
        // Both conditions must hold. For example, a matching server without a connected account
        // keeps the offline hint visible and shows the account-connection wording.
        var internalControl = ovhServer && ovhConnected;
        OvhClosedPanel.Visibility = internalControl ? Visibility.Visible : Visibility.Collapsed;
        OfflineHint.Visibility = internalControl ? Visibility.Collapsed : Visibility.Visible;
        RefreshMessagesAccess();
        OfflineHintText.Text = OfflineHintFor(ovhServer, ovhConnected);
    }

    /// <summary>texte d'aide affiché quand la ligne ne peut pas répondre en l'absence de l'application, selon l'état OVH</summary>
    public static string OfflineHintFor(bool ovhServer, bool ovhConnected)
    {
        // Only this combination gets the specific wording. Every other case, including both true,
        // returns the generic text, which SetOvhState hides when both are true.
        if (ovhServer && !ovhConnected)
            return "Ligne OVHcloud : connectez votre compte OVH (rubrique Opérateurs) pour qu'aucun appel ne soit perdu quand AlloDesk est fermé ou que l'ordinateur est éteint. AlloDesk réglera alors les renvois et le répondeur chez OVH.";
        return "Quand AlloDesk est fermé ou que l'ordinateur est éteint, cette ligne ne peut pas répondre. Pour ne perdre aucun appel, réglez chez votre opérateur un renvoi « si injoignable » vers votre messagerie ou votre mobile.";
    }

    void OnOvhControlChanged(object sender, RoutedEventArgs e)
    {
        // The null check guards calls made while the XAML tree is still being built, before this
        // element exists.
        if (OvhControlFields != null)
            OvhControlFields.Visibility = OvhControlBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RefreshMessagesAccess();
    }

    // ligne OVHcloud connectée et contrôle OVH coché : la page de messages en est informée
    void RefreshMessagesAccess()
    {
        // Same guard: returns while the named elements are not yet created.
        if (Messages == null || OvhClosedPanel == null) return;
        // Access is internal only when SetOvhState has made the panel visible and the control box
        // is also checked.
        var internalControl = OvhClosedPanel.Visibility == Visibility.Visible && OvhControlBox.IsChecked == true;
        OvhControlFields.Visibility = OvhControlBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        Messages.Configure(internalControl, _pro);
    }

    void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        // Pushes the display name, or the label when the display name is blank, so generated texts
        // use the current name.
        Messages.LineName = LineName;
        NameChanged?.Invoke();
    }

    void OnScheduleToggled(object sender, RoutedEventArgs e)
    {
        // BreakEndBox is checked as the last of the boxes touched below, so the handler does
        // nothing until all of them exist.
        if (ScheduleFields == null || BreakEndBox == null) return;
        ScheduleFields.IsEnabled = ScheduleBox.IsChecked == true;
        ScheduleFields.Opacity = ScheduleBox.IsChecked == true ? 1 : 0.6;
        // Unchecking erases every day, time and break value rather than just disabling them.
        if (ScheduleBox.IsChecked != true)
        {
            foreach (var box in new CheckBox[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 }) box.IsChecked = false;
            ScheduleStartBox.Text = "";
            ScheduleEndBox.Text = "";
            BreakBox.IsChecked = false;
            BreakStartBox.Text = "";
            BreakEndBox.Text = "";
        }
        else if (new CheckBox[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 }.All(d => d.IsChecked != true))
        {
            // activé sans jour coché : lundi→vendredi et les heures types
            foreach (var day in new[] { Day0, Day1, Day2, Day3, Day4 }) day.IsChecked = true;
            // Default hours are filled only when both boxes are empty, so a partial entry is kept.
            if (ScheduleStartBox.Text.Trim().Length == 0 && ScheduleEndBox.Text.Trim().Length == 0)
            { ScheduleStartBox.Text = "09:00"; ScheduleEndBox.Text = "18:00"; }
        }
    }

    void OnBreakToggled(object sender, RoutedEventArgs e)
    {
        // The chained assignment enables or disables both break boxes together; the null check
        // covers calls during XAML construction.
        if (BreakStartBox != null) BreakEndBox.IsEnabled = BreakStartBox.IsEnabled = BreakBox.IsChecked == true;
    }

    void OnVoicemailToggled(object sender, RoutedEventArgs e)
    {
        if (VoicemailFields != null)
        {
            VoicemailFields.IsEnabled = VoicemailBox.IsChecked == true;
            VoicemailFields.Opacity = VoicemailBox.IsChecked == true ? 1 : 0.6;
            if (Messages != null)
            {
                // The messages page gets voicemail and announcement-only as exact opposites of the
                // voicemail box.
                Messages.VoicemailEnabled = VoicemailBox.IsChecked == true;
                Messages.AnnouncementOnly = VoicemailBox.IsChecked != true;
            }
        }
    }

    /// <summary>
    /// Marks the schedule as enabled whatever ScheduleBox says. Unparsable start or end times keep
    /// the values a new AvailabilitySchedule already holds, and the break stays null when BreakBox
    /// is unchecked.
    /// </summary>
    AvailabilitySchedule ScheduleFromForm()
    {
        var schedule = new AvailabilitySchedule { Enabled = true };
        for (int d = 0; d < 7; d++) schedule.Days[d] = Days[d].IsChecked == true;
        schedule.Start = AvailabilitySchedule.ParseTime(ScheduleStartBox.Text) ?? schedule.Start;
        schedule.End = AvailabilitySchedule.ParseTime(ScheduleEndBox.Text) ?? schedule.End;
        if (BreakBox.IsChecked == true)
        {
            schedule.BreakStart = AvailabilitySchedule.ParseTime(BreakStartBox.Text);
            schedule.BreakEnd = AvailabilitySchedule.ParseTime(BreakEndBox.Text);
        }
        return schedule;
    }

    /// <summary>
    /// The trimmed display name wins when it is not blank; otherwise the trimmed label is used,
    /// which may be empty.
    /// </summary>
    string LineName => string.IsNullOrWhiteSpace(DisplayNameBox.Text) ? LabelBox.Text.Trim() : DisplayNameBox.Text.Trim();

    /// <summary>note la page concernée par l'erreur et retourne le message</summary>
    string Fail(int page, string message)
    {
        ErrorPage = page;
        return message;
    }

    /// <summary>valide et stocke dans target ; retourne un message d'erreur ou null</summary>
    public string? Save(SipLine target)
    {
        var user = UserBox.Text.Trim();
        var server = ServerBox.Text.Trim();
        var password = PasswordInput.Password;
        // Every error message starts with the quoted title, for example « Bureau » : , or with
        // nothing when both label and user are empty.
        var nom = CurrentTitle.Length > 0 ? "« " + CurrentTitle + " » : " : "";
        if (user.Length == 0 || server.Length == 0) return Fail(0, nom + "l'identifiant et le serveur sont obligatoires.");
        // For example, "70000" parses but exceeds 65535 and fails, and "abc" fails TryParse.
        if (!int.TryParse(PortBox.Text.Trim(), out int port) || port <= 0 || port > 65535)
            return Fail(0, nom + "le port doit être un nombre entre 1 et 65535 (5060 en général, 5061 en TLS).");
        // An empty box is accepted only when the target already holds a protected password, which
        // is then left unchanged.
        if (password.Length == 0 && string.IsNullOrEmpty(target.ProtectedPassword))
            return Fail(0, nom + "saisissez le mot de passe de cette ligne.");
        if (DisplayNameBox.Text.Trim().Length == 0) return Fail(0, nom + "indiquez le nom affiché : il est annoncé dans le message de bienvenue.");
        var presented = PresentedNumberBox.Text.Trim();
        // A number counts as valid only if ToDialString returns non-null; the converted value is
        // discarded and the trimmed text is stored as typed.
        if (presented.Length > 0 && TelephoneSip.Core.PhoneNumberFormatter.ToDialString(presented, out _) == null)
            return Fail(0, nom + "le numéro présenté doit être au format international, par exemple +33972123456, ou laissé vide.");

        var forward = ForwardNumberBox.Text.Trim();
        if (forward.Length > 0 && TelephoneSip.Core.PhoneNumberFormatter.ToDialString(forward, out _) == null)
            return Fail(1, nom + "le numéro de renvoi n'est pas valide.");
        bool scheduleOn = ScheduleBox.IsChecked == true;
        var start = AvailabilitySchedule.ParseTime(ScheduleStartBox.Text);
        var end = AvailabilitySchedule.ParseTime(ScheduleEndBox.Text);
        var daysBuilder = new System.Text.StringBuilder();
        foreach (var box in Days) daysBuilder.Append(box.IsChecked == true ? '1' : '0');
        var breakStart = BreakBox.IsChecked == true ? AvailabilitySchedule.ParseTime(BreakStartBox.Text) : null;
        var breakEnd = BreakBox.IsChecked == true ? AvailabilitySchedule.ParseTime(BreakEndBox.Text) : null;
        if (scheduleOn)
        {
            // Every condition must hold: both times parse, the end is strictly after the start
            // (09:00–09:00 fails), at least one day is checked, and with the break on, both break
            // times parse with the end after the start. The break is not compared with the working
            // hours.
            bool timesOk = start != null && end != null && end > start && daysBuilder.ToString().Contains('1')
                           && (BreakBox.IsChecked != true || (breakStart != null && breakEnd != null
                               && breakEnd > breakStart));
            if (!timesOk) return Fail(1, nom + "horaires : cochez au moins un jour et indiquez des heures valides (par exemple 09:00 et 18:00).");
        }
        // Forwarding outside hours is index 1 and cannot work without a number, so it is rejected
        // here rather than stored.
        if (scheduleOn && ScheduleActionBox.SelectedIndex == 1 && forward.Length == 0)
            return Fail(1, nom + "le renvoi hors horaires demande un numéro de renvoi.");
        // The delay is validated even when voicemail is off. For example, 2, 121 or an empty box
        // all fail.
        if (!int.TryParse(VoicemailDelayBox.Text.Trim(), out int delay) || delay < 3 || delay > 120)
            return Fail(2, nom + "le délai du répondeur doit être compris entre 3 et 120 secondes.");

        // Writing starts here. If Messages.Save then fails, the schedule and voicemail values
        // already written stay in target, while the connection fields below are not written.
        target.HasOwnConfig = true;
        target.ForwardNumber = forward.Length == 0 ? null : forward;
        target.ScheduleEnabled = scheduleOn;
        target.ScheduleDays = daysBuilder.ToString();
        // A time can fail to parse here only when the schedule is off; it is then stored as 09:00
        // or 18:00.
        target.ScheduleStart = start is { } s ? AvailabilitySchedule.Format(s) : "09:00";
        target.ScheduleEnd = end is { } e2 ? AvailabilitySchedule.Format(e2) : "18:00";
        target.ScheduleBreakStart = breakStart is { } bs ? AvailabilitySchedule.Format(bs) : null;
        target.ScheduleBreakEnd = breakEnd is { } be ? AvailabilitySchedule.Format(be) : null;
        target.ScheduleAction = ScheduleActionBox.SelectedIndex == 1 ? "forward" : "closed";
        target.VoicemailEnabled = VoicemailBox.IsChecked == true;
        target.VoicemailDelaySeconds = delay;
        target.VoicemailOnDoNotDisturb = VoicemailDndBox.IsChecked == true;
        if (Messages.Save(out var messagesConfig) is { } messageError) return Fail(3, nom + messageError);
        messagesConfig.ApplyTo(target, true);
        target.OvhControl = OvhControlBox.IsChecked == true;
        // Every save resets the closures to an empty list and clears the closed-voicemail text.
        // The mode follows the voicemail box: "messagerie" when checked, "annonce" otherwise.
        target.OvhClosures = new List<TelephoneSip.Ovh.OvhClosure>();
        target.ClosedVoicemailMode = VoicemailBox.IsChecked == true ? "messagerie" : "annonce";
        target.ClosedVoicemailText = null;

        target.Label = LabelBox.Text.Trim();
        target.SipUser = user;
        target.SipServer = server;
        target.SipPort = port;
        // Maps the same indices Load uses: 2 is TLS, 1 is TCP, anything else is UDP.
        target.Transport = TransportBox.SelectedIndex == 2 ? "TLS" : TransportBox.SelectedIndex == 1 ? "TCP" : "UDP";
        target.SipAuthUser = AuthUserBox.Text.Trim().Length == 0 ? null : AuthUserBox.Text.Trim();
        target.OutboundProxy = ProxyBox.Text.Trim().Length == 0 ? null : ProxyBox.Text.Trim();
        target.CallerDisplayName = DisplayNameBox.Text.Trim().Length == 0 ? null : DisplayNameBox.Text.Trim();
        target.CallerNameSpoken = SpokenNameBox.Text.Trim().Length == 0 ? null : SpokenNameBox.Text.Trim();
        target.PresentedNumber = presented.Length == 0 ? null : presented;
        target.Enabled = EnabledBox.IsChecked == true;
        // Only a newly typed password replaces the stored one. It is passed through
        // SecretProtector.Protect, then the box is cleared and the hint shown, matching the state
        // Load would produce.
        if (password.Length > 0)
        {
            target.ProtectedPassword = SecretProtector.Protect(password);
            PasswordInput.Password = "";
            PasswordHint.Visibility = Visibility.Visible;
        }
        return null;
    }
}
