/*
 * Shows the current licence plan and status, and lets the user start a trial or open the offers
 * window. The constructor fills every indicator once, through Refresh, from the LicenseManager it
 * receives; nothing refreshes them afterwards. A successful trial ends the window with
 * DialogResult true. Asking for a key from the offers window raises KeyRequested and closes this
 * window, so the caller can open its key form.
 */
using TelephoneSip.Licensing;

namespace TelephoneSip.UI;

/// <summary>
/// Fenêtre de fonctionnalité Pro absente ou expirée.
/// </summary>
public partial class ProWindow : System.Windows.Window
{
    public const string BuyUrl = "https://softphone-vendor.example/softphone-professionnel/";
    private readonly LicenseManager _license;

    public ProWindow(LicenseManager license)
    {
        InitializeComponent();
        _license = license;
        // The native window handle exists only after the window source is created, so the title
        // bar attribute is applied on SourceInitialized rather than in the constructor.
        SourceInitialized += (_, _) => UseDarkTitleBar();
        // Refresh reads _license, so it must come after the assignment above.
        Refresh();
    }

    private void UseDarkTitleBar()
    {
        try
        {
            var on = 1;
            // Sets attribute 20 to 1 for this window's handle. The returned code is not checked,
            // and any exception is ignored, so the window opens either way.
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 20, ref on, sizeof(int));
        }
        catch { }
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>L'utilisateur veut saisir une clé : l'appelant ouvre le formulaire.</summary>
    public event System.Action? KeyRequested;

    private void Refresh()
    {
        // The banner is hidden on the free plan and during the beta. Any other status shows it,
        // and Expired or NeedsCheck also get their own banner colours and the DGold icon brush
        // below.
        StatusBanner.Visibility = _license.Status == LicenseStatus.Free || _license.IsBeta
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        StatusText.Text = _license.PlanLabel + " · " + _license.StatusText;
        if (_license.Status == LicenseStatus.Expired || _license.Status == LicenseStatus.NeedsCheck)
        {
            StatusBanner.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x29, 0x10));
            StatusBanner.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5C, 0x4A, 0x1A));
            StatusIcon.Foreground = (System.Windows.Media.Brush)FindResource("DGold");
        }
        BetaNote.Visibility = _license.IsBeta ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The trial offer appears only on the free plan and only while the trial has not yet been
        // used.
        TrialPanel.Visibility = _license.Status == LicenseStatus.Free && !_license.TrialUsed
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private async void OnTrialClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button stays disabled while the request runs, so a second click cannot start another
        // trial. The previous error text is hidden until a new failure shows it again.
        TrialButton.IsEnabled = false;
        MessageText.Visibility = System.Windows.Visibility.Collapsed;
        var result = await _license.StartTrialAsync();
        TrialButton.IsEnabled = true;
        if (result.Ok)
        {
            MessageWindow.Info(this, "Essai activé", result.Message);
            // Setting DialogResult closes the dialog and reports success to the code that showed
            // it.
            DialogResult = true;
            return;
        }
        MessageText.Text = result.Message;
        MessageText.Visibility = System.Windows.Visibility.Visible;
    }

    private void OnOffersClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var offers = new ProOffersWindow(_license) { Owner = this };
        offers.ShowDialog();
        // KeyRequested on the offers window is a flag, read after its modal loop returns. It is
        // passed on as this window's event, and this window then closes without a DialogResult.
        if (offers.KeyRequested)
        {
            KeyRequested?.Invoke();
            Close();
        }
    }
}
