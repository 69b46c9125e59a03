// Stand-in for SIPSorcery's AudioSourceOptions (package SIPSorcery).
namespace SIPSorcery.Media;

public class AudioSourceOptions
{
    public AudioSourcesEnum AudioSource { get; set; }
}
