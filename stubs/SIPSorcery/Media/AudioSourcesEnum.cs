// Stand-in for SIPSorcery's AudioSourcesEnum (package SIPSorcery).
namespace SIPSorcery.Media;

public enum AudioSourcesEnum
{
    Silence = 1,
}
