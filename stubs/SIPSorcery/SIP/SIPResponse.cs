// Stand-in for SIPSorcery's SIPResponse (package SIPSorcery): a status the far end answers with.
namespace SIPSorcery.SIP;

public class SIPResponse
{
    internal SIPResponse(SIPResponseStatusCodesEnum status, string reasonPhrase)
    {
        Status = status;
        ReasonPhrase = reasonPhrase;
    }

    public SIPResponseStatusCodesEnum Status { get; }
    public string ReasonPhrase { get; }
}
