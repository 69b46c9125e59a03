/*
 * Lets the user send the typed email to LicenseManager.NotifyAtLaunchAsync and shows the returned
 * message in a colour that depends on its outcome, or opens an offers web page through the shell.
 * Once the native window handle exists, it also sets DWM attribute 20 on it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using TelephoneSip.Licensing;

namespace TelephoneSip.UI;

/// <summary>
/// Fenêtre de la phase de test : demander à être prévenu de la mise en service,
/// ou ouvrir la page des offres.
/// </summary>
public partial class BetaWindow : Window
{
    private readonly LicenseManager _license;

    public BetaWindow(LicenseManager license)
    {
        InitializeComponent();
        _license = license;
        // SourceInitialized is raised once the native handle exists; before that,
        // WindowInteropHelper.Handle would still be zero. The call's return value is ignored.
        SourceInitialized += (_, _) =>
        {
            int dark = 1;
            DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref dark, sizeof(int));
        };
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private async void OnNotifyClick(object sender, RoutedEventArgs e)
    {
        // Disabling the button while the request runs prevents a second send. The finally block
        // re-enables it whether the call returns or throws.
        NotifyButton.IsEnabled = false;
        try
        {
            var result = await _license.NotifyAtLaunchAsync(EmailBox.Text);
            MessageText.Text = result.Message;
            // One colour marks success and the other failure; only on success is the email box
            // cleared.
            MessageText.Foreground = new SolidColorBrush(result.Ok
                ? Color.FromRgb(0x4A, 0xDE, 0x80)
                : Color.FromRgb(0xFF, 0x8A, 0x8F));
            MessageText.Visibility = Visibility.Visible;
            if (result.Ok) EmailBox.Text = "";
        }
        finally
        {
            NotifyButton.IsEnabled = true;
        }
    }

    private void OnOffersClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the address with the default handler. Any
            // exception is swallowed, so a failure shows nothing.
            Process.Start(new ProcessStartInfo("https://softphone.example/softphone-professionnel/#offres")
            {
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Sans navigateur, rien à ouvrir.
        }
    }
}
