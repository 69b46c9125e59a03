// Stand-in for SIPSorcery's SIPURI (package SIPSorcery): a sip:/sips: URI, parsed without any lookup.
namespace SIPSorcery.SIP;

public class SIPURI
{
    private readonly string _scheme;
    private readonly string _parameters;

    private SIPURI(string scheme, string user, string host, string parameters)
    {
        _scheme = scheme;
        User = user;
        Host = host;
        _parameters = parameters;
    }

    public string User { get; set; }

    /// <summary>Host with its port when the URI gives one, as in the library.</summary>
    public string Host { get; set; }

    public static SIPURI ParseSIPURI(string uri) =>
        TryParse(uri, out var parsed) ? parsed : throw new FormatException("Invalid SIP URI: " + uri);

    public static bool TryParse(string str, out SIPURI sipURI)
    {
        sipURI = null;
        var text = str?.Trim() ?? "";
        var colon = text.IndexOf(':');
        if (colon <= 0) return false;
        var scheme = text[..colon].ToLowerInvariant();
        if (scheme is not ("sip" or "sips")) return false;
        var rest = text[(colon + 1)..];
        var semicolon = rest.IndexOf(';');
        var address = semicolon < 0 ? rest : rest[..semicolon];
        var at = address.LastIndexOf('@');
        var user = at < 0 ? null : address[..at];
        var host = address[(at + 1)..];
        // Characters that a SIP URI must escape or cannot hold at all.
        if (host.Length == 0 || user == "" || rest.Any(c => char.IsWhiteSpace(c) || c is '<' or '>' or '"' or '#'))
            return false;
        sipURI = new SIPURI(scheme, user, host, semicolon < 0 ? "" : rest[semicolon..]);
        return true;
    }

    public override string ToString() =>
        _scheme + ":" + (User is null ? "" : User + "@") + Host + _parameters;
}
