using System.IO;
using System.Reflection;
using System.Windows;

namespace TelephoneSip.UI;

/// <summary>
/// Fenêtre « à propos » : identité de l'application (version, date de compilation, licences),
/// avec recherche manuelle de mise à jour.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// When null, the constructor hides the update button and the click handler does nothing.
    /// </summary>
    private readonly Func<Task<string>>? _checkForUpdate;

    public AboutWindow(Func<Task<string>>? checkForUpdate = null)
    {
        InitializeComponent();
        _checkForUpdate = checkForUpdate;
        CheckUpdateButton.Visibility = checkForUpdate is null ? Visibility.Collapsed : Visibility.Visible;

        var assembly = typeof(AboutWindow).Assembly;
        VersionText.Text = assembly.GetName().Version?.ToString(3) ?? "inconnue";
        // Takes the first assembly metadata entry whose key is "BuildDate"; a missing or blank
        // value shows "inconnue".
        string? build = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        DateText.Text = string.IsNullOrWhiteSpace(build) ? "inconnue" : build!;
        string? copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
        CopyrightText.Text = string.IsNullOrWhiteSpace(copyright) ? "© Pelletia" : copyright!;
    }

    private void OnThirdPartyClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The notices file is looked up next to the executable; if opening it throws, the path is
        // shown in a message instead.
        string file = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Repli : proposer un copier pour coller le chemin dans l'Explorateur.
            MessageWindow.Info(this, "Licences tierces", "Le fichier des licences est introuvable :\n" + file, true);
        }
    }

    private void OnLinkNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // Any failure to launch the browser is silently ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
        // Set even when the launch fails, so the event is always marked handled.
        e.Handled = true;
    }

    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        if (_checkForUpdate is null) return;
        // The button stays disabled until the finally block, so checks cannot overlap.
        CheckUpdateButton.IsEnabled = false;
        UpdateResultText.Text = "Recherche en cours…";
        UpdateResultText.Visibility = Visibility.Visible;
        try
        {
            UpdateResultText.Text = await _checkForUpdate();
        }
        catch (Exception ex)
        {
            // Errors from the callback are shown in the same text block instead of propagating out
            // of the async void handler.
            UpdateResultText.Text = "Recherche impossible : " + ex.Message;
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>Demande l'ouverture du journal des changements.</summary>
    public event Action? ReleaseNotesRequested;

    private void OnReleaseNotesClick(object sender, RoutedEventArgs e)
    {
        // La fenêtre « à propos » se ferme avant que le journal ne soit demandé.
        Close();
        ReleaseNotesRequested?.Invoke();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
