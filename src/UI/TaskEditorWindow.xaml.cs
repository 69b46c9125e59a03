/*
 * Runs a dialog that creates a new task or edits an existing one. The constructor fills the form
 * from the task, or from an optional default list and due date. It keeps editable copies of the
 * checklist, the attachments and the reminder in fields, and the handlers change only those copies
 * while the dialog is open. OnSaveClick validates the form, writes everything back onto a task
 * object, saves it through the repository and sets Saved, SavedId and DialogResult. OnDeleteClick
 * instead sends the edited task to the trash and sets Deleted.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Data;
using Microsoft.Win32;
using WinPath = System.IO.Path;

namespace TelephoneSip.UI;

public partial class TaskEditorWindow : Window
{
    private readonly TodoRepository _repository;
    private readonly TodoTask? _editing;
    /// <summary>
    /// ListBox index i above zero maps to _lists[i - 1], because index 0 is the "Aucune liste"
    /// entry.
    /// </summary>
    private readonly List<TodoList> _lists;
    /// <summary>
    /// Holds copies of the task's checklist items, so the task's own list is replaced only on save.
    /// </summary>
    private readonly ObservableCollection<CheckItemEdit> _checklist = [];
    private readonly ObservableCollection<TodoAttachment> _attachments = [];
    /// <summary>
    /// Working reminder for the dialog; null means no reminder. It is written to the task only in
    /// OnSaveClick.
    /// </summary>
    private TodoReminder? _reminder;
    /// <summary>
    /// Default From/To window offered when a reminder is first created.
    /// </summary>
    private readonly (TimeSpan From, TimeSpan To) _slot;

    public TaskEditorWindow(TodoRepository repository, TodoTask? task, List<TodoList> lists, long? defaultListId,
        DateTime? defaultDue, (TimeSpan From, TimeSpan To) slot)
    {
        InitializeComponent();
        _repository = repository;
        _editing = task;
        _lists = lists;
        _slot = slot;

        // Restricts the time field to five characters made of digits and colons.
        TimeBox.Attach(DueTimeBox);

        ListBox.Items.Add("Aucune liste");
        foreach (var list in lists) ListBox.Items.Add(list.Name);
        ListBox.SelectedIndex = 0;

        ChecklistItems.ItemsSource = _checklist;
        AttachmentItems.ItemsSource = _attachments;
        // These handlers are attached before the collections are filled. If nothing is added, no
        // event fires, so the initial visibility is also set after filling.
        _checklist.CollectionChanged += (_, _) => ChecklistHint.Visibility = _checklist.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _attachments.CollectionChanged += (_, _) => AttachmentsHint.Visibility = _attachments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (task != null)
        {
            FormTitle.Text = Title = "Modifier la tâche";
            DatesText.Text = $"{task.CreatedText} · {task.UpdatedText}"
                + (task.CompletedAt is not null ? $" · {task.CompletedText}" : "");
            DatesText.Visibility = Visibility.Visible;
            DeleteButton.Visibility = Visibility.Visible;
            TitleBox.Text = task.Title;
            DescriptionBox.Text = task.Description ?? "";
            // FindIndex gives -1 when the task's list is not among the given lists, and the form
            // then falls back to "Aucune liste". For example, a list at position 2 gives
            // SelectedIndex 3.
            var listIndex = task.ListId is { } id ? lists.FindIndex(l => l.Id == task.ListId.Value) : -1;
            ListBox.SelectedIndex = listIndex < 0 ? 0 : listIndex + 1;
            // Priorities 1 to 4 map to indexes 0 to 3, and out-of-range values are clamped: a
            // priority of 7 shows index 3 and a priority of 0 shows index 0.
            PriorityBox.SelectedIndex = Math.Clamp(task.Priority - 1, 0, 3);
            StatusBox.SelectedIndex = task.Status switch { "doing" => 1, "done" => 2, "cancelled" => 3, _ => 0 };
            SetDate(DueDate, DueTimeBox, task.DueAt);
            _reminder = task.Reminder;
            ShowReminder();
            RecurrenceBox.SelectedIndex = task.Recurrence switch { "daily" => 1, "weekly" => 2, "monthly" => 3, "yearly" => 4, _ => 0 };
            foreach (var item in task.Checklist)
                _checklist.Add(new CheckItemEdit { Text = item.Text, Done = item.Done });
            foreach (var att in task.Attachments)
                _attachments.Add(new TodoAttachment { Name = att.Name, Target = att.Target });
        }
        else
        {
            if (defaultListId is not null)
            {
                var index = lists.FindIndex(l => l.Id == defaultListId.Value);
                ListBox.SelectedIndex = index < 0 ? 0 : index + 1;
            }
            if (defaultDue is not null)
            {
                // A default at exactly midnight counts as "no time", so the time field stays
                // empty; a default at 09:15 fills it with "09:15".
                DueDate.SelectedDate = defaultDue.Value.Date;
                if (defaultDue.Value.TimeOfDay != TimeSpan.Zero)
                    DueTimeBox.Text = defaultDue.Value.ToString("HH:mm");
            }
        }

        ChecklistHint.Visibility = _checklist.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AttachmentsHint.Visibility = _attachments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Focus is deferred to Loaded because the title box cannot take focus before the window is
        // shown.
        Loaded += (_, _) => TitleBox.Focus();
    }

    public bool Saved { get; private set; }
    public bool Deleted { get; private set; }
    public long SavedId { get; private set; }

    /// <summary>Renseigne un sélecteur de date et son champ d'heure depuis une date éventuelle (heure locale).</summary>
    private static void SetDate(DatePicker picker, TextBox time, DateTimeOffset? value)
    {
        // A null value clears both the date and the time.
        if (value is not { } v) { picker.SelectedDate = null; time.Text = ""; return; }
        var local = v.LocalDateTime;
        picker.SelectedDate = local.Date;
        // Midnight is shown as an empty time, which matches ReadDate treating an empty time as
        // midnight.
        time.Text = local.TimeOfDay == TimeSpan.Zero ? "" : local.ToString("HH:mm");
    }

    /// <summary>Combine sélecteur de date et champ d'heure en instant, ou null si vide. Une erreur est signalée si l'heure est invalide.</summary>
    private static DateTimeOffset? ReadDate(DatePicker picker, TextBox time, out string? error)
    {
        error = null;
        // Without a selected day the result is null, even when the time field has text.
        if (picker.SelectedDate is not { } day) return null;
        var date = day.Date;
        var text = time.Text.Trim();
        if (text.Length > 0)
        {
            // Accepts forms such as "9:05", "14:30", "14h30", "9h" or "14"; anything else, or a
            // value of 24 hours or more, gives an error.
            if (!TimeSpan.TryParseExact(text, ["h\\:mm", "hh\\:mm", "h\\hmm", "hh\\hmm", "h\\h", "hh\\h", "%h"],
                    CultureInfo.InvariantCulture, out var clock) || clock.TotalHours >= 24)
            {
                error = "Heure invalide : indiquez par exemple 14:30.";
                return null;
            }
            date += clock;
        }
        // The picker's date has no offset, so the constructor interprets it as local time.
        return new DateTimeOffset(date);
    }

    private void OnClearDueClick(object sender, RoutedEventArgs e) { DueDate.SelectedDate = null; DueTimeBox.Text = ""; }

    private void ShowReminder()
    {
        ReminderOnButton.Visibility = _reminder == null ? Visibility.Visible : Visibility.Collapsed;
        ReminderPanel.Visibility = _reminder == null ? Visibility.Collapsed : Visibility.Visible;
        ReminderText.Text = _reminder?.Describe() ?? "";
    }

    private void OnReminderClick(object sender, RoutedEventArgs e)
    {
        // The default start is the day after the task's creation (or after today for a new task),
        // but never earlier than today. A task created ten days ago therefore defaults to today.
        var anchor = (_editing?.CreatedAt.LocalDateTime.Date) ?? DateTime.Today;
        var defaults = new TodoReminder { StartDate = anchor.AddDays(1) < DateTime.Today ? DateTime.Today.AddDays(1) : anchor.AddDays(1), From = _slot.From, To = _slot.To };
        // Pour une tâche aujourd'hui, envoyer dans l'heure qui vient plutôt qu'en début de créneau.
        if (DueDate.SelectedDate is { } due && due.Date == DateTime.Today)
        {
            // Uses the next full hour, capped at 23. At 14:40 this gives From 15:00; if the slot
            // ends at 12:00, To is raised to 15:00 so the window is not reversed.
            var soon = TimeSpan.FromHours(Math.Min(23, DateTime.Now.Hour + 1));
            defaults.StartDate = DateTime.Today;
            defaults.From = soon;
            defaults.To = soon > _slot.To ? soon : _slot.To;
        }
        var window = new ReminderEditorWindow(TitleBox.Text.Trim().Length > 0 ? TitleBox.Text.Trim() : "Nouvelle tâche", _reminder, defaults)
        { Owner = this };
        if (window.ShowDialog() == true)
        {
            // On acceptance, the dialog either removed the reminder or returned a new one.
            _reminder = window.Removed ? null : window.Result;
            ShowReminder();
        }
    }

    private void OnClearRemindClick(object sender, RoutedEventArgs e) { _reminder = null; ShowReminder(); }

    // La case cochée, le champ et les boutons viennent d'un modèle appliqué à chaque élément.
    private void OnAddCheckClick(object sender, RoutedEventArgs e)
    {
        _checklist.Add(new CheckItemEdit());
        // The container for the new row is generated only later, so focusing its field waits until
        // Loaded priority.
        Dispatcher.BeginInvoke(() =>
        {
            if (ChecklistItems.ItemContainerGenerator.ContainerFromIndex(_checklist.Count - 1) is FrameworkElement row
                && FindTextBox(row) is { } box)
                box.Focus();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Premier <see cref="TextBox"/> descendant d'un élément de l'arborescence.</summary>
    private static TextBox? FindTextBox(DependencyObject root)
    {
        // Depth-first search that returns the first TextBox in child order.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBox box) return box;
            if (FindTextBox(child) is { } nested) return nested;
        }
        return null;
    }

    /// <summary>Entrée dans une case : ajoute un nouveau point.</summary>
    private void OnCheckKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Marking the key handled stops Enter from being processed any further.
        e.Handled = true;
        OnAddCheckClick(sender, e);
    }

    private void OnRemoveCheckClick(object sender, RoutedEventArgs e)
    {
        // Each row's remove button carries its item as its DataContext.
        if ((sender as FrameworkElement)?.DataContext is CheckItemEdit item)
            _checklist.Remove(item);
    }

    private void OnAddFileClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Joindre un fichier", Multiselect = true };
        // Each selected file becomes an attachment, with its file name as the label and its full
        // path as the target.
        if (dialog.ShowDialog(this) == true)
            foreach (var path in dialog.FileNames)
                _attachments.Add(new TodoAttachment { Name = WinPath.GetFileName(path), Target = path });
    }

    private void OnAddLinkClick(object sender, RoutedEventArgs e)
    {
        var url = InputWindow.Ask(this, "Ajouter un lien", "Adresse", "Un lien web (https://…) ou un dossier partagé.", "https://");
        if (string.IsNullOrWhiteSpace(url)) return;
        url = url.Trim();
        var name = url;
        // The label is derived from the address: for a file URI it is the file name, otherwise the
        // host followed by the path when the path is more than "/". Text that is not an absolute
        // URI is kept whole as the label.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            name = uri.IsFile ? WinPath.GetFileName(uri.LocalPath) : uri.Host + (uri.AbsolutePath.Length > 1 ? uri.AbsolutePath : "");
        _attachments.Add(new TodoAttachment { Name = name, Target = url });
    }

    private void OnOpenAttachmentClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoAttachment att) return;
        try
        {
            // Un lien web ou un fichier s'ouvre avec le programme du système.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(att.Target) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageWindow.Info(this, "Ouverture impossible", ex.Message, true); }
    }

    private void OnRemoveAttachmentClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TodoAttachment att) _attachments.Remove(att);
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var title = TitleBox.Text.Trim();
        // Validation runs before the task is touched, so a rejected form leaves it unchanged.
        if (title.Length == 0) { ShowMessage("Indiquez le titre de la tâche."); TitleBox.Focus(); return; }
        var due = ReadDate(DueDate, DueTimeBox, out var error);
        if (error != null) { ShowMessage("Date limite : " + error); DueTimeBox.Focus(); return; }
        var task = _editing ?? new TodoTask();
        // Captured before the status is overwritten, to detect a transition to "done".
        var previousStatus = task.Status;
        task.Title = title;
        task.Description = DescriptionBox.Text.Trim();
        task.ListId = ListBox.SelectedIndex <= 0 ? null : _lists[ListBox.SelectedIndex - 1].Id;
        task.Priority = PriorityBox.SelectedIndex + 1;
        task.Status = StatusBox.SelectedIndex switch { 1 => "doing", 2 => "done", 3 => "cancelled", _ => "todo" };
        task.DueAt = due;
        // Un rappel modifié relance l'avertissement planifié.
        var reminderBefore = task.Reminder?.ToJson();
        task.Reminder = _reminder;
        if (_reminder?.ToJson() != reminderBefore) task.ScheduleReminder(null);
        task.Recurrence = RecurrenceBox.SelectedIndex switch { 1 => "daily", 2 => "weekly", 3 => "monthly", 4 => "yearly", _ => "none" };
        // Blank checklist items are dropped and the remaining text is trimmed.
        task.Checklist = _checklist.Where(c => c.Text.Trim().Length > 0).Select(c => new TodoCheckItem { Text = c.Text.Trim(), Done = c.Done }).ToList();
        task.Attachments = [.._attachments];
        // An existing completion time is kept, "now" is set on the first completion, and the time
        // is cleared for any other status.
        task.CompletedAt = task.Status == "done" ? (task.CompletedAt ?? DateTimeOffset.Now) : null;
        try
        {
            SavedId = _repository.Save(task);
            // Cocher une tâche récurrente prépare la prochaine occurrence.
            if (task.Status == "done" && previousStatus != "done" && task.IsRecurring)
                _repository.Save(task.NextOccurrence());
            Saved = true;
            // Setting DialogResult to true closes the dialog, and the caller reads Saved and
            // SavedId.
            DialogResult = true;
        }
        catch (Exception ex) { ShowMessage("Enregistrement impossible : " + ex.Message); }
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // There is nothing to delete in creation mode.
        if (_editing == null) return;
        try
        {
            _repository.Trash(_editing.Id);
            Deleted = true;
            DialogResult = true;
        }
        catch (Exception ex) { ShowMessage("Suppression impossible : " + ex.Message); }
    }

    private void ShowMessage(string message)
    {
        // Errors are shown inline in the form and the dialog stays open.
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }
}
