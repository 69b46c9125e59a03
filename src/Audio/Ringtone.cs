/*
 * Plays a looping ring, taken from an embedded WAV resource when one exists or else synthesized,
 * and a short double beep, each from its own in-memory WAV stream and SoundPlayer. StartRinging
 * and Stop are guarded by a flag so repeated calls do nothing, and playback errors are swallowed
 * so a machine without sound output keeps running.
 */
using System.IO;
using System.Media;

namespace TelephoneSip.Audio;

/// <summary>
/// Sonnerie et bips, synthétisés en WAV quand la sonnerie embarquée manque.
/// </summary>
public sealed class Ringtone : IDisposable
{
    /// <summary>
    /// Used both to generate the samples and in the header BuildWave writes, so rate and data
    /// always agree.
    /// </summary>
    private const int SampleRate = 22050;
    private readonly MemoryStream _ringStream;
    private readonly MemoryStream _beepStream;
    private readonly SoundPlayer _ringPlayer;
    private readonly SoundPlayer _beepPlayer;
    /// <summary>
    /// Set before playing is attempted, so a failed start still counts as ringing until Stop clears
    /// it.
    /// </summary>
    private bool _ringing;

    public Ringtone()
    {
        // Sonnerie embarquée, sinon 1,5 s à 440 Hz suivies de 2,5 s de silence.
        _ringStream = LoadEmbeddedRingtone() ?? BuildWave([(440, 1.5, 0.60), (0, 2.5, 0)]);
        // Two 0.2 s tones at 440 Hz separated by 0.15 s of silence, at a lower level than the
        // synthesized ring.
        _beepStream = BuildWave([(440, 0.2, 0.18), (0, 0.15, 0), (440, 0.2, 0.18)]);
        _ringPlayer = new SoundPlayer(_ringStream);
        _beepPlayer = new SoundPlayer(_beepStream);
    }

    /// <summary>Nom de la ressource de sonnerie embarquée.</summary>
    private const string RingtoneResource = "ValdaRa.sonnerie.wav";

    private static MemoryStream? LoadEmbeddedRingtone()
    {
        try
        {
            // Null means no resource has that name; otherwise it is copied into a MemoryStream so
            // it stays readable after the resource stream is disposed and can be rewound before
            // each play.
            using var resource = typeof(Ringtone).Assembly.GetManifestResourceStream(RingtoneResource);
            if (resource is null)
                return null;
            var copy = new MemoryStream();
            resource.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Démarre la répétition. Sans effet si déjà en cours.</summary>
    public void StartRinging()
    {
        if (_ringing)
            return;
        _ringing = true;
        try
        {
            // Rewinds the stream before playing so the player reads it again from the RIFF header.
            _ringStream.Position = 0;
            _ringPlayer.PlayLooping();
        }
        catch
        {
            // Pas de carte de son : la fenêtre reste l'avertissement.
        }
    }

    /// <summary>Double-bip de confirmation.</summary>
    public void Beep()
    {
        try
        {
            _beepStream.Position = 0;
            _beepPlayer.Play();
        }
        catch
        {
        }
    }

    /// <summary>Coupe la sonnerie.</summary>
    public void Stop()
    {
        if (!_ringing)
            return;
        _ringing = false;
        try
        {
            _ringPlayer.Stop();
        }
        catch
        {
        }
    }

    /// <summary>Construit un WAV mono 16 bits à partir de tronçons (fréquence en Hz, durée en s, enveloppe 0..1).</summary>
    private static MemoryStream BuildWave((double Frequency, double Seconds, double Envelope)[] segments)
    {
        var data = new MemoryStream();
        using (var writer = new BinaryWriter(data, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            foreach (var (frequency, seconds, envelope) in segments)
            {
                // Example: 1.5 s at 22050 Hz gives 33075 samples; fade is half the count capped at
                // 220 samples, about 10 ms, so even very short segments get both ramps.
                var count = (int)(SampleRate * seconds);
                var fade = Math.Min(count / 2, 220);
                for (var i = 0; i < count; i++)
                {
                    var amplitude = 1.0;
                    // Linear ramps at the start and end of each segment keep the tone from
                    // starting or stopping abruptly.
                    if (fade > 0 && i < fade)
                        amplitude = i / (double)fade;
                    else if (fade > 0 && i > count - fade)
                        amplitude = (count - i) / (double)fade;
                    // A frequency of 0 or less writes silence for the whole segment length.
                    var value = frequency <= 0 ? 0 : Math.Sin(2 * Math.PI * frequency * i / SampleRate) * envelope * amplitude;
                    writer.Write((short)(value * short.MaxValue));
                }
            }
        }
        // Samples are written first so their byte count is known before writing the header that
        // states it.
        var samples = data.ToArray();
        var file = new MemoryStream();
        using (var writer = new BinaryWriter(file, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + samples.Length);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);        // PCM
            writer.Write((short)1);        // mono
            writer.Write(SampleRate);
            writer.Write(SampleRate * 2);  // débit : 44,1 ko/s
            writer.Write((short)2);        // alignement
            writer.Write((short)16);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(samples.Length);
            writer.Write(samples);
        }
        file.Position = 0;
        return file;
    }

    public void Dispose()
    {
        // Stop runs before the players and streams are disposed, so looping playback is halted
        // first.
        Stop();
        _ringPlayer.Dispose();
        _beepPlayer.Dispose();
        _ringStream.Dispose();
        _beepStream.Dispose();
    }
}
