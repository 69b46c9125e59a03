/*
 * Wraps calls to the OVHcloud REST API by posting each one as a JSON payload to a relay, which
 * performs the call and answers with an envelope holding the API status and body. Apart from the
 * credential request and the direct transfers to signed links, every call goes through CallAsync,
 * which builds the payload with the consumer key and the optional device fields, and then
 * PostAsync, which sends it with one shared HttpClient and turns relay failures into OvhException.
 * GetJsonAsync and GetStringsAsync sit on top of CallAsync for reads that must succeed. Upload
 * flows first obtain a signed PUT URL, send the bytes straight to it, then poll until the service
 * reports the file before applying it or cleaning up. RequestCredentialAsync is the static first
 * step that yields the consumer key the constructor needs.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelephoneSip.Ovh;

/// <summary>
/// Talks to the OVHcloud API through a relay: every call is posted to the
/// relay together with the consumer key, and the OVHcloud validation link
/// it returns is opened locally.
/// </summary>
public sealed class OvhClient
{
    /// <summary>URL of the relay.</summary>
    public static string RelayUrl => "https://relay.example/ovh/relais.php";

    /// <summary>
    /// One client shared by every instance, used for the relay and for direct transfers to signed
    /// links alike; the 30 second timeout covers each whole send, and a timeout surfaces as a
    /// cancellation exception, not an OvhException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Device id and token sent with every relay call when both are set.</summary>
    public static string? Device { get; set; }
    /// <summary>
    /// Both properties are static, so setting them affects every OvhClient at once.
    /// </summary>
    public static string? Token { get; set; }

    /// <summary>
    /// Included in every payload built by CallAsync.
    /// </summary>
    private readonly string _consumerKey;

    public OvhClient(string consumerKey) => _consumerKey = consumerKey;

    private static async Task<JsonNode> PostAsync(JsonObject payload, CancellationToken token)
    {
        // The payload is serialized once and sent as UTF-8 JSON.
        using var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        using var request = new HttpRequestMessage(HttpMethod.Post, RelayUrl) { Content = content };
        request.Headers.UserAgent.ParseAdd("AlloDesk/" + (typeof(OvhClient).Assembly.GetName().Version?.ToString(3) ?? "1.7"));
        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException is translated; cancellation and timeouts propagate
            // unchanged to the caller.
            response = await Http.SendAsync(request, token).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new OvhException("Le service de connexion OVHcloud d'AlloDesk est injoignable : " + ex.Message);
        }
        // The body is read before the status is checked so that an error response can still supply
        // its message.
        var raw = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        JsonNode? node;
        // Both an unparsable body and a JSON literal null end up as null and are reported with the
        // HTTP status code.
        try { node = JsonNode.Parse(raw); }
        catch (System.Text.Json.JsonException) { node = null; }
        if (node is null)
            throw new OvhException($"Réponse illisible du service de connexion OVHcloud ({(int)response.StatusCode}).");
        // The relay's own message is preferred over the generic text; Unauthorized is set only
        // when the error field is enroll_required, and Transient is set for 429 and any 5xx, so
        // 503 is transient while 404 is not.
        if (!response.IsSuccessStatusCode)
        {
            var err = (string?)node["error"];
            throw new OvhException((string?)node["message"]
                                   ?? $"Erreur du service OVHcloud ({(int)response.StatusCode}).")
            {
                Unauthorized = err == "enroll_required",
                // only rate limits and server errors are worth a retry
                Transient = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                            || (int)response.StatusCode >= 500,
            };
        }
        // The whole relay envelope is returned; CallAsync extracts the status and body from it.
        return node;
    }

    /// <summary>Step 1: returns the url the user visits and the consumer key.</summary>
    public static async Task<(string ValidationUrl, string ConsumerKey)> RequestCredentialAsync(
        CancellationToken token = default)
    {
        // Static because no consumer key exists yet; the payload carries only the action, so the
        // device fields are not sent here.
        var node = await PostAsync(new JsonObject { ["action"] = "credential" }, token)
                        .ConfigureAwait(false);
        var url = (string?)node["validationUrl"];
        var key = (string?)node["consumerKey"];
        // Both fields are required; if either is missing or empty, the relay's message is raised,
        // or a fixed text without one.
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key))
            throw new OvhException((string?)node["message"] ?? "Connexion à OVHcloud impossible.");
        return (url, key);
    }

    /// <summary>True once the user confirmed the OVHcloud validation page.</summary>
    public async Task<bool> IsValidatedAsync(CancellationToken token = default)
        => (await CallAsync("GET", "/telephony", null, token).ConfigureAwait(false)).Status == 200;

    /// <summary>Lines of every billing account.</summary>
    public async Task<List<OvhLine>> GetLinesAsync(CancellationToken token = default)
    {
        // Lists the billing accounts, then fetches each account's line names concurrently and
        // pairs each line with its account. Any failed request faults Task.WhenAll, so the whole
        // method throws. Example: two accounts with three lines and one line cost 1 + 2 listing
        // calls, then 4 pairs times 2 detail calls, giving 8 more.
        var accounts = await GetStringsAsync("/telephony", token).ConfigureAwait(false);
        var pairs = await Task.WhenAll(accounts.Select(async account =>
            (await GetStringsAsync($"/telephony/{Uri.EscapeDataString(account)}/line", token)
                        .ConfigureAwait(false))
            .Select(service => (account, service)).ToList())).ConfigureAwait(false);
        var lines = await Task.WhenAll(pairs.SelectMany(x => x).Select(async pair =>
        {
            // Account and service names are escaped because they become path segments.
            var path = $"/telephony/{Uri.EscapeDataString(pair.account)}/line/{Uri.EscapeDataString(pair.service)}";
            // description and rights come from the line, the domain from its
            // options; both requests run together
            var desc = GetJsonAsync(path, token);
            // Both requests are started before either is awaited, so they run side by side.
            var opts = GetJsonAsync(path + "/options", token);
            var info = await desc.ConfigureAwait(false);
            var options = await opts.ConfigureAwait(false);
            // Missing fields fall back to an empty description, no password change, 2 simultaneous
            // lines and a fixed SIP domain; an empty domain also gets the fallback.
            var domain = (string?)options?["domain"];
            return new OvhLine
            {
                BillingAccount = pair.account,
                ServiceName = pair.service,
                Description = (string?)info?["description"] ?? "",
                CanChangePassword = (bool?)info?["canChangePassword"] ?? false,
                SimultaneousLines = (int)((long?)info?["simultaneousLines"] ?? 2),
                Domain = domain is { Length: > 0 } ? domain : "sip.ovh.fr",
            };
        })).ConfigureAwait(false);
        // Task.WhenAll keeps input order, so lines stay grouped by account in listing order.
        return lines.ToList();
    }

    /// <summary>Sets a new SIP password on the line.</summary>
    public async Task ChangePasswordAsync(OvhLine line, string password,
        CancellationToken token = default)
    {
        // The status is checked here rather than through GetJsonAsync because this is a POST whose
        // body carries the new password.
        var path = $"/telephony/{Uri.EscapeDataString(line.BillingAccount)}/line/" +
                   $"{Uri.EscapeDataString(line.ServiceName)}/changePassword";
        var (status, node) = await CallAsync("POST", path,
            new JsonObject { ["password"] = password }, token).ConfigureAwait(false);
        // Only 200 counts as success; any other API status raises the API message or the fallback
        // text.
        if (status != 200)
            throw new OvhException(ErrorText(node, "Changement du mot de passe refusé par OVHcloud."));
    }

    // ------------------------------------------------------------------ SMS

    /// <summary>SMS services owned by the account, with their enabled senders.</summary>
    public async Task<List<OvhSmsService>> GetSmsServicesAsync(CancellationToken token = default)
    {
        // All requests here run one after another: one listing, then for each service a detail
        // call, a sender list and one call per sender. N services with M senders each cost 1 + N(2
        // + M) calls, so 2 services with 3 senders cost 11.
        var result = new List<OvhSmsService>();
        foreach (var name in await GetStringsAsync("/sms", token).ConfigureAwait(false))
        {
            var basePath = $"/sms/{Uri.EscapeDataString(name)}";
            var info = await GetJsonAsync(basePath, token).ConfigureAwait(false);
            var senders = new List<string>();
            foreach (var sender in await GetStringsAsync(basePath + "/senders", token).ConfigureAwait(false))
            {
                var detail = await GetJsonAsync(basePath + "/senders/" + Uri.EscapeDataString(sender), token)
                                 .ConfigureAwait(false);
                // Only senders whose status is exactly enable are kept; every other status is
                // dropped silently.
                if ((string?)detail?["status"] == "enable") senders.Add(sender);
            }
            // A missing creditsLeft field is reported as 0 credits.
            result.Add(new OvhSmsService
            {
                Name = name,
                CreditsLeft = (double?)info?["creditsLeft"] ?? 0,
                Senders = senders,
            });
        }
        return result;
    }

    /// <summary>Queues one SMS and returns the credits removed.</summary>
    public async Task<double> SendSmsAsync(string service, string? sender,
        string receiver, string message, CancellationToken token = default)
    {
        // Always one receiver per job; noStopClause, priority, charset and validityPeriod are
        // fixed.
        var body = new JsonObject
        {
            ["message"] = message,
            ["receivers"] = new JsonArray(receiver),
            ["noStopClause"] = true,
            ["priority"] = "high",
            ["charset"] = "UTF-8",
            ["validityPeriod"] = 240,
        };
        // A null, empty or whitespace-only sender means none, and senderForResponse is requested
        // instead, so exactly one of the two fields is set.
        if (!string.IsNullOrWhiteSpace(sender)) body["sender"] = sender;
        else body["senderForResponse"] = true;

        var (status, node) = await CallAsync("POST", $"/sms/{Uri.EscapeDataString(service)}/jobs", body, token)
                                 .ConfigureAwait(false);
        if (status != 200)
            throw new OvhException(ErrorText(node, "Envoi du SMS refusé par OVHcloud."));
        // Even a 200 answer fails when invalidReceivers is a non-empty array, naming the receiver.
        if (node?["invalidReceivers"] is JsonArray bad && bad.Count > 0)
            throw new OvhException("Numéro refusé par OVHcloud : " + receiver);
        // A missing totalCreditsRemoved is reported as 0.
        return (double?)node?["totalCreditsRemoved"] ?? 0;
    }

    // -------------------------------------------------------------- voicemail

    public async Task<List<long>> GetVoicemailIdsAsync(
        string billingAccount, string service, CancellationToken token = default)
    {
        // Directory entries are parsed as longs; ids that do not parse are skipped silently.
        var ids = new List<long>();
        foreach (var id in await GetStringsAsync(VoicemailPath(billingAccount, service) + "/directories", token)
                               .ConfigureAwait(false))
            if (long.TryParse(id, out var v)) ids.Add(v);
        return ids;
    }

    /// <summary>Caller, date and duration of one message.</summary>
    public async Task<(string Url, DateTimeOffset At, int Duration)> GetVoicemailAsync(
        string billingAccount, string service, long id, CancellationToken token = default)
    {
        var n = await GetJsonAsync(VoicemailPath(billingAccount, service) + "/directories/" + id,
            token).ConfigureAwait(false);
        // A missing or unparsable creationDatetime falls back to the current local time.
        var at = DateTimeOffset.TryParse((string?)n?["creationDatetime"], out var d) ? d : DateTimeOffset.Now;
        // The first tuple element carries the caller field, empty when absent; a missing duration
        // gives 0.
        return ((string?)n?["caller"] ?? "", at, (int)((long?)n?["duration"] ?? 0));
    }

    /// <summary>Downloads a message as WAV through OVHcloud's download link.</summary>
    public async Task<byte[]?> DownloadVoicemailAsync(
        string billingAccount, string service, long id, CancellationToken token = default)
    {
        var node = await GetJsonAsync(
            VoicemailPath(billingAccount, service) + $"/directories/{id}/download?format=wav", token)
            .ConfigureAwait(false);
        var url = (string?)node?["url"];
        var status = (string?)node?["status"] ?? "";
        if (string.IsNullOrEmpty(url) || (status.Length > 0 && status != "done")) return null;
        // The download goes straight to the link with the shared client, bypassing the relay and
        // the consumer key, so HTTP errors surface as HttpRequestException rather than
        // OvhException.
        return await Http.GetByteArrayAsync(url, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Both names are escaped as path segments; VoicemailPath is the base for every voicemail and
    /// greeting call.
    /// </summary>
    private static string VoicemailPath(string billingAccount, string service)
        => $"/telephony/{Uri.EscapeDataString(billingAccount)}/voicemail/{Uri.EscapeDataString(service)}";

    // ------------------------------------------------------------ scenarios

    /// <summary>Waits until an uploaded document reaches the expected size.</summary>
    private async Task WaitDocumentAsync(string documentId, long expectedSize,
        CancellationToken token)
    {
        // Up to 45 polls, 2 seconds apart, about 90 seconds in all; success needs a 200 and a size
        // at least the expected byte count. Other API statuses only spend an attempt, while relay
        // failures throw at once.
        for (var attempt = 0; attempt < 45; attempt++)
        {
            var (status, node) = await CallAsync("GET",
                $"/me/document/{Uri.EscapeDataString(documentId)}", null, token).ConfigureAwait(false);
            if (status == 200 && ((long?)node?["size"] ?? 0) >= expectedSize) return;
            await Task.Delay(2000, token).ConfigureAwait(false);
        }
        throw new OvhException("Le fichier déposé chez OVHcloud n'a pas été enregistré " +
                               "(taille différente après 90 s).");
    }

    /// <summary>
    /// The file name wraps the service name in a fixed prefix and suffix, with no escaping.
    /// </summary>
    public static string BusyGreetingName(string service) => "allodesk-" + service + "-occupe.wav";

    public async Task<string?> GetVoicemailAnnounceAsync(string billingAccount,
        string service, CancellationToken token = default)
    {
        // Any OvhException, including access refusals, becomes null, so null means either no
        // message or unreadable settings.
        try
        {
            return (string?)(await GetJsonAsync(VoicemailPath(billingAccount, service) + "/settings",
                token).ConfigureAwait(false))?["annouceMessage"];
        }
        catch (OvhException) { return null; }
    }

    /// <summary>Pushes a mp3 and applies it as one of the line's call tones.</summary>
    public async Task UploadToneAsync(string billingAccount, string service, string type,
        string filename, byte[] mp3, CancellationToken token = default)
    {
        // Creates a document entry, which answers with an id and a signed PUT URL for the bytes.
        var (status, node) = await CallAsync("POST", "/me/document",
            new JsonObject { ["name"] = filename }, token).ConfigureAwait(false);
        var documentId = (string?)node?["id"];
        var putUrl = (string?)node?["putUrl"];
        // A 200 that lacks the id or the URL is treated as a refusal too.
        if (status != 200 || documentId is null || putUrl is null)
            throw new OvhException(ErrorText(node,
                "Dépôt du son chez OVHcloud refusé (reconnectez votre compte OVH pour accorder ce droit)."));
        // The bytes go straight to the signed URL, not through the relay, labelled audio/mpeg
        // whatever their content.
        using (var content = new ByteArrayContent(mp3))
        {
            content.Headers.ContentType = new MediaTypeHeaderValue("audio/mpeg");
            using var put = await Http.PutAsync(putUrl, content, token).ConfigureAwait(false);
            if (!put.IsSuccessStatusCode)
                throw new OvhException("Envoi du son chez OVHcloud refusé (" +
                                       (int)put.StatusCode + ").");
        }
        // The tone is applied only after the document reports at least mp3.Length bytes.
        await WaitDocumentAsync(documentId, mp3.Length, token).ConfigureAwait(false);
        // Applies the stored document as the tone of the given type on the line.
        var (applyStatus, applyNode) = await CallAsync("POST",
            $"/telephony/{Uri.EscapeDataString(billingAccount)}/line/{Uri.EscapeDataString(service)}/tones/toneUpload",
            new JsonObject { ["type"] = type, ["documentId"] = documentId }, token)
            .ConfigureAwait(false);
        if (applyStatus != 200)
            throw new OvhException(ErrorText(applyNode,
                "Son de la ligne refusé par OVHcloud (reconnectez votre compte OVH pour accorder ce droit)."));
        // the import is an OVHcloud task; it is polled to the end before the
        // document is cleaned up
        var taskId = (long?)applyNode?["taskId"] ?? 0;
        // A missing taskId reads as 0, in which case the polling loop is skipped entirely.
        var taskStatus = "todo";
        // Up to 36 polls, 5 seconds apart, about 3 minutes; the delay comes before each poll and
        // the loop stops on done or error.
        for (var attempt = 0; attempt < 36 && taskId > 0 && taskStatus is not ("done" or "error"); attempt++)
        {
            await Task.Delay(5000, token).ConfigureAwait(false);
            var (pollStatus, pollNode) = await CallAsync("GET",
                $"/telephony/{Uri.EscapeDataString(billingAccount)}/task/{taskId}", null, token)
                .ConfigureAwait(false);
            // A non-200 poll or a missing status keeps the previous value, so a failed poll only
            // spends an attempt.
            taskStatus = pollStatus == 200 ? (string?)pollNode?["status"] ?? taskStatus : taskStatus;
            if (taskStatus == "error")
                throw new OvhException("Import du son refusé par OVHcloud : " +
                                       ((string?)pollNode?["message"] ?? "sans détail"));
        }
        // The document is deleted only when the task is done or no task id came back; if the task
        // is still pending after the last poll, the document stays and the method returns without
        // error.
        if (taskStatus == "done" || taskId == 0)
            try { await CallAsync("DELETE", $"/me/document/{Uri.EscapeDataString(documentId)}", null, token)
                .ConfigureAwait(false); }
            catch (OvhException) { }   // the uploaded copy is no longer needed
    }

    /// <summary>Uploads a wav as the voicemail busy greeting and returns its id.</summary>
    public async Task<long> UploadBusyGreetingAsync(string billingAccount, string service,
        byte[] wav, CancellationToken token = default)
    {
        // Same upload sequence as UploadToneAsync, but with the name from BusyGreetingName and the
        // bytes labelled audio/wav.
        var (status, node) = await CallAsync("POST", "/me/document",
            new JsonObject { ["name"] = BusyGreetingName(service) }, token).ConfigureAwait(false);
        var documentId = (string?)node?["id"];
        var putUrl = (string?)node?["putUrl"];
        if (status != 200 || documentId is null || putUrl is null)
            throw new OvhException(ErrorText(node,
                "Dépôt du message chez OVHcloud refusé (reconnectez votre compte OVH pour accorder ce droit)."));
        using (var content = new ByteArrayContent(wav))
        {
            content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            using var put = await Http.PutAsync(putUrl, content, token).ConfigureAwait(false);
            if (!put.IsSuccessStatusCode)
                throw new OvhException("Envoi du message chez OVHcloud refusé (" +
                                       (int)put.StatusCode + ").");
        }
        // After the size check, the existing busy greetings are deleted one by one, failures
        // ignored, before the new one is registered.
        await WaitDocumentAsync(documentId, wav.Length, token).ConfigureAwait(false);
        // previous busy greetings are removed first
        foreach (var old in await GetGreetingIdsAsync(billingAccount, service, "busy", token)
                               .ConfigureAwait(false))
            try { await CallAsync("DELETE", VoicemailPath(billingAccount, service) + $"/greetings/{old}",
                    null, token).ConfigureAwait(false); }
            catch (OvhException) { }
        // Registers the uploaded document in the busy directory of the voicemail box.
        var (setStatus, setNode) = await CallAsync("POST", VoicemailPath(billingAccount, service) + "/greetings",
            new JsonObject { ["dir"] = "busy", ["documentId"] = documentId }, token)
            .ConfigureAwait(false);
        if (setStatus != 200)
            throw new OvhException(ErrorText(setNode, "Message de ligne occupée refusé par OVHcloud."));
        // the new id only exists once the greeting has been imported
        long id = 0;
        // Up to 10 checks, 2 seconds apart, taking the first busy greeting id; 0 is returned if
        // none shows up within about 20 seconds.
        for (var attempt = 0; attempt < 10 && id == 0; attempt++)
        {
            await Task.Delay(2000, token).ConfigureAwait(false);
            id = (await GetGreetingIdsAsync(billingAccount, service, "busy", token).ConfigureAwait(false))
                 .FirstOrDefault();
        }
        // The document is deleted whether or not an id was found, and deletion failures are
        // ignored.
        try { await CallAsync("DELETE", $"/me/document/{Uri.EscapeDataString(documentId)}", null, token)
            .ConfigureAwait(false); }
        catch (OvhException) { }
        return id;
    }

    /// <summary>
    /// Lists every greeting, then fetches each one and keeps the numeric ids whose dir matches;
    /// entries whose detail request fails are skipped rather than raised.
    /// </summary>
    public async Task<List<long>> GetGreetingIdsAsync(string billingAccount,
        string service, string dir, CancellationToken token = default)
    {
        var ids = new List<long>();
        foreach (var id in await GetStringsAsync(VoicemailPath(billingAccount, service) + "/greetings",
                     token).ConfigureAwait(false))
        {
            JsonNode? detail;
            try { detail = await GetJsonAsync(VoicemailPath(billingAccount, service) + $"/greetings/{id}",
                    token).ConfigureAwait(false); }
            catch (OvhException) { continue; }
            if ((string?)detail?["dir"] == dir && long.TryParse(id, out var v)) ids.Add(v);
        }
        return ids;
    }

    /// <summary>
    /// The returned API status is ignored, so a refused delete returns normally; only relay
    /// failures throw.
    /// </summary>
    public async Task DeleteGreetingAsync(string billingAccount, string service, long id,
        CancellationToken token = default)
        => await CallAsync("DELETE", VoicemailPath(billingAccount, service) + $"/greetings/{id}",
               null, token).ConfigureAwait(false);

    /// <summary>
    /// True only for a 200; any other API status gives false.
    /// </summary>
    public async Task<bool> GreetingExistsAsync(string billingAccount, string service, long id,
        CancellationToken token = default)
        => (await CallAsync("GET", VoicemailPath(billingAccount, service) + $"/greetings/{id}",
                null, token).ConfigureAwait(false)).Status == 200;

    // ------------------------------------------------------- call screening

    private static string ScreenPath(string billingAccount, string service)
        => $"/telephony/{Uri.EscapeDataString(billingAccount)}/screen/{Uri.EscapeDataString(service)}";

    /// <summary>
    /// A missing incomingScreenList field reads as disabled; access and other failures throw from
    /// GetJsonAsync.
    /// </summary>
    public async Task<string> GetIncomingScreenAsync(string billingAccount, string service,
        CancellationToken token = default)
        => (string?)(await GetJsonAsync(ScreenPath(billingAccount, service), token).ConfigureAwait(false))
               ?["incomingScreenList"] ?? "disabled";

    /// <summary>
    /// The mode is sent unchanged; only a 200 counts as success.
    /// </summary>
    public async Task SetIncomingScreenAsync(string billingAccount, string service, string mode,
        CancellationToken token = default)
    {
        var (status, node) = await CallAsync("PUT", ScreenPath(billingAccount, service),
            new JsonObject { ["incomingScreenList"] = mode }, token).ConfigureAwait(false);
        if (status != 200)
            throw new OvhException(ErrorText(node, "Filtrage des appels refusé par OVHcloud."));
    }

    /// <summary>incomingBlackList entries of the line: number to entry id.</summary>
    public async Task<Dictionary<string, long>> GetIncomingBlacklistAsync(
        string billingAccount, string service, CancellationToken token = default)
    {
        // Maps each blocked number to its entry id; only incomingBlackList entries that have a
        // callNumber and a numeric id are kept, and a number listed twice keeps the last id seen.
        var entries = new Dictionary<string, long>();
        foreach (var id in await GetStringsAsync(ScreenPath(billingAccount, service) + "/screenLists",
                     token).ConfigureAwait(false))
        {
            var node = await GetJsonAsync(ScreenPath(billingAccount, service) + "/screenLists/" + id, token)
                           .ConfigureAwait(false);
            if ((string?)node?["type"] == "incomingBlackList" &&
                (string?)node?["callNumber"] is { } number && long.TryParse(id, out var key))
                entries[number] = key;
        }
        return entries;
    }

    public async Task AddIncomingBlacklistAsync(string billingAccount, string service,
        string number, CancellationToken token = default)
    {
        // Every number is added with nature international.
        var (status, node) = await CallAsync("POST", ScreenPath(billingAccount, service) + "/screenLists",
            new JsonObject
            {
                ["callNumber"] = number,
                ["nature"] = "international",
                ["type"] = "incomingBlackList",
            }, token).ConfigureAwait(false);
        if (status != 200)
            throw new OvhException(ErrorText(node, "Numéro bloqué refusé par OVHcloud."));
    }

    /// <summary>
    /// As with DeleteGreetingAsync, the API status is ignored and only relay failures throw.
    /// </summary>
    public async Task DeleteScreenEntryAsync(string billingAccount, string service, long id,
        CancellationToken token = default)
        => await CallAsync("DELETE", ScreenPath(billingAccount, service) + $"/screenLists/{id}",
               null, token).ConfigureAwait(false);

    // ------------------------------------------------------------ text to speech

    /// <summary>Uploads a sound to /telephony/sounds and returns its id.</summary>
    public async Task<long> UploadSoundAsync(string filename, string description, byte[] wav,
        CancellationToken token = default)
    {
        // Creates the sound entry, which answers with a numeric id and a signed PUT URL.
        var (status, node) = await CallAsync("POST", "/telephony/sounds",
            new JsonObject { ["filename"] = filename, ["description"] = description }, token)
            .ConfigureAwait(false);
        var id = (long?)node?["id"] ?? 0;
        var putUrl = (string?)node?["putUrl"];
        if (status != 200 || id == 0 || string.IsNullOrEmpty(putUrl))
            throw new OvhException(ErrorText(node, "Création du message chez OVHcloud refusée."));
        using (var content = new ByteArrayContent(wav))
        {
            // The content type comes from the file extension only: a name ending in .mp3, in any
            // case, is sent as audio/mpeg, and any other name as audio/wav.
            content.Headers.ContentType = new MediaTypeHeaderValue(
                filename.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? "audio/mpeg" : "audio/wav");
            using var put = await Http.PutAsync(putUrl, content, token).ConfigureAwait(false);
            if (!put.IsSuccessStatusCode)
                throw new OvhException("Envoi du message chez OVHcloud refusé (" +
                                       (int)put.StatusCode + ").");
        }
        // confirm the telephony service has the file (size) before any use
        for (var attempt = 0; attempt < 6; attempt++)
        {
            // Up to 6 checks, 1.5 seconds apart, about 9 seconds; the size must equal the byte
            // count exactly, unlike the at-least check in WaitDocumentAsync, and the first check
            // runs before any delay.
            if (await GetSoundSizeAsync(id, token).ConfigureAwait(false) == wav.Length) return id;
            await Task.Delay(1500, token).ConfigureAwait(false);
        }
        // On this failure the sound entry created above is left in place.
        throw new OvhException("Le message envoyé chez OVHcloud n'a pas été confirmé (taille différente).");
    }

    /// <summary>Size of a telephony-service sound: -1 if unknown.</summary>
    public async Task<long> GetSoundSizeAsync(long id, CancellationToken token = default)
    {
        var (status, node) = await CallAsync("GET", $"/telephony/sounds/{id}", null, token).ConfigureAwait(false);
        // A non-200 status gives -1, while a 200 without a size field gives 0, so the two cases
        // stay distinct.
        return status != 200 ? -1 : (long?)node?["size"] ?? 0;
    }

    /// <summary>Removes a telephony-service sound.</summary>
    public async Task DeleteSoundAsync(long id, CancellationToken token = default)
        => await CallAsync("DELETE", $"/telephony/sounds/{id}", null, token).ConfigureAwait(false);

    // ------------------------------------------------------------- helpers

    private async Task<List<string>> GetStringsAsync(string path, CancellationToken token)
    {
        var list = new List<string>();
        // A body that is not an array gives an empty list; null elements are skipped and each
        // value is kept as its text form.
        if (await GetJsonAsync(path, token).ConfigureAwait(false) is JsonArray array)
            foreach (var v in array)
                if (v is not null) list.Add(v.ToString());
        return list;
    }

    /// <summary>
    /// 401 and 403 get a reconnect message, and any other non-200 uses the API message or a text
    /// naming the status and path; a 200 may still return a null body.
    /// </summary>
    private async Task<JsonNode?> GetJsonAsync(string path, CancellationToken token)
    {
        var (status, node) = await CallAsync("GET", path, null, token).ConfigureAwait(false);
        if (status == 403 || status == 401)
            throw new OvhException("Accès refusé par OVHcloud : reconnectez votre compte OVH.");
        if (status != 200)
            throw new OvhException(ErrorText(node, $"OVHcloud a répondu {status} pour {path}."));
        return node;
    }

    /// <summary>
    /// Returns the API status and body from the relay envelope without judging the status, so each
    /// caller decides what counts as success.
    /// </summary>
    private async Task<(int Status, JsonNode? Body)> CallAsync(
        string method, string path, JsonNode? body, CancellationToken token)
    {
        // A null body is serialized as a JSON null in the payload.
        var payload = new JsonObject
        {
            ["action"] = "call",
            ["consumerKey"] = _consumerKey,
            ["method"] = method,
            ["path"] = path,
            ["body"] = body,
        };
        // the device token rides along when both parts are known
        if (!string.IsNullOrEmpty(Device) && !string.IsNullOrEmpty(Token))
        {
            payload["device"] = Device;
            payload["jeton"] = Token;
        }
        // PostAsync has already thrown for unreachable relays, unreadable replies and non-success
        // relay statuses.
        var node = await PostAsync(payload, token).ConfigureAwait(false);
        var status = (int?)node["status"] ?? 0;
        // A missing or zero status means the relay gave no API status, which is raised with the
        // relay's message if present.
        if (status == 0)
            throw new OvhException((string?)node["message"] ?? "Réponse inattendue du relais OVHcloud.");
        return (status, node["body"]);
    }

    /// <summary>
    /// The message is used only when the body is an object with a message field: a message of
    /// Invalid gives Invalid, while an array or a null body gives the fallback.
    /// </summary>
    private static string ErrorText(JsonNode? body, string fallback)
        => body is JsonObject o && o["message"] is { } m ? m.ToString() : fallback;
}
