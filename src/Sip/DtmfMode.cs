namespace TelephoneSip.Sip;

/// <summary>
/// Envoi des touches pendant un appel : événements RTP (RFC 4733), SIP INFO ou sons dans le flux
/// audio. Les noms sont ceux du réglage enregistré (AppSettings.DtmfMode).
/// </summary>
public enum DtmfMode
{
    RtpEvent,
    SipInfo,
    Inband
}
