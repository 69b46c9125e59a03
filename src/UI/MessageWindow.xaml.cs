using System.Windows;
using System.Windows.Media;

namespace TelephoneSip.UI;

/// <summary>
/// Boîte de message aux couleurs d'AlloDesk, qui remplace les MessageBox.
/// MessageBox reste pour les chemins sans fenêtre vivante (plantage, démarrage).
///
/// Utilisation : MessageWindow.Confirm(window, "Titre", "Texte") retourne true sur
/// « Oui » ; MessageWindow.Info(...) signale un état sans rien demander.
/// </summary>
public partial class MessageWindow : Window
{
    private MessageWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns true only when "Yes" set DialogResult; closing the window or pressing the cancel
    /// button gives false or null, both read as refusal.
    /// </summary>
    public static bool Confirm(
        Window? owner,
        string title,
        string message,
        string yesLabel = "Oui",
        string noLabel  = "Annuler",
        bool   danger   = false)
    {
        var win = new MessageWindow();
        win.Prepare(owner, title, message);
        win.YesButton.Content = yesLabel;
        win.NoButton.Content  = noLabel;
        // Danger mode swaps the icon for the trash one and turns the tile and the Yes button red;
        // labels stay as passed.
        if (danger)
        {
            // Action irréversible : la tuile passe au rouge, le Oui aussi.
            win.TileIcon.Data         = (Geometry)win.FindResource("Icon.Trash");
            win.TileIcon.Foreground   = (Brush)win.FindResource("RedBrush");
            win.Tile.Background       = (Brush)win.FindResource("RedSoftBrush");
            win.YesButton.Background  = (Brush)win.FindResource("RedBrush");
        }
        // ShowDialog returns bool?, so comparing to true maps null to false.
        return win.ShowDialog() == true;
    }

    /// <summary>Affiche un état ou une aide avec un bouton unique.</summary>
    public static void Info(Window? owner, string title, string message, bool warning = false)
    {
        var win = new MessageWindow();
        win.Prepare(owner, title, message);
        // Info has a single button: No is hidden and Yes doubles as cancel, so Escape also closes
        // the window.
        win.NoButton.Visibility = Visibility.Collapsed;
        win.YesButton.Content = "OK";
        win.YesButton.IsCancel = true;
        // The warning flag picks the alert icon and amber colours; otherwise the info icon keeps
        // its default colours.
        win.TileIcon.Data = (Geometry)win.FindResource(warning ? "Icon.Alert" : "Icon.Info");
        if (warning)
        {
            win.TileIcon.Foreground = (Brush)win.FindResource("AmberBrush");
            win.Tile.Background     = (Brush)win.FindResource("AmberSoftBrush");
        }
        win.ShowDialog();
    }

    /// <summary>
    /// A hidden or null owner cannot anchor the dialog, so it falls back to screen centre.
    /// </summary>
    private void Prepare(Window? owner, string title, string message)
    {
        // Centrée sur la fenêtre à l'écran si elle est visible, sinon comme une MessageBox.
        if (owner is { IsVisible: true }) { Owner = owner; }
        else { WindowStartupLocation = WindowStartupLocation.CenterScreen; }
        TitleText.Text   = title;
        MessageText.Text = message;
    }

    /// <summary>
    /// Only Yes sets a result; No is expected to close through its cancel role, leaving
    /// DialogResult false.
    /// </summary>
    private void OnYesClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
