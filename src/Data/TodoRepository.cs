using System.Data;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace TelephoneSip.Data;

public sealed class TodoRepository
{
    private readonly Database _database;

    /// <summary>
    /// Column order here sets the reader indexes used in Read (0 = id … 18 = reminder), so adding
    /// or moving a column means changing Read, and the INSERT and UPDATE in Save, to match.
    /// </summary>
    private const string TaskColumns = "id, list_id, title, description, priority, status, created_at, updated_at, due_at, remind_at, reminded_at, completed_at, recurrence, position, archived, deleted_at, checklist, attachments, reminder";

    public TodoRepository(Database database) => _database = database;

    // ── Listes personnalisées ───────────────────────────────────

    public List<TodoList> GetLists()
    {
        var result = new List<TodoList>();
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Ordering by position and then id keeps lists with equal positions in a stable order.
        command.CommandText = "SELECT id, name, color, position, created_at FROM todo_lists ORDER BY position, id;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(new TodoList
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Color = reader.IsDBNull(2) ? null : reader.GetString(2),
                Position = reader.GetInt32(3),
                CreatedAt = ReadDate(reader, 4) ?? DateTimeOffset.Now,
            });
        return result;
    }

    public long SaveList(TodoList list)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // An Id of 0 means the list is not saved yet. The new list goes after the current maximum
        // position, so lists at positions 1, 2 and 5 give the new one 6, and an empty table gives
        // 1.
        if (list.Id == 0)
        {
            command.CommandText = """
                INSERT INTO todo_lists (name, color, position, created_at)
                                        VALUES ($name, $color, (SELECT COALESCE(MAX(position), 0) + 1 FROM todo_lists), $now);
                                        SELECT last_insert_rowid();
                """;
        }
        else
        {
            // Ending with SELECT $id lets both branches return their id through ExecuteScalar. The
            // update echoes the id even when no row matches it.
            command.CommandText = "UPDATE todo_lists SET name = $name, color = $color WHERE id = $id; SELECT $id;";
            command.Parameters.AddWithValue("$id", list.Id);
        }
        command.Parameters.AddWithValue("$name", list.Name.Trim());
        command.Parameters.AddWithValue("$color", (object?)list.Color ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", Now());
        // Writing the id back onto the object means a second SaveList call on it updates the row
        // and does not insert a duplicate.
        list.Id = Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        return list.Id;
    }

    /// <summary>Supprime une liste ; ses tâches sont déplacées (moveTo) ou mises à la corbeille.</summary>
    public void DeleteList(long id, long? moveTo)
    {
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        using (var move = connection.CreateCommand())
        {
            move.Transaction = transaction;
            // Without moveTo, the first statement trashes the list's live tasks and detaches them.
            // The second only detaches tasks that were already trashed, so their original
            // deleted_at is kept. With moveTo, tasks keep their trash state and only change list.
            move.CommandText = moveTo is null
                ? "UPDATE todo_tasks SET list_id = NULL, deleted_at = $now, updated_at = $now WHERE list_id = $id AND deleted_at IS NULL; UPDATE todo_tasks SET list_id = NULL WHERE list_id = $id;"
                : "UPDATE todo_tasks SET list_id = $to, updated_at = $now WHERE list_id = $id;";
            move.Parameters.AddWithValue("$id", id);
            move.Parameters.AddWithValue("$to", (object?)moveTo ?? DBNull.Value);
            move.Parameters.AddWithValue("$now", Now());
            // Moving tasks before deleting the list, in the same transaction, means no task is
            // left pointing at a removed list. Without the Commit call, disposing the transaction
            // discards both changes.
            move.ExecuteNonQuery();
        }
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM todo_lists WHERE id = $id;";
            delete.Parameters.AddWithValue("$id", id);
            delete.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public void ReorderLists(IEnumerable<long> idsInOrder)
    {
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE todo_lists SET position = $position WHERE id = $id;";
        // The parameters are created once and only their values change on each loop, so one
        // command serves every row. Ids absent from idsInOrder keep their old position.
        var posParameter = command.Parameters.Add("$position", SqliteType.Integer);
        var idParameter = command.Parameters.Add("$id", SqliteType.Integer);
        int position = 0;
        foreach (long id in idsInOrder)
        {
            // Positions start at 1, so ids [7, 3] give list 7 position 1 and list 3 position 2.
            posParameter.Value = ++position;
            idParameter.Value = id;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    // ── Tâches ──────────────────────────────────────────────────

    public List<TodoTask> GetTasks()
    {
        var result = new List<TodoTask>();
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Returns every row, including archived and trashed tasks. Callers such as GetDueReminders
        // do the filtering.
        command.CommandText = $"SELECT {TaskColumns} FROM todo_tasks ORDER BY position, id;";
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(Read(reader));
        return result;
    }

    public TodoTask? GetTask(long id)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {TaskColumns} FROM todo_tasks WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        // Yields null when no task has that id.
        return reader.Read() ? Read(reader) : null;
    }

    public long Save(TodoTask task)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // One timestamp feeds created_at, updated_at and the object's own properties, so the
        // object in memory matches the stored row.
        var now = DateTimeOffset.Now;
        if (task.Id == 0)
        {
            task.CreatedAt = now;
            // A new task's position is one past the highest position over all tasks, not just
            // those in its list.
            command.CommandText = """
                INSERT INTO todo_tasks (list_id, title, description, priority, status, created_at, updated_at, due_at, remind_at, reminded_at, completed_at, recurrence, position, archived, deleted_at, checklist, attachments, reminder)
                                        VALUES ($list, $title, $description, $priority, $status, $now, $now, $due, $remind, $reminded, $completed, $recurrence, (SELECT COALESCE(MAX(position), 0) + 1 FROM todo_tasks), $archived, $deleted, $checklist, $attachments, $reminder);
                                        SELECT last_insert_rowid();
                """;
        }
        else
        {
            // The update leaves position and created_at as they are. Those change only through
            // Reorder.
            command.CommandText = """
                UPDATE todo_tasks SET list_id = $list, title = $title, description = $description, priority = $priority, status = $status, updated_at = $now,
                                        due_at = $due, remind_at = $remind, reminded_at = $reminded, completed_at = $completed, recurrence = $recurrence, archived = $archived, deleted_at = $deleted,
                                        checklist = $checklist, attachments = $attachments, reminder = $reminder WHERE id = $id; SELECT $id;
                """;
            command.Parameters.AddWithValue("$id", task.Id);
        }
        task.UpdatedAt = now;
        command.Parameters.AddWithValue("$list", (object?)task.ListId ?? DBNull.Value);
        command.Parameters.AddWithValue("$title", task.Title.Trim());
        // A blank description is stored as NULL, and a title is stored trimmed.
        command.Parameters.AddWithValue("$description", Text(task.Description));
        command.Parameters.AddWithValue("$priority", task.Priority);
        command.Parameters.AddWithValue("$status", task.Status);
        command.Parameters.AddWithValue("$now", Format(now));
        command.Parameters.AddWithValue("$due", Format(task.DueAt));
        command.Parameters.AddWithValue("$remind", Format(task.RemindAt));
        command.Parameters.AddWithValue("$reminded", Format(task.RemindedAt));
        command.Parameters.AddWithValue("$completed", Format(task.CompletedAt));
        command.Parameters.AddWithValue("$recurrence", task.Recurrence);
        command.Parameters.AddWithValue("$archived", task.IsArchived ? 1 : 0);
        command.Parameters.AddWithValue("$deleted", Format(task.DeletedAt));
        command.Parameters.AddWithValue("$checklist", (object?)task.ChecklistToColumn() ?? DBNull.Value);
        command.Parameters.AddWithValue("$attachments", (object?)task.AttachmentsToColumn() ?? DBNull.Value);
        command.Parameters.AddWithValue("$reminder", (object?)task.Reminder?.ToJson() ?? DBNull.Value);
        task.Id = Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        return task.Id;
    }

    /// <summary>Change le statut ; en « terminé », avance les tâches récurrentes d'une occurrence.</summary>
    public TodoTask? SetStatus(TodoTask task, string status)
    {
        string previous = task.Status;
        task.Status = status;
        // CompletedAt is set only when the status becomes "done" and is cleared for any other
        // status, so reopening a task erases its completion time.
        task.CompletedAt = status == "done" ? DateTimeOffset.Now : null;
        Save(task);
        // The next occurrence is created only on a change into "done". Saving a task that is
        // already done again does not add another copy of a recurring task.
        if (status == "done" && previous != "done" && task.IsRecurring)
        {
            var next = task.NextOccurrence();
            // Save inserts the new occurrence if its Id is 0 and writes the assigned id back onto
            // it before it is returned.
            Save(next);
            return next;
        }
        return null;
    }

    public void SetArchived(long id, bool archived) =>
        Simple("UPDATE todo_tasks SET archived = $value, updated_at = $now WHERE id = $id;", id, archived ? 1 : 0);

    public int ArchiveFinished(long? listId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Only finished tasks (done or cancelled) that are not yet archived and not in the trash
        // are archived. A null listId covers every list, not just tasks without a list. Returns
        // the number of rows changed.
        command.CommandText = "UPDATE todo_tasks SET archived = 1, updated_at = $now WHERE archived = 0 AND deleted_at IS NULL AND status IN ('done', 'cancelled')"
                              + (listId == null ? "" : " AND list_id = $list") + ";";
        command.Parameters.AddWithValue("$now", Now());
        command.Parameters.AddWithValue("$list", (object?)listId ?? DBNull.Value);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Trash and Restore only set or clear deleted_at. The row stays until Purge or EmptyTrash.
    /// </summary>
    public void Trash(long id) => Simple("UPDATE todo_tasks SET deleted_at = $now, updated_at = $now WHERE id = $id;", id, null);

    public void Restore(long id) => Simple("UPDATE todo_tasks SET deleted_at = NULL, updated_at = $now WHERE id = $id;", id, null);

    public void Purge(long id) => Simple("DELETE FROM todo_tasks WHERE id = $id;", id, null);

    public int EmptyTrash()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Deletes every trashed task in every list and returns how many were removed.
        command.CommandText = "DELETE FROM todo_tasks WHERE deleted_at IS NOT NULL;";
        return command.ExecuteNonQuery();
    }

    public void MoveToList(long id, long? listId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE todo_tasks SET list_id = $list, updated_at = $now WHERE id = $id;";
        // A null listId detaches the task from any list.
        command.Parameters.AddWithValue("$list", (object?)listId ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", Now());
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public void Reorder(IEnumerable<long> idsInOrder)
    {
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE todo_tasks SET position = $position WHERE id = $id;";
        var posParameter = command.Parameters.Add("$position", SqliteType.Integer);
        var idParameter = command.Parameters.Add("$id", SqliteType.Integer);
        int position = 0;
        foreach (long id in idsInOrder)
        {
            // Same numbering as ReorderLists, from 1 in the order given. Tasks not listed keep
            // their position.
            posParameter.Value = ++position;
            idParameter.Value = id;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>Rappel remis à une date ultérieure (« dans 10 min », etc.).</summary>
    public void Snooze(long id, DateTimeOffset until)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Clearing reminded_at makes GetDueReminders report the task again once the new time is
        // reached.
        command.CommandText = "UPDATE todo_tasks SET remind_at = $until, reminded_at = NULL, updated_at = $now WHERE id = $id;";
        command.Parameters.AddWithValue("$until", Format(until));
        command.Parameters.AddWithValue("$now", Now());
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets reminded_at without touching updated_at. Once reminded_at is at or after remind_at,
    /// GetDueReminders stops returning the task.
    /// </summary>
    public void MarkReminded(long id) => Simple("UPDATE todo_tasks SET reminded_at = $now WHERE id = $id;", id, null);

    /// <summary>Marque le rappel actuel comme déclenché tout en programmant l'occurrence suivante (vide s'il n'y en a plus).</summary>
    public void AdvanceReminder(TodoTask task)
    {
        var now = DateTimeOffset.Now;
        // The next reminder is the series' next ring after now (occurrences missed while the app
        // was closed are skipped, a past one would never fire again). A null result clears
        // remind_at and ends the reminders.
        DateTime? next = task.Reminder?.NextOccurrence(now.LocalDateTime);
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE todo_tasks SET reminded_at = $now, remind_at = $next WHERE id = $id;";
        command.Parameters.AddWithValue("$now", Format(now));
        // When the series has no further ring, remind_at is written as NULL.
        command.Parameters.AddWithValue("$next", next is null ? DBNull.Value : Format(new DateTimeOffset(next.Value)));
        command.Parameters.AddWithValue("$id", task.Id);
        command.ExecuteNonQuery();
        // The object is updated to mirror the row just written, so callers need not reload it.
        task.RemindedAt = now;
        task.RemindAt = next is null ? null : new DateTimeOffset(next.Value);
    }

    /// <summary>Rappels dont l'heure est atteinte et pas encore déclenchés.</summary>
    public List<TodoTask> GetDueReminders(DateTimeOffset now)
    {
        // Loads every task and filters in memory. A task with RemindAt 10:00 and RemindedAt 09:00
        // is due from 10:00. Marking it at 10:01 makes RemindedAt later than RemindAt, so it drops
        // out.
        return GetTasks().Where(t =>
            t.IsOpen && !t.IsArchived && !t.IsDeleted &&
            t.RemindAt != null && t.RemindAt <= now &&
            (t.RemindedAt == null || t.RemindedAt < t.RemindAt)).ToList();
    }

    /// <summary>
    /// Binds $id, $now and $value on every call, whatever the statement uses. A null value is bound
    /// as DBNull.
    /// </summary>
    private void Simple(string sql, long id, object? value)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$now", Now());
        command.Parameters.AddWithValue("$value", value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    private static TodoTask Read(SqliteDataReader reader)
    {
        // Reader indexes follow TaskColumns. A NULL checklist, attachments or reminder column is
        // handed to its parser as null.
        return new TodoTask
        {
            Id = reader.GetInt64(0),
            ListId = reader.IsDBNull(1) ? null : reader.GetInt64(1),
            Title = reader.GetString(2),
            Description = reader.IsDBNull(3) ? null : reader.GetString(3),
            Priority = reader.GetInt32(4),
            Status = reader.GetString(5),
            CreatedAt = ReadDate(reader, 6) ?? DateTimeOffset.Now,
            UpdatedAt = ReadDate(reader, 7) ?? DateTimeOffset.Now,
            DueAt = ReadDate(reader, 8),
            RemindAt = ReadDate(reader, 9),
            RemindedAt = ReadDate(reader, 10),
            CompletedAt = ReadDate(reader, 11),
            Recurrence = reader.GetString(12),
            Position = reader.GetInt32(13),
            IsArchived = reader.GetInt64(14) != 0,
            DeletedAt = ReadDate(reader, 15),
            Checklist = TodoTask.ChecklistFromColumn(reader.IsDBNull(16) ? null : reader.GetString(16)),
            Attachments = TodoTask.AttachmentsFromColumn(reader.IsDBNull(17) ? null : reader.GetString(17)),
            Reminder = TodoReminder.FromJson(reader.IsDBNull(18) ? null : reader.GetString(18)),
        };
    }

    /// <summary>
    /// Blank or whitespace-only text is stored as NULL, and other text is trimmed.
    /// </summary>
    private static object Text(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
    private static string Now() => Format(DateTimeOffset.Now);
    /// <summary>
    /// The "o" pattern keeps the offset and fractional seconds, which ReadDate parses back with
    /// RoundtripKind.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.ToString("o", CultureInfo.InvariantCulture);
    /// <summary>
    /// A null date is stored as SQL NULL.
    /// </summary>
    private static object Format(DateTimeOffset? value) => value is null ? DBNull.Value : Format(value.Value);

    private static DateTimeOffset? ReadDate(SqliteDataReader reader, int index)
    {
        // Both a NULL column and text that does not parse read as null, so one bad date makes the
        // field empty and does not fail the whole row.
        return reader.IsDBNull(index) || !DateTimeOffset.TryParse(reader.GetString(index), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? null : value;
    }
}
