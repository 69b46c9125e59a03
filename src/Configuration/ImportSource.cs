namespace TelephoneSip.Configuration;

/// <summary>Ce qu'un autre logiciel de téléphonie laisse sur le poste : ses comptes et ses contacts.</summary>
public sealed class ImportSource
{
    /// <summary>Nom du logiciel (« MicroSIP », « Zoiper »).</summary>
    public string Software { get; init; } = "";
    public List<ImportedAccount> Accounts { get; } = [];
    public List<(string Name, string Number)> Contacts { get; } = [];

    public bool IsEmpty => Accounts.Count == 0 && Contacts.Count == 0;
}
