namespace TelephoneSip.Sip;

/// <summary>Informations du compte SIP utilisées pour l'authentification.</summary>
public sealed class SipAccount
{
    /// <summary>
    /// Values are stored as given; only authUser and outboundProxy are trimmed and blank turns into
    /// null.
    /// </summary>
    public SipAccount(
        string user,
        string password,
        string server,
        int port,
        SipTransportKind transport,
        int expirySeconds,
        string? authUser = null,
        string? outboundProxy = null)
    {
        User = user;
        Password = password;
        Server = server;
        Port = port;
        Transport = transport;
        ExpirySeconds = expirySeconds;
        // Identifiant d'authentification SIP distinct du numéro, facultatif ; sinon on utilise l'extension.
        AuthUser = string.IsNullOrWhiteSpace(authUser) ? null : authUser.Trim();
        // SIP Proxy / Registrar de sortant facultatif. Null ⇀ on utilise l'adresse du domaine SIP.
        OutboundProxy = string.IsNullOrWhiteSpace(outboundProxy) ? null : outboundProxy.Trim();
    }

    public string User { get; }
    public string Password { get; }
    public string Server { get; }
    public int Port { get; }
    public SipTransportKind Transport { get; }
    public int ExpirySeconds { get; }
    /// <summary>Identifiant d'authentification SIP (digest) ; null ⇀ on utilise l'extension.</summary>
    public string? AuthUser { get; }
    /// <summary>Proxy/registrar sortant SIP facultatif, null ou vide ⇀ on utilise l'adresse du domaine SIP.</summary>
    public string? OutboundProxy { get; }

    public bool UseTcp => Transport == SipTransportKind.Tcp;
    public bool UseTls => Transport == SipTransportKind.Tls;
    public string TransportName => Transport switch
    {
        SipTransportKind.Tls => "TLS",
        SipTransportKind.Tcp => "TCP",
        _ => "UDP"
    };

    /// <summary>
    /// UDP is the SIP default transport, so no transport parameter is added.
    /// </summary>
    public string TransportParameter => Transport switch
    {
        SipTransportKind.Tls => ";transport=tls",
        SipTransportKind.Tcp => ";transport=tcp",
        _ => ""
    };

    /// <summary>
    /// For UDP a bare host:port is used; TCP and TLS need a sip: URI carrying the transport
    /// parameter.
    /// </summary>
    public string RegistrarAddress => Transport == SipTransportKind.Udp
        ? Server + ":" + Port
        : "sip:" + Server + ":" + Port + TransportParameter;
}
