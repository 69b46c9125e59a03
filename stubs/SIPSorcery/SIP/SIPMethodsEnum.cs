// Stand-in for SIPSorcery's SIPMethodsEnum (package SIPSorcery): the request methods the stand-in carries.
namespace SIPSorcery.SIP;

public enum SIPMethodsEnum
{
    INVITE = 3,
    INFO = 8,
}
