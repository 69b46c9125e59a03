// Stand-in for SIPSorcery's SIPChannel (package SIPSorcery): a transport protocol; the stand-in opens no socket.
using System.Net;

namespace SIPSorcery.SIP;

public abstract class SIPChannel
{
    private protected SIPChannel(string protocol, IPEndPoint endPoint) => Description = protocol + ":" + endPoint;

    internal string Description { get; }
}
