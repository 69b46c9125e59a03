using System.Net;
using System.Net.Sockets;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using TelephoneSip.Core;
using TelephoneSip.Logging;

namespace TelephoneSip.Sip;

/// <summary>
/// Une ligne SIP : le transport, l'enregistrement auprès de l'opérateur, les appels entrants qu'il
/// présente et les appels sortants. Une instance par ligne.
/// </summary>
public sealed class SipService : IDisposable
{
    private const string Category = "SIP";

    private readonly FileLog _log;
    /// <summary>Protects the transport, registration and account, which Start and Stop replace together.</summary>
    private readonly object _lock = new();
    private SIPTransport? _transport;
    private SIPRegistrationUserAgent? _registration;
    private SIPEndPoint? _outboundProxy;
    private SipAccount? _account;
    private bool _trace;
    private string? _displayName;
    private string? _presentedNumber;
    private bool _keepPlus;

    public SipService(FileLog log) => _log = log;

    /// <summary>Identifiant de la ligne supplémentaire ; null pour la ligne principale.</summary>
    public string? LineId { get; init; }
    public string? LineLabel { get; init; }
    public RegistrationState State { get; private set; }

    public event Action<RegistrationState, string?>? StateChanged;
    public event Action<SipCallLeg>? IncomingCall;

    /// <summary>Ouvre le transport et lance l'enregistrement du compte ; remplace une connexion en cours.</summary>
    public void Start(SipAccount account, bool trace)
    {
        SIPRegistrationUserAgent registration;
        var outboundProxy = account.OutboundProxy is { } proxy ? ResolveProxy(proxy, account) : null;
        lock (_lock)
        {
            StopCore();
            var transport = new SIPTransport();
            if (trace) transport.EnableTraceLogs();
            var any = new IPEndPoint(IPAddress.Any, 0);
            transport.AddSIPChannel(account.UseTls ? new SIPTLSChannel(any)
                : account.UseTcp ? new SIPTCPChannel(any) : new SIPUDPChannel(any));
            transport.SIPTransportRequestReceived += OnRequestReceived;
            _outboundProxy = outboundProxy;
            var aor = SIPURI.ParseSIPURI("sip:" + account.User + "@" + account.Server);
            registration = new SIPRegistrationUserAgent(transport, _outboundProxy, aor, account.AuthUser ?? account.User,
                account.Password, null, account.RegistrarAddress, null, account.ExpirySeconds, null);
            var where = account.User + "@" + account.Server + " (" + account.TransportName + ")";
            registration.RegistrationSuccessful += (_, _) =>
                SetState(registration, RegistrationState.Connected, "Connecté : " + where);
            registration.RegistrationTemporaryFailure += (_, _, error) =>
                SetState(registration, RegistrationState.Connecting, "Nouvel essai de connexion (" + error + ")");
            registration.RegistrationFailed += (_, _, error) =>
                SetState(registration, RegistrationState.Error, "Connexion refusée par l'opérateur : " + error);
            _transport = transport;
            _registration = registration;
            _account = account;
            _trace = trace;
        }
        SetState(registration, RegistrationState.Connecting, "Connexion à " + account.Server + "…");
        registration.Start();
    }

    /// <summary>Désenregistre la ligne et ferme le transport.</summary>
    public void Stop()
    {
        bool wasStarted;
        lock (_lock)
        {
            wasStarted = _transport is not null;
            StopCore();
            _account = null;
        }
        if (wasStarted) SetState(null, RegistrationState.Disconnected, "Déconnecté.");
    }

    /// <summary>Relance la connexion du compte en cours (réseau revenu, sortie de veille).</summary>
    public void Reconnect(string reason)
    {
        SipAccount? account;
        bool trace;
        lock (_lock)
        {
            account = _account;
            trace = _trace;
        }
        if (account is null) return;
        _log.Info(Category, $"{Name} : reconnexion ({reason}).");
        Start(account, trace);
    }

    /// <summary>Nom présenté et numéro présenté (chaîne de numérotation) des appels sortants.</summary>
    public void SetCallerIdentity(string? displayName, string? presentedNumber)
    {
        _displayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Replace("\"", "").Trim();
        _presentedNumber = string.IsNullOrWhiteSpace(presentedNumber) ? null : presentedNumber;
    }

    /// <summary>Garder le « + » international (sinon « 00 ») dans les numéros envoyés à l'opérateur.</summary>
    public void SetDialFormat(bool keepPlus) => _keepPlus = keepPlus;

    /// <summary>Prépare un appel sortant ; null tant que la ligne n'est pas enregistrée.</summary>
    public SipCallLeg? CreateOutgoingCall(string number)
    {
        SIPTransport? transport;
        SipAccount? account;
        lock (_lock)
        {
            transport = _transport;
            account = _account;
        }
        if (State != RegistrationState.Connected || transport is null || account is null) return null;
        var uri = BuildNumberUri(number) ?? throw new ArgumentException("numéro impossible à composer : " + number);
        var from = (_displayName is null ? "" : "\"" + _displayName + "\" ")
            + "<sip:" + (DialUser(_presentedNumber) ?? account.User) + "@" + account.Server + ">";
        var descriptor = new SIPCallDescriptor(account.User, account.Password, uri, from, uri, null, null,
            account.AuthUser, SIPCallDirection.Out, "application/sdp", null, null);
        _log.Info(Category, $"{Name} : appel sortant vers {uri}.");
        return new SipCallLeg(new SIPUserAgent(transport, _outboundProxy), descriptor, number, transport, LineId, LineLabel);
    }

    /// <summary>URI SIP d'un numéro chez l'opérateur de la ligne ; null sans compte ou pour un numéro inexploitable.</summary>
    public string? BuildNumberUri(string number)
    {
        var account = _account;
        var user = DialUser(PhoneNumberFormatter.ToDialString(number, out _));
        if (account is null || user is null) return null;
        // '#' must be escaped in the user part of a SIP URI.
        var uri = "sip:" + user.Replace("#", "%23") + "@" + account.Server + ":" + account.Port + account.TransportParameter;
        return SIPURI.TryParse(uri, out _) ? uri : null;
    }

    public void Dispose() => Stop();

    private string Name => LineLabel ?? "Ligne principale";

    /// <summary>
    /// Point d'entrée du proxy sortant ; un nom d'hôte est d'abord résolu, car la pile SIP ne prend
    /// qu'une adresse IP. Null, et une alerte au journal, quand le proxy est inutilisable.
    /// </summary>
    private SIPEndPoint? ResolveProxy(string proxy, SipAccount account)
    {
        // A proxy given as a bare host gets the account's transport.
        var text = SIPURI.TryParse(proxy, out _) ? proxy : "sip:" + proxy + account.TransportParameter;
        try
        {
            if (SIPEndPoint.ParseSIPEndPoint(text) is { } endPoint) return endPoint;
            var uri = SIPURI.ParseSIPURI(text);
            var colon = uri.Host.LastIndexOf(':');
            var address = Dns.GetHostAddresses(colon < 0 ? uri.Host : uri.Host[..colon])
                .OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
            uri.Host = (address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString())
                + (colon < 0 ? "" : uri.Host[colon..]);
            return SIPEndPoint.ParseSIPEndPoint(uri.ToString()) ?? throw new FormatException(uri.ToString());
        }
        catch (Exception ex)
        {
            _log.Warn(Category, $"{Name} : proxy sortant « {proxy} » inutilisable, connexion sans proxy.", ex);
            return null;
        }
    }

    private string? DialUser(string? dial) =>
        dial is not null && _keepPlus && dial.StartsWith("00", StringComparison.Ordinal) ? "+" + dial[2..] : dial;

    private void StopCore()
    {
        _registration?.Stop();
        if (_transport is not null)
        {
            _transport.SIPTransportRequestReceived -= OnRequestReceived;
            _transport.Shutdown();
        }
        _registration = null;
        _transport = null;
    }

    /// <summary>
    /// A null registration is a local change; otherwise only the current registration's events
    /// count, so a late answer to a replaced one is ignored.
    /// </summary>
    private void SetState(SIPRegistrationUserAgent? registration, RegistrationState state, string detail)
    {
        lock (_lock)
        {
            if (registration is not null && !ReferenceEquals(registration, _registration)) return;
            State = state;
        }
        if (state == RegistrationState.Error) _log.Warn(Category, $"{Name} : {detail}");
        else _log.Info(Category, $"{Name} : {detail}");
        StateChanged?.Invoke(state, detail);
    }

    private Task OnRequestReceived(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request)
    {
        // Requests within a call (To tagged) go to that call's user agent; only a new INVITE makes a leg.
        var transport = _transport;
        if (request.Method != SIPMethodsEnum.INVITE || request.Header.To?.ToTag is not null || transport is null)
            return Task.CompletedTask;
        var ua = new SIPUserAgent(transport, _outboundProxy);
        var uas = ua.AcceptCall(request);
        var leg = new SipCallLeg(ua, uas, request, transport, LineId, LineLabel);
        uas.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);
        _log.Info(Category, $"{Name} : appel entrant de {PhoneNumberFormatter.Format(leg.CallerNumber)}.");
        try { IncomingCall?.Invoke(leg); }
        catch (Exception ex) { _log.Error(Category, "Appel entrant non traité.", ex); }
        return Task.CompletedTask;
    }
}
