/*
 * Backs the main telephone window: it holds the SIP registration state, the menu of lines with
 * their own statuses, the calls in progress, the paged call history and contact lists, the dial
 * pad and the main account's availability flags. The CallManager, the SipService, the history
 * repository and the contact directory report changes through events, and each handler goes
 * through OnUi before it touches observable state. The four main-account flags (do not disturb,
 * closed, vacation, forwarding) are kept mutually exclusive by their setters and pushed to the
 * CallManager. The constructor hooks PropertyChanged so that every change of those flags is copied
 * onto the main line entry through SyncMainLineStatus. Extra lines are never changed here
 * directly: requests leave through events, and their results come back through SetLineStatus and
 * SetLineState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using TelephoneSip.Calls;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Sip;

namespace TelephoneSip.UI;

/// <summary>
/// ViewModel racine : état SIP, appels en cours, filtre ne-pas-déranger,
/// renvoi d'appels et volume.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on the history rows read by RefreshRecentCalls; filtering and paging only work
    /// within these rows.
    /// </summary>
    private const int RecentSourceCount = 1000;
    /// <summary>
    /// Batch size for "load more" on both the history and the contacts list, and the first contacts
    /// page after a search change.
    /// </summary>
    public const int PageSize = 25;

    /// <summary>
    /// Registration state of the main account only; extra lines keep theirs on their LineOption.
    /// </summary>
    private RegistrationState _state;
    private bool _isDoNotDisturb;
    private bool _isForwarding;
    /// <summary>
    /// Current history filter; default(RecentFilter) selects the unfiltered branch of
    /// ApplyRecentFilter.
    /// </summary>
    private RecentFilter _recentFilter;
    /// <summary>
    /// Id of the line the user last chose; null means the main account, and together with
    /// _preferAllLines it lets SetLines pick the same entry again after the list is rebuilt.
    /// </summary>
    private string? _preferredLineId;
    /// <summary>
    /// True while SetLines rebuilds the menu, so that its fallback selection does not overwrite the
    /// user's stored preference.
    /// </summary>
    private bool _fillingLines;
    private bool _isClosed;
    private bool _isOnVacation;

    /// <summary>
    /// Raised with the extra line's id and the requested status; this class does not change that
    /// line itself and waits for SetLineStatus.
    /// </summary>
    public event Action<string, string>? ExtraLineStatusRequested;
    /// <summary>
    /// Raised when "forward" is asked for the main account but no forward number is set, so the UI
    /// can ask for one.
    /// </summary>
    public event Action? MainForwardRequested;

    public void RequestLineStatus(LineOption line, string status)
    {
        // The "Mes lignes SIP" entry fans the request out to every real line; ToList takes a
        // snapshot so the loop is not tied to later changes of Lines.
        if (line.IsAll)
        {
            foreach (var real in Lines.Where(l => !l.IsAll).ToList())
            {
                RequestLineStatus(real, status);
            }
            return;
        }

        // Only extra lines have an id: their status is owned by the server, so the request is
        // handed out and nothing local changes.
        if (line.Id is { } extraId)
        {
            ExtraLineStatusRequested?.Invoke(extraId, status);
            return;
        }

        // compte principal
        switch (status)
        {
            // Each flag setter clears the other three when it turns its own flag on, so a single
            // assignment is enough to switch status.
            case "dnd":
                IsDoNotDisturb = true;
                return;
            case "closed":
                IsClosed = true;
                return;
            case "vacation":
                IsOnVacation = true;
                return;
            // Forwarding can only be turned on with a number; without one the switch breaks out to
            // ask for a number instead.
            case "forward":
                if (CanForward)
                {
                    IsForwarding = true;
                    return;
                }
                break;
            // Any other status, "available" included, clears all four flags, which brings the main
            // account back to available.
            default:
                IsDoNotDisturb = false;
                IsClosed = false;
                IsOnVacation = false;
                IsForwarding = false;
                return;
        }
        MainForwardRequested?.Invoke();
    }

    /// <summary>
    /// Le statut d'une ligne supplémentaire, tel que le serveur le signale.
    /// </summary>
    public void SetLineStatus(string id, string status, string label, string? forwardText,
        string doNotDisturbLabel = "Ne pas déranger")
    {
        // Lookup by id among real lines; the "all" entry also has a null id and must be skipped.
        // An unknown id still refreshes the header.
        var line = Lines.FirstOrDefault(l => !l.IsAll && l.Id == id);
        if (line is not null)
        {
            // The label is stored before SetStatus so the brushes and banner texts read the new
            // label when they are raised.
            line.DoNotDisturbLabel = doNotDisturbLabel;
            line.SetStatus(status, label, forwardText);
            RaiseBannerProperties();
        }
        RaiseHeaderChanged();
    }

    /// <summary>
    /// Recopie les statuts locaux du compte principal sur sa ligne.
    /// </summary>
    private void SyncMainLineStatus()
    {
        // The main account is the real line with a null id; before SetLines has run there is none
        // and only the header is refreshed.
        var line = Lines.FirstOrDefault(l => !l.IsAll && l.Id is null);
        if (line is not null)
        {
            // Precedence if several flags were set: vacation, then closed, then do not disturb,
            // then forwarding; with no flag the line is "available".
            string status = _isOnVacation ? "vacation"
                : _isClosed ? "closed"
                : _isDoNotDisturb ? "dnd"
                : _isForwarding ? "forward"
                : "available";
            line.DoNotDisturbLabel = DoNotDisturbLabel;
            // The forward text is only passed while a forward number exists, so an emptied number
            // also clears it on the line.
            line.SetStatus(status, LineStatus.Label(status, DoNotDisturbLabel),
                CanForward ? ForwardNumberText : null);
        }
        RaiseHeaderChanged();
    }

    /// <summary>
    /// Every entry except "Mes lignes SIP"; used by the header and the single/multiple line tests.
    /// </summary>
    private IEnumerable<LineOption> RealLines => Lines.Where(l => !l.IsAll);

    public string HeaderText
    {
        get
        {
            // A real line on screen shows only its own state: its label, followed by its status
            // label when it is not available.
            if (_selectedLine is { IsAll: false } real)
            {
                return real.IsLineAvailable ? real.Label : $"{real.Label} · {real.StatusLabel}";
            }
            // With "all" selected, the header sums up the lines that are not available.
            var off = RealLines.Where(l => !l.IsLineAvailable).ToList();
            if (off.Count == 0)
            {
                return "Mes lignes SIP";
            }
            if (off.Count == 1)
            {
                return $"Mes lignes SIP · 1 en {off[0].StatusLabel}";
            }
            // The common status label is shown only when every real line is off with the same
            // status. Example: three lines all in "dnd" give "Mes lignes SIP · <dnd label>"; two
            // of three in "dnd" give "Mes lignes SIP · 2 indisponibles".
            bool sameStatus = off.Select(l => l.Status).Distinct().Count() == 1 && off.Count == RealLines.Count();
            return sameStatus ? $"Mes lignes SIP · {off[0].StatusLabel}" : $"Mes lignes SIP · {off.Count} indisponibles";
        }
    }

    public Brush HeaderBrush
    {
        get
        {
            if (_selectedLine is { IsAll: false } real)
            {
                // A selected line that is not registered shows grey whatever its status, since its
                // status brush would not mean much while offline.
                return real.State == RegistrationState.Connected ? real.StatusBrush : Palette.Grey;
            }
            // The first unavailable line in menu order gives the colour; no ranking of statuses is
            // done despite the name.
            var worst = RealLines.FirstOrDefault(l => !l.IsLineAvailable);
            if (worst is not null)
            {
                return worst.StatusBrush;
            }
            // Everything available: green if at least one line is registered, grey otherwise.
            return RealLines.Any(l => l.State == RegistrationState.Connected) ? Palette.Green : Palette.Grey;
        }
    }

    /// <summary>
    /// Même logique que HeaderBrush, version claire, pour le fond coloré de la
    /// bannière du haut.
    /// </summary>
    public Brush HeaderSoftBrush
    {
        get
        {
            if (_selectedLine is { IsAll: false } real)
            {
                // Same choices as HeaderBrush, using the soft variant of each colour.
                return real.State == RegistrationState.Connected ? real.StatusSoftBrush : Palette.GreySoft;
            }
            var worst = RealLines.FirstOrDefault(l => !l.IsLineAvailable);
            if (worst is not null)
            {
                return worst.StatusSoftBrush;
            }
            return RealLines.Any(l => l.State == RegistrationState.Connected) ? Palette.GreenSoft : Palette.GreySoft;
        }
    }

    /// <summary>
    /// Header text and both brushes depend on the selected line and on every line's status, so they
    /// are always raised together, along with the banners.
    /// </summary>
    private void RaiseHeaderChanged()
    {
        RaisePropertyChanged(nameof(HeaderText));
        RaisePropertyChanged(nameof(HeaderBrush));
        RaisePropertyChanged(nameof(HeaderSoftBrush));
        RaiseBannerProperties();
    }

    /// <summary>
    /// Never set back to null by SelectedLine, which ignores null values.
    /// </summary>
    private LineOption? _selectedLine;

    public LineOption? SelectedLine
    {
        get => _selectedLine;
        set
        {
            // Outside SetLines, each selection made in the UI becomes the preference that SetLines
            // restores later.
            if (value is not null && !_fillingLines) // le réglage du préféré ne doit pas s'écraser lui-même
            {
                _preferAllLines = value.IsAll;
                _preferredLineId = value.Id;
            }
            // Null is ignored, so the menu keeps its last entry selected; the rest only runs when
            // the selection really changes.
            if (value is not null && Set(ref _selectedLine, value))
            {
                foreach (var option in Lines)
                {
                    // Exactly one entry is marked current, the one now on screen.
                    option.IsCurrent = ReferenceEquals(option, value);
                }
                RaisePropertyChanged(nameof(GreetingText));
                RaiseHeaderChanged();
                RaiseBannerProperties();
                // Listeners get the history key: null for "all", "" for the main line, the label
                // for an extra line.
                LineFilterChanged?.Invoke(value.HistoryKey);
            }
        }
    }

    /// <summary>
    /// Le choix de ligne au démarrage (« tout », « main » ou l'id d'une ligne
    /// supplémentaire), tel qu'il est posé dans les réglages.
    /// </summary>
    public void SetStartupLine(string? choice)
    {
        // An empty or null choice means "all"; "main" maps to the null id of the main account;
        // anything else is taken as an extra line id.
        _preferAllLines = string.IsNullOrEmpty(choice);
        _preferredLineId = choice == "main" ? null : choice;
        var match = _preferAllLines
            ? Lines.FirstOrDefault(l => l.IsAll)
            : Lines.FirstOrDefault(l => !l.IsAll && l.Id == _preferredLineId);
        // The preference is stored even when no entry matches yet, so a later SetLines selects it
        // once the line exists.
        if (match is not null)
        {
            SelectedLine = match;
        }
    }

    /// <summary>
    /// L'historique et les messages affichés ne concernent que la ligne
    /// sélectionnée.
    /// </summary>
    public event Action<string?>? LineFilterChanged;
    public bool HasMultipleLines => RealLines.Count() > 1;
    public bool HasSingleLine => !HasMultipleLines;

    /// <summary>Lignes disponibles dans le menu « ligne utilisée ».</summary>
    public void SetLines(IEnumerable<(string? id, string label, string number)> lines)
    {
        // The preference is copied before the rebuild because assigning SelectedLine below would
        // otherwise be read as a user choice.
        bool keepPreference = _preferAllLines; // le préféré de l'utilisateur
        var keep = _preferredLineId;
        _fillingLines = true;
        var items = lines.ToList();
        // Every LineOption is recreated, so statuses, greetings and states of extra lines must be
        // sent again by the caller after this call.
        Lines.Clear();
        // The "all" entry only exists with two or more lines; with one line there is nothing to
        // group.
        if (items.Count > 1)
        {
            Lines.Add(new LineOption(null, "Mes lignes SIP", "", isAll: true));
        }
        foreach (var item in items)
        {
            // The main line starts with the current registration state; extra lines start
            // disconnected until SetLineState reports them.
            Lines.Add(new LineOption(item.id, item.label, item.number)
            {
                State = item.id is null ? _state : RegistrationState.Disconnected
            });
        }
        var match = keepPreference
            ? Lines.FirstOrDefault(l => l.IsAll)
            : Lines.FirstOrDefault(l => !l.IsAll && l.Id == keep);
        // If the preferred entry is gone, fall back to "all", then to the first line; with an
        // empty list the match is null and the selection is left as it was.
        match ??= Lines.FirstOrDefault(l => l.IsAll) ?? Lines.FirstOrDefault();
        SelectedLine = match;
        // Reset before SyncMainLineStatus so later selections count as user choices again.
        _fillingLines = false;
        // The new main entry starts "available"; this copies the current flags onto it.
        SyncMainLineStatus();
        RaisePropertyChanged(nameof(HasMultipleLines));
        RaisePropertyChanged(nameof(HasSingleLine));
    }

    public void SetLineGreeting(string? id, string name)
    {
        // A null id targets the main line; GreetingText only reads GreetingName for extra lines
        // and uses DisplayName for the main one.
        var line = Lines.FirstOrDefault(l => !l.IsAll && l.Id == id);
        if (line is not null)
        {
            line.GreetingName = name;
            RaisePropertyChanged(nameof(GreetingText));
        }
    }

    /// <summary>
    /// L'état d'enregistrement de chaque ligne est tenu à part.
    /// </summary>
    public void SetLineState(string? id, RegistrationState state)
    {
        // A null id targets the main line; SetStatus uses this to keep the main entry in step with
        // _state.
        var line = Lines.FirstOrDefault(l => !l.IsAll && l.Id == id);
        if (line is not null)
        {
            line.State = state;
        }
        RaiseHeaderChanged();
    }

    /// <summary>Une entrée du menu « Ligne utilisée ».</summary>
    public sealed class LineOption : ObservableObject
    {
        /// <summary>
        /// An entry starts disconnected; SetLines sets the real state for the main line.
        /// </summary>
        private RegistrationState _state = RegistrationState.Disconnected;
        private bool _isCurrent;

        /// <summary>
        /// Id, label, number and IsAll are fixed for the life of the entry; SetLines builds new
        /// entries instead of changing them.
        /// </summary>
        public LineOption(string? id, string label, string number, bool isAll = false)
        {
            Id = id;
            Label = label;
            Number = number;
            IsAll = isAll;
        }

        /// <summary>L'entrée « Mes lignes SIP » : l'écran affiche tous les appels des
        /// lignes.</summary>
        public bool IsAll { get; }

        /// <summary>« Bonjour X », propre à cette ligne.</summary>
        public string? GreetingName { get; set; }

        /// <summary>La clé de la ligne dans l'historique : vide pour la ligne principale,
        /// null pour « Mes lignes SIP ».</summary>
        public string? HistoryKey => IsAll ? null : Id is null ? "" : Label;

        /// <summary>null = compte principal.</summary>
        public string? Id { get; }
        /// <summary>
        /// For an extra line the label is also its history key.
        /// </summary>
        public string Label { get; }
        public string Number { get; }

        /// <summary>
        /// The number is shown after the label only when it is non-empty and differs from it.
        /// Example: label "Accueil" and number "0102" give "Accueil · 0102"; label "0102" and
        /// number "0102" give "0102".
        /// </summary>
        private string Title => Number.Length > 0 && Number != Label ? $"{Label} · {Number}" : Label;

        public RegistrationState State
        {
            get => _state;
            set
            {
                // Display, StateText, Detail and StateBrush all derive from the state and are
                // raised only on a real change.
                if (Set(ref _state, value))
                {
                    RaisePropertyChanged(nameof(Display));
                    RaisePropertyChanged(nameof(StateText));
                    RaisePropertyChanged(nameof(Detail));
                    RaisePropertyChanged(nameof(StateBrush));
                }
            }
        }

        /// <summary>Texte affiché dans la liste déroulante.</summary>
        public string Display => IsAll ? Label : _state switch
        {
            RegistrationState.Connected => Title,
            RegistrationState.Connecting => Title + " (connexion…)",
            RegistrationState.Error => Title + " (erreur)",
            _ => Title + " (déconnectée)"
        };

        /// <summary>
        /// Gives the combo box the same text when it renders the entry without a template.
        /// </summary>
        public override string ToString() => Display;
        public string StateText => _state switch
        {
            RegistrationState.Connected => "connectée",
            RegistrationState.Connecting => "connexion…",
            RegistrationState.Error => "erreur de connexion",
            _ => "déconnectée"
        };

        /// <summary>
        /// Only real lines have a registration state to show.
        /// </summary>
        public bool HasState => !IsAll;
        /// <summary>
        /// Same number rule as Title, put before the state text. Example: "0102 · connectée".
        /// </summary>
        public string Detail => IsAll ? "Les appels de toutes mes lignes"
            : (Number.Length > 0 && Number != Label ? Number + " · " : "") + StateText;

        /// <summary>
        /// Uses the stock WPF brushes, unlike the status brushes below that come from Palette.
        /// </summary>
        public System.Windows.Media.Brush StateBrush => _state switch
        {
            RegistrationState.Connected => System.Windows.Media.Brushes.MediumSeaGreen,
            RegistrationState.Connecting => System.Windows.Media.Brushes.Orange,
            RegistrationState.Error => System.Windows.Media.Brushes.IndianRed,
            _ => System.Windows.Media.Brushes.Silver
        };

        // le statut propre à cette ligne, indépendant de l'état d'enregistrement SIP
        public string DoNotDisturbLabel { get; set; } = "Ne pas déranger";
        /// <summary>
        /// Server-side status of the line: "available", "dnd", "forward", "closed" or "vacation";
        /// any other value is drawn green like "available" but is not counted as available.
        /// </summary>
        public string Status { get; private set; } = "available";
        public string StatusLabel { get; private set; } = "Disponible";
        public bool IsLineAvailable => Status == "available";
        public string? ForwardText { get; private set; }

        /// <summary>Le point sur la ligne est celui de la ligne ouverte à l'écran.</summary>
        public bool IsCurrent
        {
            get => _isCurrent;
            set => Set(ref _isCurrent, value);
        }

        public void SetStatus(string status, string label, string? forwardText)
        {
            // The forward text is stored before the early return, so it always holds the latest
            // value even when status and label are unchanged.
            ForwardText = forwardText;
            // Nothing is raised when neither status nor label changed.
            if (Status == status && StatusLabel == label)
            {
                return;
            }
            Status = status;
            StatusLabel = label;
            RaisePropertyChanged(nameof(Status));
            RaisePropertyChanged(nameof(StatusLabel));
            RaisePropertyChanged(nameof(IsLineAvailable));
            RaisePropertyChanged(nameof(StatusBrush));
            RaisePropertyChanged(nameof(StatusSoftBrush));
        }

        /// <summary>
        /// Closed and vacation share the same red; only the label tells them apart.
        /// </summary>
        public Brush StatusBrush => Status switch
        {
            "dnd" => Palette.Amber,
            "forward" => Palette.Accent,
            "closed" => Palette.Red,
            "vacation" => Palette.Red,
            _ => Palette.Green
        };

        public Brush StatusSoftBrush => Status switch
        {
            "dnd" => Palette.AmberSoft,
            "forward" => Palette.AccentSoft,
            "closed" => Palette.RedSoft,
            "vacation" => Palette.RedSoft,
            _ => Palette.GreenSoft
        };
    }

    /// <summary>
    /// Menu entries: the optional "all" entry first, then the lines in the order given to SetLines.
    /// </summary>
    public ObservableCollection<LineOption> Lines { get; } = new();
    /// <summary>
    /// Defaults to "all" until the user or SetStartupLine picks a line.
    /// </summary>
    private bool _preferAllLines = true;
    /// <summary>
    /// Calls on screen, newest first; ended calls stay for EndedCallDisplayTime before removal.
    /// </summary>
    public ObservableCollection<CallViewModel> Calls { get; } = new();
    /// <summary>
    /// The visible page of _recentFiltered; it grows with LoadMoreRecent and is rebuilt by
    /// ApplyRecentFilter.
    /// </summary>
    public ObservableCollection<CallRecord> RecentCalls { get; } = new();
    public ObservableCollection<Contact> FavoriteContacts { get; } = new();
    public ObservableCollection<Contact> VisibleContacts { get; } = new();

    /// <summary>Numéro de renvoi d'appels, tel que saisi.</summary>
    public string ForwardNumber { get; private set; } = "";

    private string _statusDetail = "";
    private string _accountLabel = "";
    private string _displayName = "";
    private string _dialNumber = "";
    private string _dialError = "";
    private string _searchText = "";
    private int _volume = 100;
    private string _forwardNumberText = "";
    private string _doNotDisturbLabel = "Ne pas déranger";
    /// <summary>
    /// MinValue means no visit yet, so every missed call counts as unseen.
    /// </summary>
    private DateTimeOffset _missedSeenAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Last rows read from the repository, ongoing calls excluded.
    /// </summary>
    private List<CallRecord> _recentSource = new();
    /// <summary>
    /// _recentSource narrowed by the current filter; RecentCalls is a prefix of it.
    /// </summary>
    private List<CallRecord> _recentFiltered = new();
    /// <summary>
    /// Full result of the current contact search; VisibleContacts is a prefix of it.
    /// </summary>
    private List<Contact> _contactsFiltered = new();

    public bool HasNoRecentCalls => RecentCalls.Count == 0;
    /// <summary>
    /// More rows exist beyond the visible prefix.
    /// </summary>
    public bool CanLoadMoreRecent => RecentCalls.Count < _recentFiltered.Count;

    public string RecentEmptyText => _recentFilter switch
    {
        RecentFilter.Missed => "Aucun appel manqué.",
        RecentFilter.Incoming => "Aucun appel entrant.",
        RecentFilter.Outgoing => "Aucun appel sortant.",
        _ => "Vous n'avez aucun appel pour le moment."
    };

    /// <summary>Filtre de l'historique ; ouvrir les manqués les marque comme vus.</summary>
    public RecentFilter Filter
    {
        get => _recentFilter;
        set
        {
            // Choosing the missed filter counts as viewing them, so the unseen counter is cleared
            // first.
            if (Set(ref _recentFilter, value))
            {
                if (value == RecentFilter.Missed)
                {
                    MarkMissedSeen();
                }
                // A new filter starts again from the base count instead of keeping the previous
                // page size.
                ApplyRecentFilter(0);
                RaisePropertyChanged(nameof(RecentEmptyText));
            }
        }
    }

    /// <summary>Appels notés lors de leur fin : on rafraîchit.</summary>
    public void RefreshRecentCalls()
    {
        // The repository read runs on the thread pool so the UI does not wait on it; the task is
        // not awaited.
        _ = Task.Run(() =>
        {
            List<CallRecord> all;
            int unseen;
            try
            {
                // Calls still in progress ("en_cours") are left out; they are shown in Calls
                // instead.
                all = _history.GetRecent(RecentSourceCount).Where(r => r.Status != "en_cours").ToList();
                // The seen date is copied once so the count uses a single value.
                var seenAt = _missedSeenAt;
                unseen = all.Count(r => r.IsMissed && r.StartedAt > seenAt);
            }
            catch (Exception)
            {
                // Any read error leaves the previous list and counter in place.
                return; // relecture ratée : on garde l'affichage tel quel
            }
            // The results are applied on the UI thread because they change bound collections and
            // properties.
            OnUi(() =>
            {
                _recentSource = all;
                _unseenMissedCount = unseen;
                // The current visible count is passed as the minimum so a refresh does not shrink
                // a list the user has already paged through.
                ApplyRecentFilter(RecentCalls.Count);
                RaisePropertyChanged(nameof(UnseenMissedCount));
                RaisePropertyChanged(nameof(HasUnseenMissed));
            });
        });
    }

    private void ApplyRecentFilter(int minimumVisible)
    {
        // Incoming excludes missed calls, which have their own filter; outgoing only checks the
        // type; no filter uses the source list itself.
        _recentFiltered = _recentFilter switch
        {
            RecentFilter.Missed => _recentSource.Where(r => r.IsMissed).ToList(),
            RecentFilter.Incoming => _recentSource.Where(r => r.CallType == "entrant" && !r.IsMissed).ToList(),
            RecentFilter.Outgoing => _recentSource.Where(r => r.CallType == "sortant").ToList(),
            _ => _recentSource
        };

        // les appels des 3 derniers jours sont toujours affichés en entier (au moins 8),
        // le reste par lots
        var since = DateTime.Today.AddDays(-RecentDaysShown + 1);
        int recentInRange = _recentFiltered.Count(r => r.StartedAt.LocalDateTime >= since);
        // Example: 5 rows in range and no minimum give 8; 20 rows in range give 20; after paging
        // to 33 rows a refresh keeps 33. Take stops at the end of the list.
        int count = Math.Max(minimumVisible, Math.Max(RecentMinimumShown, recentInRange));

        RecentCalls.Clear();
        foreach (var record in _recentFiltered.Take(count))
        {
            RecentCalls.Add(record);
        }
        RaisePropertyChanged(nameof(HasNoRecentCalls));
        RaisePropertyChanged(nameof(CanLoadMoreRecent));
    }

    public void LoadMoreRecent()
    {
        if (!CanLoadMoreRecent)
        {
            return;
        }
        // Appends the next PageSize rows after the visible prefix; ToList reads them before the
        // collection is changed.
        foreach (var record in _recentFiltered.Skip(RecentCalls.Count).Take(PageSize).ToList())
        {
            RecentCalls.Add(record);
        }
        RaisePropertyChanged(nameof(CanLoadMoreRecent));
    }

    /// <summary>Appels manqués depuis la dernière visite de l'onglet Appels, quel que soit le filtre en cours d'affichage.</summary>
    private int _unseenMissedCount;

    public int UnseenMissedCount => _unseenMissedCount;
    public bool HasUnseenMissed => _unseenMissedCount > 0;

    /// <summary>Date à laquelle l'utilisateur a consulté les appels manqués pour la dernière fois.</summary>
    public DateTimeOffset MissedSeenAt
    {
        get => _missedSeenAt;
        // Setting this raises nothing and does not recount; the next RefreshRecentCalls uses the
        // new date.
        set => _missedSeenAt = value;
    }

    public event Action<DateTimeOffset>? MissedSeenChanged;

    public void MarkMissedSeen()
    {
        // The seen date moves to now on every call, even when the counter is already zero.
        _missedSeenAt = DateTimeOffset.Now;
        if (_unseenMissedCount != 0)
        {
            _unseenMissedCount = 0;
            RaisePropertyChanged(nameof(UnseenMissedCount));
            RaisePropertyChanged(nameof(HasUnseenMissed));
        }
        // Always raised with the new date, whether or not the counter changed.
        MissedSeenChanged?.Invoke(_missedSeenAt);
    }

    public bool HasNoFavorites => FavoriteContacts.Count == 0;
    public bool HasNoContacts => VisibleContacts.Count == 0;
    public bool CanLoadMoreContacts => VisibleContacts.Count < _contactsFiltered.Count;
    public string ContactsEmptyText =>
        _searchText.Length > 0 ? $"Aucun contact ne correspond à « {_searchText} »." : "Vous n'avez aucun contact.";

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null becomes "" and spaces are trimmed, so "  " counts as no search and typing only
            // spaces changes nothing.
            if (Set(ref _searchText, (value ?? "").Trim()))
            {
                RaisePropertyChanged(nameof(IsSearching));
                // A changed search starts again from one page of results.
                ApplyContactFilter(PageSize);
                RaisePropertyChanged(nameof(ContactsEmptyText));
            }
        }
    }

    public bool IsSearching => _searchText.Length > 0;

    private void RefreshContacts()
    {
        FavoriteContacts.Clear();
        // Favourites are reloaded in full; they are not paged.
        foreach (var contact in ContactDirectory.GetFavorites())
        {
            FavoriteContacts.Add(contact);
        }
        RaisePropertyChanged(nameof(HasNoFavorites));
        // Keeps at least the number of contacts already shown so a directory change does not
        // shrink the list.
        ApplyContactFilter(Math.Max(PageSize, VisibleContacts.Count));
    }

    private void ApplyContactFilter(int visibleCount)
    {
        // No search shows the whole directory; a search asks for every match with no limit.
        _contactsFiltered = _searchText.Length == 0
            ? ContactDirectory.GetAll()
            : ContactDirectory.Search(_searchText, int.MaxValue);

        VisibleContacts.Clear();
        foreach (var contact in _contactsFiltered.Take(visibleCount))
        {
            VisibleContacts.Add(contact);
        }
        RaisePropertyChanged(nameof(HasNoContacts));
        RaisePropertyChanged(nameof(CanLoadMoreContacts));
    }

    public void LoadMoreContacts()
    {
        if (!CanLoadMoreContacts)
        {
            return;
        }
        // Next PageSize contacts after the visible prefix, read into a list before the collection
        // is changed.
        foreach (var contact in _contactsFiltered.Skip(VisibleContacts.Count).Take(PageSize).ToList())
        {
            VisibleContacts.Add(contact);
        }
        RaisePropertyChanged(nameof(CanLoadMoreContacts));
    }

    /// <summary>Contact unique correspondant à la recherche en cours, sinon null.</summary>
    public Contact? SingleSearchResult => _contactsFiltered.Count == 1 ? _contactsFiltered[0] : null;

    public event Action<CallViewModel>? TransferRequested;

    /// <summary>Un appel présenté (entrant ou sortant) : l'UI ouvre l'overlay.</summary>
    public event Action<CallViewModel>? CallShown;

    /// <summary>Un appel a changé : l'overlay suit.</summary>
    public event Action<CallViewModel>? CallUpdated;

    /// <summary>L'état SIP (ou son détail) a changé.</summary>
    public event Action? StatusChanged;

    public string DialNumber
    {
        get => _dialNumber;
        set
        {
            // Null becomes ""; any real change clears the last dial error, since it was about the
            // previous number.
            if (Set(ref _dialNumber, value ?? ""))
            {
                DialError = "";
                RaisePropertyChanged(nameof(IsDialEmpty));
                RaisePropertyChanged(nameof(HasDialNumber));
            }
        }
    }

    public bool IsDialEmpty => _dialNumber.Length == 0;
    public bool HasDialNumber => _dialNumber.Length > 0;

    /// <summary>
    /// Explique pourquoi un appel n'est pas passé (champ vide, numéro invalide, refus
    /// côté service) : le bouton n'est plus muet face à un clic sans effet.
    /// </summary>
    public string DialError
    {
        get => _dialError;
        private set
        {
            if (Set(ref _dialError, value))
            {
                RaisePropertyChanged(nameof(HasDialError));
            }
        }
    }

    public bool HasDialError => _dialError.Length > 0;

    public AsyncCommand DialCommand { get; }
    public event Action? DialStarted;

    /// <summary>Lance un appel vers un numéro choisi ailleurs (fiche contact, Messages).</summary>
    public void Dial(string number)
    {
        // The number goes through the property so the old error is cleared before the command
        // runs.
        DialNumber = number;
        DialCommand.Execute(null);
    }

    private async Task DialAsync()
    {
        // numéro saisi converti en chaîne de numérotation
        var dialString = PhoneNumberFormatter.ToDialString(DialNumber, out var problem);
        if (dialString is null)
        {
            // A generic message is used when the formatter gives no reason.
            DialError = problem ?? "Numéro invalide.";
            return;
        }
        DialError = "";

        // The "all" entry and the main line both have a null id, so both dial from the main
        // account.
        var lineId = _selectedLine?.Id; // null = ligne principale : l'appel part de la ligne choisie dans l'UI
        // The manager is called on the thread pool; it returns an error text, or null when the
        // call was started.
        string? error = await Task.Run(() => _manager.DialAsync(dialString, lineId));
        if (error is not null)
        {
            DialError = error;
        }
        else
        {
            // The field is emptied only after a successful start, so a failed number stays for
            // correction.
            DialNumber = "";
            DialStarted?.Invoke();
        }
    }

    public int Volume
    {
        get => _volume;
        set
        {
            // Clamped to 0..100: 150 gives 100, -5 gives 0; listeners receive the clamped value.
            int clamped = Math.Max(0, Math.Min(100, value));
            if (Set(ref _volume, clamped))
            {
                VolumeChanged?.Invoke(clamped);
            }
        }
    }

    public event Action<int>? VolumeChanged;

    /// <summary>Ne pas déranger : les appels entrants ne sonnent pas.</summary>
    public bool IsDoNotDisturb
    {
        get => _isDoNotDisturb;
        set
        {
            if (Set(ref _isDoNotDisturb, value))
            {
                // The manager is updated first, so it applies the flag before listeners react.
                _manager.DoNotDisturb = value;
                // Turning on clears the other statuses; their setters only clear others when
                // turned on, so this does not loop back.
                if (value)
                {
                    IsForwarding = false;
                    IsClosed = false;
                    IsOnVacation = false;
                }
                // IsAvailable also triggers SyncMainLineStatus through the handler set in the
                // constructor.
                RaisePropertyChanged(nameof(IsAvailable));
                RaiseStatusProperties();
                RaiseBannerProperties();
                DoNotDisturbChanged?.Invoke(value);
            }
        }
    }

    public event Action<bool>? DoNotDisturbChanged;

    /// <summary>Bureaux fermés : les appels tombent sur le message de fermeture.</summary>
    public bool IsClosed
    {
        get => _isClosed;
        set
        {
            if (Set(ref _isClosed, value))
            {
                // The other statuses are cleared before the manager is updated, so the closed
                // value below sees the final vacation flag.
                if (value)
                {
                    IsDoNotDisturb = false;
                    IsForwarding = false;
                    IsOnVacation = false;
                }
                // The manager's closed switch covers both closed and vacation; with vacation just
                // cleared, IsOnVacation has already set it from _isClosed.
                _manager.Closed = value || _isOnVacation;
                // Banner properties are not raised here; raising IsAvailable leads to
                // SyncMainLineStatus, which raises them.
                RaisePropertyChanged(nameof(IsAvailable));
                RaisePropertyChanged(nameof(IsClosedOrVacation));
                RaisePropertyChanged(nameof(ClosedBannerText));
                RaiseStatusProperties();
                ClosedChanged?.Invoke(value);
            }
        }
    }

    public event Action<bool>? ClosedChanged;

    /// <summary>Fermeture exceptionnelle : même effet que « Bureaux fermés », mais
    /// les horaires ne la lèvent pas.</summary>
    public bool IsOnVacation
    {
        get => _isOnVacation;
        set
        {
            if (Set(ref _isOnVacation, value))
            {
                if (value)
                {
                    IsDoNotDisturb = false;
                    IsForwarding = false;
                    IsClosed = false;
                }
                // Vacation is sent separately and also keeps the closed switch on, since both play
                // the closing message.
                _manager.Vacation = value;
                _manager.Closed = value || _isClosed;
                RaisePropertyChanged(nameof(IsAvailable));
                RaisePropertyChanged(nameof(IsClosedOrVacation));
                RaisePropertyChanged(nameof(ClosedBannerText));
                RaiseStatusProperties();
                VacationChanged?.Invoke(value);
            }
        }
    }

    public event Action<bool>? VacationChanged;

    public bool IsClosedOrVacation => _isClosed || _isOnVacation;

    /// <summary>
    /// Only an extra line on screen has its own banner; "all" and the main line fall back to the
    /// main account's flags.
    /// </summary>
    private LineOption? BannerLine =>
        _selectedLine is { IsAll: false, Id: not null } line ? line : null;

    /// <summary>Le bandeau « bureaux fermés » suit la ligne ouverte à l'écran : sur
    /// une ligne supplémentaire, ses propres statuts ; sinon, ceux du compte principal.</summary>
    public bool BannerClosedVisible
        => BannerLine is { } line ? line.Status is "closed" or "vacation" : IsClosedOrVacation;

    public bool BannerDndVisible
        => BannerLine is { } line ? line.Status == "dnd" : _isDoNotDisturb;

    public string BannerClosedText
        => BannerLine is { } line
            ? $"Ligne {line.Label} : " + (line.Status == "vacation"
                ? "fermeture exceptionnelle. Les appelants entendent le message de fermeture exceptionnelle, sans que ça sonne ici ; les horaires ne rouvrent pas la ligne."
                : "bureaux fermés. Les appelants entendent le message de fermeture, sans que ça sonne ici.")
            : ClosedBannerText;

    public string BannerDndText
        => BannerLine is { } line
            ? $"Ligne {line.Label} : " + (line.DoNotDisturbLabel == "Répondeur"
                ? "Ne pas déranger, les appels sont pris par le répondeur sans sonner ici."
                : "Ne pas déranger, les appels entrants sont refusés sans sonner.")
            : DoNotDisturbBannerText;

    /// <summary>Un clic sur la ligne ouverte remet sa ligne à Disponible ; sur le
    /// profil principal, les filtres locaux sont effacés.</summary>
    public RelayCommand BannerReopenCommand => new(_ =>
    {
        // An extra line is reopened by sending "available" through ExtraLineStatusRequested; its
        // banner follows when SetLineStatus reports back.
        if (BannerLine is { } line)
        {
            RequestLineStatus(line, "available");
        }
        else
        {
            IsClosed = false;
            IsOnVacation = false;
        }
    });

    public RelayCommand BannerDndOffCommand => new(_ =>
    {
        // Same routing as BannerReopenCommand: extra lines go through the request event, the main
        // account clears its local flag.
        if (BannerLine is { } line)
        {
            RequestLineStatus(line, "available");
        }
        else
        {
            IsDoNotDisturb = false;
        }
    });

    private void RaiseBannerProperties()
    {
        RaisePropertyChanged(nameof(BannerClosedVisible));
        RaisePropertyChanged(nameof(BannerDndVisible));
        RaisePropertyChanged(nameof(BannerClosedText));
        RaisePropertyChanged(nameof(BannerDndText));
    }

    /// <summary>Rouvrir, depuis la bannière et depuis le menu.</summary>
    public RelayCommand ReopenCommand => new(_ =>
    {
        // Clearing both covers either kind of closure; the setter of a flag already off does
        // nothing.
        IsClosed = false;
        IsOnVacation = false;
    });

    /// <summary>Bascule entre bureaux fermés et ouverts.</summary>
    public RelayCommand ToggleClosedCommand => new(_ => IsClosed = !IsClosed);

    /// <summary>Le message de fermeture vocal est une fonction Pro.</summary>
    private bool _closedMessageAvailable;

    public bool ClosedMessageAvailable
    {
        get => _closedMessageAvailable;
        set
        {
            if (Set(ref _closedMessageAvailable, value))
            {
                RaisePropertyChanged(nameof(ClosedBannerText));
                RaisePropertyChanged(nameof(ClosedMessageLocked));
            }
        }
    }

    /// <summary>Vrai quand le message de fermeture n'est pas disponible.</summary>
    public bool ClosedMessageLocked => !_closedMessageAvailable;

    public string ClosedBannerText
    {
        get
        {
            // Vacation is checked first: its text applies whatever the closing message setting is.
            if (_isOnVacation)
            {
                return "Fermeture exceptionnelle : les appelants entendent le message de fermeture exceptionnelle, sans que ça sonne ici. " +
                       "Ce statut reste jusqu'à ce que vous rouvriez, même hors horaires.";
            }
            // Without the closing message, closed calls are described as refused.
            return _closedMessageAvailable
                ? "Bureaux fermés : les appelants entendent le message de fermeture, sans que ça sonne ici. Les appels sont notés dans l'historique."
                : "Bureaux fermés : les appels entrants sont refusés sans sonner. Le message de fermeture annonçant vos horaires est une fonction ValdaRa Pro.";
        }
    }

    /// <summary>Renvoi d'appels : les appels entrants partent vers le numéro choisi.</summary>
    public bool IsForwarding
    {
        get => _isForwarding;
        set
        {
            // Forwarding cannot be turned on without a number; the request is turned into "off",
            // which is a no-op when already off.
            if (value && !CanForward)
            {
                value = false;
            }
            if (Set(ref _isForwarding, value))
            {
                // The manager gets the dial string of the stored number, or null to stop
                // forwarding.
                _manager.ForwardTo = value ? PhoneNumberFormatter.ToDialString(ForwardNumber, out _) : null;
                if (value)
                {
                    IsDoNotDisturb = false;
                    IsClosed = false;
                    IsOnVacation = false;
                }
                RaisePropertyChanged(nameof(IsAvailable));
                RaiseStatusProperties();
                ForwardingChanged?.Invoke(value);
            }
        }
    }

    public event Action<bool>? ForwardingChanged;

    /// <summary>Numéro de renvoi tel qu'affiché, vide s'il n'y en a pas.</summary>
    public string ForwardNumberText
    {
        get => _forwardNumberText;
        private set
        {
            if (Set(ref _forwardNumberText, value))
            {
                // CanForward also triggers SyncMainLineStatus through the constructor handler,
                // which refreshes the main line's forward text.
                RaisePropertyChanged(nameof(CanForward));
                RaisePropertyChanged(nameof(ForwardMenuText));
            }
        }
    }

    public bool CanForward => _forwardNumberText.Length > 0;
    public string ForwardMenuText => CanForward ? $"Renvoi d'appels vers {_forwardNumberText}" : "Renvoi d'appels";

    /// <summary>Numéro de renvoi ; vide désactive le renvoi.</summary>
    public void SetForwardNumber(string number)
    {
        // Null becomes "" and spaces are trimmed; the formatted number is shown only when
        // something is left.
        ForwardNumber = (number ?? "").Trim();
        ForwardNumberText = ForwardNumber.Length == 0 ? "" : PhoneNumberFormatter.Format(ForwardNumber);
        // While forwarding is active, the manager follows the new number at once.
        if (_isForwarding)
        {
            _manager.ForwardTo = CanForward ? PhoneNumberFormatter.ToDialString(ForwardNumber, out _) : null;
            if (!CanForward)
            {
                // The manager target has already been cleared above; this turns the flag off and
                // notifies listeners.
                IsForwarding = false; // plus de numéro : le renvoi n'a plus de sens
            }
            else
            {
                RaiseStatusProperties();
            }
        }
    }

    /// <summary>Disponible quand aucun statut n'est actif.</summary>
    public bool IsAvailable => !_isDoNotDisturb && !_isForwarding && !_isClosed && !_isOnVacation;

    public RelayCommand ToggleDoNotDisturbCommand { get; }

    public RegistrationState State => _state;
    public bool HasNoCalls => Calls.Count == 0;

    /// <summary>
    /// The status flags only show on the chip while registered; otherwise the chip shows the
    /// connection state.
    /// </summary>
    private bool IsDndShown => _isDoNotDisturb && _state == RegistrationState.Connected;
    private bool IsForwardShown => _isForwarding && _state == RegistrationState.Connected;
    private bool IsClosedShown => (_isClosed || _isOnVacation) && _state == RegistrationState.Connected;

    public string StatusText => _state switch
    {
        RegistrationState.Connected => "Connecté",
        RegistrationState.Connecting => "Connexion…",
        RegistrationState.Error => "Erreur SIP",
        _ => "Déconnecté"
    };

    /// <summary>
    /// Precedence: closed or vacation, then do not disturb, then forwarding, then the connection
    /// state.
    /// </summary>
    public string StatusChipText => IsClosedShown ? (_isOnVacation ? "Fermeture exceptionnelle" : "Bureaux fermés")
        : IsDndShown ? DoNotDisturbLabel
        : IsForwardShown ? "Renvoi d'appels"
        : StatusText;

    /// <summary>Libellé du statut « ne pas déranger », choisi dans les réglages.</summary>
    public string DoNotDisturbLabel
    {
        get => _doNotDisturbLabel;
        set
        {
            if (Set(ref _doNotDisturbLabel, value))
            {
                RaisePropertyChanged(nameof(StatusChipText));
                RaisePropertyChanged(nameof(DoNotDisturbMenuText));
                RaisePropertyChanged(nameof(DoNotDisturbBannerText));
            }
        }
    }

    /// <summary>
    /// Example: label "Répondeur" gives "Ne pas déranger (répondeur)"; the default label is shown
    /// as is.
    /// </summary>
    public string DoNotDisturbMenuText =>
        _doNotDisturbLabel == "Ne pas déranger" ? "Ne pas déranger" : $"Ne pas déranger ({_doNotDisturbLabel.ToLowerInvariant()})";

    private string? _focusText; // texte du focus actif ; null = sans focus

    /// <summary>Texte du mode focus actif, affiché à la place du bandeau « ne pas déranger ».</summary>
    public string? FocusText
    {
        get => _focusText;
        set
        {
            // Both texts are raised because BannerDndText falls back to DoNotDisturbBannerText on
            // the main account.
            if (Set(ref _focusText, value))
            {
                RaisePropertyChanged(nameof(DoNotDisturbBannerText));
                RaisePropertyChanged(nameof(BannerDndText));
            }
        }
    }

    public string DoNotDisturbBannerText
    {
        get
        {
            // An active focus text replaces the do not disturb explanation.
            if (_focusText is string focus)
            {
                return focus;
            }
            return _doNotDisturbLabel == "Répondeur"
                ? "Ne pas déranger : les appels entrants sont pris par le répondeur, sans sonner ici. Les messages arrivent dans la page Messagerie vocale."
                : "Ne pas déranger est activé : les appels entrants sont refusés sans sonner et notés comme manqués.";
        }
    }

    /// <summary>
    /// Same precedence as StatusChipText; connecting is amber and an error is red.
    /// </summary>
    public Brush StatusBrush => IsClosedShown ? Palette.Red
        : IsDndShown ? Palette.Amber
        : IsForwardShown ? Palette.Accent
        : _state switch
        {
            RegistrationState.Connected => Palette.Green,
            RegistrationState.Connecting => Palette.Amber,
            RegistrationState.Error => Palette.Red,
            _ => Palette.Grey
        };

    /// <summary>
    /// Couleur atténuée du point, pour le fond coloré.
    /// <see cref="StatusBrush"/> reste vive.
    /// </summary>
    public Brush StatusSoftBrush => IsClosedShown ? Palette.RedSoft
        : IsDndShown ? Palette.AmberSoft
        : IsForwardShown ? Palette.AccentSoft
        : _state switch
        {
            RegistrationState.Connected => Palette.GreenSoft,
            RegistrationState.Connecting => Palette.AmberSoft,
            RegistrationState.Error => Palette.RedSoft,
            _ => Palette.GreySoft
        };

    /// <summary>
    /// The chip uses the dot colour.
    /// </summary>
    public Brush StatusChipBrush => StatusBrush;

    public string StatusDetail
    {
        get => _statusDetail;
        set
        {
            if (Set(ref _statusDetail, value))
            {
                RaisePropertyChanged(nameof(HasStatusDetail));
            }
        }
    }

    public bool HasStatusDetail => _statusDetail.Length > 0;

    public string AccountLabel
    {
        get => _accountLabel;
        set
        {
            // Null becomes "", so the property is never null.
            if (Set(ref _accountLabel, value ?? ""))
            {
                RaisePropertyChanged(nameof(HasAccountLabel));
            }
        }
    }

    public bool HasAccountLabel => _accountLabel.Length > 0;

    /// <summary>Nom affiché dans « Bonjour X » quand la ligne n'a pas de nom propre.</summary>
    public string DisplayName
    {
        get => _displayName;
        set
        {
            // Null becomes "" and spaces are trimmed, so only a non-blank name is greeted.
            if (Set(ref _displayName, (value ?? "").Trim()))
            {
                RaisePropertyChanged(nameof(GreetingText));
            }
        }
    }

    public string GreetingText
    {
        get
        {
            // An extra line with its own greeting name uses it; the main line, "all" and lines
            // without a name use DisplayName.
            var name = _selectedLine is { IsAll: false, Id: not null } line
                        && !string.IsNullOrWhiteSpace(line.GreetingName)
                ? line.GreetingName.Trim()
                : _displayName;
            // Example: "Anne" gives "Bonjour Anne,"; an empty name gives "Bonjour,".
            return name.Length > 0 ? $"Bonjour {name}," : "Bonjour,";
        }
    }

    public string EmptyText => _state == RegistrationState.Connected
        ? "Prêt à recevoir des appels"
        : "Aucun appel en cours";

    public void SetStatus(RegistrationState state, string detail)
    {
        // _state is set first because the line state, chip and brushes all read it.
        _state = state;
        // A null id updates the main line's entry; this also refreshes the header.
        SetLineState(null, state); // ligne principale
        // A null detail becomes "".
        StatusDetail = detail ?? "";
        RaisePropertyChanged(nameof(State));
        RaisePropertyChanged(nameof(StatusText));
        RaiseStatusProperties();
        RaisePropertyChanged(nameof(EmptyText));
        StatusChanged?.Invoke();
    }

    private void RaiseStatusProperties()
    {
        RaisePropertyChanged(nameof(StatusChipText));
        RaisePropertyChanged(nameof(StatusBrush));
        RaisePropertyChanged(nameof(StatusSoftBrush));
        RaisePropertyChanged(nameof(StatusChipBrush));
    }

    /// <summary>
    /// Days always shown in full by ApplyRecentFilter, today included.
    /// </summary>
    private const int RecentDaysShown = 3;
    /// <summary>
    /// Smallest number of history rows shown, even when the recent days hold fewer.
    /// </summary>
    private const int RecentMinimumShown = 8;
    /// <summary>
    /// How long an ended call stays in Calls before it is removed.
    /// </summary>
    private static readonly TimeSpan EndedCallDisplayTime = TimeSpan.FromSeconds(6);

    private readonly CallManager _manager;
    private readonly CallHistoryRepository _history;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _timer;

    public MainViewModel(CallManager manager, SipService sip, CallHistoryRepository history, Dispatcher dispatcher)
    {
        _manager = manager;
        _history = history;
        _dispatcher = dispatcher;
        // Dialing runs through AsyncCommand because it awaits the CallManager.
        DialCommand = new AsyncCommand(DialAsync);
        ToggleDoNotDisturbCommand = new RelayCommand(_ => IsDoNotDisturb = !IsDoNotDisturb);

        // Any change to availability, the do not disturb label or the forward number is copied
        // onto the main line entry.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IsAvailable) or nameof(DoNotDisturbLabel) or nameof(CanForward))
            {
                SyncMainLineStatus();
            }
        };

        // RefreshRecentCalls moves its own results to the UI thread, so this handler needs no
        // OnUi.
        manager.HistoryChanged += RefreshRecentCalls;
        // Directory and manager events may come from other threads; OnUi moves their handling to
        // the dispatcher.
        ContactDirectory.Changed += () => OnUi(RefreshContacts);
        RefreshContacts();
        manager.CallAdded += call => OnUi(() => AddCall(call));
        manager.CallChanged += call => OnUi(() => UpdateCall(call));
        manager.UserError += message => OnUi(() => StatusDetail = message);
        // SIP state changes go through SetStatus, which updates the main line and raises
        // StatusChanged.
        sip.StateChanged += (state, detail) => OnUi(() => SetStatus(state, detail));

        // A shared 500 ms timer advances the displayed time of every call not yet ended; it runs
        // on the given dispatcher, so Calls is read on its thread.
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _timer.Tick += (_, _) =>
        {
            foreach (var call in Calls)
            {
                if (!call.IsEnded)
                {
                    call.Tick();
                }
            }
        };
        _timer.Start();

        // First history load; it runs in the background and fills the list when it ends.
        RefreshRecentCalls();
    }

    private void AddCall(Call call)
    {
        // TransferRequested from each call is passed on through this class's own event.
        var viewModel = new CallViewModel(call, _manager);
        viewModel.TransferRequested += source => TransferRequested?.Invoke(source);
        // Newest call first.
        Calls.Insert(0, viewModel);
        RaisePropertyChanged(nameof(HasNoCalls));
        CallShown?.Invoke(viewModel);

        // un appel déjà avancé à son arrivée : on rattrape son état
        if (call.State != CallState.Incoming && call.State != CallState.Dialing)
        {
            UpdateCall(call);
        }
    }

    private void UpdateCall(Call call)
    {
        // Matched by reference to the Call; a call never added, or already removed, is ignored.
        var viewModel = Calls.FirstOrDefault(c => ReferenceEquals(c.Call, call));
        if (viewModel is null)
        {
            return;
        }
        viewModel.Refresh();

        // les autres appels en cours sont aussi rafraîchis
        foreach (var other in Calls)
        {
            // A change on one call can affect the others, so every call not yet ended is refreshed
            // too.
            if (!ReferenceEquals(other, viewModel) && !other.IsEnded)
            {
                other.Refresh();
            }
        }
        CallUpdated?.Invoke(viewModel);

        // An ended call updates the history and stays on screen for EndedCallDisplayTime.
        if (viewModel.IsEnded)
        {
            RefreshRecentCalls();
            // One-shot timer: it stops itself on the first tick. Each update of an ended call
            // starts its own timer, and removing a view model already gone finds nothing and
            // changes nothing.
            var removal = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = EndedCallDisplayTime
            };
            removal.Tick += (_, _) =>
            {
                removal.Stop();
                Calls.Remove(viewModel);
                RaisePropertyChanged(nameof(HasNoCalls));
            };
            removal.Start();
        }
    }

    private void OnUi(Action action)
    {
        // Already on the dispatcher thread: run at once so the change is visible to the caller.
        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // From another thread: queue the action without waiting for it.
            _dispatcher.BeginInvoke(action);
        }
    }
}
