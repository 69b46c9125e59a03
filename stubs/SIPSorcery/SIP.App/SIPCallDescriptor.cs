// Stand-in for SIPSorcery's SIPCallDescriptor (package SIPSorcery): what an outgoing call dials.
using System.Net;

namespace SIPSorcery.SIP.App;

public class SIPCallDescriptor
{
    public SIPCallDescriptor(string username, string password, string uri, string from, string to, string routeSet,
        List<string> customHeaders, string authUsername, SIPCallDirection callDirection, string contentType,
        string content, IPAddress mangleIPAddress)
    {
    }
}
