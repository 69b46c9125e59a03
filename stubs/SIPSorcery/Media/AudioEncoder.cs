// Stand-in for SIPSorcery's AudioEncoder (package SIPSorcery): real G.711 (PCMU and PCMA), the only codecs offered.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public class AudioEncoder : IAudioEncoder
{
    /// <summary>
    /// Both flags are ignored in this stub; the library's AudioEncoder adds linear PCM formats or
    /// Opus to SupportedFormats when they are true.
    /// </summary>
    public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false)
    {
    }

    public List<AudioFormat> SupportedFormats { get; } =
        [new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU), new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA)];

    public byte[] EncodeAudio(short[] pcm, AudioFormat format) =>
        format.Codec == AudioCodecsEnum.PCMA ? pcm.Select(ALawEncode).ToArray() : pcm.Select(MuLawEncode).ToArray();

    public short[] DecodeAudio(byte[] encodedSample, AudioFormat format) =>
        format.Codec == AudioCodecsEnum.PCMA ? encodedSample.Select(ALawDecode).ToArray() : encodedSample.Select(MuLawDecode).ToArray();

    private static byte MuLawEncode(short sample)
    {
        const int bias = 0x84;
        int sign = sample < 0 ? 0x80 : 0;
        int magnitude = Math.Min(Math.Abs((int)sample), 32635) + bias;
        int exponent = 7;
        for (int mask = 0x4000; (magnitude & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
        int mantissa = (magnitude >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    private static short MuLawDecode(byte value)
    {
        int u = ~value & 0xFF;
        int magnitude = ((((u & 0x0F) << 3) + 0x84) << ((u >> 4) & 0x07)) - 0x84;
        return (short)((u & 0x80) != 0 ? -magnitude : magnitude);
    }

    private static byte ALawEncode(short sample)
    {
        int sign = sample >= 0 ? 0x80 : 0;
        int magnitude = Math.Min(Math.Abs((int)sample), 32767) >> 3;
        int exponent = 0;
        for (int m = magnitude >> 5; m > 0 && exponent < 7; m >>= 1) exponent++;
        int mantissa = exponent == 0 ? (magnitude >> 1) & 0x0F : (magnitude >> exponent) & 0x0F;
        return (byte)((sign | (exponent << 4) | mantissa) ^ 0x55);
    }

    private static short ALawDecode(byte value)
    {
        int a = value ^ 0x55;
        int exponent = (a >> 4) & 0x07;
        int mantissa = a & 0x0F;
        int magnitude = exponent == 0 ? (mantissa << 4) + 8 : ((mantissa << 4) + 0x108) << (exponent - 1);
        return (short)((a & 0x80) != 0 ? magnitude : -magnitude);
    }
}
