using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Simple editor for a contact's web links. Each row:
/// a "remove", a free label + a URL box, and an "open in the browser" button.
/// After <see cref="Load"/>, call <see cref="Collect"/> to read what the user has typed.
/// </summary>
public partial class LinksEditor : UserControl
{
    private sealed class Row
    {
        /// <summary>
        /// Keeping the source link lets Collect carry the existing Id back; new rows keep whatever
        /// Id a new WebLink has.
        /// </summary>
        public required WebLink Source { get; init; }   // id carried over from the contact
        public required DockPanel Panel { get; init; }
        public required ComboBox Label { get; init; }
        public required TextBox Box { get; init; }
    }
    private readonly List<Row> _rows = [];

    public LinksEditor() => InitializeComponent();

    /// <summary>Replaces the content with the given links (an empty row when there are none).</summary>
    public void Load(IEnumerable<WebLink> links)
    {
        // Only the row panels are removed, and ToList copies the list so nothing is enumerated
        // while it changes.
        foreach (var r in _rows.ToList()) Rows.Children.Remove(r.Panel);
        _rows.Clear();
        foreach (var link in links) AddRow(link);
        // With no links, one blank row is added so the editor always has a row to type in.
        if (_rows.Count == 0) AddRow(new WebLink());
    }

    /// <summary>The entered links (empty URLs skipped).</summary>
    public List<WebLink> Collect() =>
        _rows.Select(r => new WebLink { Id = r.Source.Id, Label = LabelPicker.Value(r.Label), Url = r.Box.Text.Trim() })
             .Where(l => l.Url.Length > 0).ToList();

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        // Pre-select a label that isn't already used.
        var used = new HashSet<string>(_rows.Select(r => LabelPicker.Value(r.Label)));
        // Keys are tried in LinkLabels order; "other" is never pre-selected unless every other key
        // is already used.
        var first = ContactLabels.LinkLabels.Select(l => l.Key).FirstOrDefault(k => !used.Contains(k) && k != "other") ?? "other";
        AddRow(new WebLink { Label = first });
        // The new row is always the last one in _rows, since AddRow appends.
        _rows[^1].Box.Focus();
    }

    private void AddRow(WebLink link)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var remove = new Button
        {
            Style = (Style)FindResource("IconBtn"), Width = 40, Height = 40, Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Retirer ce lien",
            Content = new IconView { Width = 16, Height = 16, Foreground = (Brush)FindResource("MutedBrush"), Data = (Geometry)FindResource("Icon.Close") }
        };
        var open = new Button
        {
            Style = (Style)FindResource("IconBtn"), Width = 40, Height = 40, Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Ouvrir ce lien dans le navigateur",
            Content = new IconView { Width = 16, Height = 16, Foreground = (Brush)FindResource("AccentBrush"), Data = (Geometry)FindResource("Icon.ExternalLink") }
        };
        // Label (select or type).
        var label = LabelPicker.Create(
            ContactLabels.LinkLabels, link.Label,
            Window.GetWindow(this),
            "Nom du lien", "Portfolio, Article de presse, Avis clients…");
        var box = new TextBox
        {
            Style = (Style)FindResource("HintBox"), Tag = "www.exemple.fr, linkedin.com/in/…, instagram.com/…",
            MaxLength = 400, Text = link.Url
        };
        DockPanel.SetDock(remove, Dock.Right);
        DockPanel.SetDock(open, Dock.Right);
        DockPanel.SetDock(label, Dock.Left);
        panel.Children.Add(remove);
        panel.Children.Add(open);
        panel.Children.Add(label);
        // Docked last with no Dock set, the box fills the space left between the label on the left
        // and the two buttons on the right; adding it before them would change the layout.
        panel.Children.Add(box);            // the URL fills what's left (and grows with the window)

        var row = new Row { Source = link, Panel = panel, Label = label, Box = box };
        remove.Click += (_, _) => RemoveRow(row);
        open.Click += (_, _) =>
        {
            var raw = box.Text.Trim();
            if (raw.Length == 0) return;
            // Href is read from a temporary WebLink built from the typed text, so an unsaved edit
            // opens too. UseShellExecute hands the address to the shell, which picks the browser.
            try { Process.Start(new ProcessStartInfo(new WebLink { Url = raw }.Href) { UseShellExecute = true }); }
            catch { /* browser closed / scheme unhandled — ignore */ }
        };
        _rows.Add(row);
        Rows.Children.Add(panel);
    }

    private void RemoveRow(Row row)
    {
        // The last row is cleared instead of removed, so the editor always keeps at least one row;
        // its label is left as it was.
        if (_rows.Count == 1) { row.Box.Text = ""; return; }   // keep one empty row rather than letting the list vanish
        _rows.Remove(row);
        Rows.Children.Remove(row.Panel);
    }
}
