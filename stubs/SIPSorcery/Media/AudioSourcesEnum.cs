// Stand-in for SIPSorcery's AudioSourcesEnum (package SIPSorcery).
namespace SIPSorcery.Media;

public enum AudioSourcesEnum
{
    None = 0,
    Silence = 1,
}
