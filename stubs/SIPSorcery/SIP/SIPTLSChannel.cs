// Stand-in for SIPSorcery's SIPTLSChannel (package SIPSorcery): no socket is opened.
using System.Net;

namespace SIPSorcery.SIP;

public class SIPTLSChannel : SIPChannel
{
    public SIPTLSChannel(IPEndPoint endPoint, bool useDualMode = false) : base("tls", endPoint)
    {
    }
}
