namespace TelephoneSip.Sip;

/// <summary>Transport du compte SIP.</summary>
public enum SipTransportKind
{
    Udp,
    Tcp,
    Tls
}
