// Stand-in for SIPSorcery's SIPDialogue (package SIPSorcery): an established call with the far end.
namespace SIPSorcery.SIP;

public class SIPDialogue
{
    internal SIPDialogue(RemoteParty party) => Party = party;

    internal RemoteParty Party { get; }

    public string CallId => Party.CallId;

    public SIPRequest GetInDialogRequest(SIPMethodsEnum method) =>
        new(method, new SIPHeader(null, null, 0, CallId), Party);
}
