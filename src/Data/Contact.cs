using System.Windows.Media;
using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>Fiche contact normalisée, persistée en SQLite.</summary>
public sealed class Contact
{
    /// <summary>Identifiant en base (0 tant que non enregistré).</summary>
    public long Id { get; set; }
    /// <summary>Nom affiché (composé de prénom et nom).</summary>
    public string Name { get; set; } = "";
    /// <summary>Prénom.</summary>
    public string? FirstName { get; set; }
    /// <summary>Nom de famille.</summary>
    public string? LastName { get; set; }
    /// <summary>Intitulé du poste.</summary>
    public string? JobTitle { get; set; }
    /// <summary>Vrai si le contact est marqué favori.</summary>
    public bool IsFavorite { get; set; }
    /// <summary>Noms des entreprises (dénormalisé) — gardé pour les listes et les exports.</summary>
    public string? Company { get; set; }
    /// <summary>Identifiant de l’entreprise rattachée.</summary>
    public long? CompanyId { get; set; }
    /// <summary>Entreprises rattachées au contact.</summary>
    public List<Company> CompanyRefs { get; set; } = new();
    /// <summary>Noms des entreprises rattachées au contact.</summary>
    public List<string> CompanyNames { get; set; } = new();

    /// <summary>Première entreprise rattachée, s'il y en a une.</summary>
    public Company? CompanyRef => CompanyRefs.Count > 0 ? CompanyRefs[0] : null;
    /// <summary>Entreprises rattachées, séparées par « · » (vide si aucune).</summary>
    public string CompaniesText => CompanyRefs.Count > 0
        ? string.Join(" · ", CompanyRefs.Select(c => c.Name))
        : Company ?? "";
    /// <summary>Affaire liée au contact.</summary>
    public string? CaseName { get; set; }
    /// <summary>Taux horaire.</summary>
    public double? HourlyRate { get; set; }
    /// <summary>Rôle du contact (nom dans <see cref="ContactDirectory.RelationTypes"/>).</summary>
    public string? RelationType { get; set; }
    /// <summary>Statut de consentement marketing (<see cref="ContactLabels.OptIn"/> / <see cref="ContactLabels.OptOut"/>).</summary>
    public string? Consent { get; set; }
    /// <summary>Date/heure du consentement enregistré.</summary>
    public DateTimeOffset? ConsentAt { get; set; }
    /// <summary>Ligne d’adresse postale.</summary>
    public string? Address { get; set; }
    /// <summary>Complément d’adresse (étage, porte…).</summary>
    public string? Address2 { get; set; }
    /// <summary>Code postal.</summary>
    public string? PostalCode { get; set; }
    /// <summary>Ville.</summary>
    public string? City { get; set; }
    /// <summary>Pays.</summary>
    public string? Country { get; set; }
    /// <summary>Notes libres.</summary>
    public string? Annotation { get; set; }
    /// <summary>URL du profil LinkedIn.</summary>
    public string? LinkedIn { get; set; }
    /// <summary>URL du site personnel ou professionnel.</summary>
    public string? Website { get; set; }
    /// <summary>Langue de correspondance.</summary>
    public string? Language { get; set; }
    /// <summary>Chemin de la photo dans le cache local.</summary>
    public string? PhotoPath { get; set; }
    /// <summary>Annuaire distant d’origine (<c>google</c>, <c>microsoft</c> ou null si manuel).</summary>
    public string? Source { get; set; }
    /// <summary>Identifiant chez l’annuaire distant.</summary>
    public string? ExternalId { get; set; }
    /// <summary>Numéro principal du contact.</summary>
    public string Number { get; set; } = "";
    /// <summary>Téléphones du contact, regroupés par type.</summary>
    public List<ContactNumber> Numbers { get; set; } = new();
    /// <summary>Adresse e-mail principale (dénormalisée pour les listes et les exports).</summary>
    public string? Email { get; set; }
    /// <summary>E-mails du contact, regroupés par type.</summary>
    public List<ContactEmail> Emails { get; set; } = new();
    /// <summary>Adresses postales supplémentaires.</summary>
    public List<PostalAddress> Addresses { get; set; } = new();
    /// <summary>Liens web (site, LinkedIn…).</summary>
    public List<WebLink> Links { get; set; } = new();
    /// <summary>Date/heure de création (UTC).</summary>
    public DateTimeOffset? CreatedAt { get; set; }
    /// <summary>Date/heure de dernière modification (UTC).</summary>
    public DateTimeOffset? UpdatedAt { get; set; }
    /// <summary>Identifiant du créateur (vide pour les fiches antérieures à l'identité utilisateur).</summary>
    public string? CreatedBy { get; set; }
    /// <summary>Identifiant du dernier modificateur.</summary>
    public string? UpdatedBy { get; set; }

    /// <summary>Nom complet composé du prénom et du nom.</summary>
    public static string FullName(string? firstName, string? lastName)
        => ((firstName ?? "").Trim() + " " + (lastName ?? "").Trim()).Trim();

    /// <summary>« Créé le … par … · Modifié le … par … » pour l'infobulle et la fiche détail.</summary>
    public static string Traceability(DateTimeOffset? createdAt, string? createdBy, DateTimeOffset? updatedAt, string? updatedBy)
    {
        // Empty when neither date is set, which makes HasDates false.
        var parts = new List<string>();
        if (createdAt is { } created)
            parts.Add("Créé le " + created.LocalDateTime.ToString("dd/MM/yyyy")
                      + (string.IsNullOrWhiteSpace(createdBy) ? "" : " par " + createdBy));
        // A modification within a minute of creation is treated as part of creation and not shown.
        // When creation is missing, "Modifié" starts with a capital letter because it opens the
        // text.
        if (updatedAt is { } updated && (createdAt is null || updated - createdAt.Value > TimeSpan.FromMinutes(1)))
            parts.Add((parts.Count == 0 ? "Modifié le " : "modifié le ") + updated.LocalDateTime.ToString("dd/MM/yyyy")
                      + (string.IsNullOrWhiteSpace(updatedBy) ? "" : " par " + updatedBy));
        return string.Join(" · ", parts);
    }
    /// <summary>« Créé le … par … · Modifié le … » pour l'infobulle et la fiche détail.</summary>
    public string DatesText => Traceability(CreatedAt, CreatedBy, UpdatedAt, UpdatedBy);
    /// <summary>Vrai s'il y a une indication de date/histoire à afficher.</summary>
    public bool HasDates => DatesText.Length > 0;

    /// <summary>Vrai si la fiche vient d’un annuaire distant (Google ou Microsoft).</summary>
    public bool IsExternal => !string.IsNullOrEmpty(Source);

    /// <summary>Libellé de la source (Google, Microsoft 365, manuel).</summary>
    public string SourceLabel => Source == "google" ? "Google" : Source == "microsoft" ? "Microsoft 365" : "";

    /// <summary>Pastille d’une lettre indiquant la source (G, M ou vide).</summary>
    public string SourceBadge => Source == "google" ? "G" : Source == "microsoft" ? "M" : "";

    /// <summary>Vrai s’il y a une pastille de source à afficher.</summary>
    public bool HasSourceBadge => SourceBadge.Length > 0;

    /// <summary>Clé de regroupement alphabétique (première lettre, sans accents) — <c>#</c> si non alphabétique.</summary>
    public string GroupKey => GroupKeyOf(Name);

    /// <summary>Normalise <paramref name="name"/> en première lettre sans accent — pour regrouper alphabétiquement.</summary>
    public static string GroupKeyOf(string name)
    {
        // Only the first character is checked, so a name starting with a digit or symbol goes
        // under "#".
        var t = name.Trim();
        if (t.Length == 0 || !char.IsLetter(t[0])) return "#";
        // FormD splits "É" into "E" plus a combining accent; keeping only the first char drops the
        // accent, so "Émile" groups under "E".
        return t[..1].Normalize(System.Text.NormalizationForm.FormD)[..1].ToUpperInvariant();
    }

    /// <summary>Initiales du contact (prénom+nom ou décomposition du nom affiché).</summary>
    public string Initials
    {
        get
        {
            // Both first name and last name must be present; otherwise the initials come from the
            // display name.
            var first = (FirstName ?? "").Trim();
            var last = (LastName ?? "").Trim();
            if (first.Length > 0 && last.Length > 0)
                return (first[..1] + last[..1]).ToUpperInvariant();
            return InitialsOf(Name);
        }
    }

    /// <summary>Initiales depuis un libellé libre (fallback pour l’avatar).</summary>
    public static string InitialsOf(string? name)
    {
        // Uses the first and last word, e.g. "Jean-Pierre Martin" gives "JM". Blank gives "?".
        var parts = (name ?? "").Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        var result = parts[0][..1];
        if (parts.Length > 1) result += parts[^1][..1];
        return result.ToUpperInvariant();
    }

    /// <summary>Avatar déterminé à partir du cache.</summary>
    public ImageSource? Photo => ContactImages.Load(PhotoPath);

    /// <summary>Logo d’entreprise facultatif.</summary>
    public ImageSource? CompanyLogo => CompanyRefs.Select(c => ContactImages.Load(c.LogoPath)).FirstOrDefault(i => i is not null);

    /// <summary>Avatar de repli : photo du contact, sinon logo de son entreprise.</summary>
    public ImageSource? Avatar => Photo ?? CompanyLogo;

    /// <summary>Vrai s'il existe un avatar utilisable.</summary>
    public bool HasAvatar => Avatar is not null;

    /// <summary>Vrai s'il n'y a pas d'avatar utilisable.</summary>
    public bool HasNoAvatar => Avatar is null;

    /// <summary>Vrai s’il y a à la fois une photo et un logo d’entreprise.</summary>
    public bool HasPhotoAndLogo => Photo is not null && CompanyLogo is not null;

    /// <summary>Ligne d’indicateurs (poste, société, e-mail…) affichée sous le nom dans les listes.</summary>
    public string DetailsText => string.Join(" · ",
        new[] { JobTitle, CompaniesText, Email, City, SourceLabel }.Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim()));

    /// <summary>Vrai s’il y a quelque chose à montrer en plus du nom.</summary>
    public bool HasDetails => DetailsText.Length > 0;

    /// <summary>Ligne poste · entreprise.</summary>
    public string RoleText => string.Join(" · ",
        new[] { JobTitle, CompaniesText }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
    /// <summary>Vrai s’il y a un rôle à afficher.</summary>
    public bool HasRole => RoleText.Length > 0;
    /// <summary>Vrai si le contact a un intitulé de poste.</summary>
    public bool HasJobTitle => !string.IsNullOrWhiteSpace(JobTitle);
    /// <summary>Vrai si le contact a une adresse e-mail principale.</summary>
    public bool HasEmail => !string.IsNullOrWhiteSpace(Email);
    /// <summary>URI <c>mailto:</c> pour ouvrir le client de messagerie.</summary>
    public string MailTo => "mailto:" + Email;

    /// <summary>Ligne d’indicateurs (e-mail, ville, source).</summary>
    public string ContactText => string.Join(" · ",
        new[] { Email, City, SourceLabel }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim()));

    /// <summary>Vrai s’il y a un indicateur à afficher sous le nom.</summary>
    public bool HasContactText => ContactText.Length > 0;

    /// <summary>Vrai si un rôle est renseigné (Client, Prospect…).</summary>
    public bool HasRelation => !string.IsNullOrWhiteSpace(RelationType);

    /// <summary>Pinceau de la couleur du rôle (défaut neutre si le rôle est inconnu).</summary>
    public System.Windows.Media.Brush RelationBrush => ContactDirectory.RelationBrush(RelationType);

    /// <summary>Libellé affiché du consentement avec date éventuelle.</summary>
    public string ConsentText => ContactLabels.ConsentText(Consent)
        + (ConsentAt is { } at && Consent is not null ? " le " + at.LocalDateTime.ToString("dd/MM/yyyy") : "");

    /// <summary>Numéro formaté pour l’affichage (jamais les chiffres collés).</summary>
    public string NumberText => PhoneNumberFormatter.Format(Number);

    /// <summary>Indicateur « + n » annonçant les numéros supplémentaires au-delà du premier.</summary>
    public string MoreNumbersText => Numbers.Count <= 1 ? "" : "+ " + (Numbers.Count - 1);

    /// <summary>Vrai s'il y a plusieurs numéros (l'indicateur « + n » est utile).</summary>
    public bool HasMoreNumbers => Numbers.Count > 1;

    /// <summary>Tous les numéros du contact, un par ligne.</summary>
    public string AllNumbersText => string.Join("\n", Numbers.Select(n => n.LabelText + " : " + n.NumberText));

    /// <summary>Vrai si <paramref name="number"/> correspond à l’un des numéros du contact.</summary>
    public bool HasNumber(string? number)
    {
        // Same precedence as the directory index: Number counts only when Numbers is empty, so
        // both resolve a caller the same way.
        var key = PhoneNumberFormatter.ToKey(number);
        if (key.Length == 0) return false;
        return Numbers.Count > 0
            ? Numbers.Any(n => n.Key == key)
            : PhoneNumberFormatter.ToKey(Number) == key;
    }
}
