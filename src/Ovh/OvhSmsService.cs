namespace TelephoneSip.Ovh;

/// <summary>Service SMS du compte OVHcloud : son nom, les crédits restants et ses expéditeurs activés.</summary>
public sealed class OvhSmsService
{
    public string Name { get; init; } = "";

    public double CreditsLeft { get; init; }

    /// <summary>Expéditeurs dont le statut est « enable ».</summary>
    public List<string> Senders { get; init; } = [];
}
