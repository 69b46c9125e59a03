/*
 * Sends one SMS through Twilio's REST Messages endpoint. SendAsync posts the form-encoded To, From
 * and Body fields with HTTP Basic credentials built from the account SID and token. It turns any
 * non-success status into an InvalidOperationException.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TelephoneSip.Sms;

/// <summary>
/// Envoi de SMS via <see href="https://www.twilio.com/docs/messaging/api/message-resource">Twilio</see> :
/// un POST authentifié (SID du compte + jeton) sur l'API REST. Le numéro destinataire
/// doit être en format E.164 (<c>+33...</c>), vérifié en amont.
/// </summary>
public sealed class TwilioSmsProvider : ISmsProvider
{
    /// <summary>
    /// One client is shared by every instance, and the 20-second timeout bounds each send.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _sid;
    private readonly string _token;
    private readonly string _from;

    public TwilioSmsProvider(string accountSid, string authToken, string from)
    {
        _sid = accountSid;
        _token = authToken;
        _from = from;
    }

    public string Name => "Twilio";

    public async Task<string> SendAsync(string to, string text, CancellationToken token)
    {
        // The SID is escaped because it forms a path segment of the URL.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            "https://api.twilio.com/2010-04-01/Accounts/" + Uri.EscapeDataString(_sid) + "/Messages.json");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(_sid + ":" + _token)));
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["To"] = to,
            ["From"] = _from,
            ["Body"] = text
        });
        using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
        // The body is read before the status check so that an error reply can supply its message.
        var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var message = body;
            // Keeps the raw body when it is not JSON or has no "message" property.
            try { message = JsonDocument.Parse(body).RootElement.GetProperty("message").GetString() ?? body; } catch (Exception) { /* gardé tel quel */ }
            throw new InvalidOperationException("Twilio : " + message);
        }
        // The provider name is returned as the send reference, which SmsEngine writes to its log.
        return Name;
    }
}
