// Stand-in for SIPSorcery's RTPHeader (package SIPSorcery): the fields of a received RTP packet the program reads.
namespace SIPSorcery.Net;

public class RTPHeader
{
    public int PayloadType { get; set; }
    public ushort SequenceNumber { get; set; }
    public uint Timestamp { get; set; }
}
