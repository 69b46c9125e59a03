// Stand-in for SIPSorcery's IMediaSession (package SIPSorcery): the media a call carries.
namespace SIPSorcery.SIP.App;

public interface IMediaSession
{
}
