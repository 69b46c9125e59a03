// Stand-in for SIPSorcery's RTPPacket (package SIPSorcery): the stand-in receives none, as no audio arrives.
namespace SIPSorcery.Net;

public class RTPPacket
{
    public RTPHeader Header { get; set; } = new();
    public byte[] Payload { get; set; } = [];
}
