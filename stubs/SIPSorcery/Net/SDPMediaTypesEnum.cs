// Stand-in for SIPSorcery's SDPMediaTypesEnum (package SIPSorcery).
namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum
{
    audio = 0,
}
