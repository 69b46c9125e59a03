using System.Net;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace TelephoneSip.Audio;

/// <summary>
/// Audio d'un appel : le micro sortant est encodé (PCMU/PCMA) après
/// suppression de bruit éventuelle, et la voix entrante est lue sur le
/// haut-parleur choisi.
/// </summary>
public sealed class CallAudio : IDisposable
{
    private readonly WindowsAudioEndPoint? _endPoint;
    private bool _disposed;
    private bool _muted;
    private volatile CallRecorder? _recorder;
    private int _microphoneFrames;
    private int _receivedPackets;

    /// <summary>
    /// Session "message vocal" : ni micro ni haut-parleur, elle envoie du
    /// silence et reçoit la voix de l'appelant.
    /// </summary>
    public static CallAudio CreateVoicemail() => new();

    private CallAudio()
    {
        // Voicemail sessions have no endpoint, so every _endPoint check in this class is false for
        // them.
        IsVoicemail = true;
        Session = new VoIPMediaSession(format =>
            format.Codec == AudioCodecsEnum.PCMU || format.Codec == AudioCodecsEnum.PCMA);
        // Sends silence so the remote side still receives an RTP stream while the caller speaks.
        Session.AudioExtrasSource.SetSource(new AudioSourceOptions
        {
            AudioSource = AudioSourcesEnum.Silence
        });
        OrderCodecs();
        // Accepts RTP from any source address, so voice still arrives when it comes from an
        // address other than the one announced in SDP.
        Session.AcceptRtpFromAny = true;
        Session.OnRtpPacketReceived += OnRtpPacketReceived;
    }

    private readonly object _statsLock = new();
    private bool _statsStarted;
    private bool _statsPaused;
    private int _lastSequence;
    private int _windowExpected;
    private int _windowReceived;
    private DateTime _windowStartUtc;
    private DateTime _lastPacketUtc;
    private long _lastArrivalTicks;
    private uint _lastRtpTimestamp;
    private double _jitterMs;
    private double _lossPercent; // portion perdue sur la fenêtre courante

    /// <summary>Indique si la suppression de bruit du TRANSMIS est active en ce moment.</summary>
    public bool IsNoiseSuppressed => NoiseFilter?.Enabled ?? false;

    /// <summary>Suppresseur de bruit du transmis (null pour la session message vocal).</summary>
    public NoiseSuppressor? NoiseFilter { get; }

    /// <summary>Indique si cette session est un "message vocal" (aucun matériel audio).</summary>
    public bool IsVoicemail { get; }

    public CallAudio(int inputDeviceIndex, int outputDeviceIndex,
        bool useSrtp = false, bool noiseSuppression = false)
    {
        // The filter is always created, even when disabled, so it can be switched on during the
        // call.
        NoiseFilter = new NoiseSuppressor(noiseSuppression);
        _endPoint = new WindowsAudioEndPoint(
            new DenoisingAudioEncoder(NoiseFilter),
            outputDeviceIndex, inputDeviceIndex, false, false);
        _endPoint.RestrictFormats(format =>
            format.Codec == AudioCodecsEnum.PCMU || format.Codec == AudioCodecsEnum.PCMA);

        Session = useSrtp
            ? new VoIPMediaSession(new VoIPMediaSessionConfig
            {
                MediaEndPoint = _endPoint.ToMediaEndPoints(),
                RtpSecureMediaOption = SIPSorcery.Net.RtpSecureMediaOptionEnum.SdesSrtp
            })
            : new VoIPMediaSession(_endPoint.ToMediaEndPoints());
        // Must run before any SDP offer is built, because the offer lists codecs in capability
        // order.
        OrderCodecs();
        Session.AcceptRtpFromAny = true;
        Session.OnRtpPacketReceived += OnRtpPacketReceived;
        _endPoint.OnAudioSourceEncodedSample += OnMicrophoneSample;
    }

    /// <summary>
    /// Paquet de voix reçu : charge utile encodée et type de payload RTP.
    /// </summary>
    public event Action<byte[], int>? RemoteAudio;

    /// <summary>
    /// True sauf si le codec négocié est PCMU.
    /// </summary>
    public bool NegotiatedALaw =>
        Session.AudioStream?.NegotiatedFormat.Name() != "PCMU";

    /// <summary>Envoie une trame de voix déjà encodée.</summary>
    public void SendEncoded(byte[] frame)
    {
        Session.SendAudio((uint)frame.Length, frame);
    }

    /// <summary>
    /// Entrée de conférence : le micro et le haut-parleur de la session
    /// passent en pause.
    /// </summary>
    public async Task EnterConferenceAsync()
    {
        if (_endPoint is null) return;
        // Both directions pause; the conference mixer then carries the voice through RemoteAudio
        // and SendEncoded.
        await _endPoint.PauseAudio().ConfigureAwait(false);
        await _endPoint.PauseAudioSink().ConfigureAwait(false);
    }

    public async Task LeaveConferenceAsync()
    {
        if (_endPoint is null || _disposed) return;
        await _endPoint.ResumeAudioSink().ConfigureAwait(false);
        // Leaving a conference must not reopen a muted microphone.
        if (!_muted) await _endPoint.ResumeAudio().ConfigureAwait(false);
    }

    /// <summary>Indique si l'appel est en cours d'enregistrement.</summary>
    public bool IsRecording => _recorder is not null;

    /// <summary>Enregistreur de l'appel en cours (null s'il n'y en a pas).</summary>
    public CallRecorder? Recorder => _recorder;

    /// <summary>
    /// Démarre l'enregistrement de l'appel dans le fichier <paramref name="path"/>,
    /// ajoute un bip d'avertissement au fichier et le diffuse à l'interlocuteur.
    /// Retourne l'enregistreur (celui déjà actif le cas échéant).
    /// </summary>
    public async Task<CallRecorder> StartRecordingAsync(string path, bool beep = true,
        bool stereo = false)
    {
        // A second start returns the active recorder without another beep.
        if (_recorder is { } active) return active;
        var recorder = new CallRecorder(path, stereo);
        // The recorder is published before the beep, so remote voice arriving meanwhile is also
        // captured.
        _recorder = recorder;

        if (beep)
        {
            var bip = CallRecorder.BuildBeep();
            recorder.AddTone(bip);   // dans le fichier
            await SendToneAsync(bip).ConfigureAwait(false); // chez l'interlocuteur
        }
        return recorder;
    }

    /// <summary>Diffuse un son PCM 16 bits 8 kHz vers l'interlocuteur.</summary>
    public Task PlayAsync(short[] samples) => SendToneAsync(samples);

    /// <summary>Arrête l'enregistrement. Retourne le chemin du fichier, ou null.</summary>
    public string? StopRecording()
    {
        // Atomic swap ensures only one caller stops a given recorder, even with concurrent stop
        // and dispose.
        var recorder = Interlocked.Exchange(ref _recorder, null);
        if (recorder is null) return null;
        recorder.Stop();
        return recorder.Path;
    }

    /// <summary>
    /// Envoie un son PCM 16 bits 8 kHz vers l'interlocuteur : coupe momentanément
    /// le micro pendant la diffusion, puis le rétablit s'il n'est pas en sourdine.
    /// </summary>
    private async Task SendToneAsync(short[] samples)
    {
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            foreach (var s in samples) w.Write(s);
            // 50 ms de silence en fin de son.
            for (int i = 0; i < 8000 * 50 / 1000; i++) w.Write((short)0);
        }
        stream.Position = 0;

        // Microphone frames are paused so they do not mix with the injected sound in the RTP
        // stream.
        if (_endPoint is not null) await _endPoint.PauseAudio().ConfigureAwait(false);
        try
        {
            await Session.AudioExtrasSource
                .SendAudioFromStream(stream, AudioSamplingRatesEnum.Rate8KHz)
                .ConfigureAwait(false);
        }
        catch { }
        finally
        {
            // Resumes only if the user has not muted meanwhile; otherwise the pause remains as the
            // mute.
            if (!_muted && _endPoint is not null)
                await _endPoint.ResumeAudio().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Place PCMA puis PCMU en tête des codecs locaux, avant l'offre SDP.
    /// </summary>
    private void OrderCodecs()
    {
        var capabilities = Session.AudioLocalTrack.Capabilities;
        var preferred = capabilities
            .OrderBy(format => format.Name() switch
            {
                "PCMA" => 0,
                "PCMU" => 1,
                _ => 2
            })
            .ToList();
        // Cleared and refilled in place, so the session keeps the same list object.
        capabilities.Clear();
        capabilities.AddRange(preferred);
    }

    /// <summary>Remet à zéro les compteurs du transport audio.</summary>
    public void ResetCounters()
    {
        Interlocked.Exchange(ref _microphoneFrames, 0);
        Interlocked.Exchange(ref _receivedPackets, 0);
    }

    /// <summary>Décrit l'état actuel du transport, pour le diagnostic.</summary>
    public string DescribeCounters() =>
        $"{Volatile.Read(ref _microphoneFrames)} trame(s) du micro, " +
        $"{Volatile.Read(ref _receivedPackets)} paquet(s) de voix reçu(s)";

    /// <summary>Décrit où et en quoi la voix sortante est envoyée.</summary>
    public string DescribeSending()
    {
        string destination = Session.AudioStream?.DestinationEndPoint?.ToString() ?? "inconnue";
        string codec = Session.AudioStream?.NegotiatedFormat.Name() ?? "?";
        uint sent = Session.AudioStream?.RtcpSession?.PacketsSentCount ?? 0;
        return $"envoi vers {destination} ({codec}), {sent} paquet(s) envoyé(s)";
    }

    /// <summary>
    /// Qualité réseau de la voix REÇUE, jugée directement à la cadence d'arrivée
    /// des paquets : 4 excellente, 3 bonne, 2 moyenne, 1 mauvaise.
    /// Avant le premier paquet ou en attente, retourne 0 ; sans paquet depuis 3 s, 1.
    /// </summary>
    public int GetQualityLevel()
    {
        lock (_statsLock)
        {
            if (!_statsStarted || _statsPaused) return 0;
            // Checked before loss and jitter, since those keep their last values when packets stop
            // arriving.
            if ((DateTime.UtcNow - _lastPacketUtc).TotalSeconds > 3) return 1;
            if (_lossPercent < 1 && _jitterMs < 20) return 4;
            if (_lossPercent < 3 && _jitterMs < 40) return 3;
            if (_lossPercent < 8 && _jitterMs < 80) return 2;
            return 1;
        }
    }

    private void OnRtpPacketReceived(IPEndPoint remoteEndPoint,
        SIPSorcery.Net.SDPMediaTypesEnum mediaType, SIPSorcery.Net.RTPPacket packet)
    {
        if (mediaType != SIPSorcery.Net.SDPMediaTypesEnum.audio ||
            packet.Header.PayloadType >= 96) return;
        Interlocked.Increment(ref _receivedPackets);
        _recorder?.AddRemote(packet.Payload, packet.Header.PayloadType);
        RemoteAudio?.Invoke(packet.Payload, packet.Header.PayloadType);

        var now = DateTime.UtcNow;
        int sequence = packet.Header.SequenceNumber;
        uint timestamp = packet.Header.Timestamp;
        lock (_statsLock)
        {
            if (_statsPaused) return;
            // A silence over 2 s restarts the window, while GetQualityLevel reports 1 from 3 s, so
            // a long gap ends up as "poor" and not as loss.
            if (!_statsStarted || (now - _lastPacketUtc).TotalSeconds > 2)
            {
                // Premier paquet, ou reprise après un silence : on repart de zéro
                // pour ne pas compter une interruption comme une perte.
                _statsStarted = true;
                _windowStartUtc = now;
                _windowExpected = 0;
                _windowReceived = 0;
                _jitterMs = 0;
            }
            else
            {
                // Sequence numbers wrap at 65536; e.g. last 65535 then 1 gives gap 2.
                int gap = (sequence - _lastSequence + 65536) % 65536;
                if (gap > 0 && gap < 3000) // un saut beaucoup plus ample = remise en ordre
                {
                    _windowExpected += gap;
                    _windowReceived++;
                    // Écart d'arrivée comparé à l'avance sur l'horloge RTP (0,125 ms/unité).
                    double transit = (now.Ticks - _lastArrivalTicks) / 10_000.0;
                    // 8 RTP units per ms at 8 kHz; the int cast turns a backward timestamp into a
                    // negative value.
                    double rtp = (int)(timestamp - _lastRtpTimestamp) / 8.0;
                    // Running average with gain 1/16, as in RTP interarrival jitter.
                    _jitterMs += (Math.Abs(transit - rtp) - _jitterMs) / 16.0;
                }
            }
            _lastSequence = sequence;
            _lastRtpTimestamp = timestamp;
            _lastArrivalTicks = now.Ticks;
            _lastPacketUtc = now;

            // Loss is recomputed only every 3 s of packets; between updates the last value is
            // reported.
            if ((now - _windowStartUtc).TotalSeconds >= 3 && _windowExpected > 0)
            {
                // A duplicate or out-of-order packet can make received exceed expected, hence the
                // floor at zero.
                _lossPercent = Math.Max(0, 100.0 * (_windowExpected - _windowReceived) / _windowExpected);
                _windowStartUtc = now;
                _windowExpected = 0;
                _windowReceived = 0;
            }
        }
    }

    public VoIPMediaSession Session { get; }

    /// <summary>
    /// Met l'appel en attente, puis coupe le haut-parleur.
    /// </summary>
    public async Task HoldAsync()
    {
        // Paused before hold so the falling stream is not counted as loss.
        lock (_statsLock) _statsPaused = true; // le flux chute : ce n'est pas une perte réseau
        await Session.PutOnHold().ConfigureAwait(false);
        if (_endPoint is not null) await _endPoint.PauseAudioSink().ConfigureAwait(false);
    }

    public async Task ResumeAsync()
    {
        await Session.TakeOffHold().ConfigureAwait(false);
        if (_endPoint is null) return;
        // Relance le haut-parleur, puis redémarre le micro s'il n'est pas en sourdine.
        await _endPoint.ResumeAudioSink().ConfigureAwait(false);
        try
        {
            // The microphone is paused and restarted after 150 ms so capture starts again cleanly
            // after hold.
            await _endPoint.PauseAudio().ConfigureAwait(false);
            await Task.Delay(150).ConfigureAwait(false);
            if (!_muted) await _endPoint.ResumeAudio().ConfigureAwait(false);
        }
        catch { }
        ResetCounters(); // repart d'un bilan net pour le diagnostic
        // Statistics start fresh from the next packet, so the pause is never counted as loss.
        lock (_statsLock) { _statsPaused = false; _statsStarted = false; }
    }

    /// <summary>
    /// Émet un DTMF directement dans le flux audio RTP : deux fréquences
    /// combinées pendant ~160 ms. Filet de secours pour les destinations
    /// qui ignorent le RFC 2833 ou annoncent un autre payload type.
    /// </summary>
    public async Task SendInbandDtmfAsync(char key)
    {
        if (!TryGetDtmfFrequencies(key, out var low, out var high)) return;
        // 1280 samples of tone and 480 of silence at 8 kHz (160 ms and 60 ms).
        const int toneSamples = 8000 * 160 / 1000;
        const int gapSamples = 8000 * 60 / 1000;
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            for (int i = 0; i < toneSamples; i++)
            {
                double sample = (Math.Sin(2 * Math.PI * low * i / 8000.0) +
                                 Math.Sin(2 * Math.PI * high * i / 8000.0)) * 0.35;
                w.Write((short)(sample * 32767));
            }
            for (int i = 0; i < gapSamples; i++) w.Write((short)0);
        }
        stream.Position = 0;

        if (_endPoint is not null) await _endPoint.PauseAudio().ConfigureAwait(false);
        try
        {
            await Session.AudioExtrasSource
                .SendAudioFromStream(stream, AudioSamplingRatesEnum.Rate8KHz)
                .ConfigureAwait(false);
        }
        finally
        {
            if (!_muted && _endPoint is not null)
                await _endPoint.ResumeAudio().ConfigureAwait(false);
        }
    }

    private static bool TryGetDtmfFrequencies(char key, out double low, out double high)
    {
        // Keypad laid out in four rows of four: the row picks the low tone, the column the high
        // one; e.g. '5' at index 5 gives 770 and 1336 Hz.
        const string keys = "123A456B789C*0#D";
        double[] lows = { 697, 770, 852, 941 };
        double[] highs = { 1209, 1336, 1477, 1633 };
        int index = keys.IndexOf(key);
        if (index < 0) { low = high = 0; return false; }
        low = lows[index / 4];
        high = highs[index % 4];
        return true;
    }

    public async Task SetMutedAsync(bool muted)
    {
        // Stored even without an endpoint so later resumes respect mute.
        _muted = muted;
        if (_endPoint is null) return;
        if (muted)
            await _endPoint.PauseAudio().ConfigureAwait(false);
        else
            await _endPoint.ResumeAudio().ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before cleanup so a second call and LeaveConferenceAsync do nothing.
        _disposed = true;
        StopRecording();
        Session.Close("fin d'appel");
        NoiseFilter?.Dispose();
    }

    private void OnMicrophoneSample(uint duration, byte[] sample)
    {
        Interlocked.Increment(ref _microphoneFrames);
        // Alimente l'enregistreur avec la voix sortante.
        _recorder?.AddLocal(sample, Session.AudioStream?.NegotiatedFormat.Name() != "PCMU");
    }
}
