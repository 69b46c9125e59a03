// Stand-in for SIPSorcery's SIPResponse (package SIPSorcery): a status the far end answers with.
namespace SIPSorcery.SIP;

public class SIPResponse
{
    internal SIPResponse(SIPResponseStatusCodesEnum status) => Status = status;

    public SIPResponseStatusCodesEnum Status { get; }
}
