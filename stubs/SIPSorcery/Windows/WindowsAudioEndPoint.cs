// Stand-in for SIPSorceryMedia.Windows' WindowsAudioEndPoint (package SIPSorceryMedia.Windows): no
// audio device, so nothing is captured and what is played goes nowhere.
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

public class WindowsAudioEndPoint
{
    private readonly IAudioEncoder _audioEncoder;
    private Func<AudioFormat, bool> _restrict = _ => true;

    /// <summary>
    /// Device indexes and disable flags are ignored in this stub; only the encoder is kept, for the
    /// format lists.
    /// </summary>
    public WindowsAudioEndPoint(IAudioEncoder audioEncoder, int audioOutDeviceIndex = -1, int audioInDeviceIndex = -1,
        bool disableSource = false, bool disableSink = false) => _audioEncoder = audioEncoder;

#pragma warning disable CS0067 // no microphone on the stand-in
    public event EncodedSampleDelegate OnAudioSourceEncodedSample;
#pragma warning restore CS0067

    public void RestrictFormats(Func<AudioFormat, bool> filter) => _restrict = filter ?? (_ => true);

    public List<AudioFormat> GetAudioSourceFormats() => _audioEncoder.SupportedFormats.Where(_restrict).ToList();

    public List<AudioFormat> GetAudioSinkFormats() => GetAudioSourceFormats();

    /// <summary>
    /// This stub keeps no chosen format, whereas the library's end point encodes and decodes with
    /// it.
    /// </summary>
    public void SetAudioSourceFormat(AudioFormat audioFormat)
    {
    }

    public void SetAudioSinkFormat(AudioFormat audioFormat)
    {
    }

    public Task StartAudio() => Task.CompletedTask;
    public Task CloseAudio() => Task.CompletedTask;
    public Task PauseAudio() => Task.CompletedTask;
    public Task ResumeAudio() => Task.CompletedTask;
    public Task StartAudioSink() => Task.CompletedTask;
    public Task CloseAudioSink() => Task.CompletedTask;
    public Task PauseAudioSink() => Task.CompletedTask;
    public Task ResumeAudioSink() => Task.CompletedTask;

    public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID,
        bool marker, byte[] payload)
    {
    }

    public MediaEndPoints ToMediaEndPoints() => new();
}
