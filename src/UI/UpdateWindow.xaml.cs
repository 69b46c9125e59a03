using System.ComponentModel;
using System.Windows;
using TelephoneSip.Core;

namespace TelephoneSip.UI;

/// <summary>Propose une nouvelle version : téléchargement puis installation, qui ferme l'application.</summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _update;
    private readonly Func<UpdateInfo, IProgress<double>?, Task> _install;
    private bool _installing;

    public UpdateWindow(UpdateInfo update, string current, Func<UpdateInfo, IProgress<double>?, Task> install)
    {
        InitializeComponent();
        _update = update;
        _install = install;
        TitleText.Text = "La version " + update.VersionText + " est disponible";
        VersionText.Text = "Version installée : " + current + ". L'installation ferme l'application, puis la relance.";
    }

    /// <summary>Vrai dès que l'utilisateur a lancé l'installation (la fenêtre fermée sans cela reporte cette version).</summary>
    public bool InstallStarted { get; private set; }

    /// <summary>Posé par l'application quand elle s'arrête : la fenêtre se ferme alors même pendant l'installation.</summary>
    public bool AllowClose { get; set; }

    private async void OnInstallClick(object sender, RoutedEventArgs e)
    {
        InstallStarted = true;
        _installing = true;
        InstallButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        DownloadBar.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "Téléchargement…";
        // Created on the UI thread, so the reports come back on it.
        var progress = new Progress<double>(p =>
        {
            DownloadBar.Value = p * 100;
            StatusText.Text = "Téléchargement… " + (int)(p * 100) + " %";
        });
        try
        {
            await _install(_update, progress);
        }
        catch (Exception ex)
        {
            // The install's messages are written to be shown as they are.
            DownloadBar.Visibility = Visibility.Collapsed;
            StatusText.Text = "Installation impossible : " + ex.Message;
            InstallButton.Content = "Réessayer";
            InstallButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
        }
        finally
        {
            _installing = false;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A download under way ends in the installer: the window stays until the application stops.
        if (_installing && !AllowClose)
            e.Cancel = true;
        base.OnClosing(e);
    }
}
