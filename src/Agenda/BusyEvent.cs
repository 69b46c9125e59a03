namespace TelephoneSip.Agenda;

/// <summary>Une réunion de l'agenda pendant laquelle l'usager est occupé.</summary>
public sealed class BusyEvent
{
    public BusyEvent(string id, string title, DateTimeOffset start, DateTimeOffset end)
    {
        Id = id;
        Title = title;
        Start = start;
        End = end;
    }

    /// <summary>Identifiant stable, préfixé par la source (« google: », « microsoft: »).</summary>
    public string Id { get; }
    public string Title { get; }
    public DateTimeOffset Start { get; }
    public DateTimeOffset End { get; }
}
