using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelephoneSip.Data;

/// <summary>
/// Une tâche de l'onglet "Tâches" : modèle pur, sans WPF.
/// </summary>
public sealed class TodoTask
{
    public const string StatusTodo = "todo";
    public const string StatusDoing = "doing";
    public const string StatusDone = "done";
    public const string StatusCancelled = "cancelled";

    // Priorités de 1 (basse) à 4 (urgente). La couleur suit la priorité :
    // basse = gris, normale = bleu, haute = orange, urgente = rouge.
    public const int PriorityLow = 1;
    public const int PriorityNormal = 2;
    public const int PriorityHigh = 3;
    public const int PriorityUrgent = 4;

    public const string RecurNone = "none";
    public const string RecurDaily = "daily";
    public const string RecurWeekly = "weekly";
    public const string RecurMonthly = "monthly";
    public const string RecurYearly = "yearly";

    public long Id { get; set; }

    // Liste d'appartenance ; null = boîte de réception (toutes les tâches).
    public long? ListId { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public int Priority { get; set; } = PriorityNormal;
    public string Status { get; set; } = StatusTodo;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public DateTimeOffset? DueAt { get; set; }
    public DateTimeOffset? RemindAt { get; set; }

    /// <summary>
    /// Rappel avancé : plage de dates, jours et heures (null = rappel simple,
    /// piloté par <see cref="RemindAt"/>).
    /// </summary>
    public TodoReminder? Reminder { get; set; }
    public DateTimeOffset? RemindedAt { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }
    public string Recurrence { get; set; } = RecurNone;
    public int Position { get; set; }
    public bool IsArchived { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>Éléments de la liste de contrôle (une coche chacun).</summary>
    public List<TodoCheckItem> Checklist { get; set; } = new();

    /// <summary>Pièces jointes : fichiers et liens.</summary>
    public List<TodoAttachment> Attachments { get; set; } = new();

    /// <summary>Nom de la liste d'appartenance ("" si aucune).</summary>
    public string ListName { get; set; } = "";

    public bool IsDone => Status == StatusDone;
    public bool IsCancelled => Status == StatusCancelled;
    public bool IsOpen => Status is StatusTodo or StatusDoing;
    public bool IsDeleted => DeletedAt != null;

    /// <summary>En retard : echeance passee alors que la tache reste ouverte.</summary>
    public bool IsOverdue =>
        IsOpen && DueAt is { } d && d < DateTimeOffset.Now
        && !(d.LocalDateTime.Date == DateTime.Today && d.LocalDateTime.TimeOfDay == TimeSpan.Zero);

    /// <summary>Echeance aujourd'hui (heure locale).</summary>
    public bool IsDueToday => DueAt is { } d && d.LocalDateTime.Date == DateTime.Today;
    public bool IsRecurring => Recurrence != RecurNone;
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
    public bool HasDue => DueAt != null;
    public bool HasRemind => RemindAt != null;

    // === Rappel avancé (plage de dates / jours / heures) ===
    /// <summary>True si la tâche a un rappel avancé (plage, jours, heures).</summary>
    public bool HasReminder => Reminder != null;

    /// <summary>Texte du rappel avancé pour la carte ("" s'il n'y en a pas).</summary>
    public string ReminderText => Reminder?.Describe() ?? "";

    /// <summary>
    /// Programme le prochain coup du rappel avancé (RemindAt) ou l'efface si
    /// plus aucun coup n'est prévu ou s'il n'y a pas de rappel avancé.
    /// </summary>
    public void ScheduleReminder(DateTime? after = null)
    {
        // Without an advanced reminder, next is null and RemindAt is cleared. That removes any
        // simple reminder as well.
        var next = Reminder?.NextOccurrence(after ?? DateTime.Now);
        RemindAt = next is { } at ? new DateTimeOffset(at) : null;
        // RemindedAt is reset only when a new occurrence exists, so the next occurrence can fire.
        // When the series has ended, the last value is kept.
        if (next != null) RemindedAt = null;
    }

    /// <summary>True si la liste de contrôle existe (au moins un élément).</summary>
    public bool HasChecklist => Checklist.Count > 0;

    /// <summary>True s'il y a des pièces jointes.</summary>
    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>True si la liste a un nom (affiché dans la méta-bande).</summary>
    public bool HasListName => ListName.Length > 0;

    // === Liste de contrôle (cases à cocher) ===
    public int ChecklistDone => Checklist.Count(c => c.Done);
    public string ChecklistText => $"{ChecklistDone}/{Checklist.Count}";

    // === Pièces jointes ===
    public string AttachmentsText => Attachments.Count.ToString();

    // === Affichage (chaînes pré-calculées : aucun convertisseur, aucune logique dans le XAML) ===
    public string StatusText => Status switch
    {
        StatusDoing => "En cours",
        StatusDone => "Terminée",
        StatusCancelled => "Annulée",
        _ => "À faire"
    };

    public string PriorityText => PriorityLabel(Priority);

    /// <summary>Bulle : priorité + couleur de la pastille.</summary>
    public string PriorityTip =>
        "Priorité " + PriorityText.ToLowerInvariant() + " (" + Priority switch
        {
            PriorityLow => "gris",
            PriorityHigh => "orange",
            PriorityUrgent => "rouge",
            _ => "bleu"
        } + "). Les couleurs : gris basse, bleu normale, orange haute, rouge urgente.";

    public static string PriorityLabel(int priority) => priority switch
    {
        PriorityLow => "Basse",
        PriorityHigh => "Haute",
        PriorityUrgent => "Urgente",
        _ => "Normale"
    };

    public string RecurrenceText => RecurrenceLabel(Recurrence);

    public static string RecurrenceLabel(string recurrence) => recurrence switch
    {
        RecurDaily => "Tous les jours",
        RecurWeekly => "Toutes les semaines",
        RecurMonthly => "Tous les mois",
        RecurYearly => "Tous les ans",
        _ => "Jamais"
    };

    public string DueText => DueAt is { } d ? Relative(d) : "";
    public string RemindText => RemindAt is { } r ? Relative(r) : "";

    /// <summary>Date relative : Aujourd'hui, Demain, Hier, jour de la semaine, date.</summary>
    public static string Relative(DateTimeOffset when)
    {
        var d = when.LocalDateTime;
        // A local time of 00:00 is treated as "no time", and only the date is shown.
        var time = d.TimeOfDay == TimeSpan.Zero ? "" : " " + d.ToString("HH:mm");
        var today = DateTime.Today;
        if (d.Date == today) return "Aujourd'hui" + time;
        if (d.Date == today.AddDays(1)) return "Demain" + time;
        if (d.Date == today.AddDays(-1)) return "Hier" + time;
        // Dates from two to six days ahead show the full weekday name. Past dates and dates a week
        // or more away fall through to dd/MM/yyyy.
        if (d.Date > today && d.Date < today.AddDays(7))
        {
            // The weekday and month names follow the current culture, not a fixed French culture.
            var name = d.ToString("dddd d MMMM yyyy");
            // The first letter is capitalised because culture day names such as the French "lundi"
            // are lowercase.
            return char.ToUpperInvariant(name[0]) + name[1..] + time;
        }
        return d.ToString("dd/MM/yyyy") + time;
    }

    public string CreatedText => "Créée le " + CreatedAt.LocalDateTime.ToString("dd/MM/yyyy 'à' HH:mm");
    public string UpdatedText => "modifiée le " + UpdatedAt.LocalDateTime.ToString("dd/MM/yyyy 'à' HH:mm");
    public string CompletedText => CompletedAt is { } c ? "terminée le " + c.LocalDateTime.ToString("dd/MM/yyyy 'à' HH:mm") : "";

    /// <summary>Texte indexé pour la recherche : titre, description, liste, éléments de liste de contrôle.</summary>
    public string SearchText =>
        Title + " " + Description + " " + ListName + " "
        + string.Join(" ", Checklist.Select(c => c.Text));

    // === Sérialisation des listes JSON (colonnes Checklist et Attachments, NULL = liste vide) ===
    private static readonly JsonSerializerOptions Json = new()
    {
        // Garde les accents tels quels.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// An empty checklist is stored as NULL, and ChecklistFromColumn reads NULL back as an empty
    /// list.
    /// </summary>
    public string? ChecklistToColumn() => Checklist.Count == 0
        ? null
        : JsonSerializer.Serialize(Checklist, Json);

    public static List<TodoCheckItem> ChecklistFromColumn(string? json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json)
                ? new List<TodoCheckItem>()
                : JsonSerializer.Deserialize<List<TodoCheckItem>>(json, Json) ?? new List<TodoCheckItem>();
        }
        catch (JsonException)
        {
            // Unreadable JSON is read as an empty list instead of throwing. Saving the task after
            // that rewrites the column as NULL.
            return new List<TodoCheckItem>();
        }
    }

    public string? AttachmentsToColumn() => Attachments.Count == 0
        ? null
        : JsonSerializer.Serialize(Attachments, Json);

    public static List<TodoAttachment> AttachmentsFromColumn(string? json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json)
                ? new List<TodoAttachment>()
                : JsonSerializer.Deserialize<List<TodoAttachment>>(json, Json) ?? new List<TodoAttachment>();
        }
        catch (JsonException)
        {
            // Unreadable JSON is read as an empty list instead of throwing. Saving the task after
            // that rewrites the column as NULL.
            return new List<TodoAttachment>();
        }
    }

    /// <summary>
    /// Prochaine occurrence d'une tâche récurrente : l'échéance est décalée (daily/weekly/monthly/yearly).
    /// Recale aussi les heures (rappel, rappel avancé) du même décalage, copie la liste de contrôle
    /// (décochée) et les pièces jointes. La copie repart à 'todo'.
    /// </summary>
    public TodoTask NextOccurrence()
    {
        var now = DateTimeOffset.Now;
        var from = DueAt ?? now;
        var next = Shift(from, Recurrence);
        while (next < now && Recurrence != RecurNone) next = Shift(next, Recurrence);
        // The local distance between the old and new due dates is applied to the reminder times,
        // so they keep their local time across a daylight-saving change. For example, a weekly
        // task due on the 1st and rolled to the 15th moves its reminder by 14 days.
        var delta = next.LocalDateTime - from.LocalDateTime;

        var copy = new TodoTask
        {
            ListId = ListId,
            Title = Title,
            Description = Description,
            Priority = Priority,
            Status = StatusTodo,
            DueAt = next,
            RemindAt = RemindAt is { } r ? new DateTimeOffset(r.LocalDateTime + delta) : null,
            Reminder = Reminder == null ? null : ShiftReminder(Reminder, delta),
            Recurrence = Recurrence
        };

        copy.Checklist = Checklist
            .Select(c => new TodoCheckItem { Text = c.Text, Done = false })
            .ToList();
        copy.Attachments = Attachments
            .Select(a => new TodoAttachment { Name = a.Name, Target = a.Target })
            .ToList();
        return copy;
    }

    /// <summary>Copie du rappel décalée du même écart que la tâche (occurrence suivante).</summary>
    private static TodoReminder ShiftReminder(TodoReminder reminder, TimeSpan delta)
    {
        var copy = reminder.Clone();
        // After the shift, the dates are truncated to whole days. A delta with a time part can
        // never leave a time in StartDate or EndDate.
        copy.StartDate = (reminder.StartDate + delta).Date;
        copy.EndDate = (reminder.EndDate + delta)?.Date;
        return copy;
    }

    /// <summary>
    /// Any unknown recurrence value returns the date unchanged. NextOccurrence relies on this only
    /// for "none".
    /// </summary>
    private static DateTimeOffset Shift(DateTimeOffset date, string recurrence) => recurrence switch
    {
        RecurDaily => new DateTimeOffset(date.LocalDateTime.AddDays(1)),
        RecurWeekly => new DateTimeOffset(date.LocalDateTime.AddDays(7)),
        RecurMonthly => new DateTimeOffset(date.LocalDateTime.AddMonths(1)),
        RecurYearly => new DateTimeOffset(date.LocalDateTime.AddYears(1)),
        _ => date
    };
}
