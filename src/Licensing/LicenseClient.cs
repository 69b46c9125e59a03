/*
 * Wraps each licensing operation as a JSON POST to one endpoint and turns every reply into a
 * LicenseResponse. The operation name goes in the action query parameter. Each public method
 * builds an anonymous body, usually with the device id from DeviceId and sometimes its name and
 * the app version, and passes it to PostAsync. PostAsync applies a per-request timeout, parses the
 * reply, and fills missing or mistyped fields with defaults. HTTP failures, timeouts and
 * unparseable replies come back as a response marked Reached false with error code "offline"
 * rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelephoneSip.Licensing;

/// <summary>
/// Sends activation messages to the licence server. Communications go over HTTPS only.
/// </summary>
public sealed class LicenseClient
{
    public const string DefaultApiUrl = "https://license-server.example/licence/api.php";

    private readonly HttpClient _http;
    private readonly string _appVersion;
    /// <summary>
    /// Set only in the constructor; PostAsync appends "?action=" and the operation name to it.
    /// </summary>
    private readonly string _apiUrl;

    public LicenseClient(string appVersion)
    {
        _appVersion = appVersion;
        // This client-wide 15 s limit stacks with the token timeout in PostAsync, so a per-call
        // timeout shorter than 15 s (2 s for call locks) takes effect, while a longer one would
        // still be cut at 15 s.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The version string becomes part of the User-Agent product token, so it has to parse as
        // one.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("AlloDesk-Licence/" + appVersion);
        _apiUrl = DefaultApiUrl;
    }

    /// <summary>
    /// Activation sends the key with the device id and display name; validation below omits the
    /// name, and deactivation also omits the app version.
    /// </summary>
    public Task<LicenseResponse> ActivateAsync(string key) =>
        PostAsync("activate", new { key = key, device = DeviceId.Value, name = DeviceId.Name, app_version = _appVersion });

    public Task<LicenseResponse> ValidateAsync(string key) =>
        PostAsync("validate", new { key = key, device = DeviceId.Value, app_version = _appVersion });

    public Task<LicenseResponse> DeactivateAsync(string key) =>
        PostAsync("deactivate", new { key = key, device = DeviceId.Value });

    /// <summary>
    /// A trial is tied only to the device, so no key is sent.
    /// </summary>
    public Task<LicenseResponse> StartTrialAsync() =>
        PostAsync("trial", new { device = DeviceId.Value, name = DeviceId.Name, app_version = _appVersion });

    /// <summary>Team account: emailed code, then verify — the verification is bound to this device.</summary>
    public Task<LicenseResponse> LoginStartAsync(string email) => PostAsync("login_start", new { email });

    public Task<LicenseResponse> LoginVerifyAsync(string email, string code) =>
        PostAsync("login_verify", new { email, code, device = DeviceId.Value, name = DeviceId.Name, app_version = _appVersion });

    /// <summary>
    /// The release argument is a long, like LicenseDevice.Id; session is sent back as given,
    /// alongside this device's identity.
    /// </summary>
    public Task<LicenseResponse> ReleaseAsync(string session, long release) =>
        PostAsync("release", new { session, release, device = DeviceId.Value, name = DeviceId.Name, app_version = _appVersion });

    /// <summary>Public testing programme signup (email only, no device binding).</summary>
    public Task<LicenseResponse> BetaNotifyAsync(string email) => PostAsync("beta_notify", new { email, source = "app" });

    /// <summary>The testing-programme status flag, queried anonymously.
    /// null = the server did not answer.</summary>
    public async Task<bool?> BetaStatusAsync()
    {
        // Sends an empty JSON object with a shorter 10 s timeout.
        var r = await PostAsync("beta_status", new { }, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        // Beta reads false when the server answers without a true "beta" field, so only an
        // unreached server gives null.
        return r.Reached ? r.Beta : (bool?)null;
    }

    public Task<LicenseResponse> MigrationAsync(string source) =>
        PostAsync("migration", new { device = DeviceId.Value, source });

    /// <summary>Hold this device's concurrent-call slot. Op is "start" or "end".</summary>
    public Task<LicenseResponse> CallLockAsync(string key, string op) =>
        PostAsync("call", new { key = key, device = DeviceId.Value, op = op }, TimeSpan.FromSeconds(2));

    /// <summary>Server-side quota: one check per call / post-call transfer.
    /// No key needed. An unreachable server yields a response with Reached = false.</summary>
    public Task<LicenseResponse> QuotaAsync(string kind, string op) =>
        PostAsync("quota", new { device = DeviceId.Value, kind = kind, op = op }, TimeSpan.FromSeconds(3));

    /// <summary>
    /// Every public call funnels through here; the body is serialized as-is, so its property names
    /// become the JSON keys the server sees.
    /// </summary>
    private async Task<LicenseResponse> PostAsync(string action, object body, TimeSpan? timeout = null)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // When the token fires, the request ends with TaskCanceledException, which the filter
            // below turns into the offline response.
            using var cts = new System.Threading.CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(15));
            using var response = await _http.PostAsync(_apiUrl + "?action=" + action, content, cts.Token).ConfigureAwait(false);
            // The HTTP status is not checked: an error status with a JSON body is parsed like any
            // reply, and a non-JSON body ends in the JsonException branch.
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Only a literal JSON true counts; "true" as a string or 1 reads as false.
            bool ok = root.TryGetProperty("ok", out var okNode) && okNode.ValueKind == JsonValueKind.True;

            var devices = new List<LicenseDevice>();
            if (root.TryGetProperty("devices", out var devArr) && devArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var d in devArr.EnumerateArray())
                {
                    // Absent fields default to 0 or ""; LastSeen is null when absent or not a
                    // parseable date, and AppVersion is null unless it is a JSON string.
                    devices.Add(new LicenseDevice
                    {
                        Id = d.TryGetProperty("id", out var id) ? id.GetInt64() : 0,
                        Name = d.TryGetProperty("name", out var nm) ? (nm.GetString() ?? "") : "",
                        LastSeen = d.TryGetProperty("last_seen", out var ls) && DateTimeOffset.TryParse(ls.GetString(), out var lsv) ? lsv : null,
                        AppVersion = d.TryGetProperty("app_version", out var av) && av.ValueKind == JsonValueKind.String ? av.GetString() : null,
                    });
                }
            }

            // Reached is true whenever a JSON reply was parsed, even if Ok is false, which lets
            // callers tell a refusal from an unreachable server. Limit and Used are 0 unless
            // numeric. SharedWith keeps only string entries, so ["a@x", 3, null] yields ["a@x"].
            return new LicenseResponse
            {
                Ok = ok,
                Reached = true,
                Token = root.TryGetProperty("token", out var tok) ? tok.GetString() : null,
                ErrorCode = root.TryGetProperty("error", out var err) ? err.GetString() : null,
                Message = root.TryGetProperty("message", out var msg) ? (msg.GetString() ?? "") : "",
                Session = root.TryGetProperty("session", out var ses) ? ses.GetString() : null,
                Code = root.TryGetProperty("code", out var cod) ? cod.GetString() : null,
                Limit = root.TryGetProperty("limit", out var lim) && lim.ValueKind == JsonValueKind.Number ? lim.GetInt32() : 0,
                Devices = devices,
                SharedWith = root.TryGetProperty("shared_with", out var sw) && sw.ValueKind == JsonValueKind.Array
                    ? sw.EnumerateArray().Where(n => n.ValueKind == JsonValueKind.String).Select(n => n.GetString() ?? "").ToList()
                    : new List<string>(),
                Team = root.TryGetProperty("team", out var tm) && tm.ValueKind == JsonValueKind.True,
                Beta = root.TryGetProperty("beta", out var bt) && bt.ValueKind == JsonValueKind.True,
                Used = root.TryGetProperty("used", out var us) && us.ValueKind == JsonValueKind.Number ? us.GetInt32() : 0,
                Allowed = root.TryGetProperty("allowed", out var al) && al.ValueKind == JsonValueKind.True,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The message is user-facing French text; the fields set here are the only ones this
            // branch assigns.
            return new LicenseResponse
            {
                Ok = false,
                Reached = false,
                ErrorCode = "offline",
                Message = "Le serveur de licence n'est pas joignable. Vérifiez votre connexion Internet et réessayez.",
            };
        }
    }
}

public sealed record LicenseResult(bool Ok, string Message);

/// <summary>
/// Result of an activation attempt. When DeviceLimitReached, Session is set and Devices
/// lists the devices the caller can offer to release.
/// </summary>
public sealed class ActivationOutcome
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public string? Session { get; init; }
    public int Limit { get; init; }
    public List<LicenseDevice> Devices { get; init; } = new();
    /// <summary>Team account: all devices are shared by the licence's members.</summary>
    public bool Team { get; init; }
    public List<string> SharedWith { get; init; } = new();

    /// <summary>
    /// Derived solely from Session being non-null, whatever Ok says, so any outcome carrying a
    /// session counts as hitting the device limit.
    /// </summary>
    public bool DeviceLimitReached => Session != null;
}
