// Stand-in for SIPSorceryMedia.Abstractions' AudioSamplingRatesEnum (package SIPSorceryMedia.Abstractions).
namespace SIPSorceryMedia.Abstractions;

public enum AudioSamplingRatesEnum
{
    Rate8KHz = 8000,
}
