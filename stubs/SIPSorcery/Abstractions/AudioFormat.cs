// Stand-in for SIPSorceryMedia.Abstractions' AudioFormat (package SIPSorceryMedia.Abstractions): a G.711 format.
namespace SIPSorceryMedia.Abstractions;

public struct AudioFormat
{
    public AudioFormat(SDPWellKnownMediaFormatsEnum knownFormat)
    {
        FormatID = (int)knownFormat;
        // Any format but PCMA becomes PCMU here; the library keeps each well-known format's own
        // codec.
        Codec = knownFormat == SDPWellKnownMediaFormatsEnum.PCMA ? AudioCodecsEnum.PCMA : AudioCodecsEnum.PCMU;
        ClockRate = 8000;
    }

    public AudioCodecsEnum Codec { get; }
    public int FormatID { get; }
    public int ClockRate { get; }
}
