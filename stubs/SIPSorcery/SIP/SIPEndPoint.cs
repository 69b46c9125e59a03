// Stand-in for SIPSorcery's SIPEndPoint (package SIPSorcery): an address a SIP message goes to.
using System.Net;

namespace SIPSorcery.SIP;

public class SIPEndPoint
{
    private readonly string _text;

    private SIPEndPoint(string text) => _text = text;

    /// <summary>As in the library, only an address given as an IP gives an end point; a host name gives null.</summary>
    public static SIPEndPoint ParseSIPEndPoint(string sipEndPointStr)
    {
        if (!SIPURI.TryParse(sipEndPointStr, out var uri)) return null;
        return IPEndPoint.TryParse(uri.Host, out _) ? new SIPEndPoint(uri.ToString()) : null;
    }

    public override string ToString() => _text;
}
