// Stand-in for SIPSorcery's SIPToHeader (package SIPSorcery): who a request is for; the tag is set
// once a dialogue exists.
namespace SIPSorcery.SIP;

public class SIPToHeader
{
    public SIPToHeader(string toName, SIPURI toURI, string toTag)
    {
        ToURI = toURI;
        ToTag = toTag;
    }

    public SIPURI ToURI { get; set; }
    public string ToTag { get; set; }
}
