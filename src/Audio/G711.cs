/*
 * Converts between 8-bit G.711 codes, A-law or μ-law, and 16-bit linear samples, one byte per
 * sample in both directions, and adds two sample tracks with saturation so that ConferenceBridge
 * can decode, mix and re-encode each party's audio.
 */
namespace TelephoneSip.Audio;

/// <summary>
/// Utilitaires G.711 et mixage pour la conférence.
/// </summary>
public static class G711
{
    public static short[] Decode(byte[] encoded, bool aLaw)
    {
        var samples = new short[encoded.Length];
        for (var i = 0; i < encoded.Length; i++)
            samples[i] = aLaw ? ALawToLinear(encoded[i]) : MuLawToLinear(encoded[i]);
        return samples;
    }

    public static byte[] Encode(short[] samples, bool aLaw)
    {
        var encoded = new byte[samples.Length];
        for (var i = 0; i < samples.Length; i++)
            encoded[i] = aLaw ? LinearToALaw(samples[i]) : LinearToMuLaw(samples[i]);
        return encoded;
    }

    public static short ALawToLinear(byte value)
    {
        value ^= 0x55;
        var sign = value & 0x80;
        var exponent = (value & 0x70) >> 4;
        var mantissa = value & 0x0F;
        // Exponent 0 is the linear segment. Example: 0x55 XORs to 0, so sign, exponent and
        // mantissa are all 0 and the sample is +8.
        var pcm = exponent == 0 ? (mantissa << 4) + 8 : ((mantissa << 4) + 0x108) << (exponent - 1);
        return (short)(sign == 0 ? pcm : -pcm);
    }

    public static short MuLawToLinear(byte value)
    {
        value = (byte)~value;
        var sign = value & 0x80;
        var exponent = (value & 0x70) >> 4;
        var mantissa = value & 0x0F;
        // Example: 0xFF inverts to 0, giving (0 + 0x84) − 0x84 = 0, which is μ-law silence.
        var pcm = (((mantissa << 3) + 0x84) << exponent) - 0x84;
        return (short)(sign == 0 ? pcm : -pcm);
    }

    public static byte LinearToALaw(short pcm)
    {
        // Sign is 0x80 for zero or positive input and 0 for negative input, the reverse of the
        // μ-law encoder; the XOR with 0xD5 below clears it again for positives, which is what
        // ALawToLinear reads as positive.
        var sign = (~pcm >> 8) & 0x80;
        // Negating short.MinValue would overflow the short, so it becomes short.MaxValue instead.
        if (sign == 0)
            pcm = pcm == short.MinValue ? short.MaxValue : (short)-pcm;
        if (pcm > 32635) pcm = 32635;
        int exponent;
        int mantissa;
        if (pcm >= 256)
        {
            exponent = 7;
            // Finds the highest set bit from bit 14 down; with pcm between 256 and 32635 the
            // exponent ends between 1 and 7.
            for (var mask = 0x4000; (pcm & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
            mantissa = (pcm >> (exponent + 3)) & 0x0F;
        }
        else
        {
            exponent = 0;
            mantissa = pcm >> 4;
        }
        return (byte)((sign | (exponent << 4) | mantissa) ^ 0xD5);
    }

    public static byte LinearToMuLaw(short pcm)
    {
        var sign = (pcm >> 8) & 0x80;
        if (sign != 0)
            pcm = pcm == short.MinValue ? short.MaxValue : (short)-pcm;
        if (pcm > 32635)
            pcm = 32635;
        // With the 0x84 bias, input 0 gives exponent 0 and mantissa 0, so it encodes as 0xFF after
        // the inversion.
        pcm += 0x84;
        var exponent = 7;
        for (var mask = 0x4000; (pcm & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
        var mantissa = (pcm >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    /// <summary>Somme saturée ; une piste absente ou trop courte compte pour du silence.</summary>
    public static short[] Mix(short[] a, short[] b, int length)
    {
        var mixed = new short[length];
        for (var i = 0; i < length; i++)
        {
            var x = a is not null && i < a.Length ? a[i] : 0;
            var y = b is not null && i < b.Length ? b[i] : 0;
            var sum = x + y;
            // Example: 30000 + 10000 = 40000 is clamped to 32767 instead of wrapping to a negative
            // value.
            mixed[i] = (short)(sum > short.MaxValue ? short.MaxValue : sum < short.MinValue ? short.MinValue : sum);
        }
        return mixed;
    }
}
