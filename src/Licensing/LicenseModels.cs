namespace TelephoneSip.Licensing;

public sealed class LicenseResponse
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public string? Token { get; init; }
    public string? ErrorCode { get; init; }

    // Device limit fields (context.md §3.28), null when the backend does not report them.
    public bool Reached { get; init; }
    public string? Session { get; init; }
    public int Limit { get; init; }
    public int Used { get; init; }
    public List<LicenseDevice> Devices { get; init; } = [];

    // Beta announcement verification (beta_announcement.md §5):
    // the validation code, the team flag and the beta flag.
    public bool Allowed { get; init; }
    public string? Code { get; init; }
    public bool Team { get; init; }
    public bool Beta { get; init; }

    /// <summary>Identifiers the message is shared with.</summary>
    public List<string> SharedWith { get; init; } = [];
}

public sealed class LicenseDevice
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public DateTimeOffset? LastSeen { get; init; }
    public string? AppVersion { get; init; }

    /// <summary>
    /// Empty when LastSeen is null; the date is shown in the machine's local time.
    /// </summary>
    public string LastSeenText => LastSeen is { } date
        ? "Dernière utilisation le " + date.LocalDateTime.ToString("dd/MM/yyyy")
            + (string.IsNullOrEmpty(AppVersion) ? "" : " · AlloDesk " + AppVersion)
        : "";
}
