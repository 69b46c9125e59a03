/*
 * Shows the call log as a list grouped by day, filtered in memory. Reload pulls at most 5000
 * recent records from the repository into _all, and ApplyFilters narrows them by kind, date range
 * and free text into _shown. That list feeds the list view, the counter text and the CSV export.
 * Row clicks and menu entries do not act themselves; they raise events carrying the caller number
 * or the record so the hosting window places the call or handles the contact, note, block or
 * analysis. The _ready flag gates ApplyFilters during construction and during a reset, and
 * _aiBusy, set through SetAiStatus, stops a second analysis request.
 */
using System.IO.Compression;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using TelephoneSip.Core;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Page « Appels » : filtres du journal, export CSV, liste regroupée par jour
/// avec menu par ligne. Tout est filtré en mémoire sur les derniers
/// <see cref="MaxRows"/> appels.
/// </summary>
public partial class HistoryView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Falls back to the application's main window when the control is not yet in a window, so the
    /// save dialog and the clear request still get an owner.
    /// </summary>
    private Window OwnerWindow => Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;
    /// <summary>
    /// Upper bound on records per Reload; filters, counter and export only ever see this slice of
    /// the log.
    /// </summary>
    private const int MaxRows = 5000;

    private readonly CallHistoryRepository _history;
    /// <summary>
    /// Unfiltered result of the last successful Reload; its count is the "sur N" total in the
    /// counter.
    /// </summary>
    private List<CallRecord> _all = new();
    /// <summary>
    /// Filtered list backing the grouped view and the CSV export.
    /// </summary>
    private List<CallRecord> _shown = new();
    /// <summary>
    /// False until construction finishes and while the reset rewrites every filter, so change
    /// handlers fired meanwhile do not filter against half-set controls.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Selected record and its highlighted border; both are dropped whenever ApplyFilters builds a
    /// new view.
    /// </summary>
    private CallRecord? _selected;
    private System.Windows.Controls.Border? _selectedRow;
    /// <summary>
    /// True while a non-empty AI status text is set; blocks analysis requests and greys the
    /// transcription menu entries.
    /// </summary>
    private bool _aiBusy;

    public HistoryView(CallHistoryRepository history)
    {
        InitializeComponent();
        _history = history;
        // Raised only after InitializeComponent, so any filter events fired while the XAML sets
        // initial values are ignored; Reload then runs the first filter pass.
        _ready = true;
        Reload();
    }

    /// <summary>« Rappeler » : numéro de l'appel (renvoi côté shell).</summary>
    public event Action<string>? CallRequested;

    /// <summary>Suppression de l'historique : la fenêtre doit confirmer puis purger.</summary>
    public event Action<Window>? ClearRequested;

    /// <summary>« Ajouter aux contacts » : numéro à enregistrer (côté shell).</summary>
    public event Action<string>? AddContactRequested;

    /// <summary>Une note a été ajoutée ou modifiée : à la fenêtre de rafraîchir.</summary>
    public event Action? NotesChanged;

    /// <summary>Demande d'édition de la note de l'appel (invite côté shell).</summary>
    public event Action<CallRecord>? NoteRequested;

    /// <summary>Demande de transcription / résumé IA de l'appel (côté shell).</summary>
    public event Action<CallRecord>? AnalyzeRequested;

    /// <summary>Demande de blocage d'une personne (numéro + libellé) côté shell.</summary>
    public event Action<string, string>? BlockRequested;

    /// <summary>(Re)charge l'historique et applique les filtres.</summary>
    public void Reload()
    {
        // On a read failure _all and the list stay as they were; only the counter text reports the
        // error.
        try
        {
            _all = _history.GetRecent(MaxRows);
            ApplyFilters();
        }
        catch (Exception ex)
        {
            CountText.Text = "Lecture de l'historique impossible : " + ex.Message;
        }
    }

    /// <summary>
    /// Each criterion is a deferred Where chained onto the previous one, so all criteria combine
    /// with AND and nothing is evaluated until ToList.
    /// </summary>
    private void ApplyFilters()
    {
        if (!_ready)
            return;

        string query = SearchBox.Text.Trim();
        // Digit form of the query, compared against ToKey of the called and caller numbers;
        // ignored when it is empty.
        string digits = PhoneNumberFormatter.DigitsOnly(query);
        // Index 0, or any index not listed below, applies no kind filter.
        int kind = KindBox.SelectedIndex;
        DateTime? from = FromDate.SelectedDate?.Date;
        DateTime? to = ToDate.SelectedDate?.Date;

        IEnumerable<CallRecord> filtered = _all;
        switch (kind)
        {
            case 1: filtered = filtered.Where(r => r.IsMissed); break;                  // manqués
            case 2: filtered = filtered.Where(r => r.Status == "repondu"); break;       // répondus
            case 3: filtered = filtered.Where(r => r.Status == "refuse"); break;        // refusés
            case 4: filtered = filtered.Where(r => r.CallType == "entrant"); break;     // entrants
            case 5: filtered = filtered.Where(r => r.CallType == "sortant"); break;     // sortants
            case 6: filtered = filtered.Where(r => r.Status == "renvoye"); break;       // transférés
            case 7: filtered = filtered.Where(
                r => r.Status == "repondeur" || r.Status == "ferme"); break;            // répondeur / fermé
        }

        // Compares local calendar days with both bounds inclusive: choosing the same day for From
        // and To keeps exactly that day's calls.
        if (from is { } f)
            filtered = filtered.Where(r => r.StartedAt.LocalDateTime.Date >= f);
        if (to is { } t)
            filtered = filtered.Where(r => r.StartedAt.LocalDateTime.Date <= t);

        // A record matches if any text field contains the query case-insensitively under the
        // current culture, or if the query digits appear in either number's key; a null Notes
        // simply does not match.
        if (query.Length > 0)
        {
            filtered = filtered.Where(r =>
                r.ContactName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                r.Notes?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true ||
                r.NumberText.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                r.CalledLabel.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                (digits.Length > 0 && PhoneNumberFormatter.ToKey(r.CalledNumber).Contains(digits, StringComparison.Ordinal)) ||
                (digits.Length > 0 && PhoneNumberFormatter.ToKey(r.CallerNumber).Contains(digits, StringComparison.Ordinal)));
        }

        // Materialised once so the view, the empty state, the counter and the export all use the
        // same list.
        _shown = filtered.ToList();
        var view = new System.Windows.Data.ListCollectionView(_shown);
        // Day headers come from each record's DayGroupText, in the order records have in _shown.
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(CallRecord.DayGroupText)));
        CallsList.ItemsSource = view;
        // The new view creates new row containers, so the old selection and border are discarded
        // and the selection-dependent buttons stay disabled until the next row click.
        _selected = null;
        _selectedRow = null;
        CallBackButton.IsEnabled = false;
        AddContactButton.IsEnabled = false;

        // Distinguishes an empty log from filters that exclude everything.
        EmptyState.Text = _all.Count == 0
            ? "Vous n'avez aucun appel pour le moment."
            : "Aucun appel ne correspond à ces filtres.";
        EmptyState.Visibility = _shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // With 120 loaded and 3 shown the text is "3 appels sur 120"; with all shown it is just
        // "120 appels".
        if (_all.Count == 0)
            CountText.Text = "Aucun appel enregistré.";
        else if (_shown.Count == _all.Count)
            CountText.Text = Plural(_all.Count, "appel");
        else
            CountText.Text = $"{Plural(_shown.Count, "appel")} sur {_all.Count}";
    }

    /// <summary>Affiche une recherche venant de l'extérieur (annuaire).</summary>
    public void SetSearch(string text)
    {
        // Assigning the text raises TextChanged and so a filter pass; the comparison skips it when
        // nothing differs.
        if (SearchBox.Text != text)
            SearchBox.Text = text;
    }

    private void OnFilterTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilters();
    private void OnFilterSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplyFilters();
    private void OnFilterDateChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplyFilters();

    private void OnResetFiltersClick(object sender, RoutedEventArgs e)
    {
        // Without lowering _ready, each of the four assignments could trigger its own pass over
        // partly reset criteria; one pass runs at the end instead.
        _ready = false;
        SearchBox.Text = "";
        KindBox.SelectedIndex = 0;
        FromDate.SelectedDate = null;
        ToDate.SelectedDate = null;
        _ready = true;
        ApplyFilters();
    }

    /// <summary>
    /// Adds "s" only when n &gt; 1, so 0 and 1 stay singular: Plural(0, "appel") gives "0 appel",
    /// Plural(2, "appel") gives "2 appels".
    /// </summary>
    private static string Plural(int n, string word) =>
        n + " " + word + (n > 1 ? "s" : "");

    /// <summary>
    /// A single click selects the row and updates the toolbar; a double click on a callable record
    /// also raises CallRequested.
    /// </summary>
    private void OnRowMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (RecordOf(sender) is not { } record)
            return;

        // Sélection visuelle : fond de la ligne cliquée (suffisamment marqué
        // pour se repérer).
        if (_selectedRow is not null)
            _selectedRow.ClearValue(System.Windows.Controls.Border.BackgroundProperty);
        // The previous border was reset to its style background just above, so only the clicked
        // row keeps the highlight brush.
        _selected = record;
        _selectedRow = sender as System.Windows.Controls.Border;
        _selectedRow?.SetValue(
            System.Windows.Controls.Border.BackgroundProperty,
            FindResource("AccentSoftBrush"));
        // Both toolbar buttons depend on CanCallBack, so a record without a callable number leaves
        // them disabled.
        bool canCallBack = record.CanCallBack;
        CallBackButton.IsEnabled = canCallBack;
        AddContactButton.IsEnabled = canCallBack;
        // Contact connu → l'action devient « Modifier le contact », avec
        // l'icône correspondante.
        AddContactButton.Content = record.IsKnownContact ? "Modifier le contact" : "Ajouter aux contacts";
        AddContactButton.Tag = FindResource(record.IsKnownContact ? "Icon.Pencil" : "Icon.UserPlus");

        if (e.ClickCount == 2 && canCallBack)
        {
            // Marks the double click as handled once the call is requested.
            e.Handled = true;
            CallRequested?.Invoke(record.CallerNumber);
        }
    }

    /// <summary>
    /// Toolbar counterpart of the double click, acting on the selection kept by OnRowMouseDown.
    /// </summary>
    private void OnCallBackClick(object sender, RoutedEventArgs e)
    {
        if (_selected is { CanCallBack: true } record)
            CallRequested?.Invoke(record.CallerNumber);
    }

    private void OnAddContactClick(object sender, RoutedEventArgs e)
    {
        if (_selected is not { CanCallBack: true } record)
            return;

        // Contact déjà connu : on ouvre directement sa fiche, sans demander
        // particulier/société.
        if (record.IsKnownContact)
        {
            AddContactRequested?.Invoke(record.CallerNumber);
            return;
        }

        // Inconnu : on demande s'il s'agit d'un particulier ou d'une société.
        if (sender is System.Windows.Controls.Button { ContextMenu: not null } btn)
        {
            // Anchors the button's own context menu below it and opens it on a normal click.
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Acts on the toolbar selection rather than a row, re-checking CanCallBack as the toolbar
    /// buttons do.
    /// </summary>
    private void OnAddPersonMenuClick(object sender, RoutedEventArgs e)
    {
        if (_selected is { CanCallBack: true } r)
            AddContactRequested?.Invoke(r.CallerNumber);
    }

    private void OnAddCompanyMenuClick(object sender, RoutedEventArgs e)
    {
        if (_selected is { CanCallBack: true } r)
            AddCompanyRequested?.Invoke(r.CallerNumber);
    }

    /// <summary>« Ajouter comme société » (numéro) : côté shell.</summary>
    public event Action<string>? AddCompanyRequested;

    /// <summary>Entrée « Ajouter aux contacts ▸ Société » du menu de ligne.</summary>
    private void OnRowAddCompanyClick(object sender, RoutedEventArgs e)
    {
        // Row-menu variant: the record comes from the clicked element's DataContext, so the row
        // need not be selected first.
        if (RecordOf(sender) is { CanCallBack: true } record)
            AddCompanyRequested?.Invoke(record.CallerNumber);
    }

    /// <summary>
    /// Returns null when the sender is not a FrameworkElement or its DataContext is not a
    /// CallRecord, and every caller then does nothing.
    /// </summary>
    private static CallRecord? RecordOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as CallRecord;

    private void OnRowMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button { ContextMenu: not null } btn)
        {
            // Pendant une analyse IA, les entrées de transcription sont désactivées
            // et expliquées (une seule analyse à la fois).
            foreach (object item in btn.ContextMenu.Items)
            {
                // Transcription entries are found by a header starting with "Transcrire", so a
                // renamed header is no longer toggled.
                if (item is System.Windows.Controls.MenuItem mi
                    && mi.Header is string header && header.StartsWith("Transcrire", StringComparison.Ordinal))
                {
                    mi.IsEnabled = !_aiBusy;
                    mi.ToolTip = _aiBusy
                        ? "Une analyse est déjà en cours : attendez qu'elle se termine (avancement en bas de la page)."
                        : null;
                }
            }
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private void OnRowCallBackClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { CanCallBack: true } record)
            CallRequested?.Invoke(record.CallerNumber);
    }

    private void OnRowAddContactClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { CanCallBack: true } record)
            AddContactRequested?.Invoke(record.CallerNumber);
    }

    /// <summary>
    /// Affiche le message d'avancement de l'analyse IA en bas de la page ; un
    /// texte vide (ou <paramref name="visible"/> à false) le masque.
    /// </summary>
    public void SetAiStatus(string text, bool visible = true)
    {
        // Busy state follows the text alone: a non-empty text passed with visible false still
        // blocks analysis while hidden, and only an empty text clears it.
        _aiBusy = text.Length > 0;
        AiStatusText.Text = text;
        AiStatusText.Visibility = text.Length == 0 || !visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnRowAnalyzeClick(object sender, RoutedEventArgs e)
    {
        // Checks _aiBusy again because the menu entries are only refreshed when the menu opens.
        if (RecordOf(sender) is { } record && !_aiBusy)
            AnalyzeRequested?.Invoke(record);
    }

    private void OnRowNoteClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is not { } record)
            return;
        // Snapshot of the three note fields, compared as a value tuple after the modal edit so the
        // list reloads only when one of them changed.
        var before = (record.Notes, record.NotePinned, record.NoteLevel);
        NoteRequested?.Invoke(record);
        // La fenêtre de note est modale : à son retour, la note enregistrée a pu changer.
        if (_history.Get(record.Id) is { } saved && (saved.Notes, saved.NotePinned, saved.NoteLevel) != before)
        {
            // Reload rebuilds the list from the repository; NotesChanged lets the window refresh
            // its own note displays.
            Reload();
            NotesChanged?.Invoke();
        }
    }

    private void OnRowBlockClick(object sender, RoutedEventArgs e)
    {
        // The label prefers the contact name and falls back to the caller name when the contact
        // name is empty.
        if (RecordOf(sender) is { CanCallBack: true } record)
            BlockRequested?.Invoke(record.CallerNumber,
                record.ContactName.Length > 0 ? record.ContactName : record.CallerName);
    }

    private void OnRowCopyClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { } record)
        {
            /// <summary>
            /// Clipboard exceptions are swallowed, so a failed copy leaves no message.
            /// </summary>
            try { System.Windows.Clipboard.SetText(record.NumberText); }
            catch { }
        }
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        // Export covers what the current filters show, not the full load.
        if (_shown.Count == 0)
        {
            CountText.Text = "Aucun appel à exporter.";
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exporter l'historique",
            Filter = "Fichier CSV (*.csv)|*.csv",
            FileName = "AlloDesk-historique-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv",
            AddExtension = true,
            DefaultExt = ".csv",
        };
        // ShowDialog returns null or false on cancel; only an explicit true continues.
        if (dialog.ShowDialog(OwnerWindow) != true)
            return;

        try
        {
            // Written with a UTF-8 byte order mark, which helps spreadsheet tools detect the
            // encoding of accented text.
            File.WriteAllText(dialog.FileName, CallHistoryCsv.Export(_shown), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            // One call gives "1 appel exporté vers …", three give "3 appels exportés vers …".
            CountText.Text = $"{Plural(_shown.Count, "appel")} {(_shown.Count > 1 ? "exportés" : "exporté")} vers {Path.GetFileName(dialog.FileName)}";
        }
        catch (Exception ex)
        {
            CountText.Text = "Export impossible : " + ex.Message;
        }
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        // Confirmation and purge belong to the window; this view does not reload itself here.
        ClearRequested?.Invoke(OwnerWindow);
    }
}
