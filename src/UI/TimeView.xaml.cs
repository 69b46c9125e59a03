/*
 * Shows billable call time for a chosen period as a filterable grid with totals, and lets the user
 * edit billing rules, per-case rates and export the visible rows. Reload queries the call history
 * for the period and builds every entry into _all. It then rebuilds the client and case filter
 * lists and calls ApplyFilters, which derives _shown, the grid and the totals from _all. Editing
 * rates or rules writes them and calls Reload again, and export always writes _shown. The _loading
 * flag stops selection events raised by code from re-entering these handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Licensing;

namespace TelephoneSip.UI;

/// <summary>Temps à facturer : appels facturables par client et par dossier (fonction pro).</summary>
public partial class TimeView : UserControl
{
    /// <summary>
    /// Sentinel first items of the client and case filters; ApplyFilters treats a selection equal
    /// to them as no filter.
    /// </summary>
    private const string AllClients = "Tous les clients";
    private const string AllCases = "Tous les dossiers";

    private readonly CallHistoryRepository _history;
    private readonly LicenseManager _license;
    private readonly BillingRules _rules;
    private bool _loading;
    /// <summary>
    /// Every entry built for the current period; _shown is the filtered subset that the grid,
    /// totals and export use.
    /// </summary>
    private List<TimeEntry> _all = new();
    private List<TimeEntry> _shown = new();

    public TimeView(CallHistoryRepository history, LicenseManager license, BillingRules rules)
    {
        // Set before InitializeComponent because selections made by the XAML can fire
        // OnFilterChanged or OnRulesChanged while the repository and rule fields are still null.
        _loading = true;
        InitializeComponent();
        _history = history;
        _license = license;
        _rules = rules;
        // The rate is shown in French format with at most two decimals, so 42.5 becomes "42,5"; a
        // zero rate leaves the box empty.
        RateBox.Text = rules.DefaultRate > 0
            ? rules.DefaultRate.ToString("0.##", CultureInfo.GetCultureInfo("fr-FR"))
            : "";
        SelectByTag(RoundingBox, rules.RoundingMinutes);
        SelectByTag(MinimumBox, rules.MinimumMinutes);
        _loading = false;
    }

    /// <summary>
    /// Raised by OnProClick; the view changes nothing itself, and only the next Reload re-reads
    /// IsPro.
    /// </summary>
    public event Action? ProRequested;
    /// <summary>Les règles de facturation (taux, arrondi, minimum) ont changé.</summary>
    public event Action? RulesChanged;
    /// <summary>Demande d'ouverture de la fiche d'un appel.</summary>
    public event Action<CallRecord>? EditRequested;

    /// <summary>
    /// A non-pro licence only shows the lock overlay and disables export; the entries are still
    /// loaded underneath.
    /// </summary>
    public void Reload()
    {
        var pro = _license.IsPro;
        LockOverlay.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        CsvButton.IsEnabled = ExcelButton.IsEnabled = pro;

        var (from, to) = Period();
        try
        {
            var calls = _history.GetTalkedBetween(from, to);
            _all = TimeTracking.Build(calls, _history.GetCaseRates(), _rules);
        }
        catch (Exception ex)
        {
            // On a read failure the method returns early, so _all, the filters and the grid keep
            // their previous content.
            StatusText.Text = "Lecture de l'historique impossible : " + ex.Message;
            return;
        }

        RefillFilter(ClientBox, AllClients, _all.Select(e => e.ClientText));
        RefillFilter(CaseBox, AllCases, _all.Where(e => e.Case.Length > 0).Select(e => e.Case));
        ApplyFilters();
    }

    /// <summary>
    /// Index 0 is the default for any unmatched index and means the current month to tomorrow.
    /// Index 1 is the whole previous month, index 2 starts at the first day of the month two months
    /// back, index 3 is this year, index 4 last year and index 5 starts in 2000.
    /// </summary>
    private (DateTime from, DateTime to) Period()
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        return PeriodBox.SelectedIndex switch
        {
            1 => (monthStart.AddMonths(-1), monthStart),
            2 => (monthStart.AddMonths(-2), today.AddDays(1)),
            3 => (new DateTime(today.Year, 1, 1), today.AddDays(1)),
            4 => (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year, 1, 1)),
            5 => (new DateTime(2000, 1, 1), today.AddDays(1)),
            _ => (monthStart, today.AddDays(1))
        };
    }

    /// <summary>
    /// The previous selection is restored when its value survives the rebuild, otherwise the
    /// sentinel is selected. Values are de-duplicated and sorted ignoring case, so "Dupont" and
    /// "DUPONT" give one item.
    /// </summary>
    private void RefillFilter(ComboBox box, string allLabel, IEnumerable<string> values)
    {
        var selected = box.SelectedItem as string;
        _loading = true;
        box.Items.Clear();
        box.Items.Add(allLabel);
        foreach (var v in values.Distinct(StringComparer.OrdinalIgnoreCase)
                                .OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase))
            box.Items.Add(v);
        box.SelectedItem = selected != null && box.Items.Contains(selected) ? selected : allLabel;
        _loading = false;
    }

    /// <summary>
    /// Client and case match ignoring case, which agrees with the de-duplication in RefillFilter.
    /// </summary>
    private void ApplyFilters()
    {
        var client = ClientBox.SelectedItem as string ?? AllClients;
        var caseName = CaseBox.SelectedItem as string ?? AllCases;
        var hideNonBillable = HideNonBillableBox.IsChecked == true;

        _shown = _all.Where(e =>
            (client == AllClients || string.Equals(e.ClientText, client, StringComparison.OrdinalIgnoreCase)) &&
            (caseName == AllCases || string.Equals(e.Case, caseName, StringComparison.OrdinalIgnoreCase)) &&
            (!hideNonBillable || e.Billable)).ToList();

        EntriesGrid.ItemsSource = _shown;
        EmptyText.Visibility = _shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Billed time, amount and call count add up only billable rows, while real time adds up
        // every shown row.
        var billable = _shown.Where(e => e.Billable).ToList();
        BilledText.Text = TimeTracking.FormatMinutes(billable.Sum(e => e.BilledMinutes));
        AmountText.Text = TimeTracking.FormatEuros(billable.Sum(e => e.Amount));
        CallsText.Text = billable.Count.ToString(CultureInfo.InvariantCulture);
        RealText.Text = TimeTracking.FormatSeconds(_shown.Sum(e => e.RealSeconds));

        // Any billable row with no positive rate adds a prompt to set a default rate.
        var noRate = billable.Any(e => e.Rate <= 0);
        StatusText.Text = (noRate
            ? "Indiquez un taux horaire par défaut pour calculer les montants. "
            : "")
            + "* durée ajustée à la main. Taux appliqué : celui du dossier, sinon celui du "
            + "contact (fiche contact), sinon le taux par défaut.";
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // A new period needs a fresh history query, while the other filters only refilter _all in
        // memory.
        if (ReferenceEquals(sender, PeriodBox)) { Reload(); return; }
        ApplyFilters();
    }

    private void OnRulesChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Spaces and the euro sign are removed and '.' becomes ',', so "45.5 €" parses under fr-FR
        // as 45.5.
        var text = RateBox.Text.Trim().Replace(" ", "").Replace("€", "");
        if (text.Length == 0)
        {
            _rules.DefaultRate = 0;
        }
        else if (double.TryParse(text.Replace('.', ','), NumberStyles.Number,
                                 CultureInfo.GetCultureInfo("fr-FR"), out var rate) && rate >= 0 && rate < 100000)
        {
            _rules.DefaultRate = rate;
        }
        else
        {
            // Input that fails to parse or falls outside 0 to 99999.99… puts the current rate back
            // in the box and leaves the rate unchanged. Rounding and minimum are still applied
            // below.
            RateBox.Text = _rules.DefaultRate > 0
                ? _rules.DefaultRate.ToString("0.##", CultureInfo.GetCultureInfo("fr-FR"))
                : "";
        }
        // Rounding falls back to 1 and minimum to 0 when no item is selected.
        _rules.RoundingMinutes = TagOf(RoundingBox, 1);
        _rules.MinimumMinutes = TagOf(MinimumBox, 0);
        RulesChanged?.Invoke();
        Reload();
    }

    private void OnRateKeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies the rate at once, without waiting for the box to lose focus.
        if (e.Key == Key.Enter) OnRulesChanged(sender, e);
    }

    private void OnCaseRatesClick(object sender, RoutedEventArgs e)
    {
        // Dossiers connus du carnet d'adresses et de l'historique + ceux déjà saisis.
        var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        // Case names come from contacts, current entries and stored rates; the SortedSet merges
        // them ignoring case.
        foreach (var c in ContactDirectory.GetAll())
            if (!string.IsNullOrWhiteSpace(c.CaseName)) names.Add(c.CaseName.Trim());
        foreach (var row in _all.Where(x => x.Case.Length > 0)) names.Add(row.Case);

        Dictionary<string, double> rates;
        try { rates = _history.GetCaseRates(); }
        catch (Exception ex) { StatusText.Text = "Lecture des taux impossible : " + ex.Message; return; }
        foreach (var key in rates.Keys) names.Add(key);

        var dialog = new CaseRatesWindow(names, rates) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The first write that throws stops the loop and skips Reload.
            foreach (var (caseName, rate) in dialog.Result)
                _history.SetCaseRate(caseName, rate);
        }
        catch (Exception ex) { StatusText.Text = "Enregistrement des taux impossible : " + ex.Message; return; }
        Reload();
    }

    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TimeEntry entry)
            EditRequested?.Invoke(entry.Record);
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (EntriesGrid.SelectedItem is not TimeEntry entry) return;
        // The row opens only when the clicked element belongs to the selected entry, so a
        // double-click elsewhere in the grid does not reopen the last selected row.
        if (e.OriginalSource is FrameworkElement fe && ReferenceEquals(fe.DataContext, entry))
            EditRequested?.Invoke(entry.Record);
    }

    private void OnCsvClick(object sender, RoutedEventArgs e) => Export(excel: false);
    private void OnExcelClick(object sender, RoutedEventArgs e) => Export(excel: true);

    private void Export(bool excel)
    {
        // The export holds exactly the rows on screen, including non-billable ones unless they are
        // hidden.
        if (_shown.Count == 0) { StatusText.Text = "Aucune ligne à exporter sur cette période."; return; }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = excel ? "Classeur Excel (*.xlsx)|*.xlsx" : "Fichier CSV (*.csv)|*.csv",
            FileName = "allodesk-temps-a-facturer-" + DateTime.Today.ToString("yyyy-MM-dd")
                     + (excel ? ".xlsx" : ".csv")
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            if (excel) TimeTracking.ExportXlsx(dlg.FileName, _shown);
            else TimeTracking.ExportCsv(dlg.FileName, _shown);
            StatusText.Text = "Export enregistré : " + dlg.FileName;
        }
        catch (Exception ex) { StatusText.Text = "Export impossible : " + ex.Message; }
    }

    private void OnProClick(object sender, RoutedEventArgs e) => ProRequested?.Invoke();

    private static void SelectByTag(ComboBox box, int value)
    {
        // Index 0 is the default when no tag matches; if several tags match, the last one wins.
        box.SelectedIndex = 0;
        for (int i = 0; i < box.Items.Count; i++)
            if (box.Items[i] is ComboBoxItem item && Convert.ToInt32(item.Tag, CultureInfo.InvariantCulture) == value)
                box.SelectedIndex = i;
    }

    private static int TagOf(ComboBox box, int fallback)
    {
        // Tags are parsed with the invariant culture, matching how SelectByTag reads them.
        return box.SelectedItem is ComboBoxItem item
            ? Convert.ToInt32(item.Tag, CultureInfo.InvariantCulture)
            : fallback;
    }
}
