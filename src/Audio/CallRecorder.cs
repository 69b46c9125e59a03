using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TelephoneSip.Audio;

/// <summary>
/// Enregistre l'appel en WAV sur un fil dédié.
///
/// Mono : les deux sens mélangés.
/// Stéréo : la voix locale à gauche, la voix distante à droite, pour les séparer de nouveau.
///
/// Les trames des deux sens sont accumulées puis mixées à une cadence fixe de 20 ms. Le fil
/// de réception RTP n'attend jamais, et un retard accumulé au-delà d'une seconde est écarté
/// plutôt que rattrapé.
/// </summary>
public sealed class CallRecorder : IDisposable
{
    private const int SampleRate = 8000;
    /// <summary>20 ms à 8 kHz, comme la pile PCMU. La longueur RIFF est réécrite à l'arrêt.</summary>
    private const int FrameSamples = 160;
    /// <summary>
    /// 50 frames of 20 ms make one second of backlog per direction; past that, Enqueue drops the
    /// oldest frame rather than delaying the mix.
    /// </summary>
    private const int MaxQueuedFrames = 50;

    private readonly ConcurrentQueue<short[]> _local = new();
    private readonly ConcurrentQueue<short[]> _remote = new();
    private readonly FileStream _file;
    private readonly BinaryWriter _writer;
    private readonly Thread _mixer;
    private readonly object _writeLock = new();
    private volatile bool _stopping;
    private long _samplesWritten;
    private bool _disposed;

    public CallRecorder(string path, bool stereo = false)
    {
        Path = path;
        Stereo = stereo;
        EnsureDirectory(System.IO.Path.GetDirectoryName(path));
        // FileShare.Read lets other readers open the file while it is still being recorded.
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
        _writer = new BinaryWriter(_file);
        // The header goes in with a zero data length first, so the samples follow it directly;
        // Stop rewinds and rewrites it with the real length.
        WriteHeader(0);
        _mixer = new Thread(MixLoop) { IsBackground = true, Name = "Enregistrement d'appel" };
        _mixer.Start();
    }

    public string Path { get; }
    public bool Stereo { get; }
    private int Channels => Stereo ? 2 : 1;

    /// <summary>Durée enregistrée.</summary>
    public TimeSpan Duration => TimeSpan.FromSeconds(Interlocked.Read(ref _samplesWritten) / (double)SampleRate);

    /// <summary>Voix locale : à gauche en stéréo, mixée au centre en mono.</summary>
    public void AddLocal(byte[] encoded, bool aLaw) => Enqueue(_local, Decode(encoded, aLaw));

    /// <summary>Voix distante (PCMU ou PCMA) : à droite en stéréo, mixée au centre en mono.</summary>
    public void AddRemote(byte[] payload, int payloadType)
    {
        // Only payload types 0 (PCMU) and 8 (PCMA) are decoded; any other type is ignored and
        // never reaches the mix.
        if (payloadType is 0 or 8)
            Enqueue(_remote, Decode(payload, payloadType == 8));
    }

    /// <summary>
    /// The tone is cut into 160-sample frames and the last one is padded with zeros. The beep's
    /// 3520 samples give exactly 22 frames. These frames bypass Enqueue, so the one-second cap does
    /// not trim a tone.
    /// </summary>
    public void AddTone(short[] samples)
    {
        for (var i = 0; i < samples.Length; i += FrameSamples)
        {
            var length = Math.Min(FrameSamples, samples.Length - i);
            var frame = new short[FrameSamples];
            Array.Copy(samples, i, frame, 0, length);
            _local.Enqueue(frame);
        }
    }

    /// <summary>Bip à deux tons montants.</summary>
    public static short[] BuildBeep()
    {
        // At 8 kHz, 1440 samples is 180 ms per tone and 640 samples is an 80 ms gap, which gives
        // 3520 samples (440 ms) in total.
        const int tone = 1440;
        const int gap = 640;
        var samples = new short[tone * 2 + gap];
        double[] frequencies = [880, 1320];
        var n = 0;
        for (var t = 0; t < 2; t++)
        {
            for (var i = 0; i < tone; i++)
            {
                // An 80-sample (10 ms) linear ramp at both ends of each tone keeps the edges from
                // clicking.
                var fade = Math.Min(1.0, Math.Min(i, tone - i) / 80.0);
                samples[n++] = (short)(Math.Sin(2 * Math.PI * frequencies[t] * i / SampleRate) * 0.3 * fade * short.MaxValue);
            }
            // The gap samples are skipped, not written, and stay zero because a new array starts
            // zeroed.
            n += t == 0 ? gap : 0;
        }
        return samples;
    }

    /// <summary>Assure que le dossier existe, en réessayant plusieurs fois avant d'abandonner.</summary>
    public static void EnsureDirectory(string? directory)
    {
        // No folder part means the current folder, which already exists.
        if (string.IsNullOrEmpty(directory))
            return;
        Exception? last = null;
        // Five attempts, sleeping 150, 300, 450, 600 and 750 ms after each failure, so up to 2.25
        // s in all. An attempt only counts as a success once the directory is seen to exist.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                System.IO.Directory.CreateDirectory(directory!);
                if (System.IO.Directory.Exists(directory))
                    return;
            }
            catch (Exception ex)
            {
                last = ex;
            }
            Thread.Sleep(150 * (attempt + 1));
        }
        // Throws the last exception caught, or an IOException if no attempt actually threw.
        throw last ?? new IOException($"Dossier introuvable : {directory}");
    }

    /// <summary>Arrête l'enregistrement, écrit les dernières trames et referme le fichier.</summary>
    public void Stop()
    {
        // A repeat call returns at once; Dispose also comes through here.
        if (_stopping)
            return;
        _stopping = true;
        // Waits up to 2 s for the mixer to drain the queues. If it is still running after that,
        // the lock and the _disposed flag below stop it from writing into the closed file.
        _mixer.Join(2000);

        // Exclusion sur l'écriture : une trame en cours d'écriture ne peut pas se mêler à la
        // réécriture de l'en-tête RIFF ni écrire dans le fichier refermé.
        lock (_writeLock)
        {
            if (_disposed)
                return;
            _disposed = true;
            try
            {
                // Data length is the per-channel sample count × 2 bytes × channels; for example,
                // 60 s of stereo is 480000 × 4 = 1,920,000 bytes.
                var dataBytes = Interlocked.Read(ref _samplesWritten) * 2 * Channels;
                // The header has a fixed size, so rewriting it at position 0 overwrites it exactly
                // without touching the samples.
                _file.Position = 0;
                WriteHeader(dataBytes);
            }
            finally
            {
                _writer.Dispose();
                _file.Dispose();
            }
        }
    }

    public void Dispose() => Stop();

    private static void Enqueue(ConcurrentQueue<short[]> queue, short[] frame)
    {
        queue.Enqueue(frame);
        while (queue.Count > MaxQueuedFrames && queue.TryDequeue(out _))
        {
            // Retard : on écarte le plus ancien pour rester dans la fenêtre d'une seconde.
        }
    }

    private void MixLoop()
    {
        var clock = Stopwatch.StartNew();
        long frame = 0;
        var frameBuffer = new short[FrameSamples * Channels];
        var buffer = new byte[frameBuffer.Length * 2];
        while (!_stopping)
        {
            // The number of 20 ms frames due since the start. After a stall, every missing frame
            // is written in one burst so the file length keeps matching the elapsed time.
            var due = clock.ElapsedMilliseconds / 20;
            if (frame >= due)
            {
                // When ahead of schedule, a short sleep avoids spinning.
                Thread.Sleep(5);
                continue;
            }
            while (frame < due && !_stopping)
            {
                if (!WriteFrame(frameBuffer, buffer))
                    return;
                frame++;
            }
        }
        // After stop, whatever is still queued in either direction is written out.
        while (!_local.IsEmpty || !_remote.IsEmpty)
        {
            if (!WriteFrame(frameBuffer, buffer))
                break;
        }
    }

    private bool WriteFrame(short[] frame, byte[] buffer)
    {
        // A direction with no frame waiting contributes silence to this slot.
        _local.TryDequeue(out var local);
        _remote.TryDequeue(out var remote);
        for (var i = 0; i < FrameSamples; i++)
        {
            var l = local is not null && i < local.Length ? local[i] : (short)0;
            var r = remote is not null && i < remote.Length ? remote[i] : (short)0;
            if (Stereo)
            {
                frame[2 * i] = l;
                frame[2 * i + 1] = r;
            }
            else
            {
                // On mixe en additionnant puis on borne, plutôt qu'en moyennant : une moyenne
                // diviserait la voix par deux dès que l'un des sens n'a pas de trame.
                frame[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, l + r));
            }
        }
        Buffer.BlockCopy(frame, 0, buffer, 0, buffer.Length);
        lock (_writeLock)
        {
            if (_disposed)
                return false;
            _writer.Write(buffer);
        }
        // Counts samples per channel, so Duration is the same for mono and stereo.
        Interlocked.Add(ref _samplesWritten, FrameSamples);
        return true;
    }

    private void WriteHeader(long dataBytes)
    {
        _writer.Write(new[] { 'R', 'I', 'F', 'F' });
        // The RIFF size covers everything after this field: the 36 header bytes that follow plus
        // the data.
        _writer.Write((int)(36 + dataBytes));
        _writer.Write(new[] { 'W', 'A', 'V', 'E' });
        _writer.Write(new[] { 'f', 'm', 't', ' ' });
        _writer.Write(16);
        _writer.Write((short)1);                          // PCM
        _writer.Write((short)Channels);
        _writer.Write(SampleRate);
        // Byte rate: 8000 × channels × 2, so 32000 bytes per second in stereo.
        _writer.Write(SampleRate * Channels * 2);
        _writer.Write((short)(2 * Channels));
        _writer.Write((short)16);
        _writer.Write(new[] { 'd', 'a', 't', 'a' });
        _writer.Write((int)dataBytes);
        _writer.Flush();
    }

    private static short[] Decode(byte[] encoded, bool aLaw)
    {
        var samples = new short[encoded.Length];
        for (var i = 0; i < encoded.Length; i++)
            samples[i] = aLaw ? ALawToLinear(encoded[i]) : MuLawToLinear(encoded[i]);
        return samples;
    }

    private static short ALawToLinear(byte value)
    {
        // A-law bytes are stored with their even bits inverted; XOR with 0x55 undoes that.
        value ^= 0x55;
        var sign = value & 0x80;
        var exponent = (value & 0x70) >> 4;
        var mantissa = value & 0x0F;
        var pcm = exponent == 0 ? (mantissa << 4) + 8 : ((mantissa << 4) + 0x108) << (exponent - 1);
        return (short)(sign == 0 ? pcm : -pcm);
    }

    private static short MuLawToLinear(byte value)
    {
        // μ-law bytes are stored fully inverted.
        value = (byte)~value;
        var sign = value & 0x80;
        var exponent = (value & 0x70) >> 4;
        var mantissa = value & 0x0F;
        // The 0x84 (132) bias added during encoding is removed here.
        var pcm = (((mantissa << 3) + 0x84) << exponent) - 0x84;
        return (short)(sign == 0 ? pcm : -pcm);
    }
}
