// Stand-in for SIPSorceryMedia.Abstractions' AudioCodecsEnum (package SIPSorceryMedia.Abstractions).
namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum
{
    PCMU,
    PCMA,
}
