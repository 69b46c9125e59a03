using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using TelephoneSip.Data;
using TelephoneSip.Todo;

namespace TelephoneSip.UI;

/// <summary>À faire : listes, tâches vivantes quelle que soit la liste d'origine, vues Liste / Calendrier.</summary>
public partial class TodoView : UserControl
{
    /// <summary>
    /// Attached property that holds a Geometry on any element; it is registered without metadata,
    /// so an element that never set it returns null.
    /// </summary>
    public static readonly DependencyProperty NavIconProperty =
        DependencyProperty.RegisterAttached("NavIcon", typeof(Geometry), typeof(TodoView));
    public static Geometry GetNavIcon(DependencyObject element) => (Geometry)element.GetValue(NavIconProperty);
    public static void SetNavIcon(DependencyObject element, Geometry value) => element.SetValue(NavIconProperty, value);

    /// <summary>
    /// Chooses which panel Refresh shows and whether it fills the task list or the calendar grid.
    /// </summary>
    private enum Mode { List, Calendar }
    /// <summary>Liste = À venir (tâches vivantes, toutes listes confondues) ; les autres sont des vues annexes.</summary>
    private enum Bucket { Live, Done, Archived, Trash }
    /// <summary>
    /// Format name under which a dragged task's long id is stored in the DataObject; every
    /// drag-over and drop handler checks for it before accepting.
    /// </summary>
    private const string DragFormat = "AlloDesk.TodoTask";

    /// <summary>
    /// Source of every read and write; set once in the constructor.
    /// </summary>
    private readonly TodoRepository _repository;
    /// <summary>
    /// Snapshots replaced wholesale on each successful Reload; filters, counts and drag lookups all
    /// read these rather than the repository.
    /// </summary>
    private List<TodoList> _lists = new();
    private List<TodoTask> _tasks = new();
    /// <summary>
    /// Rows currently displayed; in calendar mode it holds every filtered dated task, not only the
    /// visible month, and the count text is computed from it.
    /// </summary>
    private List<TodoRow> _shown = new();
    private Bucket _bucket = Bucket.Live;
    /// <summary>
    /// Selected list tab; when a list is selected, the bucket counts, filters and new tasks are
    /// scoped to it.
    /// </summary>
    private long? _tabListId; // null = Toutes les listes
    private Mode _mode = Mode.List;
    /// <summary>
    /// While false, Refresh and the tab/mode handlers do nothing, so that code-driven changes to
    /// checked states or selected indexes do not trigger nested reloads.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Trimmed search text; empty means no text filter.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Always the first day of the month shown in the calendar.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Drag state: the press position and row are recorded on mouse down, and _dragging is true
    /// only while DoDragDrop is running.
    /// </summary>
    private Point _dragStart;
    private TodoRow? _dragRow;
    private bool _dragging;

    public TodoView(TodoRepository repository)
    {
        // _ready is still false during InitializeComponent, so Checked and SelectionChanged events
        // raised while the XAML loads are ignored; it is set true just before the first Reload.
        InitializeComponent();
        _repository = repository;
        _ready = true;
        Reload();
    }

    /// <summary>Créneau (début–fin) par défaut d'une nouvelle tâche rappelée, fourni par la fenêtre.</summary>
    public Func<(TimeSpan Start, TimeSpan End)> DefaultSlot { get; set; } =
        () => (new TimeSpan(8, 0, 0), new TimeSpan(19, 0, 0));

    public event Action? SettingsRequested;
    public event Action? Changed;

    /// <summary>Tâches en retard ou prévues aujourd'hui.</summary>
    public int AttentionCount => _tasks.Count(t => t.IsOpen && !t.IsArchived && !t.IsDeleted &&
        t.DueAt is { } d && d.LocalDateTime.Date <= DateTime.Today);

    /// <summary>
    /// Used as the owner of modal dialogs; it is null while the control is not in a window.
    /// </summary>
    private Window? Owner => Window.GetWindow(this);

    public void Reload()
    {
        // On a read failure the error is shown in the status line and the previous snapshots stay
        // in place; Changed is not raised.
        try
        {
            _lists = _repository.GetLists();
            _tasks = _repository.GetTasks();
        }
        catch (Exception exception)
        {
            CountText.Text = "Lecture des tâches impossible : " + exception.Message;
            return;
        }

        // ToDictionary throws on duplicate list ids. A task whose ListId is null or unknown gets
        // an empty ListName, which puts it in the "Sans liste" group.
        var names = _lists.ToDictionary(l => l.Id, l => l.Name);
        foreach (var task in _tasks)
            task.ListName = task.ListId is { } id && names.TryGetValue(id, out var name) ? name : "";

        // If the selected list no longer exists, the view falls back to all lists instead of
        // filtering on a dead id.
        if (_tabListId is { } tabId && _lists.All(l => l.Id != tabId)) _tabListId = null;
        foreach (var list in _lists)
        {
            // Per-list open counts ignore the current tab, bucket and filters.
            list.OpenCount = _tasks.Count(t => t.ListId == list.Id && t.IsOpen && !t.IsArchived && !t.IsDeleted);
            list.IsSelected = list.Id == _tabListId;
        }

        // Setting IsChecked and replacing ItemsSource raises Checked events on the tab buttons;
        // with _ready off, those events cannot call ShowListTab or ShowAllView and re-enter
        // Reload. Clearing to null first forces the items to be regenerated with the new
        // IsSelected values.
        _ready = false;
        ListsNav.ItemsSource = null;
        ListsNav.ItemsSource = _lists;
        TabAllLists.IsChecked = _tabListId is null;
        _ready = true;

        var openCount = _tasks.Count(t => t.IsOpen && !t.IsArchived && !t.IsDeleted);
        // Zero shows as blank rather than "0".
        AllListsCount.Text = openCount == 0 ? "" : openCount.ToString();

        // The done, archived and trash counts respect the selected tab, unlike AllListsCount.
        Func<TodoTask, bool> live = t => !t.IsArchived && !t.IsDeleted &&
            (_tabListId is not { } id || t.ListId == id);
        var doneCount = _tasks.Count(t => live(t) && !t.IsOpen);
        var archivedCount = _tasks.Count(t => t.IsArchived && !t.IsDeleted &&
            (_tabListId is not { } aId || t.ListId == aId));
        var trashCount = _tasks.Count(t => t.IsDeleted && (_tabListId is not { } tId || t.ListId == tId));

        DoneButton.Content = "Terminées (" + doneCount + ")";
        ArchivedButton.Content = "Archivées (" + archivedCount + ")";
        TrashButton.Content = "Corbeille (" + trashCount + ")";
        // A bucket button stays visible while its bucket is the current view, even when its count
        // is zero.
        DoneButton.Visibility = doneCount > 0 || _bucket == Bucket.Done ? Visibility.Visible : Visibility.Collapsed;
        ArchivedButton.Visibility = archivedCount > 0 || _bucket == Bucket.Archived ? Visibility.Visible : Visibility.Collapsed;
        TrashButton.Visibility = trashCount > 0 || _bucket == Bucket.Trash ? Visibility.Visible : Visibility.Collapsed;
        // When the current secondary bucket becomes empty, for example after restoring the last
        // trashed task, the view returns to Live with reset filters. That runs a nested Reload,
        // whose condition is then false, and this Reload then goes on to its own Refresh and
        // Changed.
        if (_bucket == Bucket.Done && doneCount == 0 || _bucket == Bucket.Archived && archivedCount == 0 || _bucket == Bucket.Trash && trashCount == 0)
            ShowAllView();

        Refresh();
        Changed?.Invoke();
    }

    /// <summary>Recherche globale du bureau.</summary>
    public void SetSearch(string text)
    {
        // A null search is treated as empty, and an unchanged trimmed query skips the refresh.
        var query = (text ?? "").Trim();
        if (query == _query) return;
        _query = query;
        Refresh();
    }

    /// <summary>
    /// Filters the snapshot in a fixed order: bucket, then the period choice in SortBox (Live
    /// only), then tab, priority, optional status and search text. Both callers pass true for
    /// applyStatus.
    /// </summary>
    private IEnumerable<TodoTask> BaseTasks(bool applyStatus)
    {
        IEnumerable<TodoTask> tasks = _tasks;
        var today = DateTime.Today;
        switch (_bucket)
        {
            case Bucket.Trash:
                // The trash holds deleted tasks whether or not they are archived, while archived
                // excludes deleted ones.
                tasks = tasks.Where(t => t.IsDeleted);
                break;
            case Bucket.Archived:
                tasks = tasks.Where(t => t.IsArchived && !t.IsDeleted);
                break;
            case Bucket.Done:
                tasks = tasks.Where(t => !t.IsArchived && !t.IsDeleted && !t.IsOpen);
                break;
            default:
                tasks = tasks.Where(t => !t.IsArchived && !t.IsDeleted);
                break;
        }
        if (_bucket == Bucket.Live)
        {
            // Exclusive bound, the first day of next month; index 4 therefore covers today through
            // the last day of the current month.
            var monthEnd = new DateTime(today.Year, today.Month, 1).AddMonths(1);
            // Period filters on the Live view. Index 3 is a rolling seven days that includes
            // today, so starting on a Monday it covers Monday through Sunday. Index 5 tests only
            // IsOverdue, not IsOpen.
            tasks = SortBox.SelectedIndex switch
            {
                1 => tasks.Where(t => t.IsOpen && (t.IsDueToday || t.IsOverdue)),
                2 => tasks.Where(t => t.IsOpen && t.DueAt is { } d && d.LocalDateTime.Date == today.AddDays(1)),
                3 => tasks.Where(t => t.IsOpen && t.DueAt is { } d && d.LocalDateTime.Date >= today && d.LocalDateTime.Date < today.AddDays(7)),
                4 => tasks.Where(t => t.IsOpen && t.DueAt is { } d && d.LocalDateTime.Date >= today && d.LocalDateTime.Date < monthEnd),
                5 => tasks.Where(t => t.IsOverdue),
                _ => tasks
            };
        }
        if (_tabListId is { } listId) tasks = tasks.Where(t => t.ListId == listId);
        tasks = PriorityFilter.SelectedIndex switch
        {
            1 => tasks.Where(t => t.Priority == TodoTask.PriorityUrgent),
            2 => tasks.Where(t => t.Priority == TodoTask.PriorityHigh),
            3 => tasks.Where(t => t.Priority == TodoTask.PriorityNormal),
            4 => tasks.Where(t => t.Priority == TodoTask.PriorityLow),
            _ => tasks
        };
        if (applyStatus)
            tasks = StatusFilter.SelectedIndex switch
            {
                1 => tasks.Where(t => t.Status == "todo"),
                2 => tasks.Where(t => t.Status == "doing"),
                3 => tasks.Where(t => t.Status == "done"),
                4 => tasks.Where(t => t.Status == "cancelled"),
                _ => tasks
            };
        // Culture-aware, case-insensitive substring match on each task's SearchText.
        if (_query.Length > 0)
            tasks = tasks.Where(t => t.SearchText.Contains(_query, StringComparison.CurrentCultureIgnoreCase));
        return tasks;
    }

    /// <summary>
    /// Highest Priority value first. Within the same priority, overdue tasks come first (false
    /// sorts before true), dated tasks before undated ones, then the earliest due date, creation
    /// time and Position. Id is the last tie-breaker so the order is stable between refreshes.
    /// </summary>
    private IEnumerable<TodoTask> Sort(IEnumerable<TodoTask> tasks) => tasks
        .OrderByDescending(t => t.Priority)
        .ThenBy(t => !t.IsOverdue)
        .ThenBy(t => t.DueAt is null)
        .ThenBy(t => t.DueAt)
        .ThenBy(t => t.CreatedAt)
        .ThenBy(t => t.Position)
        .ThenBy(t => t.Id);

    private void Refresh()
    {
        // Ignored during programmatic control updates; the caller refreshes afterwards.
        if (!_ready) return;
        ListPanel.Visibility = _mode == Mode.List ? Visibility.Visible : Visibility.Collapsed;
        CalendarPanel.Visibility = _mode == Mode.Calendar ? Visibility.Visible : Visibility.Collapsed;
        // Rows show their list name only on the all-lists tab, where tasks from different lists
        // are mixed.
        var showList = _tabListId is null;

        if (_mode == Mode.List)
        {
            var tasks = Sort(BaseTasks(true)).ToList();
            _shown = tasks.Select(t => new TodoRow(t, GroupOf(t), showList)).ToList();
            // Grouping happens only in the Live bucket. With period 0 (groups named after lists),
            // it applies only on the all-lists tab, because a single list would form one group.
            // With other periods, it applies except for index 2, whose GroupOf is empty. Example:
            // a list tab with period 0 gives an ungrouped list.
            var grouped = _bucket == Bucket.Live && (SortBox.SelectedIndex == 0 ? showList : SortBox.SelectedIndex != 2);
            // ListCollectionView creates groups in the order it first meets them, so rows are
            // reordered first: named lists alphabetically, then "Sans liste" last. Inside each
            // group, the position in the sorted list keeps the priority/due order.
            if (grouped && SortBox.SelectedIndex == 0)
                _shown = _shown.OrderBy(r => r.Task.HasListName ? 0 : 1)
                    .ThenBy(r => r.Group, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => tasks.IndexOf(r.Task)).ToList();
            var view = new ListCollectionView(_shown);
            if (grouped)
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(TodoRow.Group)));
            TaskList.ItemsSource = view;
            // The empty message depends on the bucket and the period, so the user can tell which
            // filter left nothing.
            EmptyText.Visibility = _shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = _bucket switch
            {
                Bucket.Trash => "La corbeille est vide.",
                Bucket.Archived => "Aucune tâche archivée.",
                Bucket.Done => "Aucune tâche terminée.",
                _ => SortBox.SelectedIndex switch
                {
                    1 => "Rien pour aujourd'hui.",
                    2 => "Rien pour demain.",
                    3 => "Rien cette semaine.",
                    4 => "Rien ce mois-ci.",
                    5 => "Aucune tâche en retard.",
                    _ => _tasks.Count == 0 ? "Aucune tâche. Ajoutez-en une avec la saisie rapide ou le bouton Ajouter." : "Aucune tâche ne correspond."
                }
            };
        }
        else
        {
            BuildCalendar(showList);
        }

        // Example: 5 rows, 2 of them overdue, gives "5 tâches · 2 en retard". No rows gives a
        // blank line.
        var overdue = _shown.Count(r => r.Task.IsOverdue);
        CountText.Text = _shown.Count == 0 ? "" :
            (_shown.Count == 1 ? "1 tâche" : _shown.Count + " tâches") + (overdue > 0 ? " · " + overdue + " en retard" : "");
    }

    private string GroupOf(TodoTask task)
    {
        // Secondary buckets are never grouped, so an empty key is enough there.
        if (_bucket != Bucket.Live) return "";
        // Index 1 only keeps tasks that are overdue or due today, so two headers cover it. Index 2
        // is ungrouped. The remaining periods fall through to a date heading: overdue, today,
        // tomorrow, or the full French weekday and date, capitalised.
        return SortBox.SelectedIndex switch
        {
            0 => task.HasListName ? task.ListName : "Sans liste",
            1 => task.IsOverdue ? "En retard" : "Aujourd'hui",
            2 => "",
            _ => task.DueAt is not { } due ? "Sans date limite"
                : task.IsOverdue ? "En retard"
                : due.LocalDateTime.Date == DateTime.Today ? "Aujourd'hui"
                : due.LocalDateTime.Date == DateTime.Today.AddDays(1) ? "Demain"
                : Capitalize(due.LocalDateTime.Date.ToString("dddd d MMMM yyyy", CultureInfo.GetCultureInfo("fr-FR")))
        };
    }

    private void OnAllListsChecked(object sender, RoutedEventArgs e)
    {
        // Ignored while Reload sets TabAllLists.IsChecked itself.
        if (!_ready) return;
        _tabListId = null;
        ShowAllView();
    }

    private void OnListChecked(object sender, RoutedEventArgs e)
    {
        if (!_ready || (sender as FrameworkElement)?.DataContext is not TodoList list) return;
        ShowListTab(list.Id);
    }

    private void ShowListTab(long listId)
    {
        _tabListId = listId;
        ShowAllView();
    }

    /// <summary>
    /// Changing tab or bucket always starts from default filters. ResetFilters suppresses the three
    /// SelectionChanged refreshes, and Reload then refreshes once.
    /// </summary>
    private void ShowAllView()
    {
        ResetFilters();
        _bucket = Bucket.Live;
        Reload();
    }

    private void ShowBucket(Bucket bucket)
    {
        ResetFilters();
        _bucket = bucket;
        Reload();
    }

    private void OnModeChecked(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Any sender other than ModeCalendar selects list mode.
        _mode = sender == ModeCalendar ? Mode.Calendar : Mode.List;
        Refresh();
    }

    /// <summary>
    /// No _ready check is needed here because Refresh itself returns early while _ready is false.
    /// </summary>
    private void OnFilterChanged(object sender, SelectionChangedEventArgs e) => Refresh();

    private void ResetFilters()
    {
        _ready = false;
        PriorityFilter.SelectedIndex = 0;
        StatusFilter.SelectedIndex = 0;
        SortBox.SelectedIndex = 0;
        _ready = true;
    }

    // ----- Calendrier -----

    private void BuildCalendar(bool showList)
    {
        // The grid is rebuilt from scratch on every refresh, including its event handlers.
        CalendarGrid.Children.Clear();
        MonthTitle.Text = Capitalize(_month.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("fr-FR")));
        // Undated tasks cannot be placed on a day, so they are dropped here, which also lets the
        // day lookup below use DueAt! without a null check.
        var tasks = Sort(BaseTasks(true)).Where(t => t.DueAt is not null).ToList();
        _shown = tasks.Select(t => new TodoRow(t, "", showList)).ToList();

        var first = _month;
        // DayOfWeek counts Sunday as 0; adding 6 mod 7 makes Monday 0 and Sunday 6. Example: a
        // month starting on a Wednesday (3) gives offset 2, so the grid starts on the Monday two
        // days earlier.
        var startOffset = ((int)first.DayOfWeek + 6) % 7; // lundi
        var start = first.AddDays(-startOffset);
        // 42 cells are six weeks, enough for any month: at most 6 leading days plus 31 days is 37.
        for (var i = 0; i < 42; i++)
        {
            var day = start.AddDays(i);
            var inMonth = day.Month == _month.Month;
            var isToday = day == DateTime.Today;
            // Compares the local calendar date of each due time with the cell date, ignoring the
            // time of day.
            var items = _shown.Where(r => r.Task.DueAt!.Value.LocalDateTime.Date == day).ToList();

            // Tag carries the cell's date for the double-click and drop handlers.
            var cell = new Border
            {
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(6, 4, 6, 4),
                CornerRadius = new CornerRadius(10),
                Background = inMonth ? Brushes.White : (Brush)FindResource("PaperBrush"),
                BorderBrush = (Brush)FindResource(isToday ? "AccentBrush" : "LineBrush"),
                BorderThickness = new Thickness(isToday ? 2 : 1),
                AllowDrop = true,
                Tag = day,
                Cursor = Cursors.Hand,
                ToolTip = "Double-clic : nouvelle tâche ce jour. Déposez une tâche pour changer sa date limite."
            };
            cell.DragOver += OnDayDragOver;
            cell.Drop += OnDayDrop;
            cell.MouseLeftButtonDown += OnDayMouseDown;
            var panel = new DockPanel();
            var dayNumber = new TextBlock
            {
                Text = day.Day.ToString(),
                FontSize = 12.5,
                FontWeight = isToday ? FontWeights.Bold : FontWeights.Normal,
                Foreground = (Brush)FindResource(isToday ? "AccentBrush" : inMonth ? "InkBrush" : "SubtleBrush"),
                Margin = new Thickness(0, 0, 0, 3)
            };
            DockPanel.SetDock(dayNumber, Dock.Top);
            panel.Children.Add(dayNumber);
            var itemsControl = new ItemsControl
            {
                ItemTemplate = (DataTemplate)FindResource("CalendarChip"),
                ItemsSource = items.Take(4).ToList()
            };
            panel.Children.Add(itemsControl);
            if (items.Count > 4)
            {
                var more = new TextBlock
                {
                    Text = "+" + (items.Count - 4) + " autres",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("MutedBrush")
                };
                DockPanel.SetDock(more, Dock.Bottom);
                // Inserted before the ItemsControl so that the chip list stays the DockPanel's
                // last child and fills the remaining space, while the overflow line docks at the
                // bottom.
                panel.Children.Insert(1, more);
            }
            cell.Child = panel;
            CalendarGrid.Children.Add(cell);
        }
    }

    /// <summary>
    /// French month and weekday names come out lowercase, so only the first character is
    /// uppercased; an empty string is returned unchanged.
    /// </summary>
    private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    private void OnPrevMonthClick(object sender, RoutedEventArgs e) { _month = _month.AddMonths(-1); Refresh(); }
    private void OnNextMonthClick(object sender, RoutedEventArgs e) { _month = _month.AddMonths(1); Refresh(); }
    /// <summary>
    /// Jumps back to the current month.
    /// </summary>
    private void OnThisMonthClick(object sender, RoutedEventArgs e) { _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); Refresh(); }

    private void OnDayMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only double clicks on a dated cell count; single clicks fall through.
        if (e.ClickCount != 2 || (sender as Border)?.Tag is not DateTime day) return;
        // Seul le double-clic dans le fond de la case crée une tâche, pas sur sa carte.
        if (e.OriginalSource is TextBlock { DataContext: TodoRow }) return;
        e.Handled = true;
        // Opens the editor for a new task whose default due date is that day.
        Edit(null, day);
    }

    private void OnDayDragOver(object sender, DragEventArgs e)
    {
        // Rejects any data that is not a dragged task, so the cursor shows no-drop.
        e.Effects = e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDayDrop(object sender, DragEventArgs e)
    {
        // The drop is ignored unless the payload resolves to a task in the current snapshot and
        // the target is a dated cell.
        if (DraggedTask(e) is not { } task || sender is not Border { Tag: DateTime day }) return;
        // The original time of day is kept; only the date changes. Example: a task due at 14:30
        // dropped on another day is due at 14:30 on that day. A task with no due date gets
        // midnight.
        var time = task.DueAt?.LocalDateTime.TimeOfDay ?? TimeSpan.Zero;
        // The date and time have no DateTimeKind, so the DateTimeOffset constructor gives them the
        // local UTC offset.
        task.DueAt = new DateTimeOffset(day + time);
        _repository.Save(task);
        e.Handled = true;
        Reload();
    }

    private void OnQuickKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter with non-blank text submits; other keys keep their normal behaviour in the
        // box.
        if (e.Key != Key.Enter || QuickBox.Text.Trim().Length == 0) return;
        e.Handled = true;
        // QuickAdd parses the raw text against the known lists. If no list was named and a list
        // tab is open, the task goes to that list.
        var parsed = QuickAdd.Parse(QuickBox.Text, _lists);
        if (parsed.ListId is null && _tabListId is { } tabId) parsed.ListId = tabId;
        try
        {
            _repository.Save(parsed);
            QuickBox.Text = "";
            Reload();
            // The confirmation is written after Reload, because Refresh resets CountText. If
            // saving fails, the typed text stays in the box.
            CountText.Text = "Tâche ajoutée : « " + parsed.Title + " »" +
                             (parsed.HasDue ? " · " + parsed.DueText : "") +
                             (parsed.IsRecurring ? " · " + parsed.RecurrenceText.ToLowerInvariant() : "");
        }
        catch (Exception exception)
        {
            CountText.Text = "Ajout impossible : " + exception.Message;
        }
    }

    private void OnNewTaskClick(object sender, RoutedEventArgs e)
        => Edit(null, SortBox.SelectedIndex switch { 1 => DateTime.Today, 2 => DateTime.Today.AddDays(1), _ => null });

    /// <summary>Le bouton Ajouter ouvre son menu (Nouvelle tâche / Nouvelle liste).</summary>
    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        // A left click opens the button's own context menu below it.
        if (sender is not Button button || button.ContextMenu is null) return;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
    }

    /// <summary>Ouvre une tâche existante dans l'éditeur.</summary>
    public void OpenTask(long id)
    {
        // An id that no longer exists does nothing.
        if (_repository.GetTask(id) is { } task) Edit(task);
    }

    private void Edit(TodoTask? task, DateTime? defaultDue = null)
    {
        // The editor is modal and receives the current lists, the selected tab and the default
        // slot, which is evaluated now.
        var window = new TaskEditorWindow(_repository, task, _lists, _tabListId, defaultDue, DefaultSlot()) { Owner = Owner };
        window.ShowDialog();
        // Data is reloaded only if the editor reports a save or a delete.
        if (window.Saved || window.Deleted) Reload();
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: TodoRow row } box) return;
        e.Handled = true;
        SetStatus(row.Task, box.IsChecked == true ? "done" : "todo");
    }

    private void SetStatus(TodoTask task, string status)
    {
        try
        {
            // For a recurring task the repository may return the next occurrence. Its message is
            // set after Reload so that Refresh does not overwrite it.
            var next = _repository.SetStatus(task, status);
            Reload();
            if (next is not null) CountText.Text = "Tâche récurrente : prochaine occurrence créée pour " + next.DueText.ToLowerInvariant() + ".";
        }
        catch (Exception exception)
        {
            CountText.Text = "Modification impossible : " + exception.Message;
        }
    }

    /// <summary>
    /// Resolves the row bound to a card or to a control inside it; returns null for anything else.
    /// </summary>
    private static TodoRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as TodoRow;

    private void OnCardMenuClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The menu is built fresh on each click from the task's current state, so the items match
        // its status.
        if (sender is not Button button || RowOf(sender) is not { } row) return;
        var task = row.Task;
        var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
        // Trashed tasks only offer restore and permanent deletion; permanent deletion asks for
        // confirmation first.
        if (task.IsDeleted)
        {
            menu.Items.Add(Item("Restaurer", "Icon.Restore", () => { _repository.Restore(task.Id); Reload(); }));
            menu.Items.Add(Item("Supprimer définitivement", "Icon.Trash", () =>
            {
                if (MessageWindow.Confirm(Owner, "Supprimer définitivement", "La tâche « " + task.Title + " » sera supprimée pour de bon.",
                        "Supprimer", "Annuler", danger: true))
                {
                    _repository.Purge(task.Id);
                    Reload();
                }
            }, red: true));
        }
        else
        {
            menu.Items.Add(Item("Modifier", "Icon.Pencil", () => Edit(task)));
            // "En cours" is hidden when the task already has that status.
            if (task.Status != "doing")
                menu.Items.Add(Item("Marquer « En cours »", "Icon.Play", () => SetStatus(task, "doing")));
            if (task.IsOpen)
            {
                menu.Items.Add(Item("Terminer", "Icon.Check", () => SetStatus(task, "done")));
                menu.Items.Add(Item("Annuler la tâche", "Icon.Close", () => SetStatus(task, "cancelled")));
            }
            else
            {
                menu.Items.Add(Item("Rouvrir (à faire)", "Icon.Restore", () => SetStatus(task, "todo")));
            }
            var moveTo = new MenuItem { Header = "Déplacer vers", Icon = FindResource("Icon.List") };
            foreach (var list in _lists)
            {
                // Each item captures its own list id and is checked when the task is already in
                // that list.
                var targetId = list.Id;
                var item = new MenuItem { Header = list.Name, IsCheckable = true, IsChecked = task.ListId == targetId };
                item.Click += (_, _) => { _repository.MoveToList(task.Id, targetId); Reload(); };
                moveTo.Items.Add(item);
            }
            // Moves the task out of every list; it is checked when the task has no list.
            var none = new MenuItem { Header = "Aucune liste", IsCheckable = true, IsChecked = task.ListId is null };
            none.Click += (_, _) => { _repository.MoveToList(task.Id, null); Reload(); };
            moveTo.Items.Add(none);
            menu.Items.Add(moveTo);
            menu.Items.Add(Item("Dupliquer", "Icon.Copy", () =>
            {
                // NextOccurrence is used as a template for a new task. Its due and reminder times
                // are then overwritten with the originals, so the copy keeps the same dates, and "
                // (copie)" is appended to its title.
                var copy = task.NextOccurrence();
                copy.DueAt = task.DueAt;
                copy.RemindAt = task.RemindAt;
                copy.Title = task.Title + " (copie)";
                _repository.Save(copy);
                Reload();
            }));
            menu.Items.Add(new Separator());
            // A single item toggles archiving, with the label chosen from the current state.
            menu.Items.Add(Item(task.IsArchived ? "Désarchiver" : "Archiver", "Icon.Archive",
                () => { _repository.SetArchived(task.Id, !task.IsArchived); Reload(); }));
            menu.Items.Add(Item("Supprimer (corbeille)", "Icon.Trash", () => { _repository.Trash(task.Id); Reload(); }, red: true));
        }
        menu.IsOpen = true;
    }

    private MenuItem Item(string header, string icon, Action action, bool red = false)
    {
        // Icons are looked up by resource key; FindResource throws if a key is missing.
        var item = new MenuItem { Header = header, Icon = FindResource(icon) };
        if (red) item.Foreground = (Brush)FindResource("RedBrush");
        // Any exception from the action is shown in the status line instead of escaping the click
        // handler.
        item.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) { CountText.Text = "Action impossible : " + exception.Message; }
        };
        return item;
    }

    // ----- Vue Corbeille -----

    private void OnPageMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null) return;
        button.ContextMenu.PlacementTarget = button;
        // Unlike OnAddClick, placement is left to the menu's own setting.
        button.ContextMenu.IsOpen = true;
    }

    private void OnArchiveFinishedClick(object sender, RoutedEventArgs e)
    {
        // Only the selected list is archived, or all lists when none is selected. The result
        // message follows Reload so that it stays visible.
        var count = _repository.ArchiveFinished(_tabListId);
        Reload();
        CountText.Text = count == 0 ? "Aucune tâche terminée à archiver." : count + " tâche(s) archivée(s).";
    }

    private void OnEmptyTrashClick(object sender, RoutedEventArgs e)
    {
        // Counts trashed tasks across all lists whatever the tab, matching EmptyTrash, which takes
        // no list.
        var count = _tasks.Count(t => t.IsDeleted);
        if (count == 0) { CountText.Text = "La corbeille est déjà vide."; return; }
        if (!MessageWindow.Confirm(Owner, "Vider la corbeille", count + " tâche(s) seront supprimées pour de bon.",
                "Vider", "Annuler", danger: true)) return;
        _repository.EmptyTrash();
        Reload();
    }

    // ----- Listes -----

    private void OnNewListClick(object sender, RoutedEventArgs e)
    {
        var name = InputWindow.Ask(Owner, "Nouvelle liste", "Nom de la liste", "Par exemple : Clients, Administratif, Perso.", "Nom");
        // A cancelled or blank name does nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        var list = new TodoList { Name = name.Trim() };
        _repository.SaveList(list);
        // Switches to the new list's tab using the Id the list holds after SaveList.
        ShowListTab(list.Id);
    }

    /// <summary>
    /// A context menu is not part of the visual tree, so its items are resolved through the element
    /// the menu was placed on. Otherwise the sender's own DataContext is used.
    /// </summary>
    private static TodoList? ListOf(object sender) =>
        (sender as MenuItem)?.Parent is ContextMenu { PlacementTarget: FrameworkElement target } ? target.DataContext as TodoList
            : (sender as FrameworkElement)?.DataContext as TodoList;

    private void OnListRightClick(object sender, MouseButtonEventArgs e)
    {
        // Setting PlacementTarget before opening is what lets ListOf find the list from the menu
        // items.
        if (sender is not FrameworkElement element || element.ContextMenu is null) return;
        element.ContextMenu.PlacementTarget = element;
        element.ContextMenu.IsOpen = true;
        e.Handled = true;
    }

    private void OnRenameListClick(object sender, RoutedEventArgs e)
    {
        if (ListOf(sender) is not { } list) return;
        var name = InputWindow.Ask(Owner, "Renommer la liste", "Nouveau nom", initial: list.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        list.Name = name.Trim();
        _repository.SaveList(list);
        Reload();
    }

    private void OnListUpClick(object sender, RoutedEventArgs e) => MoveList(ListOf(sender), -1);

    private void OnListDownClick(object sender, RoutedEventArgs e) => MoveList(ListOf(sender), 1);

    /// <summary>
    /// Moves one list a step up (-1) or down (+1) and saves the full new order. Example: order
    /// A,B,C with C moved up: index 2, target 1; removing C gives A,B, inserting at 1 gives A,C,B.
    /// Moving the first list up or the last list down does nothing.
    /// </summary>
    private void MoveList(TodoList? list, int delta)
    {
        if (list is null) return;
        var ids = _lists.Select(l => l.Id).ToList();
        var index = ids.IndexOf(list.Id);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= ids.Count) return;
        ids.RemoveAt(index);
        ids.Insert(target, list.Id);
        _repository.ReorderLists(ids);
        Reload();
    }

    private void OnDeleteListClick(object sender, RoutedEventArgs e)
    {
        if (ListOf(sender) is not { } list) return;
        // Tasks already in the trash are not counted in the warning.
        var count = _tasks.Count(t => t.ListId == list.Id && !t.IsDeleted);
        var warning = count == 0
            ? "La liste « " + list.Name + " » sera supprimée."
            : "La liste « " + list.Name + " » sera supprimée et ses " + count + " tâche(s) iront dans la corbeille.";
        if (!MessageWindow.Confirm(Owner, "Supprimer la liste", warning, "Supprimer", "Annuler", danger: true)) return;
        _repository.DeleteList(list.Id, moveTo: null);
        // The tab is cleared before Reload so the view does not stay filtered on the deleted list.
        if (_tabListId == list.Id) _tabListId = null;
        Reload();
    }

    private void OnListDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnListDrop(object sender, DragEventArgs e)
    {
        if (DraggedTask(e) is not { } task) return;
        // Dropping on a list entry moves the task there; dropping on "all lists" removes it from
        // any list. Any other target leaves the event unhandled.
        if ((sender as FrameworkElement)?.DataContext is TodoList list) _repository.MoveToList(task.Id, list.Id);
        else if (sender == TabAllLists) _repository.MoveToList(task.Id, null);
        else return;
        e.Handled = true;
        Reload();
    }

    private TodoTask? DraggedTask(DragEventArgs e)
    {
        // Returns null when the payload is missing, not a long, or not in the current snapshot.
        if (!e.Data.GetDataPresent(DragFormat) || e.Data.GetData(DragFormat) is not long taskId) return null;
        return _tasks.FirstOrDefault(t => t.Id == taskId);
    }

    // Glisser-déposer des cartes pour réordonner.

    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Every press records the row and position a later drag would start from.
        _dragRow = RowOf(sender);
        _dragStart = e.GetPosition(this);
        _dragging = false;
        // Double-clic sur le corps d'une carte : ouvre la fiche d'édition.
        if (e.ClickCount != 2 || _dragRow is null || e.OriginalSource is CheckBox) return;
        e.Handled = true;
        Edit(_dragRow.Task);
    }

    private void OnCardMouseMove(object sender, MouseEventArgs e)
    {
        // A drag starts only with the left button held on a non-deleted task. Each call checks
        // movement against the system thresholds, and moving far enough on either axis starts the
        // drag.
        if (_dragRow is null || _dragging || e.LeftButton != MouseButtonState.Pressed || _dragRow.Task.IsDeleted) return;
        var diff = e.GetPosition(this) - _dragStart;
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _dragging = true;
        var data = new DataObject(DragFormat, _dragRow.Task.Id);
        // DoDragDrop blocks until the drop ends. _dragging stays true meanwhile so that the
        // mouse-up does not open the editor, and the drag state is cleared afterwards.
        DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
        _dragging = false;
        _dragRow = null;
    }

    private void OnCardMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A plain click without a drag opens the editor, except on the done checkbox.
        if (!_dragging && RowOf(sender) is { } row && e.OriginalSource is not CheckBox)
            Edit(row.Task);
        _dragRow = null;
    }

    private void OnCardDragOver(object sender, DragEventArgs e)
    {
        var hasTask = e.Data.GetDataPresent(DragFormat);
        e.Effects = hasTask ? DragDropEffects.Move : DragDropEffects.None;
        if (hasTask && sender is Border border)
        {
            // A thick top border marks where the dropped task will be inserted: above this card.
            border.BorderBrush = (Brush)FindResource("AccentBrush");
            border.BorderThickness = new Thickness(1, 3, 1, 1);
        }
        e.Handled = true;
    }

    private void OnCardDragLeave(object sender, DragEventArgs e)
    {
        // Restores the card's normal one-pixel border after the highlight from OnCardDragOver.
        if (sender is Border border)
        {
            border.BorderBrush = (Brush)FindResource("LineBrush");
            border.BorderThickness = new Thickness(1);
        }
    }

    private void OnCardDrop(object sender, DragEventArgs e)
    {
        // The highlight is cleared first so it disappears even when the drop is rejected, such as
        // a card dropped on itself.
        OnCardDragLeave(sender, e);
        if (DraggedTask(e) is not { } dragged || RowOf(sender) is not { } target || target.Task.Id == dragged.Id) return;
        e.Handled = true;
        // The new order covers the whole snapshot (all lists and buckets), ordered by Position
        // then Id, and the dragged task is placed just before the target. Example: A,B,C,D with D
        // dropped on B: removing D gives A,B,C, B is at index 1, giving A,D,B,C.
        var ordered = _tasks.OrderBy(t => t.Position).ThenBy(t => t.Id).Select(t => t.Id).ToList();
        ordered.Remove(dragged.Id);
        ordered.Insert(ordered.IndexOf(target.Task.Id), dragged.Id);
        _repository.Reorder(ordered);
        // Changing SortBox raises SelectionChanged and its own Refresh before Reload.
        if (SortBox.SelectedIndex != 0) SortBox.SelectedIndex = 0;
        Reload();
    }

    private void OnListEndDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnListEndDrop(object sender, DragEventArgs e)
    {
        if (DraggedTask(e) is not { } dragged) return;
        e.Handled = true;
        // Same global ordering as a card drop, but the dragged task goes to the very end.
        var ordered = _tasks.OrderBy(t => t.Position).ThenBy(t => t.Id).Select(t => t.Id).ToList();
        ordered.Remove(dragged.Id);
        ordered.Add(dragged.Id);
        _repository.Reorder(ordered);
        Reload();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();

    private void OnDoneViewClick(object sender, RoutedEventArgs e) => ShowBucket(Bucket.Done);

    private void OnArchivedViewClick(object sender, RoutedEventArgs e) => ShowBucket(Bucket.Archived);

    private void OnTrashViewClick(object sender, RoutedEventArgs e) => ShowBucket(Bucket.Trash);
}
