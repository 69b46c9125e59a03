// Stand-in for SIPSorcery's ISIPServerUserAgent (package SIPSorcery): the answering side of an incoming call.
namespace SIPSorcery.SIP.App;

public interface ISIPServerUserAgent
{
}
