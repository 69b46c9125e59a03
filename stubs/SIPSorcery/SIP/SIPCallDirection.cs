// Stand-in for SIPSorcery's SIPCallDirection (package SIPSorcery).
namespace SIPSorcery.SIP;

public enum SIPCallDirection
{
    Out = 2,
}
