// Stand-in for SIPSorcery's SIPServerUserAgent (package SIPSorcery): the responses to an incoming
// INVITE go to the stand-in's far end.
namespace SIPSorcery.SIP.App;

public class SIPServerUserAgent : ISIPServerUserAgent
{
    private readonly RemoteParty _party;

    internal SIPServerUserAgent(RemoteParty party) => _party = party;

    internal RemoteParty Party => _party;

    public bool IsCancelled => _party.IsCancelled;

    public void Progress(SIPResponseStatusCodesEnum progressStatus, string reasonPhrase, string[] customHeaders,
        string progressContentType, string progressBody) => _party.Respond(progressStatus);

    public void Reject(SIPResponseStatusCodesEnum failureStatus, string reasonPhrase, string[] customHeaders = null) =>
        _party.Respond(failureStatus);

    public void Redirect(SIPResponseStatusCodesEnum redirectCode, SIPURI redirectURI, string[] customHeaders = null) =>
        _party.Respond(redirectCode, redirectURI.ToString());
}
