// Stand-in for SIPSorcery's SIPRequest (package SIPSorcery): a request exchanged with the stand-in's far end.
namespace SIPSorcery.SIP;

public class SIPRequest
{
    internal SIPRequest(SIPMethodsEnum method, SIPHeader header, RemoteParty party)
    {
        Method = method;
        Header = header;
        Party = party;
    }

    public SIPMethodsEnum Method { get; }
    public SIPHeader Header { get; set; }
    public string Body { get; set; }

    /// <summary>The far end this request comes from or goes to.</summary>
    internal RemoteParty Party { get; }
}
