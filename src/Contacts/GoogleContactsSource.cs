/*
 * Reads the signed-in user's contacts from the Google People connections endpoint page by page and
 * turns each phone number into an ExternalContact. With no cursor the read is full; otherwise the
 * cursor is sent as syncToken so that only changes come back, and the nextSyncToken found in the
 * pages becomes the new cursor. When Google reports an expired sync token, the read restarts
 * without a cursor and returns a full result. Deleted people are recorded by id, and every other
 * person is recorded as touched, with one upsert per non-blank number.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace TelephoneSip.Contacts;

/// <summary>
/// Google People API : le fil Google (<c>nextSyncToken</c>) renvoie les seuls contacts
/// modifiés depuis le dernier passage. Un token expiré retombe sur une relecture complète.
/// </summary>
public sealed class GoogleContactsSource : IContactSource
{
    /// <summary>
    /// ReadPerson reads only these field groups, so a field missing from this list never appears in
    /// the results.
    /// </summary>
    const string Fields = "names,phoneNumbers,organizations,emailAddresses,metadata";

    /// <summary>
    /// A single client shared by all instances, with a 60-second limit per request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Diagnostic de chaque page lue (code HTTP et compteurs).</summary>
    public static Action<string>? Diagnostic { get; set; }

    public string Key => "google";
    public string Label => "Google";
    public OAuthProvider Provider { get; } = new()
    {
        Name = "Google",
        AuthorizeEndpoint = "https://accounts.google.com/o/oauth2/v2/auth",
        TokenEndpoint = "https://oauth2.googleapis.com/token",
        ClientId = OAuthApps.GoogleClientId,
        ClientSecret = OAuthApps.GoogleClientSecret,
        Scopes = "openid email https://www.googleapis.com/auth/contacts.readonly",
        RedirectHost = "127.0.0.1",
        // Jeton rafraîchissable (offline), consentement redemandé à chaque connexion.
        ExtraAuthorizeParameters = new Dictionary<string, string> { ["access_type"] = "offline", ["prompt"] = "consent" },
    };

    public async Task<SyncResult> SyncAsync(string accessToken, string? cursor, CancellationToken cancel)
    {
        // Full is true exactly when no cursor was given.
        var result = new SyncResult { Full = cursor == null };
        string? pageToken = null;
        do
        {
            // syncToken pour l'incrémental, pageToken pour la pagination.
            var url = "https://people.googleapis.com/v1/people/me/connections"
                + "?personFields=" + Fields + "&pageSize=1000&requestSyncToken=true"
                + (cursor != null ? "&syncToken=" + Uri.EscapeDataString(cursor) : "")
                + (pageToken != null ? "&pageToken=" + Uri.EscapeDataString(pageToken) : "");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new("Bearer", accessToken);
            using var response = await Http.SendAsync(request, cancel).ConfigureAwait(false);
            // The body is read before the status checks because the expired-token test needs its
            // text.
            var body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new OAuthRevokedException("Google n'accepte plus l'accès aux contacts : reconnectez le compte.");
            // Checked only for incremental reads. It requires status 400 or 410 together with that
            // marker in the body.
            if (cursor != null && (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Gone)
                && body.Contains("EXPIRED_SYNC_TOKEN", StringComparison.Ordinal))
            {
                // Discards the partly filled result. The new call builds a fresh result with Full
                // set to true.
                return await SyncAsync(accessToken, null, cancel).ConfigureAwait(false); // token expiré : relecture complète
            }
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("Google a répondu " + (int)response.StatusCode + " à la lecture des contacts.");
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (Diagnostic != null)
                Diagnostic("Google People : HTTP " + (int)response.StatusCode
                    + ", totalPeople=" + (root.TryGetProperty("totalPeople", out var tp) ? tp.ToString() : "?")
                    + ", totalItems=" + (root.TryGetProperty("totalItems", out var ti) ? ti.ToString() : "?")
                    + ", connections=" + (root.TryGetProperty("connections", out var cn) ? cn.GetArrayLength().ToString() : "absent")
                    + (cursor != null ? ", incrémental" : ", complet") + ".");
            if (root.TryGetProperty("connections", out var connections))
            {
                foreach (var person in connections.EnumerateArray())
                    ReadPerson(person, result);
            }
            // The loop continues while a nextPageToken is present. The same syncToken is sent with
            // every page.
            pageToken = root.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
            // Only pages that carry nextSyncToken update Cursor. If none does, Cursor stays null,
            // and the service stores null, so the next sync is full.
            if (root.TryGetProperty("nextSyncToken", out var nextCursor))
                result.Cursor = nextCursor.GetString();
        } while (pageToken != null);
        return result;
    }

    static void ReadPerson(JsonElement person, SyncResult result)
    {
        // A person without a resourceName is skipped entirely.
        var personId = person.TryGetProperty("resourceName", out var rn) ? rn.GetString() ?? "" : "";
        if (personId.Length == 0) return;
        if (person.TryGetProperty("metadata", out var metadata) && metadata.TryGetProperty("deleted", out var deleted)
            && deleted.ValueKind == JsonValueKind.True)
        {
            result.DeletedPersons.Add(personId);
            return;
        }
        // Added to TouchedPersons before the phone check, so a person with no numbers still
        // appears there but contributes no upserts.
        result.TouchedPersons.Add(personId);
        var displayName = First(person, "names", "displayName") ?? "";
        var givenName = First(person, "names", "givenName");
        var familyName = First(person, "names", "familyName");
        var company = First(person, "organizations", "name");
        var email = First(person, "emailAddresses", "value");
        if (!person.TryGetProperty("phoneNumbers", out var phones)) return;
        foreach (var phone in phones.EnumerateArray())
        {
            // Prefers canonicalForm over the raw value. If canonicalForm is present but null, the
            // number is skipped rather than falling back to the raw value.
            var value = phone.TryGetProperty("canonicalForm", out var canonical)
                ? canonical.GetString()
                : phone.TryGetProperty("value", out var raw) ? raw.GetString() : null;
            if (string.IsNullOrWhiteSpace(value)) continue;
            // For the name, with no displayName and company "Acme" the name becomes "Acme". With
            // neither, it becomes the number as Google gave it, before trimming.
            result.Upserts.Add(new ExternalContact
            {
                PersonId = personId,
                Name = displayName.Length > 0 ? displayName : (company ?? value),
                FirstName = givenName,
                LastName = familyName,
                Number = value!.Trim(),
                Company = company,
                Email = email,
            });
        }
    }

    /// <summary>
    /// Returns the first non-blank, trimmed string for that field anywhere in the list. If names[0]
    /// has a blank givenName and names[1] has "Ann", the result is "Ann", so the given name and
    /// family name can come from different entries.
    /// </summary>
    static string? First(JsonElement person, string list, string field)
    {
        if (!person.TryGetProperty(list, out var items)) return null;
        foreach (var item in items.EnumerateArray())
            if (item.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text)) return text!.Trim();
            }
        return null;
    }
}
