// Stand-in for SIPSorcery's RTCPSession (package SIPSorcery): counts what was sent, though nothing leaves the machine.
namespace SIPSorcery.Net;

public class RTCPSession
{
    private uint _sent;

    public uint PacketsSentCount => _sent;

    internal void CountSent() => Interlocked.Increment(ref _sent);
}
