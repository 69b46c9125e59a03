// Stand-in for SIPSorcery's ISIPClientUserAgent (package SIPSorcery): the calling side of an outgoing call.
namespace SIPSorcery.SIP.App;

public interface ISIPClientUserAgent
{
}
