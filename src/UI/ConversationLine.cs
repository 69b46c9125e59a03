using System.ComponentModel;
using TelephoneSip.Ai;

namespace TelephoneSip.UI;

/// <summary>
/// Un paragraphe de la transcription, avec son correspondant en tête — les deux sens de
/// la conversation, comme des bulles : vous d'un côté, l'interlocuteur de l'autre.
/// </summary>
public sealed class ConversationLine : INotifyPropertyChanged
{
    public ConversationLine(TranscriptLine line) => Line = line;

    public event PropertyChangedEventHandler? PropertyChanged;

    public TranscriptLine Line { get; }

    public string Text => Line.Text;
    public string TimeLabel => Line.TimeLabel;

    /// <summary>Qui parle — "vous" pour l'usager, tout autre valeur pour l'interlocuteur.</summary>
    public bool IsMe => Line.Speaker == "vous";
    public string SpeakerLabel => IsMe ? "Vous" : "Interlocuteur";

    /// <summary>Le paragraphe est ouvert dans le champ d'édition.</summary>
    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        // No equality check: every assignment raises both properties, keeping IsNotEditing in step
        // with IsEditing.
        set { _isEditing = value; Raise(nameof(IsEditing)); Raise(nameof(IsNotEditing)); }
    }
    public bool IsNotEditing => !_isEditing;

    /// <summary>
    /// Le texte corrigé — écrit au fil de la frappe dans le champ d'édition, lu à l'OK.
    /// </summary>
    private string _editText = "";
    public string EditText
    {
        get => _editText;
        // Only the edit buffer changes while typing. Line is untouched until the caller applies
        // the text and calls Refresh.
        set { _editText = value; Raise(nameof(EditText)); }
    }

    /// <summary>Réaligne la ligne sur <see cref="Line"/> après une correction.</summary>
    public void Refresh()
    {
        // Text, IsMe and SpeakerLabel read Line directly and have no notification of their own, so
        // a correction shows only once these are raised. TimeLabel is not raised here.
        Raise(nameof(Text));
        Raise(nameof(IsMe));
        Raise(nameof(SpeakerLabel));
    }

    private void Raise(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
