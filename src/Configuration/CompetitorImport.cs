using System.Xml;
using System.Xml.Linq;

namespace TelephoneSip.Configuration;

/// <summary>
/// Lit les comptes SIP et les contacts d'un autre logiciel de téléphonie installé sur le poste :
/// MicroSIP (<c>microsip.ini</c> et <c>Contacts.xml</c>) et Zoiper 5 (<c>Config.xml</c> et
/// <c>Contacts.xml</c>). Les mots de passe ne sont jamais repris.
/// </summary>
public static class CompetitorImport
{
    /// <summary>Les configurations trouvées à leur place habituelle (données d'application).</summary>
    public static List<ImportSource> Detect()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var found = new List<ImportSource>();
        foreach (var path in new[] { Path.Combine(appData, "MicroSIP", "microsip.ini"), Path.Combine(appData, "Zoiper5", "Config.xml") })
            if (File.Exists(path) && TryRead(path) is { IsEmpty: false } source)
                found.Add(source);
        return found;
    }

    /// <summary>
    /// Lit un fichier choisi : <c>microsip.ini</c>, <c>Config.xml</c> de Zoiper ou un
    /// <c>Contacts.xml</c> ; null s'il est illisible ou d'un autre format.
    /// </summary>
    public static ImportSource? TryRead(string path)
    {
        try
        {
            if (path.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
                return ReadMicroSip(path);
            var root = XDocument.Load(path).Root;
            if (root?.Name.LocalName == "contacts")
            {
                // MicroSIP writes each contact as attributes, Zoiper as child elements.
                var microSip = root.Elements("contact").Any(c => c.Attribute("number") != null);
                var contacts = new ImportSource { Software = microSip ? "MicroSIP" : "Zoiper" };
                contacts.Contacts.AddRange(ReadContacts(root));
                return contacts;
            }
            return root?.Element("accounts") != null ? ReadZoiper(path, root) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// <c>microsip.ini</c> : une section [AccountN] par compte (label, server, proxy, domain,
    /// username, authID, displayName, transport, SRTP).
    /// </summary>
    private static ImportSource ReadMicroSip(string path)
    {
        var source = new ImportSource { Software = "MicroSIP" };
        foreach (var (section, keys) in ReadIni(path))
        {
            if (!section.StartsWith("Account", StringComparison.OrdinalIgnoreCase)) continue;
            string? Value(string key) => keys.TryGetValue(key, out var v) && v.Length > 0 ? v : null;
            var user = Value("username");
            var server = Value("server") ?? Value("domain");
            if (user == null || server == null) continue;
            var transport = Transport(Value("transport"));
            var (host, port) = HostAndPort(server, transport);
            source.Accounts.Add(new ImportedAccount
            {
                Label = Value("label") ?? "",
                User = user,
                Server = host,
                Port = port,
                Transport = transport,
                AuthUser = Value("authID"),
                OutboundProxy = Value("proxy"),
                // "optional" or "mandatory"; empty when SRTP is off.
                Srtp = Value("SRTP") is { } srtp && srtp != "0",
                DisplayName = Value("displayName"),
            });
        }
        AddContactsBeside(path, source);
        return source;
    }

    /// <summary>
    /// <c>Config.xml</c> de Zoiper 5 : options/accounts/account (name, username, protocol,
    /// SIP_domain, SIP_auth_username, SIP_outbound_proxy, SIP_caller_id, SIP_transport_type).
    /// </summary>
    private static ImportSource ReadZoiper(string path, XElement root)
    {
        var source = new ImportSource { Software = "Zoiper" };
        foreach (var account in root.Element("accounts")!.Elements("account"))
        {
            string? Value(string name) => account.Element(name)?.Value.Trim() is { Length: > 0 } v ? v : null;
            // Zoiper also holds IAX accounts: only SIP ones are taken.
            if (Value("protocol") is { } protocol && !protocol.Equals("sip", StringComparison.OrdinalIgnoreCase)) continue;
            var user = Value("username");
            var domain = Value("SIP_domain");
            if (user == null || domain == null) continue;
            var transport = Transport(Value("SIP_transport_type"));
            var (host, port) = HostAndPort(domain, transport);
            source.Accounts.Add(new ImportedAccount
            {
                Label = Value("name") ?? "",
                User = user,
                Server = host,
                Port = port,
                Transport = transport,
                AuthUser = Value("SIP_use_auth_username") == "false" ? null : Value("SIP_auth_username"),
                OutboundProxy = Value("SIP_use_outbound_proxy") == "false" ? null : Value("SIP_outbound_proxy"),
                Srtp = account.Elements().Any(e => e.Name.LocalName.Contains("srtp", StringComparison.OrdinalIgnoreCase)
                    && e.Value.Trim() is "1" or "true" or "enabled"),
                DisplayName = Value("SIP_caller_id"),
            });
        }
        AddContactsBeside(path, source);
        return source;
    }

    /// <summary>Les deux logiciels rangent leurs contacts dans un <c>Contacts.xml</c> à côté de leur configuration.</summary>
    private static void AddContactsBeside(string path, ImportSource source)
    {
        var file = Path.Combine(Path.GetDirectoryName(path) ?? "", "Contacts.xml");
        if (File.Exists(file) && XDocument.Load(file).Root is { } root)
            source.Contacts.AddRange(ReadContacts(root));
    }

    /// <summary>
    /// MicroSIP : <c>&lt;contact number="…" name="…"/&gt;</c> ; Zoiper : des éléments enfants
    /// (display_as, first_name, last_name, company, et le numéro dans un élément phone).
    /// </summary>
    private static IEnumerable<(string Name, string Number)> ReadContacts(XElement root)
    {
        foreach (var contact in root.Elements("contact"))
        {
            string? Child(string name) => contact.Element(name)?.Value.Trim() is { Length: > 0 } v ? v : null;
            var number = (string?)contact.Attribute("number")
                ?? contact.Descendants().FirstOrDefault(e => !e.HasElements
                    && (e.Name.LocalName.Contains("phone") || e.Name.LocalName.Contains("number"))
                    && e.Value.Any(char.IsDigit))?.Value;
            if (string.IsNullOrWhiteSpace(number)) continue;
            var fullName = string.Join(" ", new[] { Child("first_name"), Child("last_name") }.Where(n => n != null));
            var name = (string?)contact.Attribute("name") ?? Child("display_as") ?? Child("display_name")
                ?? (fullName.Length > 0 ? fullName : Child("company"));
            yield return (string.IsNullOrWhiteSpace(name) ? number.Trim() : name.Trim(), number.Trim());
        }
    }

    /// <summary>« udp », « tcp », « tls » (ou 0, 1, 2) ; UDP pour toute autre valeur.</summary>
    private static string Transport(string? value) => value?.ToLowerInvariant() switch
    {
        "tcp" or "1" => "TCP",
        "tls" or "2" => "TLS",
        _ => "UDP",
    };

    /// <summary>« hôte:port » ; sans port, 5061 en TLS et 5060 sinon.</summary>
    private static (string Host, int Port) HostAndPort(string server, string transport)
    {
        var colon = server.LastIndexOf(':');
        if (colon > 0 && int.TryParse(server[(colon + 1)..], out var port))
            return (server[..colon], port);
        return (server, transport == "TLS" ? 5061 : 5060);
    }

    private static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                sections[line[1..^1].Trim()] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            else if (line.IndexOf('=') is > 0 and var equals && !line.StartsWith(';'))
                current[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
        return sections;
    }
}
