using System.Windows;
using TelephoneSip.Audio;

namespace TelephoneSip.UI;

/// <summary>
/// Fenêtre d'installation du module de reconnaissance vocale : propose de le télécharger
/// (une seule fois), le vérifie puis le met en place. Voir <see cref="SpeechModel"/>.
/// </summary>
public partial class SpeechSetupWindow : System.Windows.Window
{
    private CancellationTokenSource? _cancel;

    public SpeechSetupWindow()
    {
        InitializeComponent();
        IntroText.Text = "Pour transformer votre voix en texte, AlloDesk a besoin d'un module de reconnaissance de la parole ("
                         + SpeechModel.SizeText + "). Il se télécharge une seule fois.";
    }

    /// <summary>
    /// Installe le module s'il manque (après confirmation de l'utilisateur). Retourne
    /// <c>true</c> si le module est présent à la sortie — c'est-à-dire aussi s'il était déjà là.
    /// </summary>
    public static bool EnsureInstalled(Window owner)
    {
        if (SpeechModel.IsInstalled) return true;

        var win = new SpeechSetupWindow { Owner = owner };
        // A null result also counts as not installed.
        return win.ShowDialog() == true;
    }

    // ── Téléchargement ──────────────────────────────────────────────────────────
    private async void OnInstallClick(object sender, RoutedEventArgs e)
    {
        // Stops a second click from starting a concurrent download with a second token source.
        InstallButton.IsEnabled = false;
        DownloadBar.Visibility = Visibility.Visible;
        DownloadBar.Value = 0;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
        StatusText.Text = "Téléchargement…";
        LaterButton.Content = "Annuler";

        _cancel = new CancellationTokenSource();
        // Created on the UI thread, so the callback runs there and may touch controls directly.
        var progress = new Progress<double>(p =>
        {
            // p is a fraction from 0 to 1. For example, 0.425 gives a bar value of 42.5 and the
            // text "42 %".
            DownloadBar.Value = p * 100;
            StatusText.Text = "Téléchargement… " + ((int)(p * 100)) + " %";
        });

        try
        {
            await SpeechModel.DownloadAsync(progress, _cancel.Token);
            // Setting DialogResult closes the dialog, so ShowDialog in EnsureInstalled returns
            // true only after a completed download.
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            // Annulé : on referme sans changer le résultat (figé à « plus tard »).
        }
        catch (Exception ex)
        {
            // Hors-ligne ou pare-feu : on le dit en clair et on propose de recommencer.
            DownloadBar.Visibility = Visibility.Collapsed;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("RedBrush");
            StatusText.Text = "Le téléchargement n'a pas abouti. Vérifiez la connexion Internet, puis réessayez.\n"
                              + ex.Message;
            InstallButton.Content = "Réessayer";
            InstallButton.IsEnabled = true;
            LaterButton.Content = "Plus tard";
        }
        finally
        {
            _cancel?.Dispose();
            // Cleared after disposal so a later OnLaterClick or OnClosing never calls Cancel on a
            // disposed source.
            _cancel = null;
        }
    }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        _cancel?.Cancel();
        // Cancel first so a running download stops. Its await then ends in
        // OperationCanceledException while the result stays false.
        DialogResult = false;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing with the title-bar button during a download also stops it. ShowDialog then
        // returns false, not true.
        _cancel?.Cancel();
        base.OnClosing(e);
    }
}
