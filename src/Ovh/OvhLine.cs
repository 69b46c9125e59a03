using TelephoneSip.Core;

namespace TelephoneSip.Ovh;

/// <summary>Une ligne SIP d'un compte de téléphonie OVHcloud, telle que l'API la décrit.</summary>
public sealed class OvhLine
{
    public string BillingAccount { get; init; } = "";
    /// <summary>Le numéro de la ligne, qui sert aussi d'identifiant SIP.</summary>
    public string ServiceName { get; init; } = "";
    public string Description { get; init; } = "";
    public bool CanChangePassword { get; init; }
    public int SimultaneousLines { get; init; }
    /// <summary>Le serveur SIP de la ligne.</summary>
    public string Domain { get; init; } = "";

    /// <summary>Le numéro de la ligne, mis en forme.</summary>
    public string NumberText => PhoneNumberFormatter.Format(ServiceName);

    /// <summary>La description donnée chez OVH quand elle dit autre chose que le numéro, sinon le numéro.</summary>
    public string Title => Description.Length > 0 && Description != ServiceName ? Description : NumberText;
}
