// Stand-in for SIPSorcery's SIPMethodsEnum (package SIPSorcery): the request methods the stand-in carries.
namespace SIPSorcery.SIP;

public enum SIPMethodsEnum
{
    NONE = 0,
    INVITE = 3,
    INFO = 8,
}
