using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelephoneSip.Data;

/// <summary>
/// Rappel avancé d'une tâche : date de début, date de fin facultative,
/// plage horaire et fréquence. Pure logique, sans WPF.
/// </summary>
public sealed class TodoReminder
{
    public const string Once = "once";
    public const string Daily = "daily";
    public const string Weekly = "weekly";
    public const string Monthly = "monthly";
    public const string Yearly = "yearly";
    public const string Weekdays = "weekdays";
    public const string Custom = "custom";

    public const string UnitDays = "days";
    public const string UnitWeeks = "weeks";
    public const string UnitMonths = "months";

    private static readonly JsonSerializerOptions Json = new()
    {
        // Accents conservés tels quels, comme les autres JSON de la base.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    [JsonPropertyName("debut")]
    public DateTime StartDate { get; set; } = DateTime.Today.AddDays(1);

    [JsonPropertyName("fin")]
    public DateTime? EndDate { get; set; }

    [JsonPropertyName("de")]
    public TimeSpan From { get; set; } = new(8, 0, 0);

    [JsonPropertyName("a")]
    public TimeSpan To { get; set; } = new(19, 0, 0);

    /// <summary>Toute la journée (au lieu de la plage horaire).</summary>
    [JsonPropertyName("journee")]
    public bool AllDay { get; set; }

    [JsonPropertyName("frequence")]
    public string Frequency { get; set; } = Once;

    /// <summary>Personnalisé : tous les N jours / semaines / mois.</summary>
    [JsonPropertyName("tous")]
    public int Every { get; set; } = 1;

    [JsonPropertyName("unite")]
    public string Unit { get; set; } = UnitDays;

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static TodoReminder? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<TodoReminder>(json, Json); }
        catch (JsonException) { return null; }
    }

    public TodoReminder Clone() => (TodoReminder)MemberwiseClone();

    /// <summary>Heure du coup : l'heure de début.</summary>
    private TimeSpan RingTime => From;

    /// <summary>
    /// Prochain coup du rappel STRICTEMENT après <paramref name="after"/>, jusqu'à
    /// la date de fin (incluse). Null si la série est terminée.
    /// </summary>
    public DateTime? NextOccurrence(DateTime after)
    {
        // With no end date, a one-time reminder ends on its start day and a repeating one never
        // ends.
        var end = EndDate?.Date ?? (Frequency == Once ? StartDate.Date : DateTime.MaxValue.Date);
        if (Frequency == Once)
        {
            var single = StartDate.Date + RingTime;
            // "Strictly after" means a ring exactly at the after moment does not count again.
            return single > after ? single : null;
        }
        var day = StartDate.Date;
        if (Frequency == Weekdays && (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday))
            day = NextWeekday(day);
        var guard = 0;
        // The guard caps the walk at 5000 steps. A daily series started more than about 13 years
        // earlier returns null even with no end date.
        while (day <= end && guard++ < 5000)
        {
            var candidate = day + RingTime;
            if (candidate > after) return candidate;
            day = NextDay(day);
        }
        return null;
    }

    private DateTime NextDay(DateTime day) => Frequency switch
    {
        Daily => day.AddDays(1),
        Weekly => day.AddDays(7),
        // Jours de la semaine : on saute samedi et dimanche.
        Weekdays => NextWeekday(day),
        Monthly => NthWeekdayOfMonth(new DateTime(day.Year, day.Month, 1).AddMonths(1), StartDate),
        Yearly => StartDate.AddYears(day.Year - StartDate.Year + 1),
        Custom => Unit switch
        {
            UnitWeeks => day.AddDays(7 * Math.Max(1, Every)),
            UnitMonths => day.AddMonths(Math.Max(1, Every)),
            _ => day.AddDays(Math.Max(1, Every))
        },
        _ => day.AddDays(1)
    };

    /// <summary>Lundi → vendredi (jours de la semaine : on saute samedi/dimanche).</summary>
    private static DateTime NextWeekday(DateTime day)
    {
        var d = day.AddDays(1);
        // After a Friday, Saturday and Sunday are skipped, so the next day is Monday.
        while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday)
            d = d.AddDays(1);
        return d;
    }

    /// <summary>
    /// Le Nième jour de la semaine du mois de <paramref name="firstOfMonth"/>,
    /// où N = le numéro de la semaine du mois de <paramref name="model"/>.
    /// </summary>
    private static DateTime NthWeekdayOfMonth(DateTime firstOfMonth, DateTime model)
    {
        // This gives the week of the month, from 1 to 5. For example, day 15 gives (14/7)+1 = 3,
        // the third.
        var nth = (model.Day - 1) / 7 + 1;
        var d = firstOfMonth;
        while (d.DayOfWeek != model.DayOfWeek) d = d.AddDays(1);
        d = d.AddDays(7 * (nth - 1));
        // Le Nième jour déborde sur le mois suivant : on prend le dernier du mois.
        return d.Month != firstOfMonth.Month ? d.AddDays(-7) : d;
    }

    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>"premier", "deuxième"… pour 1…4, sinon "dernier" (5).</summary>
    public static string Ordinal(int n) => n switch
    {
        1 => "premier",
        2 => "deuxième",
        3 => "troisième",
        4 => "quatrième",
        _ => "dernier"
    };

    /// <summary>Jour de la semaine, en français.</summary>
    public static string DayName(DateTime date)
        => date.ToString("dddd", French);

    /// <summary>Intitulé d'une fréquence, avec le jour ou la date de référence.</summary>
    public static string FrequencyLabel(string frequency, DateTime start, int every = 1, string unit = UnitDays) => frequency switch
    {
        Daily => "Tous les jours",
        Weekly => "Toutes les semaines le " + DayName(start),
        Monthly => "Tous les mois le " + Ordinal((start.Day - 1) / 7 + 1) + " " + DayName(start),
        Yearly => "Tous les ans le " + start.ToString("d MMMM", French),
        Weekdays => "Tous les jours de la semaine (du lundi au vendredi)",
        Custom => every <= 1
            ? (unit == UnitWeeks ? "Toutes les semaines" : unit == UnitMonths ? "Tous les mois" : "Tous les jours")
            : "Tous les " + every + " " + (unit == UnitWeeks ? "semaines" : unit == UnitMonths ? "mois" : "jours"),
        _ => "Une seule fois"
    };

    /// <summary>
    /// Texte du rappel : la date (ou la plage de dates avec la plage horaire)
    /// suivie de la fréquence.
    /// </summary>
    public string Describe()
    {
        // The hh format shows hours of the day only. It is not meant for values of 24 hours or
        // more.
        var slot = AllDay ? "toute la journée" : (TimeText(From) + "-" + TimeText(To));
        var first = Frequency == Once
            ? TodoTask.Relative(new DateTimeOffset(StartDate.Date + RingTime))
            : "Du " + StartDate.ToString("dd/MM/yyyy")
              + (EndDate is { } end ? " au " + end.ToString("dd/MM/yyyy") : "")
              + ", " + slot;
        var freq = FrequencyLabel(Frequency, StartDate, Every, Unit);
        // The frequency label is lowercased so it reads as a continuation after the separator.
        return first + " · " + char.ToLowerInvariant(freq[0]) + freq[1..];
    }

    private static string TimeText(TimeSpan time) => time.ToString("hh\\:mm", System.Globalization.CultureInfo.InvariantCulture);
}
