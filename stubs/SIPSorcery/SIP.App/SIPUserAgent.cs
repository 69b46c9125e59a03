// Stand-in for SIPSorcery's SIPUserAgent (package SIPSorcery): one call with the stand-in's far end.
// An outgoing call rings, then the far end answers; the far end never hangs up or holds by itself.
namespace SIPSorcery.SIP.App;

public class SIPUserAgent : IDisposable
{
    private static readonly TimeSpan RingDelay = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan AnswerDelay = TimeSpan.FromMilliseconds(300);
    private readonly CancellationTokenSource _dialing = new();
    private RemoteParty _party;

    /// <summary>
    /// Transport and proxy are ignored in this stub, whereas the library's user agent sends its SIP
    /// requests through them.
    /// </summary>
    public SIPUserAgent(SIPTransport transport, SIPEndPoint outboundProxy, bool isTransportExclusive = false)
    {
    }

    public SIPDialogue Dialogue { get; private set; }

    public event Action<ISIPClientUserAgent, SIPResponse> ClientCallRinging;
    public event Action<ISIPServerUserAgent, SIPRequest> ServerCallCancelled;
#pragma warning disable CS0067 // raised by the library on the far end's failure, BYE or hold; the stand-in's far end sends none
    public event Action<ISIPClientUserAgent, string, SIPResponse> ClientCallFailed;
    public event Action<SIPDialogue> OnCallHungup;
    public event Action RemotePutOnHold;
    public event Action RemoteTookOffHold;
#pragma warning restore CS0067

    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
    {
        var uas = new SIPServerUserAgent(inviteRequest.Party);
        _party = inviteRequest.Party;
        _party.Cancelled += () => ServerCallCancelled?.Invoke(uas, null);
        return uas;
    }

    public Task<bool> Answer(ISIPServerUserAgent uas, IMediaSession mediaSession)
    {
        var party = ((SIPServerUserAgent)uas).Party;
        if (!party.Respond(SIPResponseStatusCodesEnum.Ok)) return Task.FromResult(false);
        Dialogue = new SIPDialogue(party);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Descriptor, media session and ring timeout are ignored. This stub rings and answers after
    /// fixed delays unless Cancel comes first, where the library sends an INVITE.
    /// </summary>
    public async Task<bool> Call(SIPCallDescriptor callDescriptor, IMediaSession mediaSession, int ringTimeout = 0)
    {
        var party = new RemoteParty();
        _party = party;
        try
        {
            await Task.Delay(RingDelay, _dialing.Token).ConfigureAwait(false);
            ClientCallRinging?.Invoke(null, new SIPResponse(SIPResponseStatusCodesEnum.Ringing));
            await Task.Delay(AnswerDelay, _dialing.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        party.Respond(SIPResponseStatusCodesEnum.Ok);
        Dialogue = new SIPDialogue(party);
        return true;
    }

    public void Cancel() => _dialing.Cancel();

    public void Hangup()
    {
        _party?.Bye();
        Dialogue = null;
    }

    public Task SendDtmf(byte key)
    {
        // RFC 4733 events: 0-9, then 10 for * and 11 for #.
        _party?.ReceiveDtmf(key < 10 ? (char)('0' + key) : key == 10 ? '*' : '#');
        return Task.CompletedTask;
    }

    public void PutOnHold() => _party?.SetHold(true);

    public void TakeOffHold() => _party?.SetHold(false);

    /// <summary>
    /// Returns true at once and ignores timeout and token, where the library waits for the far
    /// end's answer to its REFER.
    /// </summary>
    public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct)
    {
        if (Dialogue is null) return Task.FromResult(false);
        Dialogue.Party.Refer(destination.ToString());
        return Task.FromResult(true);
    }

    public Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct)
    {
        if (Dialogue is null || transferee is null) return Task.FromResult(false);
        Dialogue.Party.Refer("replaces:" + transferee.CallId);
        return Task.FromResult(true);
    }

    public void Dispose() => _dialing.Cancel();
}
