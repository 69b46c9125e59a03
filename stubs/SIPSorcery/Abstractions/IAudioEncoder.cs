// Stand-in for SIPSorceryMedia.Abstractions' IAudioEncoder (package SIPSorceryMedia.Abstractions).
namespace SIPSorceryMedia.Abstractions;

public interface IAudioEncoder
{
    List<AudioFormat> SupportedFormats { get; }
    byte[] EncodeAudio(short[] pcm, AudioFormat format);
    short[] DecodeAudio(byte[] encodedSample, AudioFormat format);
}
