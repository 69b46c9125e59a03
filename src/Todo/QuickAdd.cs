using System.Text.RegularExpressions;
using TelephoneSip.Data;

namespace TelephoneSip.Todo;

/// <summary>
/// Saisie rapide: "Appeler médecin demain 14h !haute @Pro" →
/// titre, date limite, priorité et liste — comme les listes naturelles.
/// </summary>
public static class QuickAdd
{
    /// <summary>
    /// Indexed Monday first (0) to Sunday (6), matching NextDay's dayIndex; a name missing from the
    /// array gives -1, which NextDay maps to today.
    /// </summary>
    static readonly string[] Days = ["lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi", "dimanche"];

    /// <summary>Date (lundi=0) du prochain jour de la semaine dayIndex, aujourd'hui non inclus.</summary>
    static DateTime NextDay(DateTime today, int dayIndex)
    {
        if (dayIndex < 0) return today;
        // Shifts .NET's Sunday-first DayOfWeek to Monday-first: Sunday (0) becomes 6 and Monday
        // (1) becomes 0.
        var todayIndex = ((int)today.DayOfWeek + 6) % 7;
        var delta = (dayIndex - todayIndex + 7) % 7;
        // The same weekday gives delta 0, which is pushed to a full week: on a Monday, "lundi"
        // yields next Monday; on a Wednesday (2), "vendredi" (4) yields delta 2.
        return today.AddDays(delta == 0 ? 7 : delta);
    }

    static int MonthIndex(string name)
    {
        // Folds the accented spellings the date regex accepts, so "février" and "août" match the
        // unaccented table; the result is 1-based, and 0 means the name is not in the table.
        var n = name.ToLowerInvariant().Replace("é", "e").Replace("û", "u");
        string[] months = ["janvier", "fevrier", "mars", "avril", "mai", "juin", "juillet",
            "aout", "septembre", "octobre", "novembre", "decembre"];
        return Array.IndexOf(months, n) + 1;
    }

    public static TodoTask Parse(string input, IReadOnlyList<TodoList> lists, DateTime? now = null)
    {
        var today = (now ?? DateTime.Now).Date;
        // The padding lets the (?<=\s) and (?=\s) patterns match tokens at the very start or end
        // of the input; null input becomes empty.
        var s = " " + (input ?? "").Trim() + " ";
        var task = new TodoTask();

        // !urgente !haute !normale !basse (!1 !2 !3 !4)
        var pr = Regex.Match(s, @"(?<=\s)!(urgente?|haute?|normale?|basse?|[1-4])(?=\s)", RegexOptions.IgnoreCase);
        if (pr.Success)
        {
            var v = pr.Groups[1].Value.ToLowerInvariant();
            // !4 or !urgent(e) maps to urgent, !3 or !haut(e) to high, !1 or !bass(e) to low; !2
            // and !normal(e) fall through to normal.
            task.Priority = v.StartsWith("u") || v == "4" ? TodoTask.PriorityUrgent : v.StartsWith("h") || v == "3" ? TodoTask.PriorityHigh : v.StartsWith("b") || v == "1" ? TodoTask.PriorityLow : TodoTask.PriorityNormal;
            // Only the first priority token is consumed; any later one stays in the title.
            s = s.Remove(pr.Index, pr.Length).Insert(pr.Index, " ");
        }

        // @liste
        foreach (Match m in Regex.Matches(s, @"(?<=\s)@([\p{L}\p{N}_-]+)"))
        {
            // List names are compared with their spaces removed, case-insensitively in the current
            // culture, so "@ProPerso" matches a list named "Pro Perso".
            var list = lists.FirstOrDefault(l => string.Equals(l.Name.Replace(" ", ""), m.Groups[1].Value, StringComparison.CurrentCultureIgnoreCase));
            if (list != null)
            {
                task.ListId = list.Id;
                // The first tag that names an existing list wins, and every occurrence of that
                // exact tag text is blanked; tags that name no list stay in the title.
                s = s.Replace(m.Value, " ");
                break;
            }
        }

        // Récurrence
        var recurrences = new (string Pattern, string Value)[]
        {
            (@"\btous les jours\b|\bchaque jour\b|\bquotidien(ne)?\b", "daily"),
            (@"\btoutes les semaines\b|\bchaque semaine\b|\bhebdo(madaire)?\b|\btous les (lundis|mardis|mercredis|jeudis|vendredis|samedis|dimanches)\b", "weekly"),
            (@"\btous les mois\b|\bchaque mois\b|\bmensuel(le)?\b", "monthly"),
            (@"\btous les ans\b|\bchaque année\b|\bannuel(le)?\b", "yearly"),
        };
        // Patterns are tried in order, and only the first recurrence found is kept and removed.
        foreach (var (pattern, value) in recurrences)
        {
            var m = Regex.Match(s, pattern, RegexOptions.IgnoreCase);
            if (m.Success)
            {
                task.Recurrence = value;
                // For phrases like "tous les lundis", the plural weekday also sets a first due
                // date on the next such day, which a later date rule can still replace.
                var dow = Regex.Match(m.Value, @"(lundi|mardi|mercredi|jeudi|vendredi|samedi|dimanche)s", RegexOptions.IgnoreCase);
                if (dow.Success)
                    task.DueAt = NextDay(today, Array.IndexOf(Days, dow.Groups[1].Value.ToLowerInvariant()));
                s = s.Remove(m.Index, m.Length).Insert(m.Index, " ");
                break;
            }
        }

        // Heure 14h / 14h30 / 14:30 — avant la date pour "demain 14h"
        TimeSpan? time = null;
        var tm = Regex.Match(s, @"(?<=\s)(?:à\s+)?([01]?\d|2[0-3])\s*[h:]\s*([0-5]\d)?(?=\s)", RegexOptions.IgnoreCase);
        if (tm.Success)
        {
            // Minutes default to 0: "14h" gives 14:00, and "à 9h30" or "9:30" gives 9:30; hours
            // above 23 and minutes above 59 don't match.
            time = new TimeSpan(int.Parse(tm.Groups[1].Value), tm.Groups[2].Success ? int.Parse(tm.Groups[2].Value) : 0, 0);
            s = s.Remove(tm.Index, tm.Length).Insert(tm.Index, " ");
        }

        // Date
        DateTime? date = task.DueAt?.LocalDateTime.Date;
        // The first rule that both matches and resolves to a non-null date wins. "après-demain"
        // must come before "demain", because \bdemain\b would otherwise match inside it.
        var rules = new (string Pattern, Func<Match, DateTime?> Resolve)[]
        {
            (@"\baujourd'hui\b|\bce soir\b", _ => today),
            (@"\baprès-demain\b|\bapres-demain\b", _ => today.AddDays(2)),
            (@"\bdemain\b", _ => today.AddDays(1)),
            (@"\bdans\s+(\d+)\s+(jours?|semaines?|mois|heures?)\b", m =>
            {
                var n = int.Parse(m.Groups[1].Value);
                var u = m.Groups[2].Value.ToLowerInvariant();
                if (u.StartsWith("heure"))
                {
                    // Hours count from the real current moment, not from midnight, and overwrite
                    // any time parsed earlier: at 22:00, "dans 3 heures" gives tomorrow's date
                    // with a time of 01:00.
                    var when = (now ?? DateTime.Now).AddHours(n);
                    time = when.TimeOfDay;
                    return when.Date;
                }
                // Any unit that is neither days nor weeks is treated as months; for example, "dans
                // 2 semaines" adds 14 days.
                return u.StartsWith("jour") ? today.AddDays(n) : u.StartsWith("semaine") ? today.AddDays(7 * n) : today.AddMonths(n);
            }),
            (@"\b(?:lundi|mardi|mercredi|jeudi|vendredi|samedi|dimanche)\s+prochain\b|\b(?:lundi|mardi|mercredi|jeudi|vendredi|samedi|dimanche)\b", m =>
            {
                // The first word is the weekday whether or not "prochain" follows, so "lundi" and
                // "lundi prochain" both give the next Monday.
                var day = m.Value.Split(' ')[0].ToLowerInvariant();
                return NextDay(today, Array.IndexOf(Days, day));
            }),
            (@"\bla semaine prochaine\b", _ => NextDay(today, 0)),
            (@"\bfin de semaine\b", _ => NextDay(today, 4)),
            (@"\b(\d{1,2})/(\d{1,2})(?:/(\d{2,4}))?\b", m =>
            {
                var day = int.Parse(m.Groups[1].Value);
                var month = int.Parse(m.Groups[2].Value);
                var year = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : today.Year;
                // Years below 100 get 2000 added, so a two-digit year lands in the 2000s.
                if (year < 100) year += 2000;
                // Impossible dates such as 31/4 return null, so the loop moves on to the next rule
                // instead of throwing.
                if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return null;
                var d = new DateTime(year, month, day);
                // Without an explicit year, a day already past this year rolls over to next year;
                // with a year, the date is kept even if it is in the past.
                return !m.Groups[3].Success && d < today ? d.AddYears(1) : d;
            }),
            (@"\b(\d{1,2})(?:er)?\s+(janvier|février|fevrier|mars|avril|mai|juin|juillet|août|aout|septembre|octobre|novembre|décembre|decembre)\b", m =>
            {
                var day = int.Parse(m.Groups[1].Value);
                var month = MonthIndex(m.Groups[2].Value);
                if (day < 1) return null;
                // Days past the month's end are clamped, so "31 avril" gives 30 April; a date
                // already past rolls over to next year.
                var d = new DateTime(today.Year, month, Math.Min(day, DateTime.DaysInMonth(today.Year, month)));
                return d < today ? d.AddYears(1) : d;
            }),
        };
        foreach (var (pattern, resolve) in rules)
        {
            var m = Regex.Match(s, pattern, RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            var resolved = resolve(m);
            if (resolved == null) continue;
            date = resolved;
            s = s.Remove(m.Index, m.Length).Insert(m.Index, " ");
            break;
        }

        if (date != null || time != null)
        {
            var when = (date ?? today) + (time ?? TimeSpan.Zero);
            // A time with no date means its next occurrence: at 16:00, "14h" gives tomorrow at
            // 14:00, while "18h" stays today.
            if (date == null && time != null && when < (now ?? DateTime.Now)) when = when.AddDays(1);
            task.DueAt = new DateTimeOffset(when);
        }

        // Titre = ce qui reste
        task.Title = Regex.Replace(s, @"\s+", " ").Trim().TrimEnd(',', ';', '.').Trim();
        if (task.Title.Length == 0)
            task.Title = (input ?? "").Trim();
        return task;
    }
}
