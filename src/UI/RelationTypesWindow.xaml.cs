/*
 * Lets the user edit the list of relation types as rows held in memory, then writes them all back
 * at once. Each Row wraps a RelationType and keeps its own editable Name and Color copies, so
 * adds, edits and removals touch only the row collection until Save copies the trimmed values into
 * the types and passes the whole list to the repository's SaveAll. The constructor also records
 * each loaded type's starting name by id, which RenamedTo uses after the dialog to map an old name
 * to its current one.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>Gestion des types de relation (nom + couleur), depuis les Relations. Annuler n'enregistre rien.</summary>
public partial class RelationTypesWindow : Window
{
    private readonly RelationTypeRepository _repository;
    private readonly ObservableCollection<Row> _rows = new();
    /// <summary>
    /// Starting name of every type loaded in the constructor, keyed by id; rows added later are not
    /// in it.
    /// </summary>
    private readonly Dictionary<long, string> _originalNames = new();

    public RelationTypesWindow(RelationTypeRepository repository)
    {
        InitializeComponent();
        _repository = repository;
        foreach (var type in repository.GetAll())
        {
            _rows.Add(new Row(type));
            _originalNames[type.Id] = type.Name;
        }
        TypesList.ItemsSource = _rows;
    }

    /// <summary>Nouveau nom d'un type à partir de son nom d'origine (utilisé pour mettre à jour les relations du client).</summary>
    public string? RenamedTo(string originalName)
    {
        if (string.IsNullOrWhiteSpace(originalName)) return null;
        // When no name matches, FirstOrDefault yields the default pair, whose Key is 0; the id !=
        // 0 test below treats that as not found.
        var id = _originalNames.FirstOrDefault(p => string.Equals(p.Value, originalName, StringComparison.CurrentCultureIgnoreCase)).Key;
        // Falls back to a row whose current name equals the given name, so an unchanged or newly
        // added name still resolves; a removed type with no such row gives null.
        var row = _rows.FirstOrDefault(r => r.Type.Id == id && id != 0) ?? _rows.FirstOrDefault(r => string.Equals(r.Name, originalName, StringComparison.CurrentCultureIgnoreCase));
        return row?.Name;
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        var name = NewNameBox.Text.Trim();
        if (name.Length == 0) { NewNameBox.Focus(); return; }
        // Compares trimmed names case-insensitively, like the save check, so "Ami" and " ami "
        // count as the same type.
        if (_rows.Any(r => string.Equals(r.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase)))
        {
            ShowError("Ce type existe déjà.");
            return;
        }
        // Couleur par défaut : la suivante dans la palette.
        var color = RelationColors.Palette[_rows.Count % RelationColors.Palette.Count].Key;
        _rows.Add(new Row(new RelationType { Name = name, Color = color }));
        NewNameBox.Text = "";
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void OnNewNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { OnAddClick(sender, e); e.Handled = true; }
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        // The remove button's DataContext is the row it sits in; a sender with any other context
        // is ignored.
        if ((sender as FrameworkElement)?.DataContext is Row row) _rows.Remove(row);
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // All rows are checked before anything is written: an empty trimmed name or a second
        // case-insensitively equal name stops at the first error and saves nothing.
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var row in _rows)
        {
            var name = row.Name.Trim();
            if (name.Length == 0) { ShowError("Un type n'a pas de nom : renseignez-le ou supprimez-le."); return; }
            if (!seen.Add(name)) { ShowError($"Deux types portent le nom « {name} »."); return; }
        }
        try
        {
            foreach (var row in _rows)
            {
                row.Type.Name = row.Name.Trim();
                row.Type.Color = row.Color;
            }
            _repository.SaveAll(_rows.Select(r => r.Type).ToList());
            // Setting DialogResult closes the window and reports success to the caller; if SaveAll
            // throws, the window stays open showing the message.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowError("Enregistrement impossible : " + ex.Message);
        }
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>Un couleur de la palette, pour le menu du sélecteur de couleur.</summary>
    public sealed class ColorChoice
    {
        public string Key { get; init; } = "";
        public string Name { get; init; } = "";
        public System.Windows.Media.Brush Brush => RelationColors.BrushOf(Key);
    }

    public sealed class Row
    {
        public Row(RelationType type)
        {
            Type = type;
            Name = type.Name;
            // A stored color not in the palette, compared ignoring case, is replaced by the last
            // palette entry, so the picker always starts on one of its own choices.
            Color = Colors.Any(c => string.Equals(c.Key, type.Color, StringComparison.OrdinalIgnoreCase))
                ? type.Color
                : Colors[^1].Key;
        }
        public RelationType Type { get; }
        /// <summary>Les couleurs proposées par le menu du sélecteur.</summary>
        public IReadOnlyList<ColorChoice> Colors { get; } = RelationColors.Palette
            .Select(p => new ColorChoice { Key = p.Key, Name = p.Value }).ToList();
        public string Name { get; set; }
        public string Color { get; set; }
    }
}
