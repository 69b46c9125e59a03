// Stand-in for SIPSorcery's AudioStream (package SIPSorcery): the audio of a session, with no remote address.
using System.Net;

namespace SIPSorcery.Net;

public class AudioStream
{
    private readonly MediaStreamTrack _track;

    internal AudioStream(MediaStreamTrack track) => _track = track;

    /// <summary>The first codec of the local track, which the far end always accepts.</summary>
    public SDPAudioVideoMediaFormat NegotiatedFormat => _track.Capabilities.FirstOrDefault();

    public IPEndPoint DestinationEndPoint => null;

    public RTCPSession RtcpSession { get; } = new();
}
