// Stand-in for SIPSorcery's VoIPMediaSession (package SIPSorcery): the media of one call. It offers
// G.711, opens no RTP socket, sends nowhere and receives nothing.
using System.Net;
using SIPSorcery.Net;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public class VoIPMediaSession : IMediaSession
{
    public VoIPMediaSession(Func<AudioFormat, bool> restrictFormats)
    {
        var formats = new AudioEncoder().SupportedFormats.Where(f => restrictFormats?.Invoke(f) ?? true);
        AudioLocalTrack = new MediaStreamTrack(formats
            .Select(f => new SDPAudioVideoMediaFormat((SDPWellKnownMediaFormatsEnum)f.FormatID)).ToList());
        AudioStream = new AudioStream(AudioLocalTrack);
    }

    public VoIPMediaSession(VoIPMediaSessionConfig config) : this(config.MediaEndPoint)
    {
    }

    /// <summary>
    /// The end points are ignored, unlike SIPSorcery, which plays and captures through them.
    /// </summary>
    public VoIPMediaSession(MediaEndPoints mediaEndPoint) : this((Func<AudioFormat, bool>)null)
    {
    }

    public AudioExtrasSource AudioExtrasSource { get; } = new();
    public MediaStreamTrack AudioLocalTrack { get; }
    public AudioStream AudioStream { get; }
    public bool AcceptRtpFromAny { get; set; }

#pragma warning disable CS0067 // no RTP arrives on the stand-in
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket> OnRtpPacketReceived;
#pragma warning restore CS0067

    /// <summary>
    /// Counts the sample only; SIPSorcery encodes it and sends it as RTP.
    /// </summary>
    public void SendAudio(uint durationRtpUnits, byte[] sample) => AudioStream.RtcpSession.CountSent();

    public Task PutOnHold() => Task.CompletedTask;

    public Task TakeOffHold() => Task.CompletedTask;

    public void Close(string reason)
    {
    }
}
