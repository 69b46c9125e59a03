using System.Windows;
using System.Linq;
using System.Windows.Controls;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Liste des numéros bloqués, avec une case de recherche.
/// On peut en débloquer un ou en bloquer un nouveau.
/// </summary>
public partial class BlockedView : UserControl
{
    /// <summary>Demande de déblocage d’un numéro.</summary>
    public event Action<BlockedNumber>? UnblockRequested;

    /// <summary>Demande d’ajout d’un numéro à la liste.</summary>
    public event Action? BlockRequested;

    private List<BlockedNumber> _all = new();

    public BlockedView()
    {
        InitializeComponent();
    }

    /// <summary>Affiche les numéros bloqués.</summary>
    public void Show(List<BlockedNumber> numbers)
    {
        // The list is kept by reference, and later changes to it appear only on the next Show or
        // search edit.
        _all = numbers;
        Apply();
    }

    private void Apply()
    {
        var query = SearchBox.Text.Trim();
        // Les chiffres seuls aussi : un numéro tapé sans espaces retrouve le numéro
        // affiché avec ses espaces.
        var digits = new string(query.Where(char.IsDigit).ToArray());
        // An empty query shows the whole list as is. Digit matching needs at least two digits,
        // because a single digit would match almost every number; spaces are stripped from
        // NumberText so typed digits match across its grouping.
        var shown = query.Length == 0
            ? _all
            : _all.Where(b => b.DisplayText.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                           || (digits.Length >= 2 && b.NumberText.Replace(" ", "").Contains(digits, StringComparison.Ordinal)))
                  .ToList();
        BlockedList.ItemsSource = shown;
        // The empty message depends on the full list, not the filtered one, so a search with no
        // hits shows no "empty" text.
        EmptyText.Visibility = _all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = _all.Count == 0 ? ""
            : query.Length == 0 ? $"{_all.Count} numéro{(_all.Count > 1 ? "s" : "")} bloqué{(_all.Count > 1 ? "s" : "")}"
            // Le décompte du filtrage rend le « sur combien » visible : on voit d’un coup
            // d’œil qu’on fouille une longue liste, pas que la recherche ne trouve rien.
            : $"{shown.Count} sur {_all.Count}";
    }

    /// <summary>Fixe le texte de la case de recherche.</summary>
    public void SetSearch(string text)
    {
        // Assigning the same text would raise TextChanged and filter again for nothing.
        if (SearchBox.Text != text)
            SearchBox.Text = text;
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still running, before BlockedList
        // exists.
        if (BlockedList is not null) Apply();
    }

    private void OnUnblockClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is BlockedNumber b)
            UnblockRequested?.Invoke(b);
    }

    private void OnBlockClick(object sender, RoutedEventArgs e) => BlockRequested?.Invoke();
}
