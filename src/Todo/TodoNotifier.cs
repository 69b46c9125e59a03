/*
 * Drives task reminders from a 60-second dispatcher timer: each check fires reminders whose time
 * has come, then a once-a-day overdue alert and a daily or weekly recap. Output goes through
 * host-supplied delegates for the balloon and the on-screen reminder, plus optional e-mail and SMS
 * sent on the thread pool. Settings are fetched through the Settings delegate on every check, and
 * the last-alert and last-recap day stamps are written back into that object before
 * SettingsChanged is raised. Start begins ticking and runs a first check; Stop halts the timer.
 */
using TelephoneSip.Configuration;
using TelephoneSip.Data;
using TelephoneSip.Logging;

namespace TelephoneSip.Todo;

/// <summary>
/// Relances des tâches: rappels au lancement et à chaque échéance,
/// récapitulatif du jour ou de la semaine, notification Windows, e-mail et SMS.
/// </summary>
public sealed class TodoNotifier
{
    const string Category = "Todoo";
    readonly TodoRepository _repository;
    readonly FileLog _log;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so Check runs
    /// there once a minute.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Ids of tasks whose on-screen reminder is currently shown; HashSet.Add returning false blocks
    /// a second popup for the same task until ReminderClosed removes the id.
    /// </summary>
    readonly HashSet<long> _open = [];

    /// <summary>
    /// Host-supplied hooks. Until they are replaced, settings are a fresh default AppSettings and
    /// SMS is never sent, because IsPro returns false.
    /// </summary>
    public Func<AppSettings> Settings { get; set; } = () => new AppSettings();
    public Func<bool> IsPro { get; set; } = () => false;
    public Action? SettingsChanged { get; set; }
    public Action<string, string, Action?>? ShowBalloon { get; set; }
    public Action<TodoTask, bool>? ShowReminder { get; set; }
    public Action? Changed { get; set; }

    public TodoNotifier(TodoRepository repository, FileLog log)
    {
        _repository = repository;
        _log = log;
        _timer.Tick += (_, _) => Check(false);
    }

    public void Start()
    {
        _timer.Start();
        // Runs one check right away in startup mode instead of waiting a minute for the first
        // tick.
        Check(true);
    }

    public void Stop() => _timer.Stop();

    /// <summary>
    /// Vérifie la grille des relances et le récapitulatif.
    /// startup=true au lancement: les relances déjà dépassées sont signalées une fois.
    /// </summary>
    public void Check(bool startup)
    {
        try
        {
            var settings = Settings();
            var now = DateTimeOffset.Now;
            var due = _repository.GetDueReminders(now);
            foreach (var task in due)
            {
                // Each due task's reminder is advanced in the repository before its notification
                // is sent.
                _repository.AdvanceReminder(task);
                Notify(settings, WithListName(task), overdue: false);
            }
            // Changed is raised once per check, and only when at least one reminder fired.
            if (due.Count > 0) Changed?.Invoke();
            CheckOverdue(settings, startup);
            CheckRecap(settings);
        }
        catch (Exception ex)
        {
            // Any failure anywhere in the check is logged here, so an exception from the
            // repository or a hook doesn't escape the tick handler.
            _log.Warn(Category, "Vérification des relances impossible.", ex);
        }
    }

    /// <summary>Notification Windows + rappel à l'écran + e-mail (asynchrone).</summary>
    void Notify(AppSettings settings, TodoTask task, bool overdue)
    {
        var title = (overdue ? "Tâche en retard : " : "Notification : ") + task.Title;
        string[] details =
        [
            task.HasDue ? "Date limite " + task.DueText.ToLowerInvariant() : "",
            task.HasListName ? task.ListName : "",
        ];
        // Empty details are dropped; for example, a task with a due date but no list gives just
        // the "Date limite" part with no separator.
        var line = string.Join(" · ", details.Where(s => s.Length > 0));
        if (settings.NotifyWindows)
            ShowBalloon?.Invoke(title, line.Length == 0 ? "Cliquez pour ouvrir les tâches." : line, null);
        // The popup appears only when the setting is on and no popup for this task is already
        // open.
        if (settings.NotifyPopup && _open.Add(task.Id))
            ShowReminder?.Invoke(task, overdue);
        // The e-mail/SMS body is the title, then the details line, then the description after a
        // blank line.
        var body = title + (line.Length > 0 ? "\n" + line : "") + (task.HasDescription ? "\n\n" + task.Description : "");
        SendAsync(settings, title, body);
    }

    TodoTask WithListName(TodoTask task)
    {
        // Mutates and returns the same task. GetLists is queried only when the name is missing,
        // and an id with no matching list leaves the name empty.
        if (task.ListId.HasValue && task.ListName.Length == 0)
            task.ListName = _repository.GetLists().FirstOrDefault(l => l.Id == task.ListId.Value)?.Name ?? "";
        return task;
    }

    /// <summary>
    /// Called when a reminder popup closes, so that task can pop up again later.
    /// </summary>
    public void ReminderClosed(long id) => _open.Remove(id);

    void CheckOverdue(AppSettings settings, bool startup)
    {
        if (!settings.TodoOverdueAlert) return;
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // The yyyy-MM-dd day stamp limits the overdue alert to one run per calendar day.
        if (settings.TodoLastOverdueAlert == today) return;
        var hour = TimeSpan.TryParse(settings.TodoRecapTime, out var h) ? h : new TimeSpan(9, 0, 0);
        // Timer ticks wait for the configured recap time (9:00 if the setting doesn't parse); the
        // startup check ignores the hour.
        if (!startup && DateTime.Now.TimeOfDay < hour) return;

        var overdue = _repository.GetTasks()
            .Where(x => !x.IsArchived && !x.IsDeleted && x.IsOverdue)
            .OrderBy(x => x.DueAt)
            .Select(WithListName).ToList();
        // The day is stamped before the count is checked, so a day with no overdue tasks still
        // counts as done.
        settings.TodoLastOverdueAlert = today;
        SettingsChanged?.Invoke();
        if (overdue.Count == 0) return;

        var count = overdue.Count == 1 ? "1 tâche en retard" : overdue.Count + " tâches en retard";
        // The mail/SMS body lists at most six tasks and adds an ellipsis line beyond that; popups
        // below are capped at five.
        var body = string.Join("\n", overdue.Take(6).Select(x => "• " + x.Title + " (" + x.DueText.ToLowerInvariant() + ")"))
                   + (overdue.Count > 6 ? "\n…" : "");
        // One overdue task shows its own title in the balloon; several show a count message
        // instead.
        if (settings.NotifyWindows)
            ShowBalloon?.Invoke(count, overdue.Count == 1 ? overdue[0].Title : overdue.Count + " tâches ont dépassé leur date limite. Cliquez pour ouvrir les tâches.", null);
        if (settings.NotifyPopup)
            foreach (var task in overdue.Take(5))
                if (_open.Add(task.Id))
                    ShowReminder?.Invoke(task, true);
        SendAsync(settings, "Tâches : " + count, body);
    }

    void CheckRecap(AppSettings settings)
    {
        // Any recap setting other than daily or weekly disables the recap.
        if (settings.TodoRecap is not ("daily" or "weekly")) return;
        var now = DateTime.Now;
        var today = now.ToString("yyyy-MM-dd");
        // Weekly recaps run only on Mondays, and either kind runs at most once per day, per the
        // day stamp.
        if (settings.TodoLastRecap == today || (settings.TodoRecap == "weekly" && now.DayOfWeek != DayOfWeek.Monday))
            return;
        // The recap time here defaults to 8:30 when the setting doesn't parse.
        var hour = TimeSpan.TryParse(settings.TodoRecapTime, out var h) ? h : new TimeSpan(8, 30, 0);
        if (now.TimeOfDay < hour) return;
        settings.TodoLastRecap = today;
        SettingsChanged?.Invoke();

        var weekly = settings.TodoRecap == "weekly";
        // Exclusive end of the window: the daily recap covers dates before tomorrow, and the
        // weekly recap covers the seven days from today, e.g. Monday through Sunday.
        var end = weekly ? now.Date.AddDays(7) : now.Date.AddDays(1);
        var open = _repository.GetTasks().Where(x => !x.IsArchived && !x.IsDeleted && x.IsOpen).ToList();
        var overdue = open.Where(x => x.IsOverdue).OrderBy(x => x.DueAt).ToList();
        // Overdue tasks get their own section and are excluded from the due list.
        var due = open.Where(x => !x.IsOverdue && x.DueAt != null && x.DueAt.Value.LocalDateTime.Date < end).OrderBy(x => x.DueAt).ToList();
        // Undated open tasks of at least high priority are listed separately as important.
        var important = open.Where(x => x.DueAt == null && x.Priority >= TodoTask.PriorityHigh).ToList();

        var title = weekly ? "Récapitulatif de la semaine" : "Récapitulatif du jour";
        var lines = new List<string>();
        if (overdue.Count > 0)
        {
            lines.Add("EN RETARD (" + overdue.Count + ")");
            lines.AddRange(overdue.Select(x => "• " + x.Title + " (" + x.DueText.ToLowerInvariant() + ")"));
            lines.Add("");
        }
        lines.Add((weekly ? "CETTE SEMAINE" : "AUJOURD'HUI") + " (" + due.Count + ")");
        // In the daily recap, a task's due text is shown only when its due time isn't midnight;
        // the weekly recap always shows it.
        lines.AddRange(due.Count == 0
            ? ["• rien de prévu"]
            : due.Select(x => "• " + x.Title + (x.DueAt!.Value.LocalDateTime.TimeOfDay != TimeSpan.Zero || weekly ? " (" + x.DueText.ToLowerInvariant() + ")" : "")));
        if (important.Count > 0)
        {
            lines.Add("");
            lines.Add("IMPORTANTES SANS DATE LIMITE (" + important.Count + ")");
            lines.AddRange(important.Select(x => "• " + x.Title));
        }
        var body = string.Join("\n", lines);
        // Balloon summary: 2 overdue and 3 due today give "2 en retard · 3 aujourd'hui. Cliquez
        // pour ouvrir les tâches.".
        var line = (overdue.Count > 0 ? overdue.Count + " en retard · " : "") + due.Count + (weekly ? " cette semaine" : " aujourd'hui") + ". Cliquez pour ouvrir les tâches.";
        if (settings.NotifyWindows)
            ShowBalloon?.Invoke(title, line, null);
        SendAsync(settings, "Tâches : " + title, body);
    }

    void SendAsync(AppSettings settings, string subject, string body)
    {
        // E-mail goes through SendMail on the thread pool; the caller doesn't wait, and failures
        // are logged, not thrown.
        if (settings.TodoMail)
            Task.Run(() =>
            {
                try { SendMail(settings, subject, body); _log.Info(Category, "E-mail envoyé : " + subject); }
                catch (Exception ex) { _log.Warn(Category, "E-mail de relance impossible.", ex); }
            });
        // SMS needs both the setting and IsPro, plus a mobile number and a provider from
        // SmsEngine; if either comes back null, nothing is sent.
        if (settings.TodoSms && IsPro())
        {
            // SMS court: sujet et corps, tronqués à 300 caractères.
            var mobile = Sms.SmsEngine.ToMobileE164(settings.TodoSmsNumber, true);
            var provider = Sms.SmsEngine.CreateProvider(settings);
            if (mobile != null && provider != null)
            {
                var text = subject + (body.Length > 0 && body != subject ? "\n" + body : "");
                // Keeps at most 298 characters, 297 of text plus an ellipsis; a 350-character text
                // is cut after its 297th character.
                if (text.Length > 300) text = text[..297] + "…";
                Task.Run(async () =>
                {
                    try { await provider.SendAsync(mobile, text, CancellationToken.None).ConfigureAwait(false); _log.Info(Category, "SMS envoyé : " + subject); }
                    catch (Exception ex) { _log.Warn(Category, "SMS de relance impossible.", ex); }
                });
            }
        }
    }

    /// <summary>Envoi de l'e-mail de relance via le SMTP configuré (thread pool).</summary>
    public static void SendMail(AppSettings settings, string subject, string body)
    {
        var host = (settings.TodoMailHost ?? "").Trim();
        var to = (settings.TodoMailTo ?? "").Trim();
        // Throws when the host or recipient is blank; SendAsync catches and logs this.
        if (host.Length == 0 || to.Length == 0)
            throw new InvalidOperationException("Serveur SMTP ou destinataire manquant.");
        // The sender falls back to the SMTP user name, then to the recipient address itself.
        var from = string.IsNullOrWhiteSpace(settings.TodoMailFrom)
            ? (string.IsNullOrWhiteSpace(settings.TodoMailUser) ? to : settings.TodoMailUser)
            : settings.TodoMailFrom;
        // Timeout is in milliseconds, so 20 seconds; EnableSsl follows the TLS setting.
        using var client = new System.Net.Mail.SmtpClient(host, settings.TodoMailPort)
        {
            EnableSsl = settings.TodoMailTls,
            Timeout = 20000,
        };
        var password = SecretProtector.Unprotect(settings.TodoMailPasswordProtected);
        // Credentials are set only when a user name is configured; a null unprotected password is
        // sent as an empty string.
        if (!string.IsNullOrWhiteSpace(settings.TodoMailUser))
            client.Credentials = new System.Net.NetworkCredential(settings.TodoMailUser, password ?? "");
        using var message = new System.Net.Mail.MailMessage(from, to, subject, body)
        {
            BodyEncoding = System.Text.Encoding.UTF8,
            SubjectEncoding = System.Text.Encoding.UTF8,
        };
        // Send is synchronous and blocks the calling thread until the message is delivered or the
        // timeout expires.
        client.Send(message);
    }
}
