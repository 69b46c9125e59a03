// Stand-in for SIPSorcery's VoIPMediaSessionConfig (package SIPSorcery).
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public class VoIPMediaSessionConfig
{
    public MediaEndPoints MediaEndPoint { get; set; }
    public RtpSecureMediaOptionEnum RtpSecureMediaOption { get; set; }
}
