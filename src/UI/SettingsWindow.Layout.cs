/*
 * Builds the whole settings window in code. Each field creates one control with its caption, list
 * items or hint text. InitializeComponent lays out a two-column grid with the category list on the
 * left, and on the right a body with a save footer and a scroll viewer. The Build methods then
 * fill one vertical StackPanel inside that scroll viewer with every page's controls, so all pages
 * exist at once. Four static helpers attach elements to parents and hook up Click or
 * Checked/Unchecked handlers. The field initializers run before InitializeComponent, so every
 * control already exists when the Build methods run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TelephoneSip.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The category names are not in the order in which InitializeComponent stacks the pages: SMS
    /// is fifth here but its page is added last, and Licence, Audio and Données are also shifted.
    /// </summary>
    internal ListBox CategoryList = new() { Items = { "Général", "Opérateurs", "Comptes SIP", "Appels", "SMS", "Licence", "Audio", "Raccourcis", "Données" } };
    /// <summary>
    /// Its content becomes the single StackPanel that holds every page.
    /// </summary>
    internal ScrollViewer ContentScroll = new();

    /// <summary>
    /// Controls whose Tag is set carry their hint text there; a PasswordBox shows no Tag hint, so
    /// those get a separate TextBlock label.
    /// </summary>
    internal StackPanel GeneralPage = new();
    internal CheckBox StartupBox = new() { Content = "Démarrer avec Windows" };
    internal CheckBox MenuCompactBox = new() { Content = "Menu latéral compact (icônes seules)" };
    /// <summary>
    /// Starts empty; BuildGeneralPage places StartupLineBox inside it.
    /// </summary>
    internal StackPanel StartupLinePanel = new();
    /// <summary>
    /// Has no items at construction, so its SelectionChanged handler only fires once items are
    /// filled in and one is selected.
    /// </summary>
    internal ComboBox StartupLineBox = new();
    internal StackPanel AutoUpdatePanel = new();
    internal CheckBox AutoUpdateBox = new() { Content = "Installer les mises à jour automatiquement" };
    internal CheckBox CompanyLogosBox = new() { Content = "Afficher le logo des entreprises (lu sur leur site web)" };
    internal CheckBox AddressSuggestionsBox = new() { Content = "Suggérer les adresses pendant la saisie" };
    internal CheckBox NotifyPopupBox = new() { Content = "Notifications dans une fenêtre de l'application" };
    internal CheckBox NotifyWindowsBox = new() { Content = "Notifications de Windows" };
    internal CheckBox TimeTrackingBox = new() { Content = "Suivi du temps passé par dossier (facturation)" };
    /// <summary>
    /// Frame sets this Border's Child to a new StackPanel, and the Google and Microsoft controls go
    /// into that StackPanel, not into the Border directly.
    /// </summary>
    internal Border GoogleFrame = new();
    /// <summary>
    /// Holds only a "Fonction Pro" button and sits next to ContactsSyncPanel inside the same frame.
    /// </summary>
    internal Border ContactsSyncLock = new();
    internal StackPanel ContactsSyncPanel = new();
    internal Button GoogleContactsButton = new() { Content = "Connecter Google" };
    internal Button GoogleSyncButton = new() { Content = "Synchroniser maintenant" };
    internal TextBlock GoogleContactsStatus = new();
    internal Border GoogleCalendarRow = new();
    internal Button GoogleCalendarButton = new() { Content = "Autoriser l'agenda Google" };
    internal TextBlock GoogleCalendarStatus = new();
    internal Button MicrosoftContactsButton = new() { Content = "Connecter Microsoft" };
    internal Button MicrosoftSyncButton = new() { Content = "Synchroniser maintenant" };
    internal TextBlock MicrosoftContactsStatus = new();
    internal Border MicrosoftCalendarRow = new();
    internal Button MicrosoftCalendarButton = new() { Content = "Autoriser l'agenda Microsoft" };
    internal TextBlock MicrosoftCalendarStatus = new();
    /// <summary>
    /// Holds FocusBox and FocusPanel, which holds the options it governs.
    /// </summary>
    internal Border FocusFrame = new();
    internal CheckBox FocusBox = new() { Content = "Mode focus : pendant une réunion de l'agenda, les appels ne dérangent pas" };
    internal StackPanel FocusPanel = new();
    /// <summary>
    /// These two radios have no GroupName, so WPF groups them by their parent FocusPanel. They are
    /// the only radios in that panel, so checking one unchecks the other.
    /// </summary>
    internal RadioButton FocusDndRadio = new() { Content = "Passer en « Ne pas déranger »" };
    internal RadioButton FocusForwardRadio = new() { Content = "Renvoyer les appels vers le numéro de renvoi" };
    internal CheckBox FocusGoogleBox = new() { Content = "Agenda Google" };
    internal CheckBox FocusMicrosoftBox = new() { Content = "Agenda Microsoft" };
    internal TextBlock FocusCalendarHint = new();
    /// <summary>
    /// Starts empty; it is added to FocusPanel after the calendar hint.
    /// </summary>
    internal WrapPanel FocusLinesPanel = new();
    /// <summary>
    /// The hint asks for comma-separated numbers.
    /// </summary>
    internal TextBox FocusPriorityBox = new() { Tag = "Numéros prioritaires, qui sonnent quand même (séparés par des virgules)" };

    internal StackPanel OperatorsPage = new();
    internal StackPanel SmsOvhFields = new();
    internal TextBlock SmsOvhStatus = new();
    internal Button SmsOvhConnectButton = new() { Content = "Connecter mon compte OVHcloud" };
    internal StackPanel SmsOvhAccount = new();
    internal ComboBox SmsOvhServiceBox = new();
    internal TextBlock SmsOvhCredits = new();
    internal TextBox SmsOvhSenderBox = new() { Tag = "Expéditeur des SMS (facultatif)" };
    internal RadioButton SmsOvhRadio = new() { Content = "Envoyer les SMS par OVHcloud" };
    internal TextBlock OvhSyncText = new();
    /// <summary>
    /// The only control here created collapsed; nothing in this layout makes it visible.
    /// </summary>
    internal Button OvhSyncAddButton = new() { Content = "Ajouter les lignes manquantes", Visibility = Visibility.Collapsed };
    internal Button OvhSyncButton = new() { Content = "Relire mon compte OVHcloud" };
    internal Button OvhDisconnectButton = new() { Content = "Déconnecter OVHcloud" };
    /// <summary>
    /// Built through Frame, so its Child is a StackPanel holding SmsTwilioFields and then
    /// SmsTwilioRadio.
    /// </summary>
    internal Border TwilioPanel = new();
    internal StackPanel SmsTwilioFields = new();
    internal TextBox TwilioSidBox = new() { Tag = "Account SID Twilio" };
    /// <summary>
    /// BuildOperatorsPage gives it a TextBlock label placed just above it.
    /// </summary>
    internal PasswordBox TwilioTokenInput = new();
    internal TextBox TwilioFromBox = new() { Tag = "Numéro d'envoi Twilio (+33…)" };
    /// <summary>
    /// A fixed text, placed after the send number box.
    /// </summary>
    internal TextBlock TwilioTokenHint = new() { Text = "Auth Token enregistré : laissez vide pour le conserver." };
    internal RadioButton SmsTwilioRadio = new() { Content = "Envoyer les SMS par Twilio" };
    internal RadioButton SmsNoneRadio = new() { Content = "Pas d'envoi de SMS" };

    internal StackPanel AccountsPage = new();
    internal StackPanel NoAccountPanel = new();
    internal Button NoAccountOvhButton = new() { Content = "Ajouter une ligne OVH" };
    internal StackPanel AccountsPanel = new();
    internal Button AddAccountButton = new() { Content = "Ajouter une ligne SIP" };
    internal ComboBox AccountBox = new();
    internal Button MakeMainButton = new() { Content = "Définir comme principale" };
    internal TextBlock ImportBannerText = new();
    /// <summary>
    /// The four tab radios have no GroupName and share one horizontal StackPanel, so WPF keeps at
    /// most one of them checked. Their order matches the four pages in MainAccountPanel:
    /// connection, schedule, forwarding and voicemail, messages.
    /// </summary>
    internal RadioButton AccountTab0 = new() { Content = "Configuration" };
    internal RadioButton AccountTab1 = new() { Content = "Horaires" };
    internal RadioButton AccountTab2 = new() { Content = "Renvoi et répondeur" };
    internal RadioButton AccountTab3 = new() { Content = "Messages" };
    internal StackPanel MainAccountPanel = new();
    internal StackPanel MainPageConnexion = new();
    internal TextBox UserBox = new() { Tag = "Identifiant SIP (numéro)" };
    /// <summary>
    /// A TextBlock label is placed above it, and PasswordHint below it.
    /// </summary>
    internal PasswordBox PasswordInput = new();
    internal TextBlock PasswordHint = new() { Text = "Mot de passe enregistré : laissez vide pour le conserver." };
    internal TextBox ServerBox = new() { Tag = "Serveur SIP (sip.operateur.fr)" };
    internal TextBox PortBox = new() { Tag = "Port (5060)" };
    /// <summary>
    /// Index 0 is UDP, 1 TCP, 2 TLS.
    /// </summary>
    internal ComboBox TransportBox = new() { Items = { "UDP", "TCP", "TLS" } };
    internal TextBox DisplayNameBox = new() { Tag = "Nom affiché, annoncé dans le message d'accueil" };
    internal TextBox SpokenNameBox = new() { Tag = "Nom prononcé par la voix (facultatif)" };
    internal TextBox PresentedNumberBox = new() { Tag = "Numéro présenté (facultatif, +33…)" };
    internal TextBox AuthUserBox = new() { Tag = "Identifiant d'authentification (facultatif)" };
    internal TextBox ProxyBox = new() { Tag = "Proxy sortant (facultatif)" };
    internal CheckBox SrtpBox = new() { Content = "Chiffrer le son (SRTP)" };
    internal StackPanel MainPageHoraires = new();
    internal Border ScheduleLock = new();
    internal StackPanel SchedulePanel = new();
    internal CheckBox ScheduleBox = new() { Content = "Appliquer des horaires d'ouverture" };
    internal StackPanel ScheduleFields = new();
    /// <summary>
    /// Day0 to Day6 run from Monday (Lun) to Sunday (Dim). In .NET's DayOfWeek, 0 is Sunday, so
    /// index 0 here is not DayOfWeek 0.
    /// </summary>
    internal CheckBox Day0 = new() { Content = "Lun" };
    internal CheckBox Day1 = new() { Content = "Mar" };
    internal CheckBox Day2 = new() { Content = "Mer" };
    internal CheckBox Day3 = new() { Content = "Jeu" };
    internal CheckBox Day4 = new() { Content = "Ven" };
    internal CheckBox Day5 = new() { Content = "Sam" };
    internal CheckBox Day6 = new() { Content = "Dim" };
    internal TextBox ScheduleStartBox = new() { Tag = "Ouverture (09:00)" };
    internal TextBox ScheduleEndBox = new() { Tag = "Fermeture (18:00)" };
    /// <summary>
    /// Its toggle handler fires on check and uncheck. BreakStartBox and BreakEndBox stay direct
    /// siblings in ScheduleFields and are not wrapped in a panel of their own.
    /// </summary>
    internal CheckBox BreakBox = new() { Content = "Pause" };
    internal TextBox BreakStartBox = new() { Tag = "Début de la pause (12:30)" };
    internal TextBox BreakEndBox = new() { Tag = "Fin de la pause (14:00)" };
    /// <summary>
    /// Index 0 is closed, index 1 is forwarding to the forward number.
    /// </summary>
    internal ComboBox ScheduleActionBox = new() { Items = { "Fermé", "Renvoi vers le numéro de renvoi" } };
    internal Border MainOfflineHint = new();
    internal TextBlock MainOfflineHintText = new();
    /// <summary>
    /// Holds MainOvhControlBox and then MainOvhControlFields, which starts empty.
    /// </summary>
    internal StackPanel MainOvhClosedPanel = new();
    internal CheckBox MainOvhControlBox = new() { Content = "Laisser l'application régler les renvois et le répondeur chez OVH" };
    internal StackPanel MainOvhControlFields = new();
    internal StackPanel MainPageRepondeur = new();
    internal TextBox ForwardNumberBox = new() { Tag = "Numéro de renvoi" };
    internal Border VoicemailLock = new();
    internal StackPanel VoicemailPanel = new();
    internal CheckBox VoicemailBox = new() { Content = "Activer le répondeur" };
    internal StackPanel VoicemailFields = new();
    internal TextBox VoicemailDelayBox = new() { Tag = "Délai avant le répondeur (secondes)" };
    internal CheckBox VoicemailDndBox = new() { Content = "Répondeur immédiat en mode « Ne pas déranger »" };
    internal StackPanel MainPageMessages = new();
    internal MessagesEditor MainMessages = new();
    /// <summary>
    /// A sibling of MainAccountPanel in AccountsPanel, and it holds the lock frame and LineEditor.
    /// </summary>
    internal StackPanel ExtraAccountPanel = new();
    internal Border LinesLock = new();
    /// <summary>
    /// The field has the same name as its type, which C# accepts. Inside this class, the name
    /// LineEditor on its own refers to this field.
    /// </summary>
    internal LineEditor LineEditor = new();
    internal StackPanel AccountFooter = new();
    internal Button DeleteAccountButton = new() { Content = "Supprimer cette ligne" };
    internal TextBlock AccountHint = new() { Text = "Les changements s'appliquent quand vous cliquez sur Enregistrer." };

    internal StackPanel CallsPage = new();
    /// <summary>
    /// Index 0 dials international numbers with 00 (+33 gives 0033), index 1 keeps the +.
    /// </summary>
    internal ComboBox PlusBox = new() { Items = { "Numéros internationaux composés en 00 (+33 devient 0033)", "Numéros internationaux composés avec le +" } };
    /// <summary>
    /// Index 0 sends keys as RTP events (RFC 2833), 1 as SIP INFO, 2 as audio tones.
    /// </summary>
    internal ComboBox DtmfBox = new() { Items = { "Touches envoyées en RTP (RFC 2833)", "Touches envoyées en SIP INFO", "Touches envoyées dans le son" } };
    internal CheckBox CallerMessagesBox = new() { Content = "Messages à l'appelant pendant l'attente et le transfert" };
    internal CheckBox DeclineBox = new() { Content = "Refuser un appel le signale comme refusé (sinon : occupé)" };
    internal Border RecordLock = new();
    internal TextBlock RecordLockText = new();
    internal StackPanel RecordPanel = new();
    internal CheckBox RecordAllBox = new() { Content = "Enregistrer tous les appels" };
    internal TextBox RecordFolderBox = new() { Tag = "Dossier des enregistrements (dossier par défaut si vide)" };
    internal TextBox VoicemailFolderBox = new() { Tag = "Dossier des messages du répondeur (dossier par défaut si vide)" };
    internal Border AiLock = new();
    internal TextBlock AiLockText = new();
    internal StackPanel AiPanel = new();
    internal CheckBox AiTranscriptionBox = new() { Content = "Transcrire les appels enregistrés" };
    internal CheckBox AiSummaryBox = new() { Content = "Résumer les appels transcrits" };
    internal CheckBox AiIdleBox = new() { Content = "Seulement quand aucun appel n'est en cours" };
    /// <summary>
    /// Four choices by index: 0 is 30 days, 1 is 90 days, 2 is one year, 3 is no limit.
    /// </summary>
    internal ComboBox AiRetentionBox = new() { Items = { "Garder les transcriptions 30 jours", "Garder les transcriptions 90 jours", "Garder les transcriptions 1 an", "Garder les transcriptions sans limite" } };
    internal Border AiStatusCard = new();
    internal TextBlock AiSpeechStatus = new();
    internal Button AiModelButton = new() { Content = "Télécharger le modèle de résumé" };
    internal TextBlock AiModelStatus = new();
    internal ProgressBar AiModelProgress = new();

    internal StackPanel AudioPage = new();
    internal ComboBox InputBox = new();
    internal ComboBox OutputBox = new();
    internal Button MicTestButton = new() { Content = "Tester le micro" };
    internal ProgressBar MicLevelBar = new();
    internal Button SpeakerTestButton = new() { Content = "Tester le haut-parleur" };
    internal TextBlock VolumeText = new();
    /// <summary>
    /// Only Maximum is set, so the range runs from the default Minimum of 0 up to 100.
    /// </summary>
    internal Slider VolumeSlider = new() { Maximum = 100 };
    internal TextBlock AudioTestText = new();
    /// <summary>
    /// Three choices each, ordered slow/short to fast/long, with index 1 as the middle.
    /// </summary>
    internal ComboBox AiSpeedBox = new() { Items = { "Voix lente", "Voix normale", "Voix rapide" } };
    internal ComboBox AiPauseBox = new() { Items = { "Pauses courtes", "Pauses normales", "Pauses longues" } };
    internal Button AiVoiceTestButton = new() { Content = "Écouter la voix d'accueil" };
    internal TextBlock AiVoiceStatus = new();
    internal Border NoiseLock = new();
    internal StackPanel NoisePanel = new();
    internal CheckBox NoiseBox = new() { Content = "Filtre anti-bruit du micro" };
    internal TextBlock NoiseHint = new() { Text = "Atténue les bruits de fond captés par le micro pendant les appels." };

    internal StackPanel ShortcutsPage = new();
    internal CheckBox ShortcutsBox = new() { Content = "Raccourcis clavier globaux (Ctrl+Maj), actifs dans les autres applications" };

    internal StackPanel DataPage = new();
    internal CheckBox VerboseBox = new() { Content = "Journal SIP détaillé (diagnostic)" };
    internal TextBlock DataInfoText = new();

    internal StackPanel LicencePage = new();
    internal TextBlock LicencePlanText = new();
    internal TextBlock LicenceStatusText = new();
    internal TextBlock LicenceDetailText = new();
    internal TextBlock LicenceServerText = new();
    /// <summary>
    /// Holds the three activation steps in order: EmailStep, CodeStep and KeyPanel, then
    /// LicenceMessageText below them.
    /// </summary>
    internal StackPanel ActivatePanel = new();
    internal StackPanel EmailStep = new();
    internal Button SendCodeButton = new() { Content = "Recevoir un code" };
    internal TextBox LicenceEmailBox = new() { Tag = "Adresse e-mail de l'achat" };
    internal StackPanel CodeStep = new();
    internal TextBlock CodeSentText = new();
    internal Button VerifyCodeButton = new() { Content = "Valider le code" };
    internal TextBox LicenceCodeBox = new() { Tag = "Code à 6 chiffres" };
    internal StackPanel KeyPanel = new();
    internal Button ActivateButton = new() { Content = "Activer la clé" };
    internal TextBox LicenceKeyBox = new() { Tag = "Clé de licence" };
    internal TextBlock LicenceMessageText = new();
    internal StackPanel TrialPanel = new();
    internal StackPanel ReleasePanel = new();
    internal Button ReleaseButton = new() { Content = "Libérer ce poste" };
    internal StackPanel ProInfoPanel = new();

    internal StackPanel SmsPage = new();
    internal Border SmsLock = new();
    internal StackPanel SmsPanel = new();
    /// <summary>
    /// A DockPanel. Its button docks right and SmsProviderText, added last, fills the rest.
    /// </summary>
    internal DockPanel SmsProviderNotice = new();
    internal TextBlock SmsProviderText = new();
    internal CheckBox SmsActiveBox = new() { Content = "Envoyer des SMS automatiques" };
    internal StackPanel SmsActiveContent = new();
    internal StackPanel SmsRulesSection = new();
    internal WrapPanel SmsLineRow = new();
    internal ComboBox SmsLineBox = new();
    internal SmsRulesEditor MainSmsEditor = new();
    internal TextBox SmsStartBox = new() { Tag = "Envoi à partir de (08:30)" };
    internal TextBox SmsEndBox = new() { Tag = "Envoi jusqu'à (20:00)" };
    internal TextBox SmsMaxBox = new() { Tag = "Heures entre deux SMS au même numéro" };
    internal CheckBox SmsInternationalBox = new() { Content = "Envoyer aussi vers les numéros étrangers" };
    internal TextBox SmsTestBox = new() { Tag = "Numéro pour le SMS d'essai" };
    internal TextBlock SmsTestStatus = new();

    /// <summary>
    /// Placed in the footer right after the Enregistrer button.
    /// </summary>
    internal TextBlock ErrorText = new();

    /// <summary>
    /// Column 0 is auto-sized to CategoryList and column 1 takes the rest. The footer is added to
    /// the DockPanel before ContentScroll, so the footer docks at the bottom and ContentScroll, as
    /// the last child, fills what is left. The order of the Build calls sets the top-to-bottom
    /// order of the pages in the shared StackPanel. The Shortcuts page is built inline because it
    /// holds a single checkbox. WPF lets an element have only one parent, so this must run once per
    /// window.
    /// </summary>
    public void InitializeComponent()
    {
        // The design size; SettingsWindow.Load then fits the height to the screen.
        Width = 960;
        Height = 900;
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
        AddButton(footer, new Button { Content = "Enregistrer" }, OnSaveClick);
        footer.Children.Add(ErrorText);

        var pages = new StackPanel();
        ContentScroll.Content = pages;
        body.Children.Add(ContentScroll);

        BuildGeneralPage(pages);
        BuildOperatorsPage(pages);
        BuildAccountsPage(pages);
        BuildCallsPage(pages);
        BuildAudioPage(pages);
        pages.Children.Add(ShortcutsPage);
        ShortcutsPage.Children.Add(ShortcutsBox);
        BuildDataPage(pages);
        BuildLicencePage(pages);
        BuildSmsPage(pages);

        Content = root;
    }

    /// <summary>
    /// Adds the general page: the startup and display checkboxes, then the contacts/calendar frame,
    /// then the focus-mode frame.
    /// </summary>
    private void BuildGeneralPage(Panel pages)
    {
        pages.Children.Add(GeneralPage);
        GeneralPage.Children.Add(StartupBox);
        GeneralPage.Children.Add(MenuCompactBox);
        // Add returns its element typed, so the chained call puts StartupLineBox inside
        // StartupLinePanel rather than in GeneralPage.
        Add(GeneralPage, StartupLinePanel).Children.Add(StartupLineBox);
        StartupLineBox.SelectionChanged += OnStartupLineChanged;
        Add(GeneralPage, AutoUpdatePanel).Children.Add(AutoUpdateBox);
        GeneralPage.Children.Add(CompanyLogosBox);
        GeneralPage.Children.Add(AddressSuggestionsBox);
        GeneralPage.Children.Add(NotifyPopupBox);
        GeneralPage.Children.Add(NotifyWindowsBox);
        GeneralPage.Children.Add(TimeTrackingBox);

        // google is the StackPanel inside GoogleFrame, so later children land inside the frame's
        // border.
        var google = Frame(GeneralPage, GoogleFrame);
        // The lock frame is nested inside the Google frame, and its only content is the Pro info
        // button.
        AddButton(Frame(google, ContactsSyncLock), new Button { Content = "Fonction Pro : en savoir plus" }, OnProInfoClick);
        google.Children.Add(ContactsSyncPanel);
        // The Google and Microsoft buttons are wired to the same two handlers, so the sender
        // argument is what tells them apart.
        AddButton(ContactsSyncPanel, GoogleContactsButton, OnContactsSyncClick);
        AddButton(ContactsSyncPanel, GoogleSyncButton, OnContactsSyncNowClick);
        ContactsSyncPanel.Children.Add(GoogleContactsStatus);
        // Each calendar row is its own bordered frame inside ContactsSyncPanel, placed right after
        // the matching account's status text.
        var googleCalendar = Frame(ContactsSyncPanel, GoogleCalendarRow);
        AddButton(googleCalendar, GoogleCalendarButton, OnCalendarGrantClick);
        googleCalendar.Children.Add(GoogleCalendarStatus);
        AddButton(ContactsSyncPanel, MicrosoftContactsButton, OnContactsSyncClick);
        AddButton(ContactsSyncPanel, MicrosoftSyncButton, OnContactsSyncNowClick);
        ContactsSyncPanel.Children.Add(MicrosoftContactsStatus);
        var microsoftCalendar = Frame(ContactsSyncPanel, MicrosoftCalendarRow);
        AddButton(microsoftCalendar, MicrosoftCalendarButton, OnCalendarGrantClick);
        microsoftCalendar.Children.Add(MicrosoftCalendarStatus);

        var focus = Frame(GeneralPage, FocusFrame);
        // AddToggle subscribes the handler to both Checked and Unchecked, so it runs on every
        // change of FocusBox.
        AddToggle(focus, FocusBox, OnFocusToggled);
        focus.Children.Add(FocusPanel);
        FocusPanel.Children.Add(FocusDndRadio);
        FocusPanel.Children.Add(FocusForwardRadio);
        // Both calendar checkboxes share one handler for check and uncheck.
        AddToggle(FocusPanel, FocusGoogleBox, OnFocusCalendarToggled);
        AddToggle(FocusPanel, FocusMicrosoftBox, OnFocusCalendarToggled);
        FocusPanel.Children.Add(FocusCalendarHint);
        FocusPanel.Children.Add(FocusLinesPanel);
        FocusPanel.Children.Add(FocusPriorityBox);
    }

    /// <summary>
    /// Adds the OVHcloud account block, the Twilio frame and the "no SMS" radio. The three radios
    /// together form one provider choice.
    /// </summary>
    private void BuildOperatorsPage(Panel pages)
    {
        pages.Children.Add(OperatorsPage);
        OperatorsPage.Children.Add(SmsOvhFields);
        SmsOvhFields.Children.Add(SmsOvhStatus);
        AddButton(SmsOvhFields, SmsOvhConnectButton, OnSmsOvhConnectClick);
        SmsOvhFields.Children.Add(SmsOvhAccount);
        // Subscribed before the box has any items, so nothing fires until items are filled in and
        // one is selected.
        SmsOvhServiceBox.SelectionChanged += OnOvhServiceChanged;
        SmsOvhAccount.Children.Add(SmsOvhServiceBox);
        SmsOvhAccount.Children.Add(SmsOvhCredits);
        SmsOvhAccount.Children.Add(SmsOvhSenderBox);
        // All three provider radios share this group name on purpose. They sit in different parent
        // panels (SmsOvhAccount, the Twilio frame and OperatorsPage), and without a shared GroupName
        // WPF would group them only by parent, so more than one could be checked at once.
        SmsOvhRadio.GroupName = "SmsProvider";
        SmsOvhRadio.Checked += OnSmsProviderChanged;
        SmsOvhAccount.Children.Add(SmsOvhRadio);
        SmsOvhAccount.Children.Add(OvhSyncText);
        AddButton(SmsOvhAccount, OvhSyncAddButton, OnOvhSyncAddClick);
        AddButton(SmsOvhAccount, OvhSyncButton, OnOvhResyncClick);
        AddButton(SmsOvhAccount, OvhDisconnectButton, OnOvhDisconnectClick);

        var twilio = Frame(OperatorsPage, TwilioPanel);
        twilio.Children.Add(SmsTwilioFields);
        // TextChanged and PasswordChanged use different delegate types. One method works for both
        // because TextChangedEventArgs derives from RoutedEventArgs, so a handler taking
        // RoutedEventArgs converts to either delegate.
        TwilioSidBox.TextChanged += OnTwilioChanged;
        SmsTwilioFields.Children.Add(TwilioSidBox);
        // A PasswordBox shows no Tag hint, so it gets a label of its own.
        Add(SmsTwilioFields, new TextBlock { Text = "Auth Token Twilio" });
        TwilioTokenInput.PasswordChanged += OnTwilioChanged;
        SmsTwilioFields.Children.Add(TwilioTokenInput);
        TwilioFromBox.TextChanged += OnTwilioChanged;
        SmsTwilioFields.Children.Add(TwilioFromBox);
        SmsTwilioFields.Children.Add(TwilioTokenHint);
        // Same group name as the OVH radio, even though this one lives in the Twilio frame.
        SmsTwilioRadio.GroupName = "SmsProvider";
        SmsTwilioRadio.Checked += OnSmsProviderChanged;
        twilio.Children.Add(SmsTwilioRadio);

        // Placed directly in OperatorsPage, outside both provider blocks, yet still in the same
        // SmsProvider group.
        SmsNoneRadio.GroupName = "SmsProvider";
        SmsNoneRadio.Checked += OnSmsProviderChanged;
        OperatorsPage.Children.Add(SmsNoneRadio);
    }

    /// <summary>
    /// Builds the no-account panel, then the account panel: selector, tab strip, the four
    /// main-account pages, the extra-line editor and a footer.
    /// </summary>
    private void BuildAccountsPage(Panel pages)
    {
        pages.Children.Add(AccountsPage);
        AccountsPage.Children.Add(NoAccountPanel);
        // NoAccountPanel and AccountsPanel are both children of AccountsPage. Each offers its own way to
        // create an account.
        AddButton(NoAccountPanel, NoAccountOvhButton, OnOvhConnectClick);
        // Created inline with no field, so these buttons can only be reached through their
        // handlers' sender.
        AddButton(NoAccountPanel, new Button { Content = "Ajouter une ligne SIP manuellement" }, OnAddManualClick);
        AddButton(NoAccountPanel, new Button { Content = "Importer un compte SIP (MicroSIP, Zoiper…)" }, OnImportClick);

        AccountsPage.Children.Add(AccountsPanel);
        AddButton(AccountsPanel, AddAccountButton, OnAddAccountClick);
        AccountBox.SelectionChanged += OnAccountChanged;
        AccountsPanel.Children.Add(AccountBox);
        AddButton(AccountsPanel, MakeMainButton, OnMakeMainClick);
        AccountsPanel.Children.Add(ImportBannerText);

        // The tab strip is an unnamed horizontal StackPanel; only its radios are kept as fields.
        var tabs = Add(AccountsPanel, new StackPanel { Orientation = Orientation.Horizontal });
        // Only Checked is wired to the tab radios, not Unchecked, so the handler runs once for the
        // newly selected tab.
        foreach (var tab in new[] { AccountTab0, AccountTab1, AccountTab2, AccountTab3 })
        {
            tab.Checked += OnAccountTabChecked;
            tabs.Children.Add(tab);
        }

        // All four page panels are children of MainAccountPanel at the same time, added in tab
        // order.
        AccountsPanel.Children.Add(MainAccountPanel);
        MainAccountPanel.Children.Add(MainPageConnexion);
        MainPageConnexion.Children.Add(UserBox);
        Add(MainPageConnexion, new TextBlock { Text = "Mot de passe SIP" });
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
        // The schedule lock frame sits inside MainPageHoraires, above SchedulePanel, and holds
        // only the Pro info button.
        AddButton(Frame(MainPageHoraires, ScheduleLock), new Button { Content = "Fonction Pro : en savoir plus" }, OnProInfoClick);
        MainPageHoraires.Children.Add(SchedulePanel);
        AddToggle(SchedulePanel, ScheduleBox, OnScheduleToggled);
        SchedulePanel.Children.Add(ScheduleFields);
        // The seven day checkboxes go into an unnamed WrapPanel, so they wrap onto more lines when
        // the page is narrow.
        var days = Add(ScheduleFields, new WrapPanel());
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
        // Frame returns the inner StackPanel, so the hint text ends up inside MainOfflineHint's
        // border.
        Frame(MainPageHoraires, MainOfflineHint).Children.Add(MainOfflineHintText);
        MainPageHoraires.Children.Add(MainOvhClosedPanel);
        AddToggle(MainOvhClosedPanel, MainOvhControlBox, OnMainOvhControlChanged);
        MainOvhClosedPanel.Children.Add(MainOvhControlFields);

        MainAccountPanel.Children.Add(MainPageRepondeur);
        MainPageRepondeur.Children.Add(ForwardNumberBox);
        // ForwardNumberBox is added before the voicemail lock, so it stays outside VoicemailPanel.
        AddButton(Frame(MainPageRepondeur, VoicemailLock), new Button { Content = "Fonction Pro : en savoir plus" }, OnProInfoClick);
        MainPageRepondeur.Children.Add(VoicemailPanel);
        AddToggle(VoicemailPanel, VoicemailBox, OnVoicemailToggled);
        VoicemailPanel.Children.Add(VoicemailFields);
        VoicemailFields.Children.Add(VoicemailDelayBox);
        VoicemailFields.Children.Add(VoicemailDndBox);

        MainAccountPanel.Children.Add(MainPageMessages);
        MainPageMessages.Children.Add(MainMessages);

        // A sibling of MainAccountPanel, holding its own lock frame and then LineEditor.
        AccountsPanel.Children.Add(ExtraAccountPanel);
        AddButton(Frame(ExtraAccountPanel, LinesLock), new Button { Content = "Fonction Pro : en savoir plus" }, OnProInfoClick);
        ExtraAccountPanel.Children.Add(LineEditor);

        // The footer comes after both account panels, so it sits below whichever one is shown.
        AccountsPanel.Children.Add(AccountFooter);
        AddButton(AccountFooter, DeleteAccountButton, OnDeleteAccountClick);
        AccountFooter.Children.Add(AccountHint);
    }

    /// <summary>
    /// Adds the dialing, DTMF and call options, then two lock-plus-panel pairs for recording and
    /// for AI.
    /// </summary>
    private void BuildCallsPage(Panel pages)
    {
        pages.Children.Add(CallsPage);
        CallsPage.Children.Add(PlusBox);
        CallsPage.Children.Add(DtmfBox);
        CallsPage.Children.Add(CallerMessagesBox);
        CallsPage.Children.Add(DeclineBox);

        // The lock frame holds the Pro button and RecordLockText. RecordPanel is a sibling added
        // after it, not its child.
        var recordLock = Frame(CallsPage, RecordLock);
        AddButton(recordLock, new Button { Content = "Fonction Pro : en savoir plus" }, OnProInfoClick);
        recordLock.Children.Add(RecordLockText);
        CallsPage.Children.Add(RecordPanel);
        RecordPanel.Children.Add(RecordAllBox);
        RecordPanel.Children.Add(RecordFolderBox);
        AddButton(RecordPanel, new Button { Content = "Choisir le dossier des enregistrements…" }, OnBrowseRecordFolderClick);
        AddButton(RecordPanel, new Button { Content = "Ouvrir le dossier des enregistrements" }, OnOpenRecordFolderClick);
        RecordPanel.Children.Add(VoicemailFolderBox);
        AddButton(RecordPanel, new Button { Content = "Choisir le dossier du répondeur…" }, OnBrowseVoicemailFolderClick);
        AddButton(RecordPanel, new Button { Content = "Ouvrir le dossier du répondeur" }, OnOpenVoicemailFolderClick);

        var aiLock = Frame(CallsPage, AiLock);
        AddButton(aiLock, new Button { Content = "Fonction Pro : en savoir plus" }, OnProInfoClick);
        aiLock.Children.Add(AiLockText);
        CallsPage.Children.Add(AiPanel);
        // Both AI toggles share OnAiToggled for check and uncheck. AiIdleBox is added without any
        // handler.
        AddToggle(AiPanel, AiTranscriptionBox, OnAiToggled);
        AddToggle(AiPanel, AiSummaryBox, OnAiToggled);
        AiPanel.Children.Add(AiIdleBox);
        AiPanel.Children.Add(AiRetentionBox);
        // The status card sits inside AiPanel and groups the speech status, the model download
        // button, its status text and a progress bar.
        var aiStatus = Frame(AiPanel, AiStatusCard);
        aiStatus.Children.Add(AiSpeechStatus);
        AddButton(aiStatus, AiModelButton, OnAiModelClick);
        aiStatus.Children.Add(AiModelStatus);
        aiStatus.Children.Add(AiModelProgress);
    }

    /// <summary>
    /// Adds the device pickers, the mic and speaker tests, the volume slider, the ringtone and
    /// voice tests, the voice options and the noise-filter lock and panel.
    /// </summary>
    private void BuildAudioPage(Panel pages)
    {
        pages.Children.Add(AudioPage);
        Add(AudioPage, new TextBlock { Text = "Micro" });
        AudioPage.Children.Add(InputBox);
        Add(AudioPage, new TextBlock { Text = "Haut-parleur" });
        AudioPage.Children.Add(OutputBox);
        AddButton(AudioPage, MicTestButton, OnTestMicClick);
        AudioPage.Children.Add(MicLevelBar);
        AddButton(AudioPage, SpeakerTestButton, OnTestSpeakerClick);
        Add(AudioPage, new TextBlock { Text = "Volume du haut-parleur" });
        AudioPage.Children.Add(VolumeText);
        // Wired before the slider joins the tree; the slider's value starts at the default 0.
        VolumeSlider.ValueChanged += OnVolumeSliderChanged;
        AudioPage.Children.Add(VolumeSlider);
        AddButton(AudioPage, new Button { Content = "Tester la sonnerie" }, OnTestRingtoneClick);
        AudioPage.Children.Add(AudioTestText);
        AudioPage.Children.Add(AiSpeedBox);
        AudioPage.Children.Add(AiPauseBox);
        AddButton(AudioPage, AiVoiceTestButton, OnTestAiVoiceClick);
        AudioPage.Children.Add(AiVoiceStatus);
        // The lock frame comes before NoisePanel and holds only the Pro info button.
        AddButton(Frame(AudioPage, NoiseLock), new Button { Content = "Fonction Pro : en savoir plus" }, OnProInfoClick);
        AudioPage.Children.Add(NoisePanel);
        NoisePanel.Children.Add(NoiseBox);
        NoisePanel.Children.Add(NoiseHint);
    }

    /// <summary>
    /// Both clear buttons are inline and reachable only through their handlers.
    /// </summary>
    private void BuildDataPage(Panel pages)
    {
        pages.Children.Add(DataPage);
        DataPage.Children.Add(VerboseBox);
        AddButton(DataPage, new Button { Content = "Effacer l'historique des appels" }, OnClearHistoryClick);
        AddButton(DataPage, new Button { Content = "Effacer les journaux" }, OnClearLogsClick);
        DataPage.Children.Add(DataInfoText);
    }

    /// <summary>
    /// Adds the status texts, the three-step activation panel, then the trial, release and Pro info
    /// panels, in that order.
    /// </summary>
    private void BuildLicencePage(Panel pages)
    {
        pages.Children.Add(LicencePage);
        LicencePage.Children.Add(LicencePlanText);
        LicencePage.Children.Add(LicenceStatusText);
        LicencePage.Children.Add(LicenceDetailText);
        LicencePage.Children.Add(LicenceServerText);

        LicencePage.Children.Add(ActivatePanel);
        ActivatePanel.Children.Add(EmailStep);
        AddButton(EmailStep, SendCodeButton, OnSendCodeClick);
        EmailStep.Children.Add(LicenceEmailBox);
        ActivatePanel.Children.Add(CodeStep);
        CodeStep.Children.Add(CodeSentText);
        AddButton(CodeStep, VerifyCodeButton, OnVerifyCodeClick);
        CodeStep.Children.Add(LicenceCodeBox);
        // "Renvoyer le code" uses the same handler as SendCodeButton in the email step.
        AddButton(CodeStep, new Button { Content = "Renvoyer le code" }, OnSendCodeClick);
        AddButton(CodeStep, new Button { Content = "Changer d'adresse e-mail" }, OnChangeEmailClick);
        ActivatePanel.Children.Add(KeyPanel);
        AddButton(KeyPanel, ActivateButton, OnActivateLicenceClick);
        KeyPanel.Children.Add(LicenceKeyBox);
        ActivatePanel.Children.Add(LicenceMessageText);

        LicencePage.Children.Add(TrialPanel);
        // The trial button opens the same Pro info handler as the lock buttons.
        AddButton(TrialPanel, new Button { Content = "Essai gratuit de 14 jours…" }, OnProInfoClick);
        LicencePage.Children.Add(ReleasePanel);
        AddButton(ReleasePanel, new Button { Content = "Gérer ma licence en ligne" }, OnManageOnlineClick);
        AddButton(ReleasePanel, ReleaseButton, OnReleaseClick);
        LicencePage.Children.Add(ProInfoPanel);
        AddButton(ProInfoPanel, new Button { Content = "Découvrir les fonctions Pro" }, OnProInfoClick);
    }

    /// <summary>
    /// Adds the SMS lock frame, then SmsPanel: the provider notice, the activation checkbox and the
    /// content it enables.
    /// </summary>
    private void BuildSmsPage(Panel pages)
    {
        pages.Children.Add(SmsPage);
        AddButton(Frame(SmsPage, SmsLock), new Button { Content = "Fonction Pro : en savoir plus" }, OnProInfoClick);
        SmsPage.Children.Add(SmsPanel);

        SmsPanel.Children.Add(SmsProviderNotice);
        // AddButton returns the button so it can be docked right. SmsProviderText, added next as
        // the last child, takes the remaining width.
        var operatorsButton = AddButton(SmsProviderNotice, new Button { Content = "Ouvrir la rubrique Opérateurs" }, OnOpenOperatorsClick);
        DockPanel.SetDock(operatorsButton, Dock.Right);
        SmsProviderNotice.Children.Add(SmsProviderText);

        // Wired by hand instead of through AddToggle: Checked shares the provider radios' handler
        // and Unchecked has a handler of its own.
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
        AddButton(SmsActiveContent, new Button { Content = "Envoyer un SMS d'essai" }, OnSmsTestClick);
        SmsActiveContent.Children.Add(SmsTestBox);
        SmsActiveContent.Children.Add(SmsTestStatus);
    }

    /// <summary>
    /// Returns the element with its own static type, so a caller can add the element and keep using
    /// it as a StackPanel or WrapPanel in one expression.
    /// </summary>
    private static T Add<T>(Panel parent, T element) where T : UIElement
    {
        parent.Children.Add(element);
        return element;
    }

    /// <summary>
    /// Creates a fresh StackPanel, makes it the border's only child, adds the border to parent and
    /// returns the StackPanel. Callers add content to the returned panel, not to the border.
    /// </summary>
    private static StackPanel Frame(Panel parent, Border border)
    {
        var content = new StackPanel();
        border.Child = content;
        parent.Children.Add(border);
        return content;
    }

    /// <summary>
    /// Returns the same button, so a caller can add it and then set attached properties such as
    /// DockPanel.Dock on it.
    /// </summary>
    private static Button AddButton(Panel parent, Button button, RoutedEventHandler handler)
    {
        button.Click += handler;
        parent.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Takes a ToggleButton so it accepts both CheckBox and RadioButton. The same handler runs for
    /// both the checked and the unchecked transition, and it returns nothing, unlike AddButton.
    /// </summary>
    private static void AddToggle(Panel parent, ToggleButton box, RoutedEventHandler handler)
    {
        box.Checked += handler;
        box.Unchecked += handler;
        parent.Children.Add(box);
    }
}
