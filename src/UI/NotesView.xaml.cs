using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// La page « Notes » : les appels déjà passés qui portent une note, avec recherche.
/// Plafonnée à 2000 lignes.
/// </summary>
public partial class NotesView : UserControl
{
    /// <summary>Garde-fou sur le volume : seules les N notes les plus récentes.</summary>
    private const int MaxRows = 2000;

    private readonly CallHistoryRepository _history;
    private List<CallRecord> _all = new();

    public NotesView(CallHistoryRepository history)
    {
        InitializeComponent();
        _history = history;
    }

    /// <summary>« Rappeler » depuis une note.</summary>
    public event Action<string>? CallRequested;

    /// <summary>Ouvrir le panneau de note de cet appel.</summary>
    public event Action<CallRecord>? EditRequested;

    /// <summary>Demande de suppression de la note de cet appel.</summary>
    public event Action<CallRecord>? DeleteRequested;

    /// <summary>Charge depuis le disque. Appelé à l'arrivée sur la page : l'historique a
    /// bougé entre-temps (nouvel appel, note éditée, appel effacé).</summary>
    public void Reload()
    {
        try
        {
            // At most MaxRows notes are loaded; older notes never appear, even through search.
            _all = _history.GetWithNotes(MaxRows);
        }
        catch (Exception ex)
        {
            // On a read failure the list is emptied and Apply runs first, because Apply would
            // overwrite CountText with the error message.
            _all = new List<CallRecord>();
            Apply();
            CountText.Text = "Lecture des notes impossible : " + ex.Message;
            return;
        }
        Apply();
    }

    private void Apply()
    {
        string query = SearchBox.Text.Trim();
        // Notes and display text match by culture and ignoring case; the number matches ordinally
        // after removing spaces on both sides, so "06 12" finds "0612".
        var filtered = query.Length == 0
            ? _all
            : _all.Where(r =>
                  (r.Notes ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase)
                  || r.DisplayText.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                  // Le numéro, sans espaces des deux côtés.
                  || r.NumberText.Replace(" ", "").Contains(query.Replace(" ", ""), StringComparison.Ordinal))
              .ToList();

        NotesList.ItemsSource = filtered;
        // The empty message depends on the whole list, not the filter; a search with no match
        // shows the count line instead.
        EmptyText.Visibility = _all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (_all.Count == 0) { CountText.Text = ""; return; }
        if (query.Length == 0)
        {
            // Example: 1 gives "1 note", 5 gives "5 notes".
            CountText.Text = _all.Count == 1 ? "1 note" : _all.Count + " notes";
            return;
        }
        CountText.Text = filtered.Count == 0
            ? "Aucune note ne correspond à « " + query + " »."
            : filtered.Count + " note(s) sur " + _all.Count;
    }

    /// <summary>Posé par MainWindow depuis la recherche globale.</summary>
    public void SetSearch(string text)
    {
        // Setting the same text again would fire TextChanged and run Apply for nothing.
        if (SearchBox.Text != text) { SearchBox.Text = text; }
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (NotesList != null) { Apply(); }   // null au premier passage du constructeur
    }

    /// <summary>L'enregistrement porté par le bouton ou la ligne cliquée.</summary>
    private static CallRecord? RecordOf(object? sender) =>
        (sender as FrameworkElement)?.DataContext as CallRecord;

    /// <summary>Clic sur la ligne : ouvre le panneau de note de cet appel.</summary>
    private void OnRowClick(object sender, MouseButtonEventArgs e)
    {
        var record = RecordOf(sender);
        if (record != null) { EditRequested?.Invoke(record); }
    }

    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        var record = RecordOf(sender);
        if (record != null) { EditRequested?.Invoke(record); }
        // Without Handled the click would bubble up to the row and fire EditRequested a second
        // time.
        e.Handled = true;   // ne pas aussi ouvrir le panneau par le clic de la ligne
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var record = RecordOf(sender);
        if (record != null) { DeleteRequested?.Invoke(record); }
        e.Handled = true;
    }

    private void OnCallClick(object sender, RoutedEventArgs e)
    {
        var record = RecordOf(sender);
        // Callback is only requested for records that allow it, for example those with a number.
        if (record is { CanCallBack: true }) { CallRequested?.Invoke(record.CallerNumber); }
        e.Handled = true;
    }
}
