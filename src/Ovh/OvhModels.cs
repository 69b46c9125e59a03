using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace TelephoneSip.Ovh;

/// <summary>AlloDesk's own sound service refused or failed — message shown in the settings window.</summary>
public sealed class OvhException(string message) : Exception(message)
{
    /// <summary>
    /// Set only for an HTTP 401 answer; a network failure never sets it.
    /// </summary>
    public bool Unauthorized { get; init; }
    /// <summary>A network problem or a 5xx answer: retried before surfacing.</summary>
    public bool Transient { get; init; }
}

/// <summary>
/// A vacation closure over a `YYYYMMDD-YYYYMMDD` range, as sent to the OVH backend (alloDesk_ovh.md §2.7).
/// During the closure the line switches to the pre-recorded greeting (`conge-YYYYMMDD-YYYYMMDD` key).
/// </summary>
public sealed class OvhClosure
{
    /// <summary>
    /// Day and month names in Summary and DefaultText come out in French whatever the machine's
    /// culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo French = new("fr-FR");

    /// <summary>First day of the closure (its date part counts).</summary>
    public DateTime Start { get; set; }

    /// <summary>Last day of the closure (its date part counts).</summary>
    public DateTime End { get; set; }

    /// <summary>Announcement text read during the closure; a default text derived from <see cref="End"/> when empty.</summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// Shallow copy; every field is a value type or an immutable string, so the copy shares nothing
    /// that can change.
    /// </summary>
    public OvhClosure Clone() => (OvhClosure)MemberwiseClone();

    /// <summary>True once the closure's last day is behind today: it stops counting, the line is back on its normal greeting.</summary>
    public bool IsOver(DateTime today) => End.Date < today.Date;

    /// <summary>The OVH sound key for this closure's greeting: `conge-YYYYMMDD-YYYYMMDD`.</summary>
    public string Kind => "conge-" + Start.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)
        + "-" + End.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A one-line, French description for the closure list.</summary>
    public string Summary => (Start.Date == End.Date
            ? $"Le {Start.ToString("dddd d MMMM yyyy", French)}"
            : $"Du {Start.ToString("d MMMM", French)} au {End.ToString("d MMMM yyyy", French)}")
        + (string.IsNullOrWhiteSpace(Text) ? "" : " · message personnalisé");

    /// <summary>The default greeting: the company name, then the return date; the message/announcement preference decides the last sentence.</summary>
    public static string DefaultText(DateTime end, string name, bool announcementOnly)
    {
        // A blank or whitespace-only name gives the plain "Bonjour. " opening instead of naming
        // the company.
        var greeting = string.IsNullOrWhiteSpace(name) ? "Bonjour. " : $"Bonjour, vous êtes bien chez {name.Trim()}. ";
        // The return day is the day after End: a closure ending on a Friday announces the return
        // for Saturday.
        var back = end.Date.AddDays(1).ToString("dddd d MMMM", French);
        return $"{greeting}Nos bureaux sont exceptionnellement fermés. Nous serons de retour le {back}. "
            + (announcementOnly ? "Merci de nous rappeler à notre retour." : "Laissez-nous un message après le signal sonore, nous vous rappellerons à notre retour.");
    }
}

/// <summary>The forwarding state AlloDesk read from, or wrote to, one line.</summary>
public sealed class OvhLineMode
{
    /// <summary>serviceName of the line.</summary>
    public string Service { get; init; } = "";
    /// <summary>Mode AlloDesk asked for.</summary>
    public string Mode { get; init; } = "disponible";
    /// <summary>Mode actually read on OVH: disponible, indispo, injoignable, messagerie.</summary>
    public string Effective { get; init; } = "disponible";
    public string? ForwardNumber { get; init; }
    public int Devices { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Client for the AlloDesk-run sound and mode service the app talks to (alloDesk_ovh.md §2.2.2):
/// enrollment, line registration, mode changes, settings and status reads, each posted as JSON.
/// </summary>
public sealed class OvhModesClient
{
    /// <summary>
    /// One client and one gate for the whole process, shared by every instance, so all posts go out
    /// one at a time.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>The service's fixed URL.</summary>
    public static string Url => "https://voice-service.example/ovh/modes.php";

    /// <summary>
    /// Added to every payload by PostAsync, including enrollment.
    /// </summary>
    private readonly string _device;
    private string? _token;
    public OvhModesClient(string device, string token)
    {
        _device = device;
        _token = token;
    }

    /// <summary>
    /// False until a token is supplied or EnrollAsync stores one.
    /// </summary>
    public bool IsEnrolled => !string.IsNullOrEmpty(_token);

    /// <summary>Attaches this workstation to the AlloDesk service for this licence.</summary>
    public async Task<string> EnrollAsync(string consumerKey, string deviceName, string version, CancellationToken token = default)
    {
        var r = await PostAsync(new JsonObject
        {
            ["action"] = "enroll",
            ["consumerKey"] = consumerKey,
            ["device_name"] = deviceName,
            ["app_version"] = version,
        }, token).ConfigureAwait(false);
        // The returned token is kept for every later post; an answer without "jeton" leaves the
        // stored token unchanged and throws.
        return _token = r["jeton"]?.GetValue<string>()
            ?? throw new OvhException("Le service AlloDesk n'a pas rattaché ce poste.");
    }

    /// <summary>Registers the lines with the service and reads back their state.</summary>
    public async Task<List<OvhLineMode>> SetLinesAsync(IEnumerable<OvhLine> lines, CancellationToken token = default)
    {
        var array = new JsonArray();
        foreach (var line in lines)
            array.Add(new JsonObject { ["billingAccount"] = line.BillingAccount, ["serviceName"] = line.ServiceName });
        // Lines the answer omits or sends as null are dropped, so the list can be shorter than the
        // lines sent.
        return ReadLines(await PostAsync(new JsonObject { ["action"] = "lines", ["lines"] = array }, token).ConfigureAwait(false));
    }

    /// <summary>Points the line at this workstation, or at none when the agent closed by schedule.</summary>
    public async Task<OvhLineMode> OnlineAsync(string service, bool closedBySchedule, CancellationToken token = default)
    {
        var r = await PostAsync(new JsonObject
        {
            ["action"] = "online",
            ["service"] = service,
            ["mode"] = closedBySchedule ? "ferme" : "disponible",
        }, token).ConfigureAwait(false);
        // Assumes the answer always carries "ligne"; without it the method returns null despite
        // the non-null type.
        return ReadLine(r["ligne"])!;
    }

    /// <summary>Releases this workstation's association: the line goes back to no workstation, so nobody answers from it.</summary>
    public Task OfflineAsync(string? service, CancellationToken token = default)
    {
        var payload = new JsonObject { ["action"] = "offline" };
        // A null service leaves the key out of the payload.
        if (service is not null) payload["service"] = service;
        return PostAsync(payload, token);
    }

    /// <summary>Closes shutdown: the line goes back to no workstation and this workstation releases its access to it.</summary>
    public Task ForgetAsync(CancellationToken token = default) => PostAsync(new JsonObject
    {
        ["action"] = "forget",
    }, token);

    /// <summary>Sends the heartbeat and reads back every line.</summary>
    public async Task<List<OvhLineMode>> HeartbeatAsync(CancellationToken token = default)
        => ReadLines(await PostAsync(new JsonObject { ["action"] = "heartbeat" }, token).ConfigureAwait(false));

    /// <summary>
    /// Points the line at AlloDesk with an explicit mode. The renvoi number, when given, is the one used from then on.
    /// </summary>
    public async Task<OvhLineMode?> SetModeAsync(string service, string mode, string? forwardNumber, CancellationToken token = default)
    {
        var payload = new JsonObject { ["action"] = "mode", ["service"] = service, ["mode"] = mode };
        // A null number leaves "renvoi" out, so the service keeps its current number; an empty
        // string is sent as given.
        if (forwardNumber is not null) payload["renvoi"] = forwardNumber;
        var r = await PostAsync(payload, token).ConfigureAwait(false);
        return ReadLine(r["ligne"]);
    }

    /// <summary>
    /// Stores the line's sounds, closures and closed-hours behaviour on the service.
    /// </summary>
    public async Task<OvhLineMode?> SetSettingsAsync(string service, bool announcementOnly, int noReplyDelay,
        long? unavailable, long? closedVoicemail, long? closedAnnouncement,
        string? welcomeMode = null, long? welcome = null, string? holdMode = null, long? hold = null,
        IEnumerable<(string From, string To, long Sound)>? closures = null, bool keepOvhClosed = false, bool keepOvhGreeting = false, bool voicemail = true,
        long? vacation = null, CancellationToken token = default)
    {
        var array = new JsonArray();
        // From and To must be at least eight characters, read as yyyyMMdd; "20240105" becomes
        // "2024-01-05". Shorter strings throw.
        foreach (var (from, to, sound) in closures ?? [])
            array.Add(new JsonObject
            {
                ["debut"] = from[..4] + "-" + from.Substring(4, 2) + "-" + from.Substring(6, 2),
                ["fin"] = to[..4] + "-" + to.Substring(4, 2) + "-" + to.Substring(6, 2),
                ["son"] = sound,
            });
        var sounds = new JsonObject();
        // A null, zero or negative id leaves that sound out of "sons".
        if (unavailable is > 0) sounds["indispo"] = unavailable.Value;
        if (closedVoicemail is > 0) sounds["messagerie"] = closedVoicemail.Value;
        if (closedAnnouncement is > 0) sounds["ferme"] = closedAnnouncement.Value;
        if (welcome is > 0) sounds["accueil"] = welcome.Value;
        if (hold is > 0) sounds["attente"] = hold.Value;
        if (vacation is > 0) sounds["conge"] = vacation.Value;
        var r = await PostAsync(new JsonObject
        {
            ["action"] = "settings",
            ["service"] = service,
            ["ferme"] = announcementOnly ? "annonce" : "messagerie",
            ["delai"] = noReplyDelay,
            ["sons"] = sounds,
            ["accueil"] = welcomeMode,
            ["attente"] = holdMode,
            ["ferme_garder"] = keepOvhClosed,
            ["indispo_garder"] = keepOvhGreeting,
            ["repondeur"] = voicemail,
            ["fermetures"] = array,
        }, token).ConfigureAwait(false);
        return ReadLine(r["ligne"]);
    }

    /// <summary>Reads the line back from OVH without changing it: the background poll that catches changes made outside AlloDesk.</summary>
    public async Task<OvhLineMode?> CheckAsync(string service, CancellationToken token = default)
    {
        var r = await PostAsync(new JsonObject { ["action"] = "status", ["service"] = service }, token).ConfigureAwait(false);
        return ReadLine(r["ligne"]);
    }

    /// <summary>
    /// The line's forwarding as OVH holds it, against AlloDesk's rule: empty when it matches, one entry per divergence otherwise.
    /// </summary>
    public async Task<List<string>> CheckEcartsAsync(string service, CancellationToken token = default)
    {
        var r = await PostAsync(new JsonObject { ["action"] = "status", ["service"] = service }, token).ConfigureAwait(false);
        var e = new List<string>();
        // Null or non-string entries are skipped; a missing "ecarts" gives an empty list, read as
        // a match.
        if (r["ecarts"] is JsonArray a) foreach (var x in a) { var s = x?.GetValue<string>(); if (s is not null) e.Add(s); }
        return e;
    }

    private static List<OvhLineMode> ReadLines(JsonNode? r)
    {
        var list = new List<OvhLineMode>();
        if (r?["lignes"] is JsonArray array)
            foreach (var item in array)
            {
                var line = ReadLine(item);
                if (line is not null) list.Add(line);
            }
        return list;
    }

    /// <summary>
    /// Missing fields fall back to empty service, "disponible" modes, no number and zero devices.
    /// </summary>
    private static OvhLineMode? ReadLine(JsonNode? n)
    {
        if (n is null) return null;
        return new OvhLineMode
        {
            Service = n["service"]?.GetValue<string>() ?? "",
            Mode = n["mode"]?.GetValue<string>() ?? "disponible",
            Effective = n["effectif"]?.GetValue<string>() ?? "disponible",
            ForwardNumber = n["renvoi"]?.GetValue<string>(),
            Devices = n["postes"]?.GetValue<int>() ?? 0,
            Error = n["erreur"]?.GetValue<string>(),
        };
    }

    private async Task<JsonNode> PostAsync(JsonObject payload, CancellationToken token)
    {
        // These keys are written into the caller's object, so the same payload object comes back
        // with them on a retry.
        payload["device"] = _device;
        if (_token is not null) payload["jeton"] = _token;
        // Every post except enrollment is safely repeatable (alloDesk_ovh.md §2.5).
        bool retry = payload["action"]?.GetValue<string>() is not "enroll";
        // Up to three retries, after 3, 8 then 20 seconds: four attempts in all, about 31 seconds
        // of waiting on top of the timeouts.
        int[] waits = [3, 8, 20];
        // The gate is held through the retry waits, so other posts queue behind a failing one.
        await Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Transient failures are retried after growing waits.
            int attempt = 0;
            while (true)
            {
                try { return await PostOnceAsync(payload, token).ConfigureAwait(false); }
                catch (OvhException ex) when (retry && ex.Transient && attempt < waits.Length)
                {
                    await Task.Delay(TimeSpan.FromSeconds(waits[attempt]), token).ConfigureAwait(false);
                }
                attempt++;
            }
        }
        finally { Gate.Release(); }
    }

    private async Task<JsonNode> PostOnceAsync(JsonObject payload, CancellationToken token)
    {
        using var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try { response = await Http.PostAsync(Url, content, token).ConfigureAwait(false); }
        catch (HttpRequestException ex) { throw new OvhException("Le service AlloDesk des lignes OVH est injoignable : " + ex.Message) { Transient = true }; }
        catch (TaskCanceledException ex) when (!token.IsCancellationRequested)
        { throw new OvhException("Le service AlloDesk des lignes OVH ne répond pas : " + ex.Message) { Transient = true }; }

        string raw = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        JsonNode? parsed;
        try { parsed = JsonNode.Parse(raw); }
        catch (System.Text.Json.JsonException) { parsed = null; }

        // Any body without "ok": true fails, even with a 2xx status; a 4xx refusal is never
        // retried.
        if (parsed is null || parsed["ok"]?.GetValue<bool>() != true)
        {
            // Either a well-formed refusal (message present) or an unexpected body: both are failures to surface.
            string message = parsed?["message"]?.GetValue<string>()
                ?? $"Réponse inattendue du service AlloDesk ({(int)response.StatusCode}).";
            throw new OvhException(message)
            {
                Unauthorized = response.StatusCode == System.Net.HttpStatusCode.Unauthorized,
                Transient = (int)response.StatusCode >= 500,
            };
        }
        return parsed;
    }

}

/// <summary>One sound the backend stores for one site.</summary>
public sealed class OvhSoundRecord
{
    /// <summary>`accueil` or `attente`.</summary>
    public string Kind { get; set; } = "";
    public long SoundId { get; set; }
    /// <summary>Internal source key (announcement-fr, default, file-N) of the message that was converted.</summary>
    public string SourceKey { get; set; } = "";
    /// <summary>Lower-case hex SHA-256 of the file delivered to OVH; the integrity check.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>Size in bytes of the converted file.</summary>
    public long Size { get; set; }

    public OvhSoundRecord Clone() => (OvhSoundRecord)MemberwiseClone();
}
