namespace TelephoneSip.Configuration;

/// <summary>Un compte SIP lu dans la configuration d'un autre logiciel (sans son mot de passe).</summary>
public sealed class ImportedAccount
{
    public string Label { get; set; } = "";
    public string User { get; set; } = "";
    public string Server { get; set; } = "";
    public int Port { get; set; } = 5060;
    /// <summary>« UDP », « TCP » ou « TLS ».</summary>
    public string Transport { get; set; } = "UDP";
    public string? AuthUser { get; set; }
    public string? OutboundProxy { get; set; }
    public bool Srtp { get; set; }
    public string? DisplayName { get; set; }

    /// <summary>Serveur, port et transport, pour la liste des comptes.</summary>
    public string Summary => $"{Server}:{Port} · {Transport}" + (Srtp ? " · SRTP" : "");
}
