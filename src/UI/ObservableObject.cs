/*
 * Base for view models: derived property setters call Set, which writes the field and raises
 * PropertyChanged only when the value really differs, so bound views refresh without redundant
 * events.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelephoneSip.UI;

/// <summary>Socle MVVM : notification des changements de propriété vers l'interface.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// An empty property name makes WPF bindings re-read every property of this object.
    /// </summary>
    protected void RaiseAllChanged() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    /// <summary>Affecte un champ et notifie seulement s'il change.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Example: a field already holding 3, set to 3, returns false and raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value)) { return false; }
        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }
}
