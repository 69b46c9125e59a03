// Stand-in for SIPSorcery's SIPHeader (package SIPSorcery): the headers of a request the program reads or sets.
namespace SIPSorcery.SIP;

public class SIPHeader
{
    public SIPHeader(SIPFromHeader from, SIPToHeader to, int cseq, string callId)
    {
        From = from;
        To = to;
        CallId = callId;
    }

    public SIPFromHeader From { get; set; }
    public SIPToHeader To { get; set; }
    public string CallId { get; set; }
    public string ContentType { get; set; }
}
