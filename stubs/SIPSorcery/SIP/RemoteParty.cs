// Stand-in only, with no counterpart in SIPSorcery: the far end of a call on the stand-in transport.
// It takes what the program sends (responses, hold, DTMF, transfers, hang-up), never hangs up by
// itself, and lets a test cancel a call that SIPTransport.PresentIncomingCall presented.
using System.Text;

namespace SIPSorcery.SIP;

public sealed class RemoteParty
{
    private readonly object _lock = new();
    private readonly StringBuilder _dtmf = new();

    public string CallId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>Last status the program sent for the call (0 before any, Ok once answered).</summary>
    public SIPResponseStatusCodesEnum LastStatus { get; private set; }

    public string RedirectTarget { get; private set; }
    public string TransferTarget { get; private set; }

    /// <summary>Outbound proxy that the call came through (the one the line registered through), or null.</summary>
    public string Proxy { get; internal set; }
    public bool OnHold { get; private set; }
    public bool HungUp { get; private set; }
    public bool IsCancelled { get; private set; }
    public string Dtmf { get { lock (_lock) return _dtmf.ToString(); } }

    internal event Action Cancelled;

    /// <summary>The caller gives up before the call is answered (a CANCEL).</summary>
    public void Cancel()
    {
        lock (_lock)
        {
            if (IsCancelled || LastStatus >= SIPResponseStatusCodesEnum.Ok) return;
            IsCancelled = true;
        }
        Cancelled?.Invoke();
    }

    /// <summary>Takes a response; a call has one final response, and none once cancelled.</summary>
    internal bool Respond(SIPResponseStatusCodesEnum status, string target = null)
    {
        lock (_lock)
        {
            if (IsCancelled || LastStatus >= SIPResponseStatusCodesEnum.Ok) return false;
            LastStatus = status;
            RedirectTarget = target;
            return true;
        }
    }

    internal void Receive(SIPRequest request)
    {
        // SIP INFO as application/dtmf-relay: "Signal=5".
        var signal = request.Body?.Split('\n').FirstOrDefault(l => l.StartsWith("Signal=", StringComparison.OrdinalIgnoreCase));
        if (request.Method == SIPMethodsEnum.INFO && signal?.Trim().Length == 8)
            ReceiveDtmf(signal.Trim()[7]);
    }

    internal void ReceiveDtmf(char key)
    {
        lock (_lock) _dtmf.Append(key);
    }

    internal void SetHold(bool onHold) => OnHold = onHold;

    internal void Refer(string target) => TransferTarget = target;

    internal void Bye() => HungUp = true;
}
