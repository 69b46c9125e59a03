namespace TelephoneSip.Core;

/// <summary>Une version publiée sur le serveur de mise à jour, et son installateur.</summary>
public sealed class UpdateInfo
{
    public UpdateInfo(Version version, string url, string? sha256)
    {
        Version = version;
        Url = url;
        Sha256 = sha256;
    }

    public Version Version { get; }

    /// <summary>La version telle qu'on l'affiche : « 2.4.1 ».</summary>
    public string VersionText => Version.ToString(Version.Build < 0 ? 2 : 3);

    /// <summary>Adresse de l'installateur.</summary>
    public string Url { get; }

    /// <summary>Empreinte SHA-256 de l'installateur, si le serveur la donne.</summary>
    public string? Sha256 { get; }
}
