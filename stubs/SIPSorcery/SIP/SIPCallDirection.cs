// Stand-in for SIPSorcery's SIPCallDirection (package SIPSorcery).
namespace SIPSorcery.SIP;

public enum SIPCallDirection
{
    None = 0,
    In = 1,
    Out = 2,
}
