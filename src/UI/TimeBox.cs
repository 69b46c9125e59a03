using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelephoneSip.UI;

/// <summary>
/// Aide la saisie d'une heure dans un champ 5 caractères (HH:mm) : seuls les
/// chiffres et « : » sont acceptés, un « : » est ajouté tout seul après les
/// deux chiffres de l'heure.
/// </summary>
public static class TimeBox
{
    /// <summary>
    /// Attach once per box. Each call adds the handlers again.
    /// </summary>
    public static void Attach(params TextBox[] boxes)
    {
        foreach (var box in boxes)
        {
            // Five characters fits HH:mm.
            box.MaxLength = 5;
            box.PreviewTextInput += OnPreviewTextInput;
            DataObject.AddPastingHandler(box, OnPasting);
        }
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var box = (TextBox)sender;
        var input = e.Text;
        // Any input that is not a single digit or ":" is blocked, which includes IME strings of
        // several characters.
        if (input.Length != 1 || (!char.IsDigit(input[0]) && input[0] != ':'))
        {
            e.Handled = true;
            return;
        }
        // Après deux chiffres, le « : » se pose tout seul.
        if (char.IsDigit(input[0]) && box.Text.Length == 2 && !box.Text.Contains(':')
            && box.SelectionLength == 0 && box.CaretIndex == 2)
        {
            box.Text += ":";
            box.CaretIndex = 3;
        }
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        var text = (e.DataObject.GetData(System.Windows.DataFormats.Text) as string) ?? "";
        // The paste is only checked for allowed characters. Its length is still limited by
        // MaxLength.
        if (!text.All(c => char.IsDigit(c) || c == ':')) e.CancelCommand();
    }
}
