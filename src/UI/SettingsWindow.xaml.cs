/*
 * Handles the accounts part of the settings window. The main line lives directly in this window's
 * form controls, while the other lines are kept in _lines and edited one at a time through
 * LineEditor. _accountIndex picks what is shown: 0 is the main line and 1..N is _lines[index - 1].
 * Before switching to another account, the current one is committed, and AccountBox and
 * StartupLineBox are then rebuilt from the current state. The _filling* flags are raised during
 * each rebuild so the selection handlers ignore the changes they cause. Promoting a sub-line swaps
 * it with a snapshot of the main line, and nothing is applied until save.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelephoneSip.Audio;
using TelephoneSip.Contacts;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Licensing;
using TelephoneSip.Ovh;
using TelephoneSip.Sms;

namespace TelephoneSip.UI;

/// <summary>Settings window: grouped by category, validates and saves the configuration.</summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettings _original;
    private readonly AudioTester _audioTester = new();
    private readonly LicenseManager _license;
    private List<ImportSource>? _offeredImport;

    private string? _codeEmail;
    private ContactSyncService? _contactSync;
    private string? _contactsConnecting;
    private bool _focusGranting;
    private CancellationTokenSource? _contactsCancel;
    private CancellationTokenSource? _aiDownload;
    /// <summary>
    /// Sub-lines in display order, where AccountBox item i + 1 corresponds to _lines[i].
    /// </summary>
    private List<SipLine> _lines = new();
    /// <summary>
    /// Decides whether the no-account panel shows and whether "main" is offered as a startup
    /// choice.
    /// </summary>
    private bool _hasMain;
    /// <summary>
    /// Stored protected main password, reused by MainAsLine when PasswordInput is left empty.
    /// </summary>
    private string? _mainProtectedPassword;
    private int _accountIndex;      // 0: main line · 1..N : lines
    /// <summary>
    /// Last shown account page (0..3), reapplied by ShowAccount after every account switch.
    /// </summary>
    private int _accountPage;
    /// <summary>
    /// Raised while AccountBox is rebuilt or reverted, so OnAccountChanged ignores those selection
    /// changes and FillAccounts cannot re-enter itself.
    /// </summary>
    private bool _fillingAccounts;
    /// <summary>
    /// Id of the startup line: null for all lines, "main", or a SipLine.Id, matched against
    /// StartupChoices.
    /// </summary>
    private string _startupChoice = "";
    private bool _fillingStartup;
    private System.Media.SoundPlayer? _aiVoicePlayer;
    private string? _ovhKeyProtected;
    private string? _twilioTokenProtected;
    private SmsRules _mainSms = new();
    /// <summary>
    /// Which line's SMS rules are shown; OnMakeMainClick resets it to -1 (main) after a swap.
    /// </summary>
    private int _smsLineIndex;     // -1 = principale · i = line _lines[i]
    private bool _fillingSmsLines;
    private List<OvhSmsService> _ovhSmsServices = new();
    private bool _updatingSms;
    private string _ovhServiceName = "";
    private bool _fillingOvhServices;

    // Indices colonne CategoryList (SettingsWindow.Layout)
    private const int CatOperators = 1, CatAccounts = 2, CatSms = 4, CatCalls = 3, CatLicence = 5;

    // ----- Accounts ------------------------------------------------------------

    /// <summary>Presented form of a user name that is a phone number (a leading <c>00</c> becomes <c>+</c>).</summary>
    private static string NumberText(string? user)
    {
        var u = (user ?? "").Trim();
        if (u.Length == 0) return "";
        // For example, "0033612345678" becomes "+33612345678" before formatting.
        if (u.StartsWith("00", StringComparison.Ordinal)) u = "+" + u[2..];
        return PhoneNumberFormatter.Format(u);
    }

    /// <summary>
    /// Label for AccountBox item index. Index 0 and the sub-line being edited read live control
    /// values, so unsaved typing already shows in the list.
    /// </summary>
    private string AccountText(int index)
    {
        if (index == 0)
        {
            var name = DisplayNameBox.Text.Trim();
            var number = NumberText(UserBox.Text);
            // With an empty name and user "0033612345678", this gives "Ligne principale ·
            // <formatted +33612345678>   (principale)".
            return (name.Length > 0 ? name : "Ligne principale")
                 + (number.Length > 0 ? " · " + number : "") + "   (principale)";
        }

        var line = _lines[index - 1];
        var editing = index == _accountIndex;
        var label = editing ? LineEditor.CurrentTitle : line.DisplayLabel;
        var user = NumberText(editing ? LineEditor.CurrentUser : line.SipUser);
        if (label.Length == 0) label = "Nouvelle ligne";
        // The number is omitted when it equals the label, so a line labelled by its number does
        // not show it twice.
        return label + (user.Length > 0 && user != label ? " · " + user : "")
             + (line.Enabled ? "" : "   (désactivé)");
    }

    private void FillAccounts()
    {
        if (AccountBox is null || _fillingAccounts) return;
        var has = _hasMain || _lines.Count > 0;
        NoAccountPanel.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        AccountsPanel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        // An index past the end (after a removal) falls back to the main line.
        if (_accountIndex > _lines.Count) _accountIndex = 0;

        _fillingAccounts = true;
        AccountBox.Items.Clear();
        // Items 0..Count give one entry for the main line plus one per sub-line, matching
        // _accountIndex numbering.
        for (var i = 0; i <= _lines.Count; i++) AccountBox.Items.Add(AccountText(i));
        AccountBox.SelectedIndex = _accountIndex;
        _fillingAccounts = false;
        ShowAccount();
        // Rebuilt after the accounts so the startup labels follow the renamed accounts.
        FillStartupLines();
    }

    /// <summary>Chosen lines (<c>null</c> = all), with the current label.</summary>
    private List<(string Label, string? Id)> StartupChoices()
    {
        // The order here must match the items of StartupLineBox, because OnStartupLineChanged maps
        // the selected index back into this list.
        var list = new List<(string, string?)> { ("Toutes les lignes", null) };
        if (_hasMain) list.Add((AccountText(0).Replace("   (principale)", " (principale)"), "main"));
        for (var i = 0; i < _lines.Count; i++) list.Add((AccountText(i + 1), _lines[i].Id));
        return list;
    }

    private void FillStartupLines()
    {
        if (StartupLineBox is null) return;
        var choices = StartupChoices();
        _fillingStartup = true;
        StartupLineBox.Items.Clear();
        foreach (var (label, _) in choices) StartupLineBox.Items.Add(label);
        var index = choices.FindIndex(c => c.Id == _startupChoice);
        StartupLineBox.SelectedIndex = index < 0 ? 0 : index;
        _fillingStartup = false;
        // Shown only with more than two entries, meaning at least two lines besides "Toutes les
        // lignes".
        StartupLinePanel.Visibility = choices.Count > 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnStartupLineChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingStartup || StartupLineBox.SelectedIndex < 0) return;
        var choices = StartupChoices();
        // Rebuilds the list instead of caching it, so the index is checked against its current
        // length.
        if (StartupLineBox.SelectedIndex < choices.Count) _startupChoice = choices[StartupLineBox.SelectedIndex].Id;
    }

    /// <summary>The main line as it will be after the next save.</summary>
    private SipLine MainAsLine()
    {
        // Snapshot of the form as a SipLine. A port that is unparsable or not positive becomes
        // 5060, and a voicemail delay below 3 becomes 20. Day0..Day6 map to a seven-character
        // string of '1'/'0', and transport index 2 is TLS, 1 is TCP, anything else UDP.
        var schedule = ScheduleFromForm();
        var days = new System.Text.StringBuilder();
        foreach (var box in new[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 })
            days.Append(box.IsChecked == true ? '1' : '0');
        int.TryParse(PortBox.Text.Trim(), out var port);
        int.TryParse(VoicemailDelayBox.Text.Trim(), out var delay);
        // Messages are read before the line exists and applied to it only after construction.
        MainMessages.Save(out var messages);

        var mainLine = new SipLine
        {
            Label = DisplayNameBox.Text.Trim(),
            SipUser = UserBox.Text.Trim(),
            SipServer = ServerBox.Text.Trim(),
            SipPort = port > 0 ? port : 5060,
            Transport = TransportBox.SelectedIndex == 2 ? "TLS" : TransportBox.SelectedIndex == 1 ? "TCP" : "UDP",
            SipAuthUser = AuthUserBox.Text.Trim().Length == 0 ? null : AuthUserBox.Text.Trim(),
            OutboundProxy = ProxyBox.Text.Trim().Length == 0 ? null : ProxyBox.Text.Trim(),
            CallerDisplayName = DisplayNameBox.Text.Trim().Length == 0 ? null : DisplayNameBox.Text.Trim(),
            CallerNameSpoken = SpokenNameBox.Text.Trim().Length == 0 ? null : SpokenNameBox.Text.Trim(),
            PresentedNumber = PresentedNumberBox.Text.Trim().Length == 0 ? null : PresentedNumberBox.Text.Trim(),
            ProtectedPassword = PasswordInput.Password.Length > 0 ? SecretProtector.Protect(PasswordInput.Password) : _mainProtectedPassword,
            Enabled = true,
            HasOwnConfig = true,
            ForwardNumber = ForwardNumberBox.Text.Trim().Length == 0 ? null : ForwardNumberBox.Text.Trim(),
            ScheduleEnabled = ScheduleBox.IsChecked == true,
            ScheduleDays = days.ToString(),
            ScheduleStart = AvailabilitySchedule.Format(schedule.Start),
            ScheduleEnd = AvailabilitySchedule.Format(schedule.End),
            ScheduleBreakStart = schedule.BreakStart is { } bs ? AvailabilitySchedule.Format(bs) : null,
            ScheduleBreakEnd = schedule.BreakEnd is { } be ? AvailabilitySchedule.Format(be) : null,
            ScheduleAction = ScheduleActionBox.SelectedIndex == 1 ? "forward" : "closed",
            VoicemailEnabled = VoicemailBox.IsChecked == true,
            VoicemailDelaySeconds = delay >= 3 ? delay : 20,
            VoicemailOnDoNotDisturb = VoicemailDndBox.IsChecked == true,
            OvhControl = MainOvhControlBox.IsChecked == true,
            OvhClosures = new List<OvhClosure>(),
            ClosedVoicemailMode = VoicemailBox.IsChecked == true ? "messagerie" : "annonce",
            Sms = _mainSms.Clone(),
        };
        // Applied last, so the message settings are layered onto the fully built line.
        messages.ApplyTo(mainLine, false);
        return mainLine;
    }

    /// <summary>"Définir comme principale": the selected sub-line becomes the main
    /// line (and vice versa). Nothing is replaced with regret: the change is shown
    /// and only applies on save, after the usual checks.</summary>
    private void OnMakeMainClick(object sender, RoutedEventArgs e)
    {
        // CommitAccount can remove a blank sub-line and reset _accountIndex to 0, hence the second
        // check. An invalid entry aborts the swap.
        if (_accountIndex == 0 || !CommitAccount() || _accountIndex == 0) return;
        var lineIndex = _accountIndex - 1;
        var line = _lines[lineIndex];
        // Runs before MainAsLine, which copies _mainSms into the old main line.
        CommitSmsEditor();
        var oldMain = MainAsLine();

        // The sub-line takes the main slot, and the old main snapshot takes the sub-line's
        // position in _lines.
        PromoteToMain(line);
        _lines[lineIndex] = oldMain;
        // The startup choice follows the line that moved, in either direction.
        if (_startupChoice == line.Id) _startupChoice = "main";
        else if (_startupChoice == "main") _startupChoice = oldMain.Id;

        // SMS rule editing returns to the new main line, because the old index now points at the
        // demoted line.
        _smsLineIndex = -1;
        ShowSmsRules();
        FillSmsLines();
        SelectAccount(0);
        ImportBannerText.Text =
            $"« {line.CallerDisplayName ?? line.DisplayLabel} » est maintenant la ligne principale. Cliquez sur Enregistrer pour appliquer.";
        ImportBannerText.Visibility = Visibility.Visible;
    }

    private void ShowAccount()
    {
        var main = _accountIndex == 0;
        MakeMainButton.Visibility = main ? Visibility.Collapsed : Visibility.Visible;
        var hasKey = !string.IsNullOrEmpty(_ovhKeyProtected);
        var ovh = IsOvhServer(ServerBox.Text);
        // The OVH closure panel needs both a stored OVH key and an OVH server. Otherwise the
        // offline hint explains which is missing.
        var closed = hasKey & ovh;
        MainOvhClosedPanel.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;
        RefreshMainMessagesAccess();
        MainOfflineHint.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
        MainOfflineHintText.Text = LineEditor.OfflineHintFor(ovh, hasKey);
        // Bounds check, because ShowAccount can run while _accountIndex is stale.
        if (_accountIndex > 0 && _accountIndex <= _lines.Count)
            LineEditor.SetOvhState(IsOvhServer(_lines[_accountIndex - 1].SipServer), hasKey);
        MainAccountPanel.Visibility = main ? Visibility.Visible : Visibility.Collapsed;
        ExtraAccountPanel.Visibility = main ? Visibility.Collapsed : Visibility.Visible;
        ShowAccountPage(_accountPage);
    }

    /// <summary>Direct selection of an account (without asking or saving).</summary>
    private void SelectAccount(int index)
    {
        // Out-of-range requests, such as -1 from a failed lookup, are clamped into 0..Count.
        _accountIndex = Math.Clamp(index, 0, _lines.Count);
        // The OVH state comes before Load, so a greeting kept at OVH loads as "garder".
        if (_accountIndex > 0)
        {
            LineEditor.SetOvhState(IsOvhServer(_lines[_accountIndex - 1].SipServer), !string.IsNullOrEmpty(_ovhKeyProtected));
            LineEditor.Load(_lines[_accountIndex - 1]);
        }
        // Rebuilds AccountBox with the new selection and shows the matching panel.
        FillAccounts();
    }

    /// <summary>Saves the current account. Also removes a blank
    /// sub-line left as is. Returns <c>false</c> if the entry is invalid.</summary>
    private bool CommitAccount()
    {
        // The main line is edited in the form itself and is read at save time, so only sub-lines
        // need committing.
        if (_accountIndex == 0 || _accountIndex > _lines.Count) return true;
        var line = _lines[_accountIndex - 1];
        // A sub-line still blank in the editor and never given a user is dropped instead of
        // validated.
        if (LineEditor.IsBlank && string.IsNullOrEmpty(line.SipUser))
        {
            RemoveLineAt(_accountIndex - 1);
            _accountIndex = 0;
            return true;
        }

        // Save returns an error message or null. On error the window jumps to the accounts
        // category and the page holding the faulty field.
        var error = LineEditor.Save(line);
        if (error is not null)
        {
            CategoryList.SelectedIndex = CatAccounts;
            ShowCategory(CatAccounts);
            ShowAccountPage(LineEditor.ErrorPage);
            ShowError(error);
            return false;
        }
        return true;
    }

    private void OnAccountChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reselecting the current account does nothing. Selections made by the code itself are
        // ignored through _fillingAccounts.
        if (_fillingAccounts || AccountBox.SelectedIndex < 0 || AccountBox.SelectedIndex == _accountIndex) return;
        var target = AccountBox.SelectedIndex;
        var countBefore = _lines.Count;
        var indexBefore = _accountIndex;
        if (!CommitAccount())
        {
            _fillingAccounts = true;
            // Puts the selection back on the invalid account without triggering this handler
            // again.
            AccountBox.SelectedIndex = _accountIndex;
            _fillingAccounts = false;
            return;
        }
        // Example: with three lines, editing blank item 1 and choosing item 3, item 1 is removed
        // and the target becomes 2.
        if (_lines.Count < countBefore && target > indexBefore) target--;   // removed entry above

        ErrorText.Visibility = Visibility.Collapsed;
        SelectAccount(target);
    }

    /// <summary>Opens the forwarding page of the given line (the main line when <c>null</c>).</summary>
    public void ShowLineForward(string? lineId)
    {
        CategoryList.SelectedIndex = CatAccounts;
        ShowCategory(CatAccounts);
        // An unknown id gives -1 + 1 = 0, so the main line is shown.
        var index = lineId is null ? 0 : _lines.FindIndex(l => l.Id == lineId) + 1;
        if (index != _accountIndex) SelectAccount(index);
        // Page 2 is the answering page (MainPageRepondeur), where forwarding lives.
        ShowAccountPage(2);
        // Focus is deferred until the window has loaded, so the target control can accept focus.
        // It then uses whichever account is current at that time.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => { if (_accountIndex == 0) ForwardNumberBox.Focus(); else LineEditor.FocusForward(); }, DispatcherPriority.Loaded);
    }

    private void OnAccountTabChecked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is being initialised, before the page elements are
        // assigned.
        if (MainPageConnexion is null) return;
        var page = AccountTab1.IsChecked == true ? 1 : AccountTab2.IsChecked == true ? 2 : AccountTab3.IsChecked == true ? 3 : 0;
        ShowAccountPage(page);
    }

    private void ShowAccountPage(int page)
    {
        _accountPage = page;
        var tab = page switch { 3 => AccountTab3, 2 => AccountTab2, 1 => AccountTab1, _ => AccountTab0 };
        // Checking the tab raises OnAccountTabChecked, which calls back here with the same page.
        // That call stops at this line because the tab is already checked.
        if (tab.IsChecked != true) tab.IsChecked = true;          // keep the visual state in sync with the page
        MainPageConnexion.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        MainPageHoraires.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        MainPageRepondeur.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
        MainPageMessages.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;
        AccountFooter.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        DeleteAccountButton.Visibility = _accountIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The sub-line editor follows the same page, so switching between main and sub-lines keeps
        // the chosen tab.
        LineEditor.ShowPage(page);
    }
}
