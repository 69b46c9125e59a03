// Stand-in for SIPSorcery's AudioExtrasSource (package SIPSorcery): sounds sent into a call; they go nowhere.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public class AudioExtrasSource
{
    internal AudioExtrasSource()
    {
    }

    public void SetSource(AudioSourceOptions sourceOptions)
    {
    }

    /// <summary>Reads the 16-bit PCM stream to its end, as sending it would.</summary>
    public Task SendAudioFromStream(Stream audioStream, AudioSamplingRatesEnum streamSampleRate) =>
        audioStream.CopyToAsync(Stream.Null);
}
