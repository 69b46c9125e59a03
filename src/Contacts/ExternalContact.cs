namespace TelephoneSip.Contacts;

/// <summary>
/// Contact lu chez un fournisseur en ligne (Google, Microsoft 365) : une entrée par numéro,
/// rattachée à la personne distante par <see cref="PersonId"/>.
/// </summary>
public sealed class ExternalContact
{
    public string PersonId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string Number { get; set; } = string.Empty;
    public string? Company { get; set; }
    public string? Email { get; set; }
}
