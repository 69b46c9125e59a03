using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Linq;
using TelephoneSip.Ovh;

namespace TelephoneSip.UI;

/// <summary>
/// The planning's closures, edited apart from it: a dedicated panel lists the coming closures and
/// adds one from two date pickers, checked against a four-month limit.
/// </summary>
public partial class ClosuresEditor : UserControl
{
    private readonly ObservableCollection<OvhClosure> _closures = new();

    public ClosuresEditor()
    {
        InitializeComponent();
        ClosuresList.ItemsSource = _closures;
    }

    /// <summary>Shows the provider's closures, past ones left out.</summary>
    public void Load(System.Collections.Generic.IEnumerable<OvhClosure> closures)
    {
        _closures.Clear();
        // Closures are copied so edits here don't touch the caller's objects until Save hands back
        // fresh copies.
        foreach (OvhClosure closure in closures.Where(c => !c.IsOver(DateTime.Today)).OrderBy(c => c.Start))
        {
            _closures.Add(closure.Clone());
        }

        ClosureStartBox.SelectedDate = null;
        ClosureEndBox.SelectedDate = null;
        ClosureError.Visibility = Visibility.Collapsed;
    }

    /// <summary>The closures to save, sorted by start.</summary>
    public System.Collections.Generic.List<OvhClosure> Save()
        => _closures.Select(c => c.Clone()).ToList();

    /// <summary>Checks the pickers and adds the closure, or explains why it can't be.</summary>
    private void OnAddClosureClick(object sender, RoutedEventArgs e)
    {
        DateTime? start = ClosureStartBox.SelectedDate;
        // An empty end picker makes a one-day closure: the end falls back to the start.
        DateTime? end = ClosureEndBox.SelectedDate ?? start;
        // Checks run in order and only the first failing one is shown; the start being set is
        // tested first so the later ones can dereference it.
        string? error = start == null ? "Choisissez le premier jour de fermeture."
                       : end!.Value < start.Value ? "Le dernier jour doit être après le premier."
                       : end!.Value.Date < DateTime.Today ? "Cette période est déjà passée."
                       : (end.Value - start.Value).TotalDays > 120 ? "Une fermeture ne peut pas dépasser 4 mois."
                       : _closures.Any(c => start.Value.Date <= c.End.Date && end!.Value.Date >= c.Start.Date) ? "Cette période chevauche une fermeture déjà prévue."
                       : null;

        ClosureError.Text = error ?? "";
        ClosureError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        if (error != null) return;

        var closure = new OvhClosure { Start = start!.Value.Date, End = end!.Value.Date };
        // Inserting before the first later start keeps the list sorted by start, which Save relies
        // on; equal starts go after the existing ones.
        int index = 0;
        while (index < _closures.Count && _closures[index].Start < closure.Start) index++;
        _closures.Insert(index, closure);
        ClosureStartBox.SelectedDate = null;
        ClosureEndBox.SelectedDate = null;
    }

    private void OnRemoveClosureClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement f && f.DataContext is OvhClosure closure)
        {
            // The row's DataContext is the closure instance in the list, so removal is by
            // reference.
            _closures.Remove(closure);
        }
    }
}
