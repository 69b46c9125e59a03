using System.Globalization;

namespace TelephoneSip.Configuration;

/// <summary>
/// Horaires d'ouverture d'une ligne : jours ouvrés, heures, pause, et ce qui se passe hors horaires.
/// </summary>
public sealed class AvailabilitySchedule
{
    private static readonly string[] TimeFormats = [@"h\:mm", @"hh\:mm"];

    public bool Enabled { get; set; }

    /// <summary>Sept jours, lundi en premier.</summary>
    public bool[] Days { get; set; } = [true, true, true, true, true, false, false];

    public TimeSpan Start { get; set; } = new(9, 0, 0);
    public TimeSpan End { get; set; } = new(18, 0, 0);
    public TimeSpan? BreakStart { get; set; }
    public TimeSpan? BreakEnd { get; set; }

    /// <summary>Hors horaires : « dnd », « forward » ou « closed ».</summary>
    public string Action { get; set; } = "dnd";

    /// <summary>Vrai pendant les heures d'ouverture d'un jour ouvré, hors pause ; toujours vrai sans horaires.</summary>
    public bool IsAvailableAt(DateTime when)
    {
        if (!Enabled) return true;
        // DayOfWeek starts on Sunday; Monday is index 0 here.
        if (!Days[((int)when.DayOfWeek + 6) % 7]) return false;
        var time = when.TimeOfDay;
        if (time < Start || time >= End) return false;
        return !(BreakStart is { } pause && BreakEnd is { } resume && time >= pause && time < resume);
    }

    public static AvailabilitySchedule FromSettings(AppSettings s) =>
        Build(s.ScheduleEnabled, s.ScheduleDays, s.ScheduleStart, s.ScheduleEnd, s.ScheduleBreakStart, s.ScheduleBreakEnd, s.ScheduleAction);

    public static AvailabilitySchedule FromLine(SipLine l) =>
        Build(l.ScheduleEnabled, l.ScheduleDays, l.ScheduleStart, l.ScheduleEnd, l.ScheduleBreakStart, l.ScheduleBreakEnd, l.ScheduleAction);

    private static AvailabilitySchedule Build(bool enabled, string? days, string? start, string? end,
        string? breakStart, string? breakEnd, string? action)
    {
        var schedule = new AvailabilitySchedule { Enabled = enabled, Action = action ?? "dnd" };
        // One character per day, '1' for open; a missing string keeps the default days.
        if (days != null)
            for (var d = 0; d < 7; d++) schedule.Days[d] = d < days.Length && days[d] == '1';
        schedule.Start = ParseTime(start) ?? schedule.Start;
        schedule.End = ParseTime(end) ?? schedule.End;
        schedule.BreakStart = ParseTime(breakStart);
        schedule.BreakEnd = ParseTime(breakEnd);
        return schedule;
    }

    /// <summary>Heure saisie (« 9:00 », « 09:30 », « 9h30 », « 14h ») ; null si elle n'est pas valide.</summary>
    public static TimeSpan? ParseTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim().Replace('h', ':').Replace('H', ':');
        if (s.EndsWith(':')) s += "00";
        return TimeSpan.TryParseExact(s, TimeFormats, CultureInfo.InvariantCulture, out var time) ? time : null;
    }

    /// <summary>L'heure en « HH:mm ».</summary>
    public static string Format(TimeSpan time) => time.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
}
