using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Ai;
using TelephoneSip.Core;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Fenêtre d'annotation d'un appel. Effacer la case efface la note.
/// </summary>
public partial class NoteWindow : Window
{
    private readonly CallRecord _record;

    public NoteWindow(CallRecord record, IEnumerable<string>? caseNames = null)
    {
        InitializeComponent();
        _record = record;

        // Facturation : seulement sur un appel réellement décroché et d'une durée non nulle.
        if (caseNames != null && record.AnsweredAt != null && record.DurationSeconds > 0)
        {
            BillingPanel.Visibility = Visibility.Visible;
            foreach (var name in caseNames)
            {
                CaseBox.Items.Add(name);
            }
            // Dossier : celui de l'appel, sinon celui du contact.
            var contact = ContactDirectory.FindContact(record.CallerNumber);
            // A case stored on the call wins over the contact's case; if both are missing the box
            // is left empty.
            CaseBox.Text = record.CaseName ?? contact?.CaseName ?? "";
            // Integer division truncates: 150 stored seconds show as 2 minutes, and saving again
            // stores 120.
            MinutesBox.Text = record.AdjustedSeconds is { } adjusted
                ? (adjusted / 60).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "";
            RealDurationText.Text = "durée réelle : " + TimeTracking.FormatSeconds(record.DurationSeconds);
            NonBillableBox.IsChecked = !record.Billable;
        }

        WhoText.Text = record.DisplayText;
        WhenText.Text = record.ContactName.Length > 0
            ? record.NumberText + " · " + record.DateTimeText
            : record.TypeText + " · " + record.DateTimeText;
        NoteBox.Text = record.Notes ?? "";
        DeleteButton.Visibility = record.HasNotes ? Visibility.Visible : Visibility.Collapsed;
        PinBox.IsChecked = record.NotePinned;
        LevelAttention.IsChecked = record.NoteLevel == "attention";
        // Any level other than "attention", including null, shows as info.
        LevelInfo.IsChecked      = record.NoteLevel != "attention";

        // Transcription : le panneau est là dès que l'appel en porte une — repliée.
        var transcript = CallTranscript.FromJson(record.TranscriptJson);
        // A transcript is hinted but folded; an AI error with no transcript opens the panel and
        // hides the toggle.
        if (transcript is { IsEmpty: false })
        {
            TranscriptHint.Visibility = Visibility.Visible;
            TranscriptPanel.Visibility = Visibility.Visible;
            TranscriptBox.Text = transcript.ToText(withTimes: true);
        }
        else if (record.AiStatus == "erreur")
        {
            // Ouvert d'emblée : la raison est ce que l'utilisateur vient chercher.
            // Le détail est dans le journal technique.
            TranscriptPanel.Visibility = Visibility.Visible;
            TranscriptTitle.Text = "Transcription impossible pour cet appel (voir le journal technique).";
            TranscriptToggle.Visibility = Visibility.Collapsed;
        }

        Loaded += (_, _) =>
        {
            NoteBox.Focus();
            // The caret goes to the end so the user carries on writing after the existing note.
            NoteBox.CaretIndex = NoteBox.Text.Length;
        };
    }

    /// <summary>Texte saisi, ou null si la note doit être effacée.</summary>
    public string? Note { get; private set; }

    /// <summary>Le bouton « Supprimer » a été utilisé.</summary>
    public bool Deleted { get; private set; }

    /// <summary>Épingler sur l'écran d'accueil.</summary>
    public bool Pinned => Note != null && PinBox.IsChecked == true;

    /// <summary>Volet facturation présent (appel décroché d'une durée non nulle).</summary>
    public bool HasBilling => BillingPanel.Visibility == Visibility.Visible;

    /// <summary>Dossier retenu, null s'il est vide ou égal à celui du contact.</summary>
    public string? CaseName { get; private set; }

    /// <summary>False = appel hors temps facturable.</summary>
    public bool Billable => NonBillableBox.IsChecked != true;

    /// <summary>Durée retenue en secondes. null = égale à la durée réelle de l'appel.</summary>
    public int? AdjustedSeconds { get; private set; }

    /// <summary>Importance de la note.</summary>
    public string? Level =>
        LevelAttention.IsChecked == true ? "attention" : "info";

    // Le niveau ne se choisit que pour une note épinglée.
    private void OnPinChanged(object sender, RoutedEventArgs e) =>
        LevelPanel.IsEnabled = PinBox.IsChecked == true;

    private void OnTranscriptToggleClick(object sender, RoutedEventArgs e)
    {
        bool wasVisible = TranscriptBox.Visibility == Visibility.Visible;
        TranscriptBox.Visibility = wasVisible ? Visibility.Collapsed : Visibility.Visible;
        TranscriptCopy.Visibility = TranscriptBox.Visibility;
        TranscriptToggle.Content = wasVisible ? "Afficher" : "Masquer";
    }

    private void OnTranscriptCopyClick(object sender, RoutedEventArgs e)
    {
        // Clipboard access can fail when another process holds it; copying is best-effort only.
        try { Clipboard.SetText(TranscriptBox.Text); }
        catch (Exception) { }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (HasBilling)
        {
            // Le champ est en minutes, le stockage en secondes ; vide = durée réelle (null).
            // Toute autre entrée illisible bloque la fenêtre.
            string minutes = MinutesBox.Text.Trim();
            if (minutes.Length == 0)
            {
                AdjustedSeconds = null;
            }
            else if (int.TryParse(minutes, System.Globalization.NumberStyles.Integer,
                                  System.Globalization.CultureInfo.InvariantCulture, out int value)
                     && value >= 0 && value <= 24 * 60)
            {
                AdjustedSeconds = value * 60;
            }
            else
            {
                BillingError.Text = "Durée retenue : un nombre de minutes, ou vide pour la durée réelle.";
                BillingError.Visibility = Visibility.Visible;
                // Returning without a DialogResult keeps the window open so the entry can be
                // corrected.
                return;
            }

            // Dossier : retenu seulement s'il diffère de la suggestion du carnet.
            string caseText = CaseBox.Text.Trim();
            string suggested = (ContactDirectory.FindContact(_record.CallerNumber)?.CaseName ?? "").Trim();
            // Saving the contact's own case stores null, so the call keeps following the contact's
            // case.
            CaseName = caseText.Length == 0 || caseText == suggested ? null : caseText;
        }

        string text = NoteBox.Text.Trim();
        // An empty note after trimming means deletion, the same outcome as the delete button.
        Note = text.Length == 0 ? null : text;   // une note vide = « supprimer la note »
        DialogResult = true;
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // Deletion skips billing validation and leaves CaseName and AdjustedSeconds unset: the
        // caller keeps the call's billing as it was.
        Note = null;
        Deleted = true;
        DialogResult = true;
    }
}
