using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TelephoneSip.UI;

/// <summary>
/// Administrator window that sets, case by case, the rate charged. Cases that are not in the
/// table yet can be added by name.
/// </summary>
public partial class CaseRatesWindow : Window
{
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>One line: a case, and the decimal amount typed for it (empty = nothing on record).</summary>
    public sealed class CaseRateRow
    {
        public string Name { get; set; } = "";
        public string RateText { get; set; } = "";
    }

    private readonly ObservableCollection<CaseRateRow> _rows = new();
    private readonly Dictionary<string, double> _initial;

    /// <summary>
    /// Amounts the administrator changed: the new amount, or null to clear it. Only the entries
    /// that actually changed are listed.
    /// </summary>
    public Dictionary<string, double?> Result { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Builds the list with every known case and its current amount.</summary>
    public CaseRatesWindow(IEnumerable<string> caseNames, Dictionary<string, double> rates)
    {
        InitializeComponent();
        // The copy ignores case, like Result, so "Dupont" and "DUPONT" are one case when changes
        // are compared.
        _initial = new Dictionary<string, double>(rates, StringComparer.OrdinalIgnoreCase);
        foreach (var name in caseNames)
        {
            _rows.Add(new CaseRateRow
            {
                Name = name,
                RateText = _initial.TryGetValue(name, out var amount) ? amount.ToString("0.##", French) : ""
            });
        }

        RatesList.ItemsSource = _rows;
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Adds the case whose name was typed, with nothing entered yet.</summary>
    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        var name = NewNameBox.Text.Trim();
        // Blank names and names already listed, in any case, are ignored silently.
        if (name.Length == 0 || _rows.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _rows.Add(new CaseRateRow { Name = name });
        NewNameBox.Text = "";
        EmptyText.Visibility = Visibility.Collapsed;
    }

    /// <summary>Reads every line into <see cref="Result"/>, or stops on an amount that is not one.</summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Result is cleared first so a save that stopped on a bad amount leaves nothing from the
        // earlier try.
        Result.Clear();
        foreach (var row in _rows)
        {
            // Spaces and the euro sign are removed and a dot becomes the French comma, so "1
            // 250.50 €" reads as 1250,5.
            var text = row.RateText.Trim().Replace(" ", "").Replace("€", "").Replace('.', ',');
            double? amount = null;
            if (text.Length > 0)
            {
                // Negative amounts and amounts from 100000 up are refused; the first bad row stops
                // the save and the window stays open.
                if (!double.TryParse(text, NumberStyles.Number, French, out var value) || value < 0 || value >= 100000)
                {
                    ErrorText.Text = "Taux invalide pour le dossier « " + row.Name + " ».";
                    ErrorText.Visibility = Visibility.Visible;
                    return;
                }

                amount = value;
            }

            var was = _initial.TryGetValue(row.Name, out var previous);
            // An empty field lists the case only if it had an amount, as null to clear it. A
            // number is listed when the case had no amount or it changed by more than 0.0001.
            if (amount == null ? was : !was || Math.Abs(previous - amount.Value) > 0.0001)
            {
                Result[row.Name] = amount;
            }
        }

        // Setting DialogResult closes the window; this line runs only when every row has parsed.
        DialogResult = true;
    }
}
