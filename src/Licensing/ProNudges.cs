using System.Text.Json;

namespace TelephoneSip.Licensing;

/// <summary>Suit l'état des avis Pro non intrusifs : au plus un avis par jour, et un avis
/// reporté ne revient qu'à la fin de son report.</summary>
public sealed class ProNudges
{
    public const string AfterHours = "hors_horaires";
    public const string MonthlySummary = "bilan_mensuel";

    private readonly string _path;
    private State _state;

    public ProNudges(string path)
    {
        _path = path;
        _state = Load(path);
    }

    /// <summary>Vrai si l'avis peut s'afficher maintenant (jamais deux le même jour, et snooze
    /// respecté).</summary>
    public bool CanShow(string key)
    {
        // Compares calendar dates, so a nudge shown at 23:59 blocks any other only until midnight,
        // not for 24 hours.
        if (_state.LastShown is { } last && last.Date == DateTime.Today) return false;
        // A key never snoozed may show; a snooze ends at its stored time, e.g. snoozed on day 1 at
        // 10:00, shown again from day 31 at 10:00.
        return !_state.SnoozedUntil.TryGetValue(key, out var until) || until <= DateTime.Now;
    }

    /// <summary>Marque l'avis comme affiché aujourd'hui ; <paramref name="month"/> (période) note
    /// que le bilan de ce mois-là a été présenté.</summary>
    public void MarkShown(string key, string? month = null)
    {
        _state.LastShown = DateTime.Now;
        if (month != null) _state.SummaryMonth = month;
        Save();
    }

    /// <summary>« Plus tard » : pas d'avis de ce type pendant 30 jours.</summary>
    public void Snooze(string key)
    {
        _state.SnoozedUntil[key] = DateTime.Now.AddDays(30);
        Save();
    }

    public string? SummaryMonth => _state.SummaryMonth;

    private void Save()
    {
        try
        {
            // A failed write is ignored; the in-memory state still applies until the app restarts.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_state));
        }
        catch (Exception) { }
    }

    private static State Load(string path)
    {
        try
        {
            // A missing, unreadable or "null" file gives empty state: no nudge shown yet, nothing
            // snoozed.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State();
        }
        catch (Exception) { }
        return new State();
    }

    private sealed class State
    {
        public DateTime? LastShown { get; set; }
        public string? SummaryMonth { get; set; }
        public Dictionary<string, DateTime> SnoozedUntil { get; set; } = new();
    }
}
