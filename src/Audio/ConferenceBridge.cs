using System.Collections.Concurrent;
using System.Threading.Tasks;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;
using TelephoneSip.Core;

namespace TelephoneSip.Audio;

/// <summary>
/// Conférence à trois entre l'opérateur et les deux correspondants d'un transfert.
///
/// Chaque correspondant garde son propre échange RTP avec l'opérateur. Sa voix est décodée en
/// PCM et mixée : chacun reçoit l'opérateur et l'autre correspondant, l'opérateur entend les
/// deux correspondants.
/// </summary>
public sealed class ConferenceBridge : IDisposable
{
    private const int FrameSamples = 160;
    /// <summary>
    /// At most 6 frames (120 ms) of backlog per correspondent; older frames are dropped to keep
    /// latency low.
    /// </summary>
    private const int MaxQueued = 6;
    private readonly CallAudio _a;
    private readonly CallAudio _b;
    private readonly WindowsAudioEndPoint _mixer;
    private readonly ConcurrentQueue<short[]> _fromA = new();
    private readonly ConcurrentQueue<short[]> _fromB = new();
    private readonly Action<byte[], int> _onA;
    private readonly Action<byte[], int> _onB;
    private readonly NoiseSuppressor _mixerFilter;
    private bool _running;
    private bool _disposed;
    private uint _localTimestamp;
    private ushort _localSequence;

    public ConferenceBridge(CallAudio a, CallAudio b, int inputDeviceIndex, int outputDeviceIndex)
    {
        _a = a;
        _b = b;
        // Le micro de l'opérateur est dans le mixage qui repart aux deux correspondants : ce
        // filtre l'en débarrasse du bruit de fond avant l'encodage.
        _mixerFilter = new NoiseSuppressor(a.IsNoiseSuppressed);
        // The microphone frames go through the denoising encoder before OnMicrophoneFrame sees
        // them.
        _mixer = new WindowsAudioEndPoint(new DenoisingAudioEncoder(_mixerFilter), outputDeviceIndex, inputDeviceIndex,
            false, false);
        // The local audio device uses PCMA in both directions, which is why the microphone and the
        // reply are handled as A-law below.
        var pcma = new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA);
        _mixer.SetAudioSourceFormat(pcma);
        _mixer.SetAudioSinkFormat(pcma);
        _mixer.OnAudioSourceEncodedSample += OnMicrophoneFrame;
        _onA = (payload, type) => Enqueue(_fromA, payload, type);
        _onB = (payload, type) => Enqueue(_fromB, payload, type);
    }

    public async Task StartAsync()
    {
        // Both calls switch to the conference before their voices are hooked, so no frame arrives
        // while they are only half set up.
        await _a.EnterConferenceAsync().ConfigureAwait(false);
        await _b.EnterConferenceAsync().ConfigureAwait(false);
        _a.RemoteAudio += _onA;
        _b.RemoteAudio += _onB;
        // Set before the audio starts so the first microphone ticks are not thrown away.
        _running = true;
        await _mixer.StartAudioSink().ConfigureAwait(false);
        await _mixer.StartAudio().ConfigureAwait(false);
    }

    public async Task StopAsync()
    {
        if (!_running)
            return;
        _running = false;
        // Les voix sont décrochées d'abord, avant de refermer le son.
        _a.RemoteAudio -= _onA;
        _b.RemoteAudio -= _onB;
        // Each close failure is swallowed so the remaining steps still run.
        try { await _mixer.CloseAudio().ConfigureAwait(false); } catch { }
        try { await _mixer.CloseAudioSink().ConfigureAwait(false); } catch { }
        foreach (var side in new[] { _a, _b })
        {
            try { await side.LeaveConferenceAsync().ConfigureAwait(false); } catch { }
        }
    }

    private static void Enqueue(ConcurrentQueue<short[]> queue, byte[] payload, int payloadType)
    {
        if (payloadType is not 0 and not 8)
            return;
        queue.Enqueue(G711.Decode(payload, aLaw: payloadType == 8));
        // Keep only the newest frames.
        while (queue.Count > MaxQueued && queue.TryDequeue(out _))
        {
            // Retard : on écarte le plus ancien pour ne pas accumuler de décalage.
        }
    }

    /// <summary>
    /// Tic du micro de l'opérateur : il cadence l'envoi du mixage aux deux correspondants et
    /// la restitution des deux correspondants à l'opérateur.
    /// </summary>
    private void OnMicrophoneFrame(uint durationRtpUnits, byte[] encodedMicrophone)
    {
        if (!_running)
            return;

        // Decoded as A-law to match the PCMA source format set in the constructor.
        var micro = G711.Decode(encodedMicrophone, aLaw: true);
        _fromA.TryDequeue(out var fromA);
        _fromB.TryDequeue(out var fromB);
        // At least 160 samples; a shorter track is padded with silence by Mix.
        var length = Math.Max(FrameSamples, micro.Length);

        try
        {
            // Chacun reçoit le mixage des deux autres, pas son propre son.
            try { _a.SendEncoded(G711.Encode(G711.Mix(micro, fromB, length), _a.NegotiatedALaw)); } catch { }
            try { _b.SendEncoded(G711.Encode(G711.Mix(micro, fromA, length), _b.NegotiatedALaw)); } catch { }

            // L'opérateur entend les deux correspondants.
            var reply = G711.Encode(G711.Mix(fromA, fromB, length), aLaw: true);
            // The sequence number and timestamp wrap around on overflow; the timestamp advances by
            // the number of samples in the frame.
            _localSequence++;
            _localTimestamp += (uint)length;
            _mixer.GotAudioRtp(null, 0, _localSequence, _localTimestamp, (int)SDPWellKnownMediaFormatsEnum.PCMA, false, reply);
        }
        catch
        {
            // Un correspondant détaché ne doit pas interrompre le fil audio.
        }
    }

    public void Dispose()
    {
        // Dispose runs only once.
        if (_disposed)
            return;
        _disposed = true;
        // The suppressor is freed only after the stop has finished, once the microphone no longer
        // feeds it.
        StopAsync().ContinueWith(_ => _mixerFilter.Dispose());
    }
}
