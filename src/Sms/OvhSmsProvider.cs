/*
 * Sends SMS through an OVHcloud client built from a consumer key, with a fixed service and sender
 * for every message, and turns the credit value returned by each send into display text.
 */
using System.Globalization;
using TelephoneSip.Ovh;

namespace TelephoneSip.Sms;

/// <summary>Fournisseur SMS OVHcloud: crédit SMS + numéro expéditeur configuré.</summary>
public sealed class OvhSmsProvider : ISmsProvider
{
    readonly OvhClient _client;
    readonly string _service;
    readonly string _sender;

    public OvhSmsProvider(string consumerKey, string service, string sender)
    {
        _client = new OvhClient(consumerKey);
        _service = service;
        _sender = sender;
    }

    public string Name => "OVHcloud";

    public async Task<string> SendAsync(string to, string text, CancellationToken token)
    {
        var credit = await _client.SendSmsAsync(_service, _sender, to, text, token).ConfigureAwait(false);
        // Formats the credit with at most two decimals in French style, so 12.5 gives "12,5
        // crédit(s) OVHcloud" and 12 gives "12 crédit(s) OVHcloud".
        return credit.ToString("0.##", CultureInfo.GetCultureInfo("fr-FR")) + " crédit(s) OVHcloud";
    }
}
