using System.Windows;
using TelephoneSip.Licensing;

namespace TelephoneSip.UI;

/// <summary>Les offres Pro : l'achat se fait en ligne, une licence déjà achetée se saisit dans les paramètres.</summary>
public partial class ProOffersWindow : Window
{
    public ProOffersWindow(LicenseManager license)
    {
        InitializeComponent();
        StatusText.Text = license.PlanLabel + " · " + license.StatusText;
        OfferList.ItemsSource = new[] { "pro_annuel", "pro_vie", "equipe", "entreprise" }
            .Select(type => LicenseManager.PlanName(type)).ToList();
    }

    /// <summary>L'utilisateur veut saisir sa licence : l'appelant ouvre le formulaire une fois la fenêtre fermée.</summary>
    public bool KeyRequested { get; private set; }

    private void OnKeyClick(object sender, RoutedEventArgs e)
    {
        KeyRequested = true;
        Close();
    }

    private void OnBuyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ProWindow.BuyUrl) { UseShellExecute = true });
        }
        catch { }
    }
}
