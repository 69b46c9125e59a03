// Stand-in for SIPSorcery's SIPRegistrationUserAgent (package SIPSorcery): the registrar always
// accepts; the address of record is then reachable, through the outbound proxy when one is given,
// by SIPTransport.PresentIncomingCall.
namespace SIPSorcery.SIP.App;

public class SIPRegistrationUserAgent
{
    private readonly SIPTransport _transport;
    private readonly SIPURI _aor;
    private readonly SIPEndPoint _outboundProxy;
    private volatile bool _stopped;

    public SIPRegistrationUserAgent(SIPTransport sipTransport, SIPEndPoint outboundProxy, SIPURI sipAccountAOR,
        string authUsername, string password, string realm, string registrarHost, SIPURI contactURI, int expiry,
        string[] customHeaders)
    {
        _transport = sipTransport;
        _aor = sipAccountAOR;
        _outboundProxy = outboundProxy;
    }

    public event Action<SIPURI, SIPResponse> RegistrationSuccessful;
#pragma warning disable CS0067 // raised by the library when a registrar refuses; the stand-in's never does
    public event Action<SIPURI, SIPResponse, string> RegistrationFailed;
    public event Action<SIPURI, SIPResponse, string> RegistrationTemporaryFailure;
#pragma warning restore CS0067

    /// <summary>
    /// Sends no REGISTER and ignores credentials and expiry, unlike SIPSorcery: success is raised
    /// once, on a pool thread, and never refreshed.
    /// </summary>
    public void Start()
    {
        _stopped = false;
        _ = Task.Run(() =>
        {
            if (_stopped) return;
            _transport.Bind(_aor, _outboundProxy);
            _transport.Trace("REGISTER " + _aor + (_outboundProxy is null ? "" : " via " + _outboundProxy) + " accepted");
            RegistrationSuccessful?.Invoke(_aor, new SIPResponse(SIPResponseStatusCodesEnum.Ok));
        });
    }

    /// <summary>
    /// No unregistering request is sent.
    /// </summary>
    public void Stop()
    {
        _stopped = true;
        _transport.Unbind(_aor);
    }
}
