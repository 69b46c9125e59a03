using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Licensing;

namespace TelephoneSip.UI;

/// <summary>Liste des postes déjà activés, avec le moyen de libérer l'un d'eux sans passer par l'interface d'administration.</summary>
public partial class DeviceLimitWindow : Window
{
    long? _chosen;

    DeviceLimitWindow(ActivationOutcome outcome)
    {
        InitializeComponent();
        MessageText.Text = outcome.Message;
        DeviceList.ItemsSource = outcome.Devices;
    }

    /// <summary>Affiche la fenêtre ; renvoie l'identifiant du poste libéré, ou null si l'utilisateur renonce.</summary>
    public static long? Choose(Window owner, ActivationOutcome outcome)
    {
        var win = new DeviceLimitWindow(outcome) { Owner = owner };
        // Only a release click sets DialogResult true; Cancel (IsCancel) or closing leaves it
        // false or null, so the result is null even if an id was never chosen.
        return win.ShowDialog() != true ? null : win._chosen;
    }

    void OnReleaseClick(object sender, RoutedEventArgs e)
    {
        // Tag is bound to each device's Id; a click whose Tag is not a long is ignored and the
        // dialog stays open.
        if (sender is Button btn && btn.Tag is long id)
        {
            _chosen = id;
            DialogResult = true;
        }
    }
}
