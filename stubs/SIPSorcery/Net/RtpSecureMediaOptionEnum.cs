// Stand-in for SIPSorcery's RtpSecureMediaOptionEnum (package SIPSorcery).
namespace SIPSorcery.Net;

public enum RtpSecureMediaOptionEnum
{
    None = 0,
    DtlsSrtp = 1,
    SdesSrtp = 2,
}
