using System.Windows;
using System.Windows.Controls;

namespace TelephoneSip.UI;

/// <summary>
/// « Signaler un problème » : on décrit le problème, on coche la case pour
/// joindre le journal, on envoie.
/// </summary>
public partial class BugReportWindow : Window
{
    public BugReportWindow()
    {
        InitializeComponent();
        ToText.Text = "À l'équipe ValdaRa : support@assistance.example";
        Loaded += (_, _) => DescriptionBox.Focus();
    }

    /// <summary>Ce que l'utilisateur a écrit.</summary>
    public string Description => DescriptionBox.Text.Trim();

    private void OnInputChanged(object sender, RoutedEventArgs e)
    {
        // This handler can run during InitializeComponent, before SendButton is created.
        if (SendButton is not null)
            SendButton.IsEnabled = ConsentBox.IsChecked == true && DescriptionBox.Text.Trim().Length > 0;
    }

    private void OnSendClick(object sender, RoutedEventArgs e)
    {
        // The same rule as the button's enabled state is checked again here; whitespace-only text
        // counts as empty because Description is trimmed.
        if (ConsentBox.IsChecked != true || Description.Length == 0)
        {
            MessageText.Text = "Décrivez le problème et cochez la case pour joindre le journal.";
            MessageText.Visibility = Visibility.Visible;
            return;
        }
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
