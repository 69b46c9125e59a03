// Stand-in for SIPSorcery's SIPResponseStatusCodesEnum (package SIPSorcery): the SIP status codes
// TelephoneSip sends or reads, with their real values.
namespace SIPSorcery.SIP;

public enum SIPResponseStatusCodesEnum
{
    Ringing = 180,
    Ok = 200,
    MovedTemporarily = 302,
    Unauthorised = 401,
    Forbidden = 403,
    NotFound = 404,
    ProxyAuthenticationRequired = 407,
    RequestTimeout = 408,
    TemporarilyUnavailable = 480,
    BusyHere = 486,
    RequestTerminated = 487,
    NotAcceptableHere = 488,
    ServiceUnavailable = 503,
    BusyEverywhere = 600,
    Decline = 603,
}
