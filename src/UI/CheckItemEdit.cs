/*
 * Holds an editable text entry and its completion flag, raising PropertyChanged with the
 * property's name after every assignment so bindings refresh, even when the new value equals the
 * old one.
 */
using System.ComponentModel;
namespace TelephoneSip.UI;
public sealed class CheckItemEdit : System.ComponentModel.INotifyPropertyChanged
{
    private string _text = "";
    private bool _done;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public string Text
    {
        get => _text;
        set { _text = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Text))); }
    }
    public bool Done
    {
        get => _done;
        set { _done = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Done))); }
    }
}
