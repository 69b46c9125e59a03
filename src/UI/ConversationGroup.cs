using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TelephoneSip.Core;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Tous les appels d'un même correspondant, conversation au sens messagerie : l'en-tête est le
/// correspondant, et chaque fois qu'il nous a appelés ou que nous l'avons rappelé est un message —
/// avec l'avatar et le nom en tête de l'ensemble.
/// </summary>
public sealed class ConversationGroup : INotifyPropertyChanged
{
    public ConversationGroup(string key, List<ConversationCall> calls)
    {
        Key = key;
        Calls = calls; // du plus récent au plus ancien

        // calls must not be empty and must be sorted newest first, because the first call supplies
        // the header, avatar and add-contact state.
        var record = calls[0].Record;
        var known = record.KnownName;

        Number = record.NumberText;
        Title = known.Length > 0 ? known : Number;

        // Takes the first letter of each of the first two words, so "Marie Claire Dubois" gives
        // "MC". With no known name the result is empty and "CO" is used.
        var initials = string.Concat(known.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(w => char.ToUpperInvariant(w[0])));
        Initials = initials.Length > 0 ? initials : "CO";

        Avatar = record.Avatar;
    }

    /// <summary>Photo du correspondant — l'avatar associé à son nom, comme les autres vues.</summary>
    public ImageSource? Avatar { get; }
    public bool HasAvatar => Avatar is not null;

    public string Key { get; }
    public List<ConversationCall> Calls { get; }
    public string Title { get; }
    public string Number { get; }
    public string Initials { get; }
    public bool HasInitials => Avatar is null && Initials.Length > 0;
    public bool HasNoInitials => Avatar is null && Initials.Length == 0;
    public bool IsMultiple => Calls.Count > 1;

    /// <summary>Un seul appel de ce correspondant dans l'historique — rien à déplier.</summary>
    public bool IsSingle => Calls.Count == 1;

    public string CountText => Calls.Count == 1 ? "1 appel" : $"{Calls.Count} appels";

    /// <summary>Le correspondant n'est pas encore un contact et peut être rappelé : on peut l'ajouter en contact.</summary>
    public bool CanAddContact => Calls[0].Record.ContactName.Length == 0 && Calls[0].Record.CanCallBack;

    /// <summary>Le nom connu du correspondant, à pré-remplir avec le numéro.</summary>
    public string? AnnouncedName => Calls[0].Record.KnownName.Length > 0 ? Calls[0].Record.KnownName : null;

    public string Subtitle
    {
        get
        {
            // The number is repeated under the title only when the title is a name. When the title
            // is already the number, it is not shown twice.
            var numberPrefix = Title != Number ? $"{Number} · " : "";
            var last  = Calls[0].Record.StartedAt.LocalDateTime
                .ToString("d MMMM yyyy 'à' HH:mm", CultureInfo.GetCultureInfo("fr-FR"));
            return $"{numberPrefix}dernier échange le {last}";
        }
    }

    private bool _isExpanded;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Skips unchanged values so no redundant notifications fire. ChevronIcon depends on
            // the flag, so it is raised with it.
            if (_isExpanded == value) return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChevronIcon)));
        }
    }

    public Geometry ChevronIcon => ExpanderChevronConverter.Chevron(_isExpanded);

    public event PropertyChangedEventHandler? PropertyChanged;
}
