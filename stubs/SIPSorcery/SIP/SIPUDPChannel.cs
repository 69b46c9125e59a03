// Stand-in for SIPSorcery's SIPUDPChannel (package SIPSorcery): no socket is opened.
using System.Net;

namespace SIPSorcery.SIP;

public class SIPUDPChannel : SIPChannel
{
    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode = false) : base("udp", endPoint)
    {
    }
}
