// Stand-in for SIPSorcery's SIPTCPChannel (package SIPSorcery): no socket is opened.
using System.Net;

namespace SIPSorcery.SIP;

public class SIPTCPChannel : SIPChannel
{
    public SIPTCPChannel(IPEndPoint endPoint, bool useDualMode = false) : base("tcp", endPoint)
    {
    }
}
