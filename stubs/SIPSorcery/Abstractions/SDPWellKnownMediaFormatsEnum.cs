// Stand-in for SIPSorceryMedia.Abstractions' SDPWellKnownMediaFormatsEnum (package SIPSorceryMedia.Abstractions):
// the G.711 payload types.
namespace SIPSorceryMedia.Abstractions;

public enum SDPWellKnownMediaFormatsEnum
{
    PCMU = 0,
    PCMA = 8,
}
