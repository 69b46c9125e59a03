using TelephoneSip.Data;
using TelephoneSip.Todo;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>To-dos: lists and tasks in the database, quick-add parsing, reminder recurrence and the notifier's reminder pass.</summary>
public sealed class TodoTests
{
    [Fact]
    public void TasksLiveInTheirListAndGoToTheTrashWithIt()
    {
        var todo = new TodoRepository(CallHistoryTests.NewDatabase());
        // The name is trimmed when saved, and GetLists returns lists in the order they were
        // created.
        var clients = todo.SaveList(new TodoList { Name = " Clients " });
        var other = todo.SaveList(new TodoList { Name = "Bureau" });
        var call = new TodoTask { Title = "Rappeler Mme Martin", ListId = clients };
        todo.Save(call);
        todo.Save(new TodoTask { Title = "Commander du papier", ListId = other });

        Assert.Equal(["Clients", "Bureau"], todo.GetLists().Select(l => l.Name));
        // Setting the status to done stamps CompletedAt.
        todo.SetStatus(call, TodoTask.StatusDone);
        Assert.NotNull(todo.GetTask(call.Id)!.CompletedAt);

        // With moveTo null, the list's tasks go to the trash and lose their ListId. Restore brings
        // a task back without its list, and the list itself is gone.
        todo.DeleteList(other, moveTo: null);
        var trashed = todo.GetTasks().Single(t => t.Title == "Commander du papier");
        Assert.Equal((null, true), (trashed.ListId, trashed.DeletedAt is not null));
        todo.Restore(trashed.Id);
        Assert.Null(todo.GetTask(trashed.Id)!.DeletedAt);
        Assert.Equal([clients], todo.GetLists().Select(l => l.Id));
    }

    [Fact]
    public void FinishingARecurringTaskQueuesTheNextOnceThenArchiveAndTrashSortTheFinished()
    {
        var todo = new TodoRepository(CallHistoryTests.NewDatabase());
        var due = DateTimeOffset.Now.AddDays(1);
        var weekly = new TodoTask { Title = "Relevé hebdomadaire", DueAt = due, Recurrence = TodoTask.RecurWeekly,
            Checklist = [new TodoCheckItem { Text = "Compteur", Done = true }] };
        todo.Save(weekly);
        var cancelled = new TodoTask { Title = "Salon annulé" };
        todo.Save(cancelled);

        // Finishing a weekly task returns one new occurrence, due a week later with its checklist
        // unticked. Finishing the same task again returns null, so only one occurrence is ever
        // queued.
        var next = todo.SetStatus(weekly, TodoTask.StatusDone)!;
        Assert.Null(todo.SetStatus(weekly, TodoTask.StatusDone));
        todo.SetStatus(cancelled, TodoTask.StatusCancelled);
        var saved = todo.GetTask(next.Id)!;
        // The expected due date adds 7 days to local wall time, so the hour stays the same even
        // across a clock change.
        Assert.Equal((TodoTask.StatusTodo, new DateTimeOffset(due.LocalDateTime.AddDays(7)), false), (saved.Status, saved.DueAt, saved.Checklist.Single().Done));
        Assert.Equal(2, todo.GetTasks().Count(t => t.Title == weekly.Title));

        // Archiving takes the done and the cancelled task, not the open occurrence.
        Assert.Equal(2, todo.ArchiveFinished(null));
        Assert.Equal([next.Id], todo.GetTasks().Where(t => !t.IsArchived).Select(t => t.Id));
        todo.Trash(next.Id);
        todo.Trash(cancelled.Id);
        todo.Restore(next.Id);
        // The restored occurrence is no longer in the trash, so EmptyTrash removes only the
        // cancelled task.
        Assert.Equal(1, todo.EmptyTrash());
        // The archived original and its open occurrence remain, in creation order.
        Assert.Equal([weekly.Id, next.Id], todo.GetTasks().Select(t => t.Id));
    }

    // A Wednesday, 10:00.
    private static readonly DateTime Now = new(2025, 3, 12, 10, 0, 0);

    [Theory]
    [InlineData("Appeler médecin demain 14h !haute @Pro", "Appeler médecin", "2025-03-13 14:00", 3, "none", true)]
    [InlineData("Relancer devis 9h", "Relancer devis", "2025-03-13 09:00", 2, "none", false)]      // 9h is past: tomorrow
    [InlineData("Facture 31/02 !1", "Facture 31/02", null, 1, "none", false)]                      // impossible date stays
    [InlineData("Réunion tous les lundis", "Réunion", "2025-03-17 00:00", 2, "weekly", false)]
    [InlineData("Soldes 05/01 !urgente", "Soldes", "2026-01-05 00:00", 4, "none", false)]         // passed: next year
    [InlineData("Voir @Inconnu après-demain", "Voir @Inconnu", "2025-03-14 00:00", 2, "none", false)]
    [InlineData("Point mercredi", "Point", "2025-03-19 00:00", 2, "none", false)]                  // same weekday: next week
    [InlineData("Livraison 0 mars", "Livraison 0 mars", null, 2, "none", false)]                    // day zero stays
    public void QuickAddReadsTitleDuePriorityRecurrenceAndList(string input, string title, string? due, int priority, string recurrence, bool inList)
    {
        var lists = new List<TodoList> { new() { Id = 7, Name = "Pro" } };

        var task = QuickAdd.Parse(input, lists, Now);

        Assert.Equal(title, task.Title);
        // Due is compared as local wall time to the minute; null means no date was read.
        Assert.Equal(due, task.DueAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm"));
        Assert.Equal(priority, task.Priority);
        Assert.Equal(recurrence, task.Recurrence);
        Assert.Equal(inList ? 7 : null, task.ListId);
    }

    /// <summary>
    /// A ring falls at 08:00 on its day and must be strictly after the given instant, so Once asked
    /// at its own 08:00 gives null. Weekdays skip from Friday, or from a Saturday start, to Monday.
    /// Monthly keeps the weekday's rank in the month, and a fifth rank falls back to the last. A
    /// leap-day start rings on the last day of February in other years. Once the end date is
    /// reached, nothing follows.
    /// </summary>
    [Theory]
    [InlineData(TodoReminder.Once, "2025-03-12", null, "2025-03-12 08:00", "2025-03-12 07:00")]
    [InlineData(TodoReminder.Once, "2025-03-12", null, null, "2025-03-12 08:00")]                  // strictly after
    [InlineData(TodoReminder.Weekdays, "2025-03-14", null, "2025-03-17 08:00", "2025-03-14 09:00")] // Friday → Monday
    [InlineData(TodoReminder.Monthly, "2025-01-15", null, "2025-02-19 08:00", "2025-01-15 09:00")]  // third Wednesday
    [InlineData(TodoReminder.Monthly, "2025-01-29", null, "2025-02-26 08:00", "2025-01-29 09:00")]  // fifth → last
    [InlineData(TodoReminder.Yearly, "2024-02-29", null, "2025-02-28 08:00", "2024-03-01 00:00")]
    [InlineData(TodoReminder.Daily, "2025-03-10", "2025-03-12", null, "2025-03-12 09:00")]          // end date reached
    [InlineData(TodoReminder.Weekdays, "2025-03-08", null, "2025-03-10 08:00", "2025-03-01 00:00")]  // Saturday start: Monday
    public void ReminderNextOccurrenceFollowsItsFrequency(string frequency, string start, string? end, string? expected, string after)
    {
        var reminder = new TodoReminder
        {
            Frequency = frequency,
            StartDate = DateTime.Parse(start),
            EndDate = end is null ? null : DateTime.Parse(end),
        };

        Assert.Equal(expected, reminder.NextOccurrence(DateTime.Parse(after))?.ToString("yyyy-MM-dd HH:mm"));
    }

    [Fact]
    public void ReminderEveryTwoWeeksSkipsTheWeekBetween()
    {
        // Every two weeks from a Monday start: asked after that day's ring, the next ring is 08:00
        // two weeks later, skipping the week between.
        var reminder = new TodoReminder { Frequency = TodoReminder.Custom, Every = 2, Unit = TodoReminder.UnitWeeks, StartDate = new DateTime(2025, 3, 3) };
        Assert.Equal(new DateTime(2025, 3, 17, 8, 0, 0), reminder.NextOccurrence(new DateTime(2025, 3, 3, 9, 0, 0)));
    }

    /// <summary>The notifier's pass (TodoNotifier.Check): due reminders fire once, then move to the next ring after now.</summary>
    [Fact]
    public void DueReminderFiresOnceThenMovesToTheSeriesNextRing()
    {
        var repository = new TodoRepository(CallHistoryTests.NewDatabase());
        // Three days late (the app was closed): the series must go on, not stay on a past ring.
        var missed = new DateTimeOffset(DateTime.Today.AddDays(-3).AddHours(8));
        var daily = new TodoTask
        {
            Title = "Relever le courrier",
            Reminder = new TodoReminder { Frequency = TodoReminder.Daily, StartDate = DateTime.Today.AddDays(-5) },
            RemindAt = missed,
        };
        var once = new TodoTask
        {
            Title = "Rendre le dossier",
            Reminder = new TodoReminder { Frequency = TodoReminder.Once, StartDate = missed.Date },
            RemindAt = missed,
        };
        // This task has no reminder series and rings two days ahead, so it must not be due yet.
        var later = new TodoTask { Title = "Plus tard", RemindAt = DateTimeOffset.Now.AddDays(2) };
        repository.Save(daily);
        repository.Save(once);
        repository.Save(later);

        var due = repository.GetDueReminders(DateTimeOffset.Now);
        Assert.Equal(["Relever le courrier", "Rendre le dossier"], due.Select(t => t.Title).Order());
        // AdvanceReminder moves the daily series to its first ring after now, not to the day after
        // the missed ring. It clears RemindAt on the one-off reminder.
        foreach (var task in due) repository.AdvanceReminder(task);

        // Today at 08:00 if that is still ahead, otherwise tomorrow at 08:00.
        var next = DateTime.Today.AddHours(8) > DateTime.Now ? DateTime.Today.AddHours(8) : DateTime.Today.AddDays(1).AddHours(8);
        Assert.Equal(new DateTimeOffset(next), repository.GetTask(daily.Id)!.RemindAt);
        Assert.Null(repository.GetTask(once.Id)!.RemindAt);
        Assert.Empty(repository.GetDueReminders(DateTimeOffset.Now));
        // A reminder is due at exactly its RemindAt, so the boundary is inclusive.
        Assert.Equal([daily.Id], repository.GetDueReminders(new DateTimeOffset(next)).Select(t => t.Id));
    }
}
