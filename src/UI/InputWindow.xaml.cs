using System.Windows;

namespace TelephoneSip.UI;

public partial class InputWindow : Window
{
    private InputWindow() { InitializeComponent(); }

    /// <summary>
    /// Blocks until the dialog closes; returns the box text, possibly empty, only when OK set
    /// DialogResult, otherwise null.
    /// </summary>
    public static string? Ask(Window? owner, string title, string label, string hint = "", string placeholder = "", string initial = "")
    {
        var w = new InputWindow();
        // Owner de algo oculto (en tray) hace que el ZOrder no lo acepte
        // de primero; sin owner la ventana es autónoma y no compite.
        if (owner != null && owner.IsVisible) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.TitleText.Text = title;
        w.LabelText.Text = label;
        w.HintText.Text = hint;
        // Placeholder goes in Tag, so only a template or style reading Tag can show it.
        w.ValueBox.Tag = placeholder;
        w.ValueBox.Text = initial;
        w.ValueBox.SelectAll();
        // Focus waits for Loaded because the box cannot take focus before the window is shown.
        w.Loaded += (_, _) => w.ValueBox.Focus();
        return w.ShowDialog() == true ? w.ValueBox.Text : null;
    }

    private void OnOkClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
