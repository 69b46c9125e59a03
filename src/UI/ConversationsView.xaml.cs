using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Core;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Conversations — les appels qui ont un résumé ou une transcription, regroupés par correspondant
/// comme les messages échangés avec lui.
/// </summary>
public partial class ConversationsView : UserControl
{
    private readonly CallHistoryRepository _history;
    /// <summary>
    /// Upper bound on rows read per reload, so the list and its search stay bounded.
    /// </summary>
    private const int MaxRows = 2000;

    /// <summary>Tout ce qui a un traitement IA, trié du plus récent au plus ancien.</summary>
    private List<ConversationCall> _all = new();

    /// <summary>Correspondants repliés — l'usager les déploie au lieu de faire défiler tout l'historique.</summary>
    private readonly HashSet<string> _collapsed = new();

    /// <summary>Recherche issue du filtre du haut de fenêtre — tous les appels en tiennent compte.</summary>
    private string _query = "";

    public ConversationsView(CallHistoryRepository history)
    {
        InitializeComponent();
        _history = history;
    }

    public event Action<string>? CallRequested;
    public event Action<CallRecord>? NoteRequested;
    public event Action? SettingsRequested;
    public event Action<string, string?>? AddContactRequested;
    public event Action<string, string?>? AddCompanyRequested;
    public event Action<CallRecord>? PlayRequested;

    public void SetStatus(string text) => StatusText.Text = text;

    public void Reload()
    {
        try
        {
            // Every row is parsed once here. Searches then filter this list in memory without
            // going back to the repository.
            _all = _history.GetTranscribed(MaxRows).Select(r => new ConversationCall(r)).ToList();
        }
        catch (Exception ex)
        {
            // On a read failure the list is emptied and the error text is shown, and Refresh still
            // runs so stale groups are cleared.
            _all = new List<ConversationCall>();
            Refresh();
            CountText.Text = $"Lecture des conversations impossible : {ex.Message}";
            return;
        }
        Refresh();
    }

    /// <summary>Le filtre du haut de fenêtre filtre aussi les conversations.</summary>
    public void SetSearch(string? text)
    {
        var query = (text ?? "").Trim();
        // The query is compared after trimming, so typing only spaces does not rebuild the list.
        if (query == _query) return;
        _query = query;
        Refresh();
    }

    private void Refresh()
    {
        IEnumerable<ConversationCall> calls = _all;
        if (_query.Length > 0)
        {
            // Digits also match against the normalized number key, so "06 12" finds "0612…"
            // whatever formatting the caller number was stored with.
            var digits = PhoneNumberFormatter.DigitsOnly(_query);
            calls = _all.Where(c =>
                c.SearchText.Contains(_query, StringComparison.CurrentCultureIgnoreCase)
                || c.WhenText.Contains(_query, StringComparison.CurrentCultureIgnoreCase)
                || digits.Length > 0
                   && PhoneNumberFormatter.ToKey(c.Record.CallerNumber).Contains(digits, StringComparison.Ordinal));
        }

        // Une entrée par correspondant, les conversations les plus récentes d'abord.
        var groups = calls
            .GroupBy(c => PhoneNumberFormatter.ToKey(c.Record.CallerNumber) is { Length: > 0 } key
                ? key : c.Record.CallerNumber)
            .Select(g => new ConversationGroup(g.Key, g.OrderByDescending(c => c.Record.StartedAt).ToList()))
            .OrderByDescending(g => g.Calls[0].Record.StartedAt)
            .ToList();

        // Sauf pendant une recherche : on cherche alors dans tous les échanges.
        foreach (var group in groups)
            group.IsExpanded = _query.Length > 0 || !_collapsed.Contains(group.Key);

        // Groups are rebuilt as new objects on every refresh, so expansion state lives in
        // _collapsed by key rather than on the groups.
        GroupList.ItemsSource = groups;
        EmptyText.Visibility = _all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = "Vous n'avez aucun appel transcrit.";
        CountText.Text = _all.Count == 0
            ? ""
            : (_all.Count == 1 ? "1 transcription" : $"{_all.Count} transcriptions")
              + (groups.Count > 1 ? $" · {groups.Count} correspondants" : "");
    }

    /// <summary>La ligne d'appel sous la souris — identifié par son propre DataContext.</summary>
    private static ConversationCall? CallOf(object sender)
    {
        // Le clic peut venir de la ligne ou d'une entrée du menu contextuel, dont le popup est détaché
        // de l'arbre visuel : elle porte alors celui du bouton qui a ouvert le menu.
        if (sender is FrameworkElement fe && fe.DataContext is ConversationCall call) return call;
        if (sender is MenuItem { Parent: ContextMenu { PlacementTarget: FrameworkElement target } })
            return target.DataContext as ConversationCall;
        // Handlers treat null as "no row" and do nothing.
        return null;
    }

    private void OnGroupClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The group header only toggles itself. Rows and buttons inside it have their own
        // handlers.
        if ((sender as FrameworkElement)?.DataContext is not ConversationGroup group) return;
        group.IsExpanded = !group.IsExpanded;
        // Remembers the choice by key so the next Refresh restores it, except while a search
        // forces every group open.
        if (group.IsExpanded) _collapsed.Remove(group.Key);
        else _collapsed.Add(group.Key);
    }

    private void OnCallRowClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (CallOf(sender) is { } call) Open(call, summary: false);
    }

    /// <summary>Les conversations d'un appel dans leur fenêtre dédiée — transcrire, résumer, rappeler, relire, effacer.</summary>
    private void Open(ConversationCall call, bool summary)
    {
        var window = new ConversationWindow(call.Record, _history, summary) { Owner = Window.GetWindow(this) };
        window.CallRequested += number => CallRequested?.Invoke(number);
        window.NoteRequested += record => NoteRequested?.Invoke(record);
        window.ShowDialog();
        // The list is rebuilt only when the window reports a change, which avoids reparsing every
        // row after a simple look.
        if (window.HasChanges) Reload(); // la transcription, le résumé ou le rappel ont pu changer
    }

    // ---------------------------------------------------------------
    // Jetons d'action
    //
    // La flèche d'ouverture, le résumé et le menu "⋯" sont les mêmes actions que les entrées du
    // menu contextuel, pour qu'on ne les manque pas.
    // ---------------------------------------------------------------

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        // Le clic ne doit pas ouvrir l'appel que le bouton occupe.
        if (sender is Button { ContextMenu: { } menu } button)
        {
            // Setting PlacementTarget lets CallOf reach the row's call through the menu's
            // PlacementTarget, since the popup lives outside the visual tree.
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
        e.Handled = true;
    }

    private void OnShowTranscriptClick(object sender, RoutedEventArgs e)
    {
        if (CallOf(sender) is { } call) Open(call, summary: false);
    }

    private void OnShowSummaryClick(object sender, RoutedEventArgs e)
    {
        if (CallOf(sender) is { } call) Open(call, summary: true);
    }

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        if (CallOf(sender) is { } call) PlayRequested?.Invoke(call.Record);
    }

    private void OnNoteClick(object sender, RoutedEventArgs e)
    {
        if (CallOf(sender) is { } call) NoteRequested?.Invoke(call.Record);
    }

    private void OnCallClick(object sender, RoutedEventArgs e)
    {
        // CanCallBack is checked again here, not only through the menu item's IsEnabled, so this
        // handler never dials a number that cannot be called back.
        if (CallOf(sender) is { } call && call.Record.CanCallBack) CallRequested?.Invoke(call.Record.CallerNumber);
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (CallOf(sender) is not { } call) return;

        var confirm = MessageWindow.Confirm(Window.GetWindow(this),
            "Supprimer la transcription",
            "Supprimer la transcription et le résumé de cet appel ?\n\n" +
            "L'appel reste dans l'historique et l'enregistrement audio est conservé.",
            "Supprimer", "Annuler", danger: false);
        if (!confirm) return;

        // The repository is cleared first and the list reloaded afterwards, so the view reflects
        // what was stored.
        _history.ClearAi(call.Record.Id);
        Reload();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();

    /// <summary>Le menu Ajouter un contact ou une société, à côté du bouton dans l'en-tête du correspondant.</summary>
    private void OnAddContactClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // l'en-tête du correspondant déplie et replie la conversation.
        if (sender is Button { ContextMenu: { } menu } button)
        {
            menu.PlacementTarget = button;
            // Opens below the button instead of at the mouse, next to the header it belongs to.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void OnAddPersonClick(object sender, RoutedEventArgs e)
    {
        // Both add actions re-check CanAddContact, and always use the most recent call's number
        // and announced name.
        if (MenuGroup(sender) is { CanAddContact: true } group)
            AddContactRequested?.Invoke(group.Calls[0].Record.CallerNumber, group.AnnouncedName);
    }

    private void OnAddCompanyClick(object sender, RoutedEventArgs e)
    {
        if (MenuGroup(sender) is { CanAddContact: true } group)
            AddCompanyRequested?.Invoke(group.Calls[0].Record.CallerNumber, group.AnnouncedName);
    }

    private static ConversationGroup? MenuGroup(object sender)
        => (sender as FrameworkElement)?.DataContext as ConversationGroup;
}
