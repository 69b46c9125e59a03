// Stand-in for SIPSorcery's MediaStreamTrack (package SIPSorcery): the codecs a local track offers, in order of preference.
namespace SIPSorcery.Net;

public class MediaStreamTrack
{
    internal MediaStreamTrack(List<SDPAudioVideoMediaFormat> capabilities) => Capabilities = capabilities;

    public List<SDPAudioVideoMediaFormat> Capabilities { get; set; }
}
