/*
 * Builds one bordered card per postal address inside the Rows panel and tracks each card's
 * controls in a Row kept in _rows. Load rebuilds the cards from a sequence of addresses, and
 * Collect reads them back, trimmed, as new PostalAddress objects that keep each source Id. When
 * AddressSuggest is enabled, typing in a street box waits briefly, then searches. A suggestion
 * picked by mouse, Enter or the Down key is copied into the card by Apply, whose Filling flag
 * stops that text from starting a new search. LabelPicker supplies the label combo box, whose
 * extra entry asks for a custom name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TelephoneSip.Core;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Éditeur d'adresses postales : une carte par adresse, chacune avec son nom.
/// Saisir la rue déclenche des propositions.
/// </summary>
public partial class AddressesEditor : UserControl
{
    /// <summary>
    /// Holds the controls of one card and the address it was built from, so the handlers and
    /// Collect reach them without searching the visual tree.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Only the Id of this loaded address is copied back in Collect; every other field is read
        /// from the boxes.
        /// </summary>
        public PostalAddress Source = null!;
        public Border Panel = null!;
        public ComboBox Label = null!;
        public TextBox Address = null!;
        public TextBox Address2 = null!;
        public TextBox PostalCode = null!;
        public TextBox City = null!;
        public CountryBox Country = null!;
        public Popup Popup = null!;
        public ListBox List = null!;
        /// <summary>Recherche en cours : une frappe la remplace.</summary>
        public CancellationTokenSource? Pending;
        /// <summary>Posé pendant un remplissage, sinon on recherche le texte qu'on vient d'écrire.</summary>
        public bool Filling;
    }

    /// <summary>
    /// Same order as the cards added to Rows, so Collect returns addresses in card order.
    /// </summary>
    private readonly List<Row> _rows = new();

    public AddressesEditor()
    {
        InitializeComponent();
        // When suggestions are off, the hint drops any mention of them; otherwise the text set in
        // XAML stays.
        if (!AddressSuggest.Enabled)
            HintText.Text = "La première adresse est l'adresse principale.";
    }

    public void Load(IEnumerable<PostalAddress> addresses)
    {
        // Only the cards recorded in _rows are taken out of Rows before the list is cleared.
        foreach (var r in _rows.ToList()) Rows.Children.Remove(r.Panel);
        _rows.Clear();
        foreach (var address in addresses)
            AddRow(address);
        // An empty sequence still leaves one blank card to type into, matching RemoveRow, which
        // never removes the last card.
        if (_rows.Count == 0) AddRow(new PostalAddress());
    }

    /// <summary>
    /// The label goes through LabelPicker.Value, so an empty or custom-entry selection becomes
    /// "other"; addresses whose fields are all empty are then dropped.
    /// </summary>
    public List<PostalAddress> Collect()
    {
        // Une adresse entièrement vide n'est pas gardée.
        return _rows.Select(r => new PostalAddress
            {
                Id = r.Source.Id,
                Label = LabelPicker.Value(r.Label),
                Address = r.Address.Text.Trim(),
                Address2 = r.Address2.Text.Trim(),
                PostalCode = r.PostalCode.Text.Trim(),
                City = r.City.Text.Trim(),
                Country = r.Country.Value
            })
            .Where(a => !a.IsEmpty)
            .ToList();
    }

    /// <summary>
    /// MaxLength caps each box: 160 for both street lines, 12 for the postal code and 80 for the
    /// city, as passed by AddRow.
    /// </summary>
    private TextBox Box(string hint, int maxLength, string text) => new()
    {
        Style = (Style)FindResource("HintBox"),
        Tag = hint,
        MaxLength = maxLength,
        Text = text
    };

    /// <summary>
    /// Every handler below captures this card's Row, so events on one card only touch that card's
    /// controls.
    /// </summary>
    private void AddRow(PostalAddress address)
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(12, 10, 12, 12),
            CornerRadius = new CornerRadius(14),
            Background = (Brush)FindResource("PaperBrush"),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1)
        };
        var stack = new StackPanel();
        card.Child = stack;

        var head = new DockPanel { };
        var remove = new Button
        {
            Style = (Style)FindResource("IconBtn"),
            Width = 36,
            Height = 36,
            ToolTip = "Retirer cette adresse",
            Content = new IconView
            {
                Width = 16,
                Height = 16,
                Foreground = (Brush)FindResource("MutedBrush"),
                Data = (System.Windows.Media.Geometry)FindResource("Icon.Close")
            }
        };
        // The button is docked right and added before the label, so it stays at the right edge
        // while the label, added last, gets the rest of the row, left-aligned at 200 wide.
        DockPanel.SetDock(remove, Dock.Right);
        // An empty address label makes LabelPicker select the first entry of AddressLabels.
        var label = LabelPicker.Create(ContactLabels.AddressLabels, address.Label,
            Window.GetWindow(this), "Nom de l'adresse", "Siège social, Entrepôt, Résidence secondaire…");
        label.Width = 200;
        label.Height = 40;
        label.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        head.Children.Add(remove);
        head.Children.Add(label);
        stack.Children.Add(head);

        var addressBox = Box("Numéro et rue (tapez pour voir des propositions)", 160, address.Address);
        addressBox.Margin = new Thickness(0, 10, 0, 0);
        addressBox.ToolTip = "Adresse postale";
        var list = new ListBox
        {
            MaxHeight = 220,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            ItemTemplate = (DataTemplate)FindResource("AddressSuggestionTemplate")
        };
        // StaysOpen keeps the popup from closing by itself; it is closed by focus loss, Escape,
        // Apply and queries shorter than four characters.
        var popup = new Popup
        {
            PlacementTarget = addressBox,
            Placement = PlacementMode.Bottom,
            StaysOpen = true,
            // Transparence permise pour les coins arrondis.
            AllowsTransparency = true,
            VerticalOffset = 4,
            Child = new Border
            {
                Background = (Brush)FindResource("CardBrush"),
                BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(6),
                Child = list
            }
        };
        // Le popup prend la largeur de la saisie.
        popup.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = addressBox });
        // The popup shares the street box's grid, but its position comes from PlacementTarget:
        // below that box with a 4-pixel gap.
        var line = new Grid();
        line.Children.Add(addressBox);
        line.Children.Add(popup);
        stack.Children.Add(line);

        var address2 = Box("Complément : bâtiment, étage, boîte postale, Cedex…", 160, address.Address2);
        address2.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(address2);

        // Columns are 120 for the postal code (left in column 0), an 8-pixel gap, the city taking
        // the remaining width, another gap, and 190 for the country.
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        var postalCode = Box("Code postal", 12, address.PostalCode);
        var city = Box("Ville", 80, address.City);
        var country = new CountryBox { ToolTip = "Pays", Value = address.Country };
        Grid.SetColumn(city, 2);
        Grid.SetColumn(country, 4);
        grid.Children.Add(postalCode);
        grid.Children.Add(city);
        grid.Children.Add(country);
        stack.Children.Add(grid);

        var row = new Row
        {
            Source = address,
            Panel = card,
            Label = label,
            Address = addressBox,
            Address2 = address2,
            PostalCode = postalCode,
            City = city,
            Country = country,
            Popup = popup,
            List = list
        };
        remove.Click += (_, _) => RemoveRow(row);
        addressBox.TextChanged += (_, _) => OnAddressChanged(row);
        addressBox.PreviewKeyDown += (_, e) => OnAddressKeyDown(row, e);
        addressBox.LostKeyboardFocus += (_, e) =>
        {
            // The popup is closed when focus leaves the street box, except when focus moves into
            // the suggestion list, as the Down key does.
            if (e.NewFocus is not DependencyObject d || !list.IsAncestorOf(d)) popup.IsOpen = false;
        };
        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Finds the list item under the press and applies its suggestion at once. Marking the
            // press handled means the list does not process it further.
            if (e.OriginalSource is DependencyObject d
                && ItemsControl.ContainerFromElement(list, d) is ListBoxItem { DataContext: AddressSuggestion s })
            {
                Apply(row, s);
                e.Handled = true;
            }
        };
        list.KeyDown += (_, e) =>
        {
            // Enter applies the highlighted suggestion. Escape closes the popup and puts focus
            // back in the street box.
            if (e.Key == Key.Enter && list.SelectedItem is AddressSuggestion s) { Apply(row, s); e.Handled = true; }
            else if (e.Key == Key.Escape) { popup.IsOpen = false; addressBox.Focus(); e.Handled = true; }
        };

        _rows.Add(row);
        Rows.Children.Add(card);
    }

    private void RemoveRow(Row row)
    {
        // Cancelling the pending search stops a late result from filling or opening the popup of a
        // removed card.
        row.Pending?.Cancel();
        // The last card is cleared instead of removed; its label keeps its current choice.
        if (_rows.Count == 1)
        {
            row.Address.Text = row.Address2.Text = row.PostalCode.Text = row.City.Text = "";
            row.Country.Value = "";
            return;
        }
        _rows.Remove(row);
        Rows.Children.Remove(row.Panel);
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        // Une fois l'adresse principale posée, la suivante est de facturation.
        var label = _rows.Any(r => LabelPicker.Value(r.Label) == "main") ? "billing" : "main";
        AddRow(new PostalAddress { Label = label });
        // _rows[^1] is the row AddRow has just appended.
        _rows[^1].Address.Focus();
    }

    private async void OnAddressChanged(Row row)
    {
        // Text set by Apply arrives here with Filling true and starts no search.
        if (row.Filling || !AddressSuggest.Enabled) return;
        // Each keystroke cancels the previous delay or search, so only the latest text can fill
        // the list.
        row.Pending?.Cancel();
        var query = row.Address.Text.Trim();
        // Trimmed text under four characters closes the popup: "12r" closes it, while "12 r" goes
        // on to search.
        if (query.Length < 4) { row.Popup.IsOpen = false; return; }
        var cts = new CancellationTokenSource();
        row.Pending = cts;
        try
        {
            // On laisse la frappe finir.
            await Task.Delay(350, cts.Token);
            // Only text left unchanged for 350 ms reaches SearchAsync, which also receives the
            // card's current country value.
            var suggestions = await AddressSuggest.SearchAsync(query, row.Country.Value, cts.Token);
            // A newer keystroke may cancel the token after the search has returned; this check
            // keeps those stale results out of the list.
            if (cts.IsCancellationRequested) return;
            row.List.ItemsSource = suggestions;
            // The popup opens only if there are results and the street box still has focus, so
            // results that arrive after the user moved on stay hidden.
            row.Popup.IsOpen = suggestions.Count > 0 && (row.Address.IsKeyboardFocusWithin || row.Address.IsFocused);
        }
        catch (OperationCanceledException) { }
    }

    private void OnAddressKeyDown(Row row, KeyEventArgs e)
    {
        // Escape is consumed only while the popup is open; otherwise it passes on to other
        // handlers.
        if (e.Key == Key.Escape && row.Popup.IsOpen) { row.Popup.IsOpen = false; e.Handled = true; }
        else if (e.Key == Key.Down && row.Popup.IsOpen && row.List.Items.Count > 0)
        {
            // Selecting and focusing the first item moves focus into the list, which the
            // LostKeyboardFocus handler treats as a reason to keep the popup open. The container
            // can be null if it has not been generated yet, hence the null check.
            row.List.SelectedIndex = 0;
            (row.List.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && row.Popup.IsOpen && row.List.Items.Count > 0)
        {
            // Enter in the street box applies the first suggestion without going through the list.
            Apply(row, (AddressSuggestion)row.List.Items[0]!);
            e.Handled = true;
        }
    }

    /// <summary>Remplit la carte avec la proposition choisie.</summary>
    private static void Apply(Row row, AddressSuggestion suggestion)
    {
        row.Pending?.Cancel();
        // Filling stays true while the boxes are set, so the TextChanged raised by setting
        // Address.Text returns early. The finally block resets it even if a setter throws.
        row.Filling = true;
        try
        {
            row.Popup.IsOpen = false;
            // Empty suggestion fields leave the existing values. For example, a suggestion with no
            // street keeps the typed street but still replaces the city. Address2 is never
            // changed.
            if (suggestion.Street.Length > 0) row.Address.Text = suggestion.Street;
            if (suggestion.PostalCode.Length > 0) row.PostalCode.Text = suggestion.PostalCode;
            if (suggestion.City.Length > 0) row.City.Text = suggestion.City;
            if (suggestion.Country.Length > 0) row.Country.Value = suggestion.Country;
        }
        finally
        {
            row.Filling = false;
        }
        // Reste le complément : bâtiment, Cedex.
        row.Address2.Focus();
    }
}

/// <summary>Choisit un libellé dans la liste, ou en crée un nouveau.</summary>
public static class LabelPicker
{
    /// <summary>
    /// Key of the custom-name entry; Value turns it into "other" so it is never returned as a
    /// label.
    /// </summary>
    private const string CustomKey = "\u0001custom";

    public static ComboBox Create(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> labels,
        string selected, Window? owner, string title, string hint)
    {
        // The copy leaves the caller's list untouched when entries are added below.
        var items = new List<System.Collections.Generic.KeyValuePair<string, string>>(labels);
        // An empty or blank selection takes the first label's key, so labels needs at least one
        // entry.
        var current = string.IsNullOrWhiteSpace(selected) ? labels[0].Key : selected;
        // Un nom déjà inventé reste affichable et gardé.
        if (!items.Any(l => l.Key == current))
            items.Add(new System.Collections.Generic.KeyValuePair<string, string>(current, current));
        // The custom entry is added last and, because new names are inserted at Count - 1, it
        // always stays last.
        items.Add(new System.Collections.Generic.KeyValuePair<string, string>(CustomKey, "Nom personnalisé…"));
        var box = new ComboBox
        {
            Width = 150,
            Height = 44,
            Margin = new Thickness(0, 0, 8, 0),
            DisplayMemberPath = "Value",
            SelectedValuePath = "Key",
            ItemsSource = items,
            ToolTip = "Libellé ; « Nom personnalisé… » pour en inventer un"
        };
        box.SelectedValue = current;
        // The closure remembers the last real choice, so it can be restored when the name dialog
        // is cancelled.
        string previous = current;
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedValue as string != CustomKey)
            {
                // A null SelectedValue keeps the previous value.
                previous = box.SelectedValue as string ?? previous;
                return;
            }
            var name = InputWindow.Ask(owner ?? Window.GetWindow(box), title, "Libellé", hint, "");
            if (string.IsNullOrWhiteSpace(name))
            {
                // Putting the old value back raises SelectionChanged again, and that call takes
                // the branch above.
                box.SelectedValue = previous;
                return;
            }
            name = name.Trim();
            // A name that matches an existing label's display text, ignoring case, reuses that
            // label's key. When nothing matches, the default pair has a null Key and the typed
            // name becomes the key.
            var existing = labels.FirstOrDefault(l => string.Equals(l.Value, name, System.StringComparison.CurrentCultureIgnoreCase));
            var key = existing.Key ?? name;
            var list = (System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>)box.ItemsSource;
            if (!list.Any(l => l.Key == key))
            {
                // The new entry goes just before the custom entry. ItemsSource is reset to null
                // and back because a List raises no change notifications, so the box would not see
                // the new entry otherwise.
                list.Insert(list.Count - 1, new System.Collections.Generic.KeyValuePair<string, string>(key, name));
                box.ItemsSource = null;
                box.ItemsSource = list;
            }
            // This selection also raises SelectionChanged, and that call updates previous through
            // the branch above.
            box.SelectedValue = key;
            previous = key;
        };
        return box;
    }

    /// <summary>Clé choisie, 'other' si rien n'est retenu.</summary>
    public static string Value(ComboBox box)
    {
        // A null, empty or custom-entry selection yields "other".
        var value = box.SelectedValue as string;
        return !string.IsNullOrEmpty(value) && value != CustomKey ? value : "other";
    }
}
