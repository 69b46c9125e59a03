/*
 * Binds one line's message settings (a LineMessages) to a form of mode combo boxes, text boxes and
 * file boxes, and lets the user preview each message. Load turns the stored mode strings into
 * combo indexes and fills the boxes, then FillDefaults puts default text into empty boxes and
 * OnModeChanged shows only the fields the chosen modes use. Save maps the indexes back to mode
 * strings, keeps text only when it differs from its default, and checks that chosen files exist.
 * Configure and VoicemailEnabled set the shared flags _ovh, _pro and _voicemail that Save and
 * OnModeChanged read. Previews build audio on a worker task and play it on the UI thread through
 * one shared SoundPlayer, while hold music has its own MediaPlayer that the same button toggles.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using TelephoneSip.Audio;
using TelephoneSip.Configuration;

namespace TelephoneSip.UI;

/// <summary>
/// Éditeur des messages téléphoniques d'une ligne : répondeur (accueil,
/// fermeture, bienvenue, occupation, attente) et transfert.
/// </summary>
public partial class MessagesEditor : UserControl
{
    /// <summary>
    /// Annonce obligatoire en France quand le poste enregistre les appels :
    /// ajoutée à la fin du message de bienvenue, avant la sonnerie.
    /// </summary>
    public const string RecordingNotice =
        "Cet appel peut être enregistré. Vous pouvez vous y opposer en le signalant à votre interlocuteur.";

    /// <summary>
    /// Textes pré-remplis dans les cases : valeurs par défaut, personnalisables.
    /// </summary>
    public const string DefaultHoldText =
        "Nous vous remercions de votre appel. Afin de vous offrir le meilleur service, nous vous prions de bien vouloir patienter. Un conseiller va vous répondre dans quelques instants.";

    /// <summary>
    /// Used in three places: as the default-table entry for the transfer box, as the preview
    /// fallback when that box is empty, and as the value Custom compares against, so an unchanged
    /// box saves as null.
    /// </summary>
    public const string DefaultTransferText =
        "Nous vous remercions de votre patience. Votre appel est en cours de transfert vers un conseiller. Nous vous prions de bien vouloir rester en ligne, il va vous répondre dans quelques instants.";

    /// <summary>
    /// Default-table entry for the busy box, and the preview fallback when that box is empty.
    /// </summary>
    public const string DefaultBusyText =
        "Tous nos conseillers sont actuellement en ligne. Nous vous invitons à renouveler votre appel dans quelques instants. Nous vous remercions de votre compréhension.";

    /// <summary>
    /// OpenFileDialog filter, written as label|pattern pairs. The second pair accepts any file, so
    /// an existing file with any extension can be chosen; Save only checks that the path exists.
    /// </summary>
    private const string AudioFilter =
        "Fichiers audio (*.wav;*.mp3;*.m4a;*.wma;*.aac)|*.wav;*.mp3;*.m4a;*.wma;*.aac|Tous les fichiers (*.*)|*.*";

    // Lecture des messages (synthèse ou fichier converti en WAV).
    private System.Media.SoundPlayer? _player;

    // Écoute de la musique d'attente, telle quelle.
    private System.Windows.Media.MediaPlayer? _holdPlayer;

    /// <summary>
    /// Le répondeur est activé sur cette ligne : son message d'accueil est
    /// alors proposé.
    /// </summary>
    public bool VoicemailEnabled
    {
        // Re-runs OnModeChanged right away so the greeting header and mode box appear or
        // disappear. OnModeChanged does not read its event argument, so passing null! is harmless.
        set { _voicemail = value; OnModeChanged(this, null!); }
    }

    // Comptes OVH (répondeur et transfert) : choix « Chez OVH » proposés.
    private bool _ovh = true;

    // Plan Pro : sans lui, les champs des messages sont désactivés.
    private bool _pro = true;

    // Sans répondeur, le message d'accueil du répondeur est masqué.
    private bool _voicemail = true;

    // Nom de la ligne : « chez X » dans les cases par défaut. Changer de nom
    // remplit les textes non modifiés.
    private string _lineName = "";

    /// <summary>
    /// Items are added in the order of AiVoice.VisibleVoices because Voice and Load convert between
    /// the combo index and that array by position.
    /// </summary>
    public MessagesEditor()
    {
        InitializeComponent();
        foreach (var voice in AiVoice.VisibleVoices)
        {
            VoiceBox.Items.Add(new ComboBoxItem { Content = voice.Label });
        }
        VoiceBox.SelectedIndex = 0;
        // Posting through the dispatcher lets StatusChanged be raised from any thread and still
        // update the TextBlock on the UI thread.
        Action onStatus = () => Dispatcher.BeginInvoke(new Action(RefreshVoiceStatus));
        // The subscription starts on Loaded and ends on Unloaded, so the static event does not
        // keep a detached control alive. The same onStatus instance must be used for -= to remove
        // it.
        Loaded += (_, _) =>
        {
            AiVoiceSetup.StatusChanged += onStatus;
            RefreshVoiceStatus();
        };
        Unloaded += (_, _) => AiVoiceSetup.StatusChanged -= onStatus;
    }

    public string LineName
    {
        get => _lineName;
        set
        {
            var old = _lineName;
            // Null becomes empty and surrounding spaces are dropped. FillDefaults runs only when
            // the value really changes, and it gets the old name so boxes that still hold the old
            // default can be rewritten. Example: renaming from Dupont to Martin turns an untouched
            // "…bienvenue chez Dupont. …" into "…chez Martin. …", while edited text is kept.
            _lineName = (value ?? "").Trim();
            if (old != _lineName)
            {
                FillDefaults(old);
            }
        }
    }

    /// <summary>
    /// A SelectedIndex of -1 (nothing selected) becomes 0, so Voice always returns a valid id from
    /// the first entry.
    /// </summary>
    public string Voice => AiVoice.VisibleVoices[Math.Max(0, VoiceBox.SelectedIndex)].Id;

    /// <summary>L'utilisateur a changé de voix : amorce son téléchargement.</summary>
    private void OnVoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // VoiceStatus is null until the form is built, and in that case the handler returns, so a
        // selection change during construction requests no download.
        if (VoiceStatus == null)
        {
            return;
        }
        // Starts fetching the newly chosen voice, then updates the status line at once instead of
        // waiting for StatusChanged.
        AiVoiceSetup.Request(Voice);
        RefreshVoiceStatus();
    }

    /// <summary>Affiche le téléchargement de la voix choisie, s'il est en cours.</summary>
    private void RefreshVoiceStatus()
    {
        if (VoiceStatus == null)
        {
            return;
        }
        var progress = AiVoiceSetup.StatusFor(Voice);
        // Only a status containing a percent sign is displayed; any other status clears the line.
        VoiceStatus.Text = progress.Contains('%') ? progress : "";
    }

    /// <summary>Le bouton « Voir le plan Pro » a été cliqué.</summary>
    public event Action? ProRequested;

    /// <summary>
    /// Stores the account flags for later use by Save, Load and OnModeChanged.
    /// </summary>
    public void Configure(bool ovh, bool pro)
    {
        _ovh = ovh;
        _pro = pro;
        OvhBlocks.Visibility = ovh ? Visibility.Visible : Visibility.Collapsed;
        OvhHoldMusicBlock.Visibility = ovh ? Visibility.Visible : Visibility.Collapsed;
        GreetingOvhItem.Visibility = ovh ? Visibility.Visible : Visibility.Collapsed;
        ClosedOvhItem.Visibility = ovh ? Visibility.Visible : Visibility.Collapsed;
        // Without _ovh, the index-0 "keep" items are collapsed, so a box still on index 0 is moved
        // to index 1 (text) instead of showing a hidden choice.
        if (!ovh && GreetingModeBox.SelectedIndex == 0)
        {
            GreetingModeBox.SelectedIndex = 1;
        }

        if (!ovh && ClosedModeBox.SelectedIndex == 0)
        {
            ClosedModeBox.SelectedIndex = 1;
        }

        // Without Pro, the lock panel appears and every message field inside ProFields is
        // disabled, though still shown.
        ProLock.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        ProLock.Margin = new Thickness(0, 8, 0, 10);
        ProFields.IsEnabled = pro;
        GreetingInfo.Text = ovh
            ? "Ce que l'appelant entend quand le répondeur décroche, aussi quand AlloDesk est fermé (joué par OVH)."
            : "Ce que l'appelant entend quand le répondeur décroche.";
        ClosedInfo.Text = ovh
            ? "Joué quand le statut Bureaux fermés est actif, aussi quand AlloDesk est fermé (joué par OVH)."
            : "Joué quand le statut Bureaux fermés est actif, à la main ou hors horaires.";
        // Indexes and flags may have just changed, so field visibility is recomputed.
        OnModeChanged(this, null!);
    }

    // ----- Chargement et mémorisation --------------------------------------

    public void Load(LineMessages m)
    {
        // The stored id is normalized before lookup. FindIndex returns -1 for an unknown id, and
        // Math.Max turns that into the first voice.
        VoiceBox.SelectedIndex = Math.Max(0, Array.FindIndex(AiVoice.VisibleVoices,
            v => v.Id == AiVoice.Normalize(m.Voice)));
        // Index 0 ("garder") is chosen only while _ovh is set; otherwise a stored "garder" falls
        // to index 1. "fichier" gives 2, and any other value, including null, gives 1 (text).
        GreetingModeBox.SelectedIndex = m.GreetingMode == "garder" && _ovh ? 0 : m.GreetingMode == "fichier" ? 2 : 1;
        GreetingTextBox.Text = m.GreetingText ?? "";
        GreetingFileBox.Text = m.GreetingFile ?? "";
        ClosedModeBox.SelectedIndex = m.ClosedMode == "garder" && _ovh ? 0 : m.ClosedMode == "fichier" ? 2 : 1;
        ClosedTextBox.Text = m.ClosedText ?? "";
        ClosedFileBox.Text = m.ClosedFile ?? "";
        // "habituel" gives 0 (reuse the closed-office message), "fichier" gives 2, and anything
        // else gives 1 (own text).
        ClosureModeBox.SelectedIndex = m.ClosureMode == "habituel" ? 0 : m.ClosureMode == "fichier" ? 2 : 1;
        ClosureTextBox.Text = m.ClosureText ?? "";
        ClosureFileBox.Text = m.ClosureFile ?? "";
        // "aucun" gives 1. "message" gives 3 when a file is stored and 2 (text) otherwise. Any
        // other value, null included, gives 0. Example: WelcomeMode "message" with WelcomeFile "
        // " selects index 2.
        WelcomeModeBox.SelectedIndex = m.WelcomeMode == "aucun" ? 1
            : m.WelcomeMode == "message" ? (string.IsNullOrWhiteSpace(m.WelcomeFile) ? 2 : 3) : 0;
        WelcomeTextBox.Text = m.WelcomeText ?? "";
        WelcomeFileBox.Text = m.WelcomeFile ?? "";
        // For busy and hold, an unknown or null mode selects index 0, matching the null that Save
        // writes for index 0.
        BusyModeBox.SelectedIndex = m.BusyMode == "message" ? 1 : m.BusyMode == "fichier" ? 2 : 0;
        BusyTextBox.Text = m.BusyText ?? "";
        BusyFileBox.Text = m.BusyFile ?? "";
        HoldModeBox.SelectedIndex = m.HoldMode == "defaut" ? 1 : m.HoldMode == "fichier" ? 2 : 0;
        HoldFileBox.Text = m.HoldFile ?? "";
        HoldMsgModeBox.SelectedIndex = m.HoldMsgMode == "fichier" ? 1 : 0;
        HoldMsgTextBox.Text = m.HoldMsgText ?? "";
        HoldMsgFileBox.Text = m.HoldMsgFile ?? "";
        HoldMsgStatus.Text = "";
        TransferMsgModeBox.SelectedIndex = m.TransferMsgMode == "fichier" ? 1 : 0;
        TransferMsgTextBox.Text = m.TransferMsgText ?? "";
        TransferMsgFileBox.Text = m.TransferMsgFile ?? "";
        TransferMsgStatus.Text = "";
        // Clears all preview status lines so a message from a previous line does not stay on
        // screen.
        GreetingStatus.Text = ClosedStatus.Text = ClosureStatus.Text
            = WelcomeStatus.Text = BusyStatus.Text = "";
        // A null old name means no rename pass: only boxes that are empty after trimming get their
        // default for the current name.
        FillDefaults(null);
        OnModeChanged(this, null!);
    }

    /// <summary>
    /// (case, texte par défaut) : c'est la table de la création par défaut,
    /// un seul endroit à tenir à jour quand un message change.
    /// </summary>
    private (TextBox box, Func<string, string> text)[] Defaults => [
        (GreetingTextBox, n => VoicemailGreeting.DefaultText(n)),
        (ClosedTextBox, _ => DefaultClosedText?.Invoke()
            ?? "Nos bureaux sont actuellement fermés. Nous vous invitons à nous rappeler pendant nos horaires d’ouverture. Nous vous remercions de votre appel et vous souhaitons une excellente journée."),
        (ClosureTextBox, _ => "Nos bureaux sont exceptionnellement fermés. Nous vous invitons à nous rappeler ultérieurement. Nous vous prions de nous excuser pour la gêne occasionnée et vous remercions de votre compréhension."),
        (WelcomeTextBox, n => DefaultWelcomeText(n)),
        (BusyTextBox, _ => DefaultBusyText),
        (HoldMsgTextBox, _ => DefaultHoldText),
        (TransferMsgTextBox, _ => DefaultTransferText),
    ];

    /// <summary>
    /// Remplit les cases vides avec leur texte par défaut, et recopie le nom
    /// de la ligne dans celles qui gardaient l'ancien nom.
    /// </summary>
    private void FillDefaults(string? oldName)
    {
        // FillDefaults can be called from LineName before the named controls exist; the checks on
        // the first and last boxes of the table stand for all of them.
        if (GreetingTextBox == null || TransferMsgTextBox == null)
        {
            return; // InitializeComponent pas encore passé
        }
        // Defaults builds a new array on every read, so DefaultClosedText and the line name are
        // evaluated fresh each time.
        foreach (var (box, text) in Defaults)
        {
            var current = box.Text.Trim();
            // A box is rewritten when it is empty after trimming, or, during a rename, when it
            // exactly equals the default for the old name. Text that differs even slightly from
            // that default is left alone.
            if (current.Length == 0 || (oldName != null && current == text(oldName)))
            {
                box.Text = text(_lineName);
            }
        }
    }

    /// <summary>
    /// Texte tapé dans une case, ou null s'il est vide ou identique au texte
    /// par défaut.
    /// </summary>
    private string? Custom(TextBox box)
    {
        // Returning null for an empty box or for the unchanged default means Save stores only real
        // edits, and a stored null lets a later rename still refresh the text through
        // FillDefaults.
        var text = Opt(box);
        if (text == null)
        {
            return null;
        }
        // The box is found in the table by reference. A box that is not in the table returns its
        // trimmed text unchanged.
        foreach (var (b, getter) in Defaults)
        {
            if (ReferenceEquals(b, box))
            {
                return text == getter(_lineName) ? null : text;
            }
        }
        return text;
    }

    /// <summary>Un enregistrement actif impose une annonce avant la sonnerie.</summary>
    public bool RecordingActive { get; set; }

    /// <summary>Texte pré-rempli de la fermeture.</summary>
    public Func<string>? DefaultClosedText { get; set; }

    /// <summary>Passé au texte par défaut de la fermeture exceptionnelle.</summary>
    public bool AnnouncementOnly { get; set; }

    /// <summary>
    /// Returns the trimmed text, or null when the box holds only whitespace.
    /// </summary>
    private static string? Opt(TextBox box) =>
        box.Text.Trim().Length == 0 ? null : box.Text.Trim();

    /// <summary>
    /// True for a null path or for a path that File.Exists does not find.
    /// </summary>
    private static bool Missing(string? file) => file == null || !File.Exists(file);

    /// <summary>
    /// Mémorise le formulaire dans <paramref name="m"/>, puis dit s'il est
    /// complet : null si oui, un message si un fichier choisi manque.
    /// </summary>
    public string? Save(out LineMessages m)
    {
        // Each combo index is turned back into the string that Load reads. Index 0 gives null for
        // welcome, busy and hold. WelcomeFile is kept only in file mode (index 3), so switching
        // back to text drops the path and Load then selects index 2.
        m = new LineMessages
        {
            Voice = Voice,
            GreetingMode = GreetingModeBox.SelectedIndex == 0 && _ovh ? "garder" : GreetingModeBox.SelectedIndex == 2 ? "fichier" : "texte",
            GreetingText = Custom(GreetingTextBox),
            GreetingFile = Opt(GreetingFileBox),
            ClosedMode = ClosedModeBox.SelectedIndex == 0 && _ovh ? "garder" : ClosedModeBox.SelectedIndex == 2 ? "fichier" : "texte",
            ClosedText = Custom(ClosedTextBox),
            ClosedFile = Opt(ClosedFileBox),
            ClosureMode = ClosureModeBox.SelectedIndex == 0 ? "habituel"
                            : ClosureModeBox.SelectedIndex == 2 ? "fichier" : "texte",
            ClosureText = Custom(ClosureTextBox),
            ClosureFile = Opt(ClosureFileBox),
            WelcomeMode = WelcomeModeBox.SelectedIndex == 1 ? "aucun"
                            : WelcomeModeBox.SelectedIndex >= 2 ? "message" : null,
            WelcomeText = Custom(WelcomeTextBox),
            WelcomeFile = WelcomeModeBox.SelectedIndex == 3 ? Opt(WelcomeFileBox) : null,
            BusyMode = BusyModeBox.SelectedIndex == 1 ? "message"
                            : BusyModeBox.SelectedIndex == 2 ? "fichier" : null,
            BusyText = Custom(BusyTextBox),
            BusyFile = Opt(BusyFileBox),
            HoldMode = HoldModeBox.SelectedIndex == 1 ? "defaut"
                            : HoldModeBox.SelectedIndex == 2 ? "fichier" : null,
            HoldFile = Opt(HoldFileBox),
            HoldMsgMode = HoldMsgModeBox.SelectedIndex == 1 ? "fichier" : "texte",
            HoldMsgText = Custom(HoldMsgTextBox),
            HoldMsgFile = Opt(HoldMsgFileBox),
            TransferMsgMode = TransferMsgModeBox.SelectedIndex == 1 ? "fichier" : "texte",
            TransferMsgText = Custom(TransferMsgTextBox),
            TransferMsgFile = Opt(TransferMsgFileBox),
        };

        // Sans plan Pro : les fichiers ne sont pas vérifiés.
        if (!_pro)
        {
            // The form is still saved into m, but none of the file checks below run.
            return null;
        }

        // The checks run in order and the first failing one is returned, so the user sees one
        // problem at a time.
        if (m.GreetingMode == "fichier" && Missing(m.GreetingFile))
        {
            return "Message du répondeur : choisissez un fichier audio (WAV, MP3…), ou la voix de synthèse.";
        }

        if (m.ClosedMode == "fichier" && Missing(m.ClosedFile))
        {
            return "Message de fermeture : choisissez un fichier audio (WAV, MP3…), ou la voix de synthèse.";
        }

        if (m.HoldMsgMode == "fichier" && Missing(m.HoldMsgFile))
        {
            return "Message de mise en attente : choisissez un fichier audio (WAV, MP3…).";
        }

        if (m.TransferMsgMode == "fichier" && Missing(m.TransferMsgFile))
        {
            return "Message de transfert : choisissez un fichier audio (WAV, MP3…).";
        }

        // Sans compte OVH : les messages joués chez OVH ne sont pas vérifiés.
        if (!_ovh)
        {
            // The closure, welcome, busy and hold checks below apply only when _ovh is set.
            return null;
        }

        if (m.ClosureMode == "fichier" && Missing(m.ClosureFile))
        {
            return "Message de fermeture exceptionnelle : choisissez un fichier audio (WAV, MP3…).";
        }

        // This tests the combo index because WelcomeMode "message" covers both text and file;
        // m.WelcomeFile is already null outside index 3.
        if (WelcomeModeBox.SelectedIndex == 3 && Missing(m.WelcomeFile))
        {
            return "Message de bienvenue : choisissez un fichier audio (WAV, MP3…).";
        }

        if (m.BusyMode == "fichier" && Missing(m.BusyFile))
        {
            return "Ligne occupée : choisissez un fichier audio (WAV, MP3…).";
        }

        if (m.HoldMode == "fichier" && Missing(m.HoldFile))
        {
            return "Musique d'attente : choisissez un fichier audio (WAV ou MP3).";
        }

        return null;
    }

    /// <summary>
    /// A null element is ignored, so optional named parts of the XAML can be passed without a
    /// check.
    /// </summary>
    private static void Show(UIElement? element, bool visible)
    {
        if (element != null) { element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }
    }

    /// <summary>Affiche les champs qui servent selon les modes choisis.</summary>
    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Configure, Load and the VoicemailEnabled setter call this directly, and selection
        // handlers can fire while the controls are still null.
        if (HoldFields == null || ClosureFields == null)
        {
            return; // construction du formulaire en cours
        }
        // Without voicemail, the greeting block is hidden and the closed header becomes the first
        // item, so its top margin of 16 drops to 0. The closed Pro tag appears only when the
        // greeting is hidden and Pro is off.
        Show(GreetingHeader, _voicemail);
        Show(GreetingModeBox, _voicemail);
        Show(ClosedProTag, !_voicemail && !_pro);
        ClosedHeader.Margin = new Thickness(0, _voicemail ? 16 : 0, 0, 8);
        // Greeting fields need both voicemail and a choice other than "keep". Inside them, the
        // text box or the file picker is shown by index.
        Show(GreetingFields, _voicemail && GreetingModeBox.SelectedIndex != 0);
        Show(GreetingTextBox, GreetingModeBox.SelectedIndex == 1);
        Show(GreetingFileFields, GreetingModeBox.SelectedIndex == 2);
        Show(ClosedFields, ClosedModeBox.SelectedIndex != 0);
        Show(ClosedTextBox, ClosedModeBox.SelectedIndex == 1);
        Show(ClosedDefaultButton, ClosedModeBox.SelectedIndex == 1);
        Show(ClosedFileFields, ClosedModeBox.SelectedIndex == 2);
        Show(ClosureFields, ClosureModeBox.SelectedIndex != 0);
        Show(ClosureTextBox, ClosureModeBox.SelectedIndex == 1);
        Show(ClosureFileFields, ClosureModeBox.SelectedIndex == 2);
        Show(WelcomeFields, WelcomeModeBox.SelectedIndex >= 2);
        Show(WelcomeTextBox, WelcomeModeBox.SelectedIndex == 2);
        Show(WelcomeFileFields, WelcomeModeBox.SelectedIndex == 3);
        Show(BusyFields, BusyModeBox.SelectedIndex != 0);
        Show(BusyTextBox, BusyModeBox.SelectedIndex == 1);
        Show(BusyFileFields, BusyModeBox.SelectedIndex == 2);
        // Hold music shows a file field only for index 2; the other two indexes need no input.
        Show(HoldFields, HoldModeBox.SelectedIndex == 2);
        Show(HoldMsgTextBox, HoldMsgModeBox.SelectedIndex == 0);
        Show(HoldMsgFileFields, HoldMsgModeBox.SelectedIndex == 1);
        Show(TransferMsgTextBox, TransferMsgModeBox.SelectedIndex == 0);
        Show(TransferMsgFileFields, TransferMsgModeBox.SelectedIndex == 1);

        // RecordingActive is a plain property that does not refresh the hint itself; the hint
        // reflects the value at the latest OnModeChanged call. With a welcome text or file (index
        // 2 or more), the notice is said to be appended; otherwise the user is asked to pick one.
        RecordingHint.Text = !RecordingActive ? ""
            : WelcomeModeBox.SelectedIndex >= 2
                ? "L'enregistrement des appels est actif : l'annonce « " + RecordingNotice
                  + " » est ajoutée à la fin du message."
                : "L'enregistrement des appels est actif : choisissez un texte ou un fichier de bienvenue pour que l'annonce obligatoire soit jouée avant la sonnerie.";
        Show(RecordingHint, RecordingActive);
    }

    /// <summary>Texte proposé par défaut pour le message de bienvenue.</summary>
    public static string DefaultWelcomeText(string? name) =>
        (string.IsNullOrWhiteSpace(name) ? "Bonjour et bienvenue. "
            : "Bonjour et bienvenue chez " + name.Trim() + ". ")
        + "Nous vous remercions de votre appel. Un conseiller va vous répondre dans quelques instants.";

    /// <summary>
    /// Voix d'accueil : fichier audio s'il existe, sinon texte (par défaut ou
    /// saisi) ; annonce d'enregistrement à la fin s'il y a lieu.
    /// </summary>
    public static short[] BuildWelcome(string? text, string? file, string? name, bool recording, string? voice = null)
    {
        // The file is used only if it is set and exists on disk. Otherwise the typed text is
        // synthesized, or the default welcome for the name when the text is blank, so a missing
        // file falls back to speech without an error.
        var welcome = !string.IsNullOrWhiteSpace(file) && File.Exists(file)
            ? VoicemailGreeting.Build(null, file, name, voice)
            : VoicemailGreeting.Synthesize(
                (string.IsNullOrWhiteSpace(text) ? DefaultWelcomeText(name) : text!.Trim()), voice);
        if (!recording)
        {
            return welcome;
        }
        // The notice uses the same voice and is copied after the welcome samples, so it plays
        // last. Example: a welcome of 40000 samples and a notice of 30000 give 70000 samples, with
        // the notice starting at index 40000.
        var notice = VoicemailGreeting.Synthesize(RecordingNotice, voice);
        var output = new short[welcome.Length + notice.Length];
        welcome.CopyTo(output, 0);
        notice.CopyTo(output, welcome.Length);
        return output;
    }

    /// <summary>Texte de fermeture saisi, sinon celui par défaut.</summary>
    private string ClosedTextOrDefault() =>
        Opt(ClosedTextBox) ?? DefaultClosedText?.Invoke()
        ?? VoicemailGreeting.DefaultClosedText(new AvailabilitySchedule(), LineName);

    /// <summary>
    /// Writes the delegate's text into the box, or, when no delegate is set, the closed text built
    /// from a fresh AvailabilitySchedule and the line name.
    /// </summary>
    private void OnClosedDefaultClick(object sender, RoutedEventArgs e) =>
        ClosedTextBox.Text = DefaultClosedText?.Invoke()
            ?? VoicemailGreeting.DefaultClosedText(new AvailabilitySchedule(), LineName);

    /// <summary>Choisit un fichier audio et passe le mode sur « fichier ».</summary>
    private void Browse(string title, TextBox box, ComboBox mode, int fileIndex)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = AudioFilter,
        };
        // ShowDialog returns bool?; only true updates the box and switches the mode, so Cancel
        // leaves both unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            box.Text = dialog.FileName;
            mode.SelectedIndex = fileIndex;
        }
    }

    /// <summary>
    /// fileIndex is the combo position of the file choice: 2 for the three-way boxes.
    /// </summary>
    private void OnBrowseGreetingClick(object sender, RoutedEventArgs e) =>
        Browse("Message du répondeur", GreetingFileBox, GreetingModeBox, 2);

    private void OnBrowseClosedClick(object sender, RoutedEventArgs e) =>
        Browse("Message de fermeture", ClosedFileBox, ClosedModeBox, 2);

    private void OnBrowseClosureClick(object sender, RoutedEventArgs e) =>
        Browse("Message de fermeture exceptionnelle", ClosureFileBox, ClosureModeBox, 2);

    /// <summary>
    /// For welcome the file choice is index 3, because index 2 is its text mode.
    /// </summary>
    private void OnBrowseWelcomeClick(object sender, RoutedEventArgs e) =>
        Browse("Message de bienvenue", WelcomeFileBox, WelcomeModeBox, 3);

    private void OnBrowseBusyClick(object sender, RoutedEventArgs e) =>
        Browse("Message de ligne occupée", BusyFileBox, BusyModeBox, 2);

    private void OnBrowseHoldClick(object sender, RoutedEventArgs e) =>
        Browse("Musique d'attente", HoldFileBox, HoldModeBox, 2);

    /// <summary>
    /// Two-way boxes put text at 0 and file at 1.
    /// </summary>
    private void OnBrowseHoldMsgClick(object sender, RoutedEventArgs e) =>
        Browse("Message d'attente", HoldMsgFileBox, HoldMsgModeBox, 1);

    private void OnBrowseTransferMsgClick(object sender, RoutedEventArgs e) =>
        Browse("Message de transfert", TransferMsgFileBox, TransferMsgModeBox, 1);

    /// <summary>
    /// The file is played only in file mode; otherwise the typed text is spoken, or the default
    /// when the box is empty.
    /// </summary>
    private void OnPlayTransferMsgClick(object sender, RoutedEventArgs e) =>
        Play(TransferMsgStatus, TransferMsgModeBox, FileOf(TransferMsgModeBox, 1, TransferMsgFileBox),
            Opt(TransferMsgTextBox) ?? DefaultTransferText);

    private void OnPlayHoldMsgClick(object sender, RoutedEventArgs e) =>
        Play(HoldMsgStatus, HoldMsgModeBox, FileOf(HoldMsgModeBox, 1, HoldMsgFileBox),
            Opt(HoldMsgTextBox) ?? DefaultHoldText);

    private void OnProInfoClick(object sender, RoutedEventArgs e) => ProRequested?.Invoke();

    /// <summary>
    /// Écoute un message : fichier s'il est choisi, sinon synthèse du texte.
    /// Rien à écouter quand le réglage reste chez OVH.
    /// </summary>
    private void Play(TextBlock status, ComboBox mode, string? file, string text)
    {
        // For closure, hold message and transfer message, index 0 means "usual message" or text
        // rather than "keep", so they are excluded from the nothing-to-play early return.
        if (mode.SelectedIndex == 0 && !ReferenceEquals(mode, ClosureModeBox)
            && !ReferenceEquals(mode, HoldMsgModeBox) && !ReferenceEquals(mode, TransferMsgModeBox))
        {
            status.Text = "Réglage conservé chez OVH : rien à écouter ici.";
            return;
        }
        // Name and voice are read on the UI thread before Task.Run, because the worker cannot
        // touch WPF controls.
        var name = LineName;
        var voice = Voice;
        status.Text = "Préparation…";
        // Decoding or synthesis runs on a worker thread, and the continuation goes back to the
        // dispatcher to update controls.
        _ = Task.Run(() => VoicemailGreeting.ToWavBytes(file != null
                ? VoicemailGreeting.Build(null, file, name, voice)
                : VoicemailGreeting.Synthesize(text, voice)))
            .ContinueWith(task => Dispatcher.Invoke(() =>
            {
                if (task.IsFaulted)
                {
                    // GetBaseException unwraps the AggregateException so the inner cause is shown.
                    status.Text = "Impossible : " + (task.Exception?.GetBaseException().Message ?? "erreur");
                    return;
                }
                try
                {
                    // The previous preview is stopped so two previews never overlap.
                    // SoundPlayer.Play returns at once and plays in the background.
                    _player?.Stop();
                    _player = new System.Media.SoundPlayer(new MemoryStream(task.Result));
                    _player.Play();
                    // The fallback note applies only to synthesized text. The duration shown
                    // treats 16000 bytes as one second and rounds it. Example: 80000 bytes shows 5
                    // s.
                    status.Text = file == null && AiVoice.LastFallbackReason != null
                        ? "Lu par la voix de Windows : IA locale indisponible (" + AiVoice.LastFallbackReason + ")."
                        : "Lecture… (" + Math.Round(task.Result.Length / 16000d).ToString() + " s)";
                }
                catch (Exception error)
                {
                    status.Text = "Lecture impossible : " + error.Message;
                }
            }));
    }

    /// <returns>Le fichier s'il est en service.</returns>
    private static string? FileOf(ComboBox mode, int fileIndex, TextBox box) =>
        mode.SelectedIndex == fileIndex ? Opt(box) : null;

    /// <summary>
    /// The greeting preview falls back to the greeting default for the current line name.
    /// </summary>
    private void OnPlayGreetingClick(object sender, RoutedEventArgs e) =>
        Play(GreetingStatus, GreetingModeBox, FileOf(GreetingModeBox, 2, GreetingFileBox),
            Opt(GreetingTextBox) ?? VoicemailGreeting.DefaultText(LineName));

    /// <summary>
    /// The closed preview uses the typed text, then the delegate's text, then the schedule-based
    /// default.
    /// </summary>
    private void OnPlayClosedClick(object sender, RoutedEventArgs e) =>
        Play(ClosedStatus, ClosedModeBox, FileOf(ClosedModeBox, 2, ClosedFileBox), ClosedTextOrDefault());

    private void OnPlayClosureClick(object sender, RoutedEventArgs e)
    {
        // Habituel : celui des bureaux fermés ; sinon le sien (fichier ou texte).
        if (ClosureModeBox.SelectedIndex == 0)
        {
            // In "usual" mode the preview plays the closed-office message: its file when the
            // closed box is in file mode, otherwise its text or default. The status is still
            // reported under closure.
            Play(ClosureStatus, ClosureModeBox, FileOf(ClosedModeBox, 2, ClosedFileBox), ClosedTextOrDefault());
            return;
        }
        // AnnouncementOnly is passed through to the default vacation text.
        Play(ClosureStatus, ClosureModeBox, FileOf(ClosureModeBox, 2, ClosureFileBox),
            Opt(ClosureTextBox) ?? VoicemailGreeting.DefaultVacationText(LineName, AnnouncementOnly));
    }

    private void OnPlayWelcomeClick(object sender, RoutedEventArgs e)
    {
        // Index 0 keeps the setting at the provider and index 1 means no message, so neither has
        // anything to play.
        if (WelcomeModeBox.SelectedIndex < 2)
        {
            WelcomeStatus.Text = WelcomeModeBox.SelectedIndex == 0
                ? "Réglage conservé chez OVH : rien à écouter ici."
                : "Aucun message : l'appelant entend la sonnerie.";
            return;
        }
        var text = Opt(WelcomeTextBox);
        // The file is used only in file mode (index 3); BuildWelcome also ignores a path that does
        // not exist.
        var file = FileOf(WelcomeModeBox, 3, WelcomeFileBox);
        var name = LineName;
        var voice = Voice;
        // RecordingActive is captured so the preview appends the notice just as the real welcome
        // would.
        var recording = RecordingActive;
        WelcomeStatus.Text = "Préparation…";
        // Same worker-then-dispatcher pattern as Play, but without the voice-fallback note.
        Task.Run(() => VoicemailGreeting.ToWavBytes(BuildWelcome(text, file, name, recording, voice)))
            .ContinueWith(task => Dispatcher.Invoke(() =>
            {
                if (task.IsFaulted)
                {
                    WelcomeStatus.Text = "Impossible : " + (task.Exception?.GetBaseException().Message ?? "erreur");
                    return;
                }
                try
                {
                    _player?.Stop();
                    _player = new System.Media.SoundPlayer(new MemoryStream(task.Result));
                    _player.Play();
                    WelcomeStatus.Text = "Lecture… (" + Math.Round(task.Result.Length / 16000d).ToString() + " s)";
                }
                catch (Exception error)
                {
                    WelcomeStatus.Text = "Lecture impossible : " + error.Message;
                }
            }));
    }

    /// <summary>
    /// Écoute la musique d'attente : un clic lance la lecture, un second (ou
    /// la fin du morceau) l'arrête.
    /// </summary>
    private void OnPlayHoldClick(object sender, RoutedEventArgs e)
    {
        // A running player means this click stops it. MediaEnded also calls this handler, so the
        // end of the track resets the button the same way.
        if (_holdPlayer != null)
        {
            _holdPlayer.Stop();
            _holdPlayer.Close();
            _holdPlayer = null;
            HoldPlayButton.Content = "Écouter";
            HoldStatus.Text = "";
            return;
        }
        var file = Opt(HoldFileBox);
        // Without a readable file, no player is created and the button stays on "Écouter".
        if (file == null || !File.Exists(file))
        {
            HoldStatus.Text = "Choisissez d'abord un fichier audio.";
            return;
        }
        try
        {
            // The message preview is stopped so it does not play over the music.
            _player?.Stop();
            _holdPlayer = new System.Windows.Media.MediaPlayer();
            // Re-entering the handler finds _holdPlayer set and runs the stop branch above.
            _holdPlayer.MediaEnded += (_, _) => Dispatcher.Invoke(() => OnPlayHoldClick(this, new RoutedEventArgs()));
            // Clearing the reference on failure lets the next click start a new player.
            _holdPlayer.MediaFailed += (_, args) => Dispatcher.Invoke(() =>
            {
                HoldStatus.Text = "Lecture impossible : " + args.ErrorException.Message;
                _holdPlayer = null;
                HoldPlayButton.Content = "Écouter";
            });
            // MediaPlayer.Open loads asynchronously, so a bad file is usually reported through
            // MediaFailed rather than caught below.
            _holdPlayer.Open(new Uri(file));
            _holdPlayer.Play();
            HoldPlayButton.Content = "Arrêter";
            HoldStatus.Text = "Lecture… (chez OVH, en qualité téléphone)";
        }
        catch (Exception error)
        {
            HoldStatus.Text = "Lecture impossible : " + error.Message;
            _holdPlayer = null;
        }
    }

    /// <summary>
    /// The busy preview falls back to DefaultBusyText when the box is empty.
    /// </summary>
    private void OnPlayBusyClick(object sender, RoutedEventArgs e) =>
        Play(BusyStatus, BusyModeBox, FileOf(BusyModeBox, 2, BusyFileBox),
            Opt(BusyTextBox) ?? DefaultBusyText);
}
