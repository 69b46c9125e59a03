// Stand-in for SIPSorcery's SIPFromHeader (package SIPSorcery): who a request comes from.
namespace SIPSorcery.SIP;

public class SIPFromHeader
{
    public SIPFromHeader(string fromName, SIPURI fromURI, string fromTag)
    {
        FromName = fromName;
        FromURI = fromURI;
    }

    public string FromName { get; set; }
    public SIPURI FromURI { get; set; }
}
