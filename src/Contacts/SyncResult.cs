namespace TelephoneSip.Contacts;

/// <summary>Résultat d'une passe de synchronisation d'un annuaire externe.</summary>
public sealed class SyncResult
{
    /// <summary>Relecture complète : les fiches reçues remplacent toutes celles de la source.</summary>
    public bool Full { get; set; }

    /// <summary>Curseur à reprendre à la passe suivante (jeton de synchronisation ou lien delta).</summary>
    public string? Cursor { get; set; }

    /// <summary>Une entrée par numéro de chaque personne lue.</summary>
    public List<ExternalContact> Upserts { get; } = [];

    /// <summary>Personnes lues, même sans numéro : leurs anciens numéros sont remplacés.</summary>
    public List<string> TouchedPersons { get; } = [];

    /// <summary>Personnes supprimées dans l'annuaire externe.</summary>
    public List<string> DeletedPersons { get; } = [];
}
