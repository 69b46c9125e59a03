// Stand-in for SIPSorcery's SDPAudioVideoMediaFormat (package SIPSorcery): a codec offered in SDP.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public struct SDPAudioVideoMediaFormat
{
    private readonly SDPWellKnownMediaFormatsEnum _format;

    public SDPAudioVideoMediaFormat(SDPWellKnownMediaFormatsEnum knownFormat) => _format = knownFormat;

    public string Name() => _format.ToString();
}
