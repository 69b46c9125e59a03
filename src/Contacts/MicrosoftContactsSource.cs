/*
 * Pulls a Microsoft account's contacts from Graph into a SyncResult. SyncAsync requests page after
 * page, following next links until a delta link arrives, which it stores as the cursor for the
 * following call; a null cursor asks for a full pass. Each item goes through ReadContact, which
 * records deletions, marks live contacts as touched and adds one upsert per phone number. Text
 * turns every string field into a trimmed value or null.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TelephoneSip.Contacts;

/// <summary>
/// Contacts d'un compte Microsoft 365 via Microsoft Graph.
///
/// La synchronisation passe par la requête *delta* de Graph : la première exécution
/// ramène tout le carnet, les suivantes ne renvoient que ce qui a changé — y compris
/// les contacts supprimés, livrés avec la propriété *@removed*.
/// </summary>
public sealed class MicrosoftContactsSource : IContactSource
{
    public string Key => "microsoft";
    public string Label => "Microsoft 365";

    private const string Select =
        "displayName,givenName,surname,companyName,mobilePhone,businessPhones,homePhones,emailAddresses";

    public OAuthProvider Provider { get; } = new()
    {
        Name = "Microsoft",
        AuthorizeEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize",
        TokenEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/token",
        ClientId = OAuthApps.MicrosoftClientId,
        // Lecture seule des contacts. offline_access pour le jeton de
        // renouvellement, openid/email pour identifier le compte. Les autres
        // API Microsoft ne sont pas demandées : moins de droits = moins de peur.
        Scopes = "openid email offline_access https://graph.microsoft.com/Contacts.Read",
        RedirectHost = "localhost",
        ExtraAuthorizeParameters = new Dictionary<string, string>
        {
            ["prompt"] = "select_account",
        },
    };

    /// <summary>
    /// One client shared by every sync, with a 60-second timeout per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public async Task<SyncResult> SyncAsync(string accessToken, string? cursor, CancellationToken cancel)
    {
        // Full is true only without a cursor; a fallback from a stale delta link also ends up Full
        // because it calls back with a null cursor.
        var result = new SyncResult { Full = cursor == null };
        // Première page : on demande les champs utiles. Les pages suivantes et le
        // lien de delta arrivent déjà complets, avec leur propre jeton.
        var url = cursor
            ?? $"https://graph.microsoft.com/v1.0/me/contacts/delta?$select={Select}&$top=500";

        while (url != null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Also sent on follow-up links, which carry their own query, so every page asks for up
            // to 500 items.
            request.Headers.Add("Prefer", "odata.maxpagesize=500");

            using var response = await Http.SendAsync(request, cancel).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);

            // Checked before the generic failure so a rejected token raises OAuthRevokedException
            // and the caller can ask for reconnection.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new OAuthRevokedException("Microsoft n'accepte plus l'accès aux contacts : reconnectez le compte.");

            // Only when resuming from a cursor are 410 and 400 read as a stale link; the restart
            // drops pages already read in this call.
            if (cursor != null && (response.StatusCode == HttpStatusCode.Gone
                                   || response.StatusCode == HttpStatusCode.BadRequest))
            {
                // Lien de delta expiré : on retombe sur une synchronisation complète.
                return await SyncAsync(accessToken, null, cancel).ConfigureAwait(false);
            }

            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Microsoft a répondu {(int)response.StatusCode} à la lecture des contacts.");

            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;

            if (root.TryGetProperty("value", out var items))
            {
                foreach (var item in items.EnumerateArray())
                    ReadContact(item, result);
            }

            if (root.TryGetProperty("@odata.deltaLink", out var delta))
            {
                result.Cursor = delta.GetString();
                url = null;
            }
            else
            {
                // With neither link present, url becomes null and the loop ends with Cursor left
                // unset.
                url = root.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
            }
        }

        return result;
    }

    private static void ReadContact(JsonElement item, SyncResult result)
    {
        // Items without an id are skipped, since every list in the result is keyed by person id.
        var personId = item.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";
        if (personId.Length == 0)
            return;

        // A removed entry contributes only its id; the rest of the item is ignored.
        if (item.TryGetProperty("@removed", out _))
        {
            result.DeletedPersons.Add(personId);
            return;
        }

        result.TouchedPersons.Add(personId);

        var given = Text(item, "givenName");
        var surname = Text(item, "surname");
        // E.g. given "Anne" and no surname gives "Anne" after Trim; with neither, display is
        // empty.
        var display = Text(item, "displayName") ?? $"{given} {surname}".Trim();
        var company = Text(item, "companyName");

        string? email = null;
        // Keeps the first non-blank address only.
        if (item.TryGetProperty("emailAddresses", out var emails))
        {
            foreach (var entry in emails.EnumerateArray())
            {
                email = Text(entry, "address");
                if (email != null) break;
            }
        }

        // Mobile first, then business, then home numbers; the same number appearing in two lists
        // is added twice.
        var numbers = new List<string>();
        if (Text(item, "mobilePhone") is { } mobile) numbers.Add(mobile);
        foreach (var key in new[] { "businessPhones", "homePhones" })
        {
            if (!item.TryGetProperty(key, out var list)) continue;
            foreach (var phone in list.EnumerateArray())
            {
                var number = phone.GetString();
                if (!string.IsNullOrWhiteSpace(number))
                    numbers.Add(number.Trim());
            }
        }

        foreach (var number in numbers)
        {
            // A contact with no number yields no upsert but stays in TouchedPersons; Name falls
            // back to company, then to the number.
            result.Upserts.Add(new ExternalContact
            {
                PersonId = personId,
                Name = display.Length > 0 ? display : (company ?? number),
                FirstName = given,
                LastName = surname,
                Number = number,
                Company = company,
                Email = email,
            });
        }
    }

    /// <summary>
    /// Missing, non-string or blank properties all give null.
    /// </summary>
    private static string? Text(JsonElement item, string property)
        => item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
           && value.GetString() is { } s && !string.IsNullOrWhiteSpace(s)
            ? s.Trim()
            : null;
}
