/*
 * Tests audio hardware on its own, without a call. The microphone test opens a PCMU capture
 * endpoint on the chosen input. It decodes each encoded frame to find its peak and reports that
 * peak as a 0..1 level. The tone test opens a PCMU playback endpoint, builds 20 ms mu-law frames
 * of two tones, and feeds them in as if they were received RTP packets, paced in real time. Only
 * one microphone test runs at a time, because starting a new one stops the previous one first.
 */
using System.Net;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace TelephoneSip.Audio;

/// <summary>
/// Teste les micros et haut-parleurs : écoute le micro (niveau en direct)
/// et joue un son de test — sans serveur ni connexion.
/// </summary>
public sealed class AudioTester : IDisposable
{
    /// <summary>Niveau micro 0..1, émis depuis le thread audio.</summary>
    public event Action<double>? LevelChanged;

    private WindowsAudioEndPoint? _microphone;

    public bool IsMicrophoneRunning => _microphone is not null;

    public async Task StartMicrophoneAsync(int inputDeviceIndex)
    {
        await StopMicrophoneAsync().ConfigureAwait(false);
        var mic = new WindowsAudioEndPoint(new AudioEncoder(false, false),
            AudioDevices.DefaultIndex, inputDeviceIndex, false, false);
        // Limits the endpoint to PCMU so that each sample is mu-law, which is what
        // OnMicrophoneSample decodes.
        mic.RestrictFormats(f => f.Codec == AudioCodecsEnum.PCMU);
        var formats = mic.GetAudioSourceFormats();
        if (formats.Count == 0) throw new InvalidOperationException("Aucun format audio disponible pour ce micro.");
        mic.SetAudioSourceFormat(formats[0]);
        mic.OnAudioSourceEncodedSample += OnMicrophoneSample;
        await mic.StartAudio().ConfigureAwait(false);
        // The field is set only after StartAudio succeeds, so if the start throws,
        // IsMicrophoneRunning stays false.
        _microphone = mic;
    }

    public async Task StopMicrophoneAsync()
    {
        var mic = _microphone;
        // The field is cleared before the await, so a repeated call finds no microphone and
        // returns at once.
        _microphone = null;
        if (mic is null) return;
        mic.OnAudioSourceEncodedSample -= OnMicrophoneSample;
        try { await mic.CloseAudio().ConfigureAwait(false); } catch { }
        LevelChanged?.Invoke(0);
    }

    private void OnMicrophoneSample(uint durationRtpUnits, byte[] sample)
    {
        int peak = 0;
        foreach (byte b in sample)
        {
            int v = Math.Abs(MuLawDecode(b));
            if (v > peak) peak = v;
        }
        // The peak is divided by 20000 and capped at 1.0; for example, a peak of 10000 gives 0.5.
        LevelChanged?.Invoke(Math.Min(1.0, peak / 20000.0));
    }

    /// <summary>Joue un court son de test (2 tons) sur la sortie choisie.</summary>
    public async Task PlayTestToneAsync(int outputDeviceIndex)
    {
        var speaker = new WindowsAudioEndPoint(new AudioEncoder(false, false),
            outputDeviceIndex, AudioDevices.DefaultIndex, false, false);
        speaker.RestrictFormats(f => f.Codec == AudioCodecsEnum.PCMU);
        var formats = speaker.GetAudioSinkFormats();
        if (formats.Count == 0) throw new InvalidOperationException("Aucun format audio disponible pour cette sortie.");
        speaker.SetAudioSinkFormat(formats[0]);
        await speaker.StartAudioSink().ConfigureAwait(false);
        try
        {
            // The loopback address only fills the source argument that GotAudioRtp expects.
            var remote = new IPEndPoint(IPAddress.Loopback, 0);
            uint sequence = 0, timestamp = 0;
            long sampleIndex = 0;
            (double freq, int frames)[] segments =
                [(440, 25), (0, 5), (660, 25)]; // 0,5 s de la, 0,1 s de silence, 0,5 s de mi
            foreach (var (freq, frames) in segments)
            {
                for (int f = 0; f < frames; f++)
                {
                    var ulaw = new byte[160];
                    for (int i = 0; i < 160; i++)
                    {
                        // Each tone is at 35 % of full scale. sampleIndex keeps counting across
                        // segments and frames, so the phase of the sine never restarts.
                        double v = freq <= 0 ? 0 : Math.Sin(2 * Math.PI * freq * sampleIndex / 8000.0) * 0.35;
                        ulaw[i] = MuLawEncode((short)(v * 32767));
                        sampleIndex++;
                    }
                    // Each frame is 160 samples at 8 kHz, which is 20 ms. The sequence number
                    // rises by 1 per frame and the timestamp by 160.
                    speaker.GotAudioRtp(remote, 0, sequence++, timestamp, 0, false, ulaw);
                    timestamp += 160;
                    await Task.Delay(20).ConfigureAwait(false);
                }
            }
            await Task.Delay(300).ConfigureAwait(false); // laisse le tampon se vider
        }
        finally
        {
            try { await speaker.CloseAudioSink().ConfigureAwait(false); } catch { }
        }
    }

    public void Dispose() => _ = StopMicrophoneAsync();

    private static short MuLawDecode(byte muLaw)
    {
        int u = ~muLaw & 0xFF;
        int sign = u & 0x80;
        int exponent = (u >> 4) & 0x07;
        int mantissa = u & 0x0F;
        // Standard G.711 mu-law decoding: invert the bits, then rebuild the magnitude from the
        // exponent and mantissa with a bias of 132. For example, 0xCE gives exponent 3 and
        // mantissa 1, so ((8 + 132) << 3) - 132 = 988.
        int magnitude = (((mantissa << 3) + 132) << exponent) - 132;
        return (short)(sign != 0 ? -magnitude : magnitude);
    }

    private static byte MuLawEncode(short pcm)
    {
        int value = pcm;
        int sign = 0;
        if (value < 0) { value = -value; sign = 0x80; }
        // Clipping at 32635 keeps value + 132 below 0x8000, so the exponent search never needs bit
        // 15.
        if (value > 32635) value = 32635;
        value += 132;
        int exponent = 7;
        // Searches from bit 14 downward for the highest set bit. For 1000 plus the bias (1132),
        // bit 10 is the highest set bit, so the exponent is 3. The mantissa is then (1132 >> 6) &
        // 0xF = 1, and the inverted result is 0xCE.
        for (int mask = 0x4000; (value & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
        int mantissa = (value >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }
}
