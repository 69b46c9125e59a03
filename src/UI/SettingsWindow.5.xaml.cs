using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TelephoneSip.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// All element fields are internal and created eagerly, so they are never null, even before
    /// InitializeComponent runs.
    /// </summary>
    internal ListBox CategoryList = new();
    internal ScrollViewer ContentScroll = new();

    internal StackPanel Panel0 = new();
    internal CheckBox StartupBox = new();
    internal CheckBox MenuCompactBox = new();
    internal StackPanel StartupLinePanel = new();
    internal ComboBox StartupLineBox = new();
    internal StackPanel AutoUpdatePanel = new();
    internal CheckBox AutoUpdateBox = new();
    internal CheckBox CompanyLogosBox = new();
    internal CheckBox AddressSuggestionsBox = new();
    internal CheckBox NotifyPopupBox = new();
    internal CheckBox NotifyWindowsBox = new();
    internal CheckBox TimeTrackingBox = new();
    internal Border GoogleFrame = new();
    internal Border ContactsSyncLock = new();
    internal StackPanel ContactsSyncPanel = new();
    internal Button GoogleContactsButton = new();
    internal Button GoogleSyncButton = new();
    internal TextBlock GoogleContactsStatus = new();
    internal Border GoogleCalendarRow = new();
    internal Button GoogleCalendarButton = new();
    internal TextBlock GoogleCalendarStatus = new();
    internal Button MicrosoftContactsButton = new();
    internal Button MicrosoftSyncButton = new();
    internal TextBlock MicrosoftContactsStatus = new();
    internal Border MicrosoftCalendarRow = new();
    internal Button MicrosoftCalendarButton = new();
    internal TextBlock MicrosoftCalendarStatus = new();
    internal Border FocusFrame = new();
    internal CheckBox FocusBox = new();
    internal StackPanel FocusPanel = new();
    internal RadioButton FocusDndRadio = new();
    internal RadioButton FocusForwardRadio = new();
    internal CheckBox FocusGoogleBox = new();
    internal CheckBox FocusMicrosoftBox = new();
    internal TextBlock FocusCalendarHint = new();
    internal WrapPanel FocusLinesPanel = new();
    internal TextBox FocusPriorityBox = new();

    internal StackPanel PanelOps = new();
    internal StackPanel SmsOvhFields = new();
    internal TextBlock SmsOvhStatus = new();
    internal Button SmsOvhConnectButton = new();
    internal StackPanel SmsOvhAccount = new();
    internal ComboBox SmsOvhServiceBox = new();
    internal TextBlock SmsOvhCredits = new();
    internal TextBox SmsOvhSenderBox = new();
    internal RadioButton SmsOvhRadio = new();
    internal TextBlock OvhSyncText = new();
    internal Button OvhSyncAddButton = new();
    internal Button OvhSyncButton = new();
    internal Button OvhDisconnectButton = new();
    internal Border TwilioPanel = new();
    internal StackPanel SmsTwilioFields = new();
    internal TextBox TwilioSidBox = new();
    internal PasswordBox TwilioTokenInput = new();
    internal TextBox TwilioFromBox = new();
    internal TextBlock TwilioTokenHint = new();
    internal RadioButton SmsTwilioRadio = new();
    internal RadioButton SmsNoneRadio = new();

    internal StackPanel Panel1 = new();
    internal StackPanel NoAccountPanel = new();
    internal Button NoAccountOvhButton = new();
    internal StackPanel AccountsPanel = new();
    internal Button AddAccountButton = new();
    internal ComboBox AccountBox = new();
    internal Button MakeMainButton = new();
    internal TextBlock ImportBannerText = new();
    internal RadioButton AccountTab0 = new();
    internal RadioButton AccountTab1 = new();
    internal RadioButton AccountTab2 = new();
    internal RadioButton AccountTab3 = new();
    internal StackPanel MainAccountPanel = new();
    internal StackPanel MainPageConnexion = new();
    internal TextBox UserBox = new();
    internal PasswordBox PasswordInput = new();
    internal TextBlock PasswordHint = new();
    internal TextBox ServerBox = new();
    internal TextBox PortBox = new();
    internal ComboBox TransportBox = new();
    internal TextBox DisplayNameBox = new();
    internal TextBox SpokenNameBox = new();
    internal TextBox PresentedNumberBox = new();
    internal TextBox AuthUserBox = new();
    internal TextBox ProxyBox = new();
    internal CheckBox SrtpBox = new();
    internal StackPanel MainPageHoraires = new();
    internal Border ScheduleLock = new();
    internal StackPanel SchedulePanel = new();
    internal CheckBox ScheduleBox = new();
    internal StackPanel ScheduleFields = new();
    internal CheckBox Day0 = new();
    internal CheckBox Day1 = new();
    internal CheckBox Day2 = new();
    internal CheckBox Day3 = new();
    internal CheckBox Day4 = new();
    internal CheckBox Day5 = new();
    internal CheckBox Day6 = new();
    internal TextBox ScheduleStartBox = new();
    internal TextBox ScheduleEndBox = new();
    internal CheckBox BreakBox = new();
    internal TextBox BreakStartBox = new();
    internal TextBox BreakEndBox = new();
    internal ComboBox ScheduleActionBox = new();
    internal Border MainOfflineHint = new();
    internal TextBlock MainOfflineHintText = new();
    internal StackPanel MainOvhClosedPanel = new();
    internal CheckBox MainOvhControlBox = new();
    internal StackPanel MainOvhControlFields = new();
    internal StackPanel MainPageRepondeur = new();
    internal TextBox ForwardNumberBox = new();
    internal Border VoicemailLock = new();
    internal StackPanel VoicemailPanel = new();
    internal CheckBox VoicemailBox = new();
    internal StackPanel VoicemailFields = new();
    internal TextBox VoicemailDelayBox = new();
    internal CheckBox VoicemailDndBox = new();
    internal StackPanel MainPageMessages = new();
    internal MessagesEditor MainMessages = new();
    internal StackPanel ExtraAccountPanel = new();
    internal Border LinesLock = new();
    internal LineEditor LineEditor = new();
    internal StackPanel AccountFooter = new();
    internal Button DeleteAccountButton = new();
    internal TextBlock AccountHint = new();

    internal StackPanel Panel2 = new();
    internal ComboBox PlusBox = new();
    internal ComboBox DtmfBox = new();
    internal CheckBox CallerMessagesBox = new();
    internal CheckBox DeclineBox = new();
    internal Border RecordLock = new();
    internal TextBlock RecordLockText = new();
    internal StackPanel RecordPanel = new();
    internal CheckBox RecordAllBox = new();
    internal TextBox RecordFolderBox = new();
    internal TextBox VoicemailFolderBox = new();
    internal Border AiLock = new();
    internal TextBlock AiLockText = new();
    internal StackPanel AiPanel = new();
    internal CheckBox AiTranscriptionBox = new();
    internal CheckBox AiSummaryBox = new();
    internal CheckBox AiIdleBox = new();
    internal ComboBox AiRetentionBox = new();
    internal Border AiStatusCard = new();
    internal TextBlock AiSpeechStatus = new();
    internal Button AiModelButton = new();
    internal TextBlock AiModelStatus = new();
    internal ProgressBar AiModelProgress = new();

    internal StackPanel Panel3 = new();
    internal ComboBox InputBox = new();
    internal ComboBox OutputBox = new();
    internal Button MicTestButton = new();
    internal ProgressBar MicLevelBar = new();
    internal Button SpeakerTestButton = new();
    internal TextBlock VolumeText = new();
    internal Slider VolumeSlider = new();
    internal TextBlock AudioTestText = new();
    internal ComboBox AiSpeedBox = new();
    internal ComboBox AiPauseBox = new();
    internal Button AiVoiceTestButton = new();
    internal TextBlock AiVoiceStatus = new();
    internal Border NoiseLock = new();
    internal StackPanel NoisePanel = new();
    internal CheckBox NoiseBox = new();
    internal TextBlock NoiseHint = new();

    internal StackPanel Panel4 = new();
    internal CheckBox ShortcutsBox = new();

    internal StackPanel Panel5 = new();
    internal CheckBox VerboseBox = new();
    internal TextBlock DataInfoText = new();

    internal StackPanel Panel6 = new();
    internal TextBlock LicencePlanText = new();
    internal TextBlock LicenceStatusText = new();
    internal TextBlock LicenceDetailText = new();
    internal TextBlock LicenceServerText = new();
    internal StackPanel ActivatePanel = new();
    internal StackPanel EmailStep = new();
    internal Button SendCodeButton = new();
    internal TextBox LicenceEmailBox = new();
    internal StackPanel CodeStep = new();
    internal TextBlock CodeSentText = new();
    internal Button VerifyCodeButton = new();
    internal TextBox LicenceCodeBox = new();
    internal StackPanel KeyPanel = new();
    internal Button ActivateButton = new();
    internal TextBox LicenceKeyBox = new();
    internal TextBlock LicenceMessageText = new();
    internal StackPanel TrialPanel = new();
    internal StackPanel ReleasePanel = new();
    internal Button ReleaseButton = new();
    internal StackPanel ProInfoPanel = new();

    internal StackPanel Panel7 = new();
    internal Border SmsLock = new();
    internal StackPanel SmsPanel = new();
    internal DockPanel SmsProviderNotice = new();
    internal TextBlock SmsProviderText = new();
    internal CheckBox SmsActiveBox = new();
    internal StackPanel SmsActiveContent = new();
    internal StackPanel SmsRulesSection = new();
    internal WrapPanel SmsLineRow = new();
    internal ComboBox SmsLineBox = new();
    internal SmsRulesEditor MainSmsEditor = new();
    internal TextBox SmsStartBox = new();
    internal TextBox SmsEndBox = new();
    internal TextBox SmsMaxBox = new();
    internal CheckBox SmsInternationalBox = new();
    internal TextBox SmsTestBox = new();
    internal TextBlock SmsTestStatus = new();

    internal TextBlock ErrorText = new();

    /// <summary>
    /// Builds the whole visual tree in code rather than from markup. Every element is created when
    /// its field is declared, so handlers can be attached in any order before the pages are built.
    /// Call it only once: a second call would try to add already-parented elements again, and WPF
    /// throws InvalidOperationException when an element gets a second parent.
    /// </summary>
    public void InitializeComponent()
    {
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        CategoryList.SelectionChanged += OnCategoryChanged;
        root.Children.Add(CategoryList);

        var body = new DockPanel();
        Grid.SetColumn(body, 1);
        root.Children.Add(body);

        var footer = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(footer);
        AddButton(footer, new Button(), OnSaveClick);
        footer.Children.Add(ErrorText);

        var pages = new StackPanel();
        ContentScroll.Content = pages;
        body.Children.Add(ContentScroll);

        BuildGeneralPage(pages);
        BuildOperatorsPage(pages);
        BuildAccountsPage(pages);
        BuildCallsPage(pages);
        BuildAudioPage(pages);
        pages.Children.Add(Panel4);
        Panel4.Children.Add(ShortcutsBox);
        BuildDataPage(pages);
        BuildLicencePage(pages);
        BuildSmsPage(pages);

        Content = root;
    }

    private void BuildGeneralPage(Panel pages)
    {
        pages.Children.Add(Panel0);
        Panel0.Children.Add(StartupBox);
        Panel0.Children.Add(MenuCompactBox);
        Add(Panel0, StartupLinePanel).Children.Add(StartupLineBox);
        StartupLineBox.SelectionChanged += OnStartupLineChanged;
        Add(Panel0, AutoUpdatePanel).Children.Add(AutoUpdateBox);
        Panel0.Children.Add(CompanyLogosBox);
        Panel0.Children.Add(AddressSuggestionsBox);
        Panel0.Children.Add(NotifyPopupBox);
        Panel0.Children.Add(NotifyWindowsBox);
        Panel0.Children.Add(TimeTrackingBox);

        var google = Frame(Panel0, GoogleFrame);
        // The lock frame holds only its info button. ContactsSyncPanel is added as a sibling, not
        // inside the lock, so covering or hiding the lock does not hide the sync controls.
        AddButton(Frame(google, ContactsSyncLock), new Button(), OnProInfoClick);
        google.Children.Add(ContactsSyncPanel);
        AddButton(ContactsSyncPanel, GoogleContactsButton, OnContactsSyncClick);
        AddButton(ContactsSyncPanel, GoogleSyncButton, OnContactsSyncNowClick);
        ContactsSyncPanel.Children.Add(GoogleContactsStatus);
        var googleCalendar = Frame(ContactsSyncPanel, GoogleCalendarRow);
        AddButton(googleCalendar, GoogleCalendarButton, OnCalendarGrantClick);
        googleCalendar.Children.Add(GoogleCalendarStatus);
        // The Google and Microsoft buttons share OnContactsSyncClick and OnContactsSyncNowClick,
        // and their calendar buttons share OnCalendarGrantClick. Each handler has to tell the
        // provider apart from its sender.
        AddButton(ContactsSyncPanel, MicrosoftContactsButton, OnContactsSyncClick);
        AddButton(ContactsSyncPanel, MicrosoftSyncButton, OnContactsSyncNowClick);
        ContactsSyncPanel.Children.Add(MicrosoftContactsStatus);
        var microsoftCalendar = Frame(ContactsSyncPanel, MicrosoftCalendarRow);
        AddButton(microsoftCalendar, MicrosoftCalendarButton, OnCalendarGrantClick);
        microsoftCalendar.Children.Add(MicrosoftCalendarStatus);

        var focus = Frame(Panel0, FocusFrame);
        AddToggle(focus, FocusBox, OnFocusToggled);
        focus.Children.Add(FocusPanel);
        FocusPanel.Children.Add(FocusDndRadio);
        FocusPanel.Children.Add(FocusForwardRadio);
        // Both calendar toggles go to one handler, which must work out which calendar changed from
        // its sender.
        AddToggle(FocusPanel, FocusGoogleBox, OnFocusCalendarToggled);
        AddToggle(FocusPanel, FocusMicrosoftBox, OnFocusCalendarToggled);
        FocusPanel.Children.Add(FocusCalendarHint);
        FocusPanel.Children.Add(FocusLinesPanel);
        FocusPanel.Children.Add(FocusPriorityBox);
    }

    private void BuildOperatorsPage(Panel pages)
    {
        pages.Children.Add(PanelOps);
        PanelOps.Children.Add(SmsOvhFields);
        SmsOvhFields.Children.Add(SmsOvhStatus);
        AddButton(SmsOvhFields, SmsOvhConnectButton, OnSmsOvhConnectClick);
        SmsOvhFields.Children.Add(SmsOvhAccount);
        // Subscribed before the combo box is placed in the tree. Filling its items or setting a
        // selection later will also raise OnOvhServiceChanged.
        SmsOvhServiceBox.SelectionChanged += OnOvhServiceChanged;
        SmsOvhAccount.Children.Add(SmsOvhServiceBox);
        SmsOvhAccount.Children.Add(SmsOvhCredits);
        SmsOvhAccount.Children.Add(SmsOvhSenderBox);
        // All three provider radios share this group name on purpose. They sit in different parent
        // panels (SmsOvhAccount, the Twilio frame and PanelOps), and without a shared GroupName
        // WPF would group them only by parent, so more than one could be checked at once.
        SmsOvhRadio.GroupName = "SmsProvider";
        // Only Checked is wired, not Unchecked. Switching provider therefore raises
        // OnSmsProviderChanged once, for the newly selected radio, and never for the one that was
        // cleared.
        SmsOvhRadio.Checked += OnSmsProviderChanged;
        SmsOvhAccount.Children.Add(SmsOvhRadio);
        SmsOvhAccount.Children.Add(OvhSyncText);
        AddButton(SmsOvhAccount, OvhSyncAddButton, OnOvhSyncAddClick);
        AddButton(SmsOvhAccount, OvhSyncButton, OnOvhResyncClick);
        AddButton(SmsOvhAccount, OvhDisconnectButton, OnOvhDisconnectClick);

        var twilio = Frame(PanelOps, TwilioPanel);
        twilio.Children.Add(SmsTwilioFields);
        TwilioSidBox.TextChanged += OnTwilioChanged;
        SmsTwilioFields.Children.Add(TwilioSidBox);
        TwilioTokenInput.PasswordChanged += OnTwilioChanged;
        SmsTwilioFields.Children.Add(TwilioTokenInput);
        TwilioFromBox.TextChanged += OnTwilioChanged;
        SmsTwilioFields.Children.Add(TwilioFromBox);
        SmsTwilioFields.Children.Add(TwilioTokenHint);
        SmsTwilioRadio.GroupName = "SmsProvider";
        SmsTwilioRadio.Checked += OnSmsProviderChanged;
        twilio.Children.Add(SmsTwilioRadio);

        SmsNoneRadio.GroupName = "SmsProvider";
        SmsNoneRadio.Checked += OnSmsProviderChanged;
        PanelOps.Children.Add(SmsNoneRadio);
    }

    private void BuildAccountsPage(Panel pages)
    {
        pages.Children.Add(Panel1);
        Panel1.Children.Add(NoAccountPanel);
        // NoAccountPanel and AccountsPanel are both children of Panel1. Each offers its own way to
        // create an account.
        AddButton(NoAccountPanel, NoAccountOvhButton, OnOvhConnectClick);
        AddButton(NoAccountPanel, new Button(), OnAddManualClick);
        AddButton(NoAccountPanel, new Button(), OnImportClick);

        Panel1.Children.Add(AccountsPanel);
        AddButton(AccountsPanel, AddAccountButton, OnAddAccountClick);
        AccountBox.SelectionChanged += OnAccountChanged;
        AccountsPanel.Children.Add(AccountBox);
        AddButton(AccountsPanel, MakeMainButton, OnMakeMainClick);
        AccountsPanel.Children.Add(ImportBannerText);

        var tabs = Add(AccountsPanel, new StackPanel { Orientation = Orientation.Horizontal });
        // The four tabs have no GroupName, so they are grouped by their shared parent, the local
        // horizontal panel. Only Checked is wired, so each tab switch raises OnAccountTabChecked
        // once, for the tab being entered.
        foreach (var tab in new[] { AccountTab0, AccountTab1, AccountTab2, AccountTab3 })
        {
            tab.Checked += OnAccountTabChecked;
            tabs.Children.Add(tab);
        }

        AccountsPanel.Children.Add(MainAccountPanel);
        MainAccountPanel.Children.Add(MainPageConnexion);
        MainPageConnexion.Children.Add(UserBox);
        MainPageConnexion.Children.Add(PasswordInput);
        MainPageConnexion.Children.Add(PasswordHint);
        MainPageConnexion.Children.Add(ServerBox);
        MainPageConnexion.Children.Add(PortBox);
        MainPageConnexion.Children.Add(TransportBox);
        MainPageConnexion.Children.Add(DisplayNameBox);
        MainPageConnexion.Children.Add(SpokenNameBox);
        MainPageConnexion.Children.Add(PresentedNumberBox);
        MainPageConnexion.Children.Add(AuthUserBox);
        MainPageConnexion.Children.Add(ProxyBox);
        MainPageConnexion.Children.Add(SrtpBox);

        MainAccountPanel.Children.Add(MainPageHoraires);
        // This pattern of a lock frame holding an info button next to the real panel is repeated
        // for the schedule, voicemail, lines, recording, AI, noise and SMS sections.
        AddButton(Frame(MainPageHoraires, ScheduleLock), new Button(), OnProInfoClick);
        MainPageHoraires.Children.Add(SchedulePanel);
        AddToggle(SchedulePanel, ScheduleBox, OnScheduleToggled);
        SchedulePanel.Children.Add(ScheduleFields);
        var days = Add(ScheduleFields, new WrapPanel());
        // The order of this array is the display order of the day boxes. Day0 to Day6 get no
        // handlers here.
        foreach (var day in new[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 })
        {
            days.Children.Add(day);
        }
        ScheduleFields.Children.Add(ScheduleStartBox);
        ScheduleFields.Children.Add(ScheduleEndBox);
        AddToggle(ScheduleFields, BreakBox, OnBreakToggled);
        ScheduleFields.Children.Add(BreakStartBox);
        ScheduleFields.Children.Add(BreakEndBox);
        ScheduleFields.Children.Add(ScheduleActionBox);
        // The offline hint is a frame whose only content is its text block.
        Frame(MainPageHoraires, MainOfflineHint).Children.Add(MainOfflineHintText);
        MainPageHoraires.Children.Add(MainOvhClosedPanel);
        AddToggle(MainOvhClosedPanel, MainOvhControlBox, OnMainOvhControlChanged);
        MainOvhClosedPanel.Children.Add(MainOvhControlFields);

        MainAccountPanel.Children.Add(MainPageRepondeur);
        MainPageRepondeur.Children.Add(ForwardNumberBox);
        AddButton(Frame(MainPageRepondeur, VoicemailLock), new Button(), OnProInfoClick);
        MainPageRepondeur.Children.Add(VoicemailPanel);
        AddToggle(VoicemailPanel, VoicemailBox, OnVoicemailToggled);
        VoicemailPanel.Children.Add(VoicemailFields);
        VoicemailFields.Children.Add(VoicemailDelayBox);
        VoicemailFields.Children.Add(VoicemailDndBox);

        MainAccountPanel.Children.Add(MainPageMessages);
        MainPageMessages.Children.Add(MainMessages);

        AccountsPanel.Children.Add(ExtraAccountPanel);
        // The lines lock frame is placed above LineEditor, with the editor as its sibling.
        AddButton(Frame(ExtraAccountPanel, LinesLock), new Button(), OnProInfoClick);
        ExtraAccountPanel.Children.Add(LineEditor);

        AccountsPanel.Children.Add(AccountFooter);
        AddButton(AccountFooter, DeleteAccountButton, OnDeleteAccountClick);
        AccountFooter.Children.Add(AccountHint);
    }

    private void BuildCallsPage(Panel pages)
    {
        pages.Children.Add(Panel2);
        Panel2.Children.Add(PlusBox);
        Panel2.Children.Add(DtmfBox);
        Panel2.Children.Add(CallerMessagesBox);
        Panel2.Children.Add(DeclineBox);

        // The recording lock holds both the info button and RecordLockText. RecordPanel stays a
        // sibling of the lock, not a child of it.
        var recordLock = Frame(Panel2, RecordLock);
        AddButton(recordLock, new Button(), OnProInfoClick);
        recordLock.Children.Add(RecordLockText);
        Panel2.Children.Add(RecordPanel);
        RecordPanel.Children.Add(RecordAllBox);
        RecordPanel.Children.Add(RecordFolderBox);
        AddButton(RecordPanel, new Button(), OnBrowseRecordFolderClick);
        AddButton(RecordPanel, new Button(), OnOpenRecordFolderClick);
        RecordPanel.Children.Add(VoicemailFolderBox);
        AddButton(RecordPanel, new Button(), OnBrowseVoicemailFolderClick);
        AddButton(RecordPanel, new Button(), OnOpenVoicemailFolderClick);

        var aiLock = Frame(Panel2, AiLock);
        AddButton(aiLock, new Button(), OnProInfoClick);
        aiLock.Children.Add(AiLockText);
        Panel2.Children.Add(AiPanel);
        // Transcription and summary share OnAiToggled, and each fires on both check and uncheck.
        // AiIdleBox is added without any handler.
        AddToggle(AiPanel, AiTranscriptionBox, OnAiToggled);
        AddToggle(AiPanel, AiSummaryBox, OnAiToggled);
        AiPanel.Children.Add(AiIdleBox);
        AiPanel.Children.Add(AiRetentionBox);
        var aiStatus = Frame(AiPanel, AiStatusCard);
        aiStatus.Children.Add(AiSpeechStatus);
        AddButton(aiStatus, AiModelButton, OnAiModelClick);
        aiStatus.Children.Add(AiModelStatus);
        aiStatus.Children.Add(AiModelProgress);
    }

    private void BuildAudioPage(Panel pages)
    {
        pages.Children.Add(Panel3);
        Panel3.Children.Add(InputBox);
        Panel3.Children.Add(OutputBox);
        AddButton(Panel3, MicTestButton, OnTestMicClick);
        Panel3.Children.Add(MicLevelBar);
        AddButton(Panel3, SpeakerTestButton, OnTestSpeakerClick);
        Panel3.Children.Add(VolumeText);
        // ValueChanged fires for every intermediate value while the slider is dragged, not only
        // when it is released.
        VolumeSlider.ValueChanged += OnVolumeSliderChanged;
        Panel3.Children.Add(VolumeSlider);
        AddButton(Panel3, new Button(), OnTestRingtoneClick);
        Panel3.Children.Add(AudioTestText);
        Panel3.Children.Add(AiSpeedBox);
        Panel3.Children.Add(AiPauseBox);
        AddButton(Panel3, AiVoiceTestButton, OnTestAiVoiceClick);
        Panel3.Children.Add(AiVoiceStatus);
        AddButton(Frame(Panel3, NoiseLock), new Button(), OnProInfoClick);
        Panel3.Children.Add(NoisePanel);
        NoisePanel.Children.Add(NoiseBox);
        NoisePanel.Children.Add(NoiseHint);
    }

    private void BuildDataPage(Panel pages)
    {
        pages.Children.Add(Panel5);
        Panel5.Children.Add(VerboseBox);
        AddButton(Panel5, new Button(), OnClearHistoryClick);
        AddButton(Panel5, new Button(), OnClearLogsClick);
        Panel5.Children.Add(DataInfoText);
    }

    private void BuildLicencePage(Panel pages)
    {
        pages.Children.Add(Panel6);
        Panel6.Children.Add(LicencePlanText);
        Panel6.Children.Add(LicenceStatusText);
        Panel6.Children.Add(LicenceDetailText);
        Panel6.Children.Add(LicenceServerText);

        Panel6.Children.Add(ActivatePanel);
        ActivatePanel.Children.Add(EmailStep);
        AddButton(EmailStep, SendCodeButton, OnSendCodeClick);
        EmailStep.Children.Add(LicenceEmailBox);
        ActivatePanel.Children.Add(CodeStep);
        CodeStep.Children.Add(CodeSentText);
        AddButton(CodeStep, VerifyCodeButton, OnVerifyCodeClick);
        CodeStep.Children.Add(LicenceCodeBox);
        // The resend button in the code step reuses OnSendCodeClick, so a resend follows the same
        // path as the first send from the email step.
        AddButton(CodeStep, new Button(), OnSendCodeClick);
        AddButton(CodeStep, new Button(), OnChangeEmailClick);
        ActivatePanel.Children.Add(KeyPanel);
        AddButton(KeyPanel, ActivateButton, OnActivateLicenceClick);
        KeyPanel.Children.Add(LicenceKeyBox);
        ActivatePanel.Children.Add(LicenceMessageText);

        Panel6.Children.Add(TrialPanel);
        AddButton(TrialPanel, new Button(), OnProInfoClick);
        Panel6.Children.Add(ReleasePanel);
        AddButton(ReleasePanel, new Button(), OnManageOnlineClick);
        AddButton(ReleasePanel, ReleaseButton, OnReleaseClick);
        Panel6.Children.Add(ProInfoPanel);
        AddButton(ProInfoPanel, new Button(), OnProInfoClick);
    }

    private void BuildSmsPage(Panel pages)
    {
        pages.Children.Add(Panel7);
        AddButton(Frame(Panel7, SmsLock), new Button(), OnProInfoClick);
        Panel7.Children.Add(SmsPanel);

        SmsPanel.Children.Add(SmsProviderNotice);
        // The docked button must be added before SmsProviderText. A DockPanel gives its remaining
        // space to its last child, so reversing the order would make the text stop filling the
        // row.
        var operatorsButton = AddButton(SmsProviderNotice, new Button(), OnOpenOperatorsClick);
        DockPanel.SetDock(operatorsButton, Dock.Right);
        SmsProviderNotice.Children.Add(SmsProviderText);

        // Checking the SMS box reuses the provider-change handler, while unchecking goes to a
        // separate handler. The two directions are deliberately asymmetric, so do not fold them
        // into AddToggle.
        SmsActiveBox.Checked += OnSmsProviderChanged;
        SmsActiveBox.Unchecked += OnSmsActiveUnchecked;
        SmsPanel.Children.Add(SmsActiveBox);

        SmsPanel.Children.Add(SmsActiveContent);
        SmsActiveContent.Children.Add(SmsRulesSection);
        SmsRulesSection.Children.Add(SmsLineRow);
        SmsLineBox.SelectionChanged += OnSmsLineChanged;
        SmsLineRow.Children.Add(SmsLineBox);
        SmsRulesSection.Children.Add(MainSmsEditor);
        SmsRulesSection.Children.Add(SmsStartBox);
        SmsRulesSection.Children.Add(SmsEndBox);
        SmsRulesSection.Children.Add(SmsMaxBox);
        SmsRulesSection.Children.Add(SmsInternationalBox);
        AddButton(SmsActiveContent, new Button(), OnSmsTestClick);
        SmsActiveContent.Children.Add(SmsTestBox);
        SmsActiveContent.Children.Add(SmsTestStatus);
    }

    /// <summary>
    /// Adds the element and returns it with its own type, so a new container can be created,
    /// attached and filled in one expression.
    /// </summary>
    private static T Add<T>(Panel parent, T element) where T : UIElement
    {
        parent.Children.Add(element);
        return element;
    }

    /// <summary>
    /// Wraps a new StackPanel in the border, adds the border to the parent and returns the inner
    /// panel. Callers add their content there, so the border and its content are shown or hidden as
    /// a unit. Reusing a border would replace its child and then fail on the second parenting.
    /// </summary>
    private static StackPanel Frame(Panel parent, Border border)
    {
        var content = new StackPanel();
        border.Child = content;
        parent.Children.Add(border);
        return content;
    }

    /// <summary>
    /// The handler is attached before the button is parented. Passing a button that already has a
    /// parent still subscribes the handler, then throws when the button is added. Returns the
    /// button so callers can set attached properties on it, such as its dock side.
    /// </summary>
    private static Button AddButton(Panel parent, Button button, RoutedEventHandler handler)
    {
        button.Click += handler;
        parent.Children.Add(button);
        return button;
    }

    /// <summary>
    /// The same handler receives both Checked and Unchecked, so it has to read IsChecked to know
    /// the new state. Indeterminate is not subscribed, so a three-state toggle landing on null
    /// raises nothing.
    /// </summary>
    private static void AddToggle(Panel parent, ToggleButton box, RoutedEventHandler handler)
    {
        box.Checked += handler;
        box.Unchecked += handler;
        parent.Children.Add(box);
    }
}
