/*
 * Builds an end-of-trial summary from the call history between two instants and records whether
 * the user asked to enter a licence. The constructor is private, so Create is the only entry
 * point. The caller shows the window and reads LicenceRequested once it has closed.
 */
using System.Windows;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>Bilan de fin d'essai : ce que l'essai a servi à faire, et le chemin vers une licence.</summary>
public partial class TrialEndWindow : Window
{
    private TrialEndWindow()
    {
        InitializeComponent();
    }

    /// <summary>L'utilisateur veut saisir sa licence : l'appelant ouvre la rubrique Licence.</summary>
    public bool LicenceRequested { get; private set; }

    /// <summary>Prépare le bilan des appels de la période d'essai, sans l'afficher.</summary>
    public static TrialEndWindow Create(Window? owner, CallHistoryRepository history, DateTimeOffset start, DateTimeOffset end, string? migrationCode)
    {
        var window = new TrialEndWindow();
        // Without an owner, the window is centred on the screen.
        if (owner != null) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Only the start is passed to the history query; calls starting at or after end are
        // dropped here, so the end is exclusive.
        var calls = history.GetSince(start, 50000, allLines: true).Where(c => c.StartedAt < end).ToList();
        int answered = calls.Count(c => c.Status == CallRecord.StatusAnswered);
        int messages = calls.Count(c => c.HasVoicemailMessage);
        // Voicemail calls are left out so that a left message is not also counted as a recording.
        int recordings = calls.Count(c => c.HasRecording && !c.IsVoicemail);
        window.PeriodText.Text = $"Du {start.LocalDateTime:dd/MM/yyyy} au {end.LocalDateTime:dd/MM/yyyy}";
        window.SummaryText.Text = $"Pendant l'essai : {Plural(calls.Count, "appel")}, dont {answered} répondu{(answered > 1 ? "s" : "")} ; "
            + $"{Plural(messages, "message")} laissé{(messages > 1 ? "s" : "")} sur le répondeur ; {Plural(recordings, "enregistrement")}.";
        if (!string.IsNullOrEmpty(migrationCode))
        {
            window.MigrationText.Text = "Votre code de migration : " + migrationCode + " (à indiquer lors de l'achat).";
            window.MigrationText.Visibility = Visibility.Visible;
        }
        return window;
    }

    /// <summary>
    /// Adds an s only above one, so zero stays singular: Plural(0, "appel") gives "0 appel" and
    /// Plural(2, "appel") gives "2 appels".
    /// </summary>
    private static string Plural(int count, string word) => count + " " + word + (count > 1 ? "s" : "");

    private void OnLicenceClick(object sender, RoutedEventArgs e)
    {
        LicenceRequested = true;
        Close();
    }

    private void OnOffersClick(object sender, RoutedEventArgs e)
    {
        // If the browser cannot be opened, nothing is reported and the window stays open.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ProWindow.BuyUrl) { UseShellExecute = true });
        }
        catch { }
    }
}
