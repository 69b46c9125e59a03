using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using TelephoneSip.Core;

namespace TelephoneSip.UI;

/// <summary>Selection du pays ou du territoire d'identite : drapeau et nom.</summary>
public partial class CountryBox : UserControl
{
    sealed class Item
    {
        public string Name { get; init; } = "";
        public string Region { get; init; } = "";
        public System.Windows.Media.ImageSource? Flag { get; init; }
    }

    /// <summary>
    /// Shared sentinel for no country; Value compares by reference to it, so it must stay at index
    /// 0.
    /// </summary>
    static readonly Item None = new() { Name = "—" };

    public CountryBox()
    {
        InitializeComponent();
        Box.Items.Add(None);
        foreach (var country in PhoneNumberFormatter.Countries)
            Box.Items.Add(new Item { Name = country.Name, Region = country.Region, Flag = country.Flag });
        Box.SelectedIndex = 0;
    }

    /// <summary>Levé à chaque changement de sélection.</summary>
    public event EventHandler? Changed;

    /// <summary>Le pays retenu, sous la forme que gardent les reglages : le nom, ou rien pour « sans indication ». Se
    /// lit aussi d'un ancien reglage — un code ISO ou un nom anglais.</summary>
    public string Value
    {
        // The No-country item, or no selection at all, reads back as an empty string.
        get => Box.SelectedItem is Item { } item && item != None ? item.Name : "";
        set
        {
            var text = (value ?? "").Trim();
            if (text.Length == 0)
            {
                Box.SelectedIndex = 0;
                return;
            }
            // Matching order: displayed name, then region code, then the culture's English name,
            // so older settings still find their country.
            var found =
                Box.Items.OfType<Item>().FirstOrDefault(i => string.Equals(i.Name, text, StringComparison.CurrentCultureIgnoreCase))
                ?? Box.Items.OfType<Item>().FirstOrDefault(i => string.Equals(i.Region, text, StringComparison.OrdinalIgnoreCase))
                ?? Box.Items.OfType<Item>().FirstOrDefault(i => i.Region.Length > 0 && string.Equals(EnglishName(i.Region), text, StringComparison.CurrentCultureIgnoreCase));
            if (found == null)
            {
                // un ancien reglage hors de la liste : on le montre quand meme
                found = new Item { Name = text };
                // Inserted after the sentinel; a later assignment of the same text finds it by
                // name instead of adding it again.
                Box.Items.Insert(1, found);
            }
            Box.SelectedItem = found;
        }
    }

    static string EnglishName(string region)
    {
        // RegionInfo throws ArgumentException for an unknown code; the code itself is returned,
        // which normally fails to match the name.
        try { return new RegionInfo(region).EnglishName; }
        catch (ArgumentException) { return region; }
    }

    void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
