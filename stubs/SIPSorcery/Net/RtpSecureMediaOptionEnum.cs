// Stand-in for SIPSorcery's RtpSecureMediaOptionEnum (package SIPSorcery).
namespace SIPSorcery.Net;

public enum RtpSecureMediaOptionEnum
{
    SdesSrtp = 2,
}
