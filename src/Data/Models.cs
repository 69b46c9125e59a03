using System.Windows.Media;
using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>
/// Annuaire des contacts : chargé depuis la base SQLite (<see cref="Database"/>) puis tenu en
/// mémoire pour interroger sans accès disque.
/// </summary>
public static class ContactDirectory
{
    /// <summary>
    /// Each field is replaced whole by a Load method, never mutated in place, so readers on other
    /// threads see either the old or the new collection and never a half-built one. Volatile makes
    /// the new reference visible at once.
    /// </summary>
    private static volatile Dictionary<string, Contact> _byKey = new();
    private static volatile List<Contact> _contacts = new();
    private static volatile List<RelationType> _relationTypes = new();
    private static volatile Dictionary<string, Company> _companyByKey = new();
    private static volatile List<Company> _companies = new();

    /// <summary>Remplace l’annuaire par la liste fournie (lue depuis la base).</summary>
    public static void Load(List<Contact> contacts)
    {
        // The index is built off to the side and swapped in only when complete, so FindContact
        // keeps answering from the previous directory while a reload runs.
        var index = new Dictionary<string, Contact>();
        foreach (var contact in contacts)
        {
            // The Numbers list takes priority; the single Number field is indexed only when the
            // contact has no Numbers at all, so it is ignored as soon as one typed number exists.
            var keys = contact.Numbers.Count > 0
                ? contact.Numbers.Select(n => n.Key)
                : new[] { PhoneNumberFormatter.ToKey(contact.Number) };
            // On a duplicate key the first contact in load order keeps it and later ones are
            // skipped silently. Empty keys are dropped so a blank number never matches every blank
            // lookup.
            foreach (var key in keys)
                if (key.Length > 0 && !index.ContainsKey(key)) index[key] = contact;
        }
        // A copy is kept so later changes to the caller's list don't leak into the directory or
        // GetAll.
        _contacts = new List<Contact>(contacts);
        // The index is published after the list, and Changed fires last, so handlers that re-query
        // already see both new collections.
        _byKey = index;
        Changed?.Invoke();
    }

    /// <summary>Remplace la liste des entreprises et les index de recherche entrante.</summary>
    public static void LoadCompanies(List<Company> companies)
    {
        // Same build-then-swap pattern as Load: the company index is complete before it replaces
        // the old one.
        var index = new Dictionary<string, Company>();
        foreach (var company in companies)
        {
            // Company Numbers take priority; Phone is used only when Numbers is empty. First
            // company in load order wins a shared key.
            var keys = company.Numbers.Count > 0
                ? company.Numbers.Select(n => n.Key)
                : new[] { PhoneNumberFormatter.ToKey(company.Phone) };
            foreach (var key in keys)
                if (key.Length > 0 && !index.ContainsKey(key)) index[key] = company;
        }
        // Unlike Load, this raises no Changed event, so views learn of new companies only through
        // another refresh.
        _companies = new List<Company>(companies);
        _companyByKey = index;
    }

    /// <summary>Toutes les entreprises chargées.</summary>
    public static IReadOnlyList<Company> Companies => _companies;

    /// <summary>Remplace la liste des rôles (et leurs couleurs).</summary>
    public static void LoadRelationTypes(List<RelationType> types) => _relationTypes = new List<RelationType>(types);

    /// <summary>Rôles disponibles.</summary>
    public static IReadOnlyList<RelationType> RelationTypes => _relationTypes;

    /// <summary>Couleur du rôle donné (défaut si inconnu ou vide).</summary>
    public static Brush RelationBrush(string? name)
    {
        // Role lookup ignores case under the current culture, so "client" and "Client" share a
        // colour. The first match in list order wins. Null, blank or unknown names fall through to
        // the neutral brush.
        var type = string.IsNullOrWhiteSpace(name)
            ? null
            : _relationTypes.Find(t => string.Equals(t.Name, name, StringComparison.CurrentCultureIgnoreCase));
        return RelationColors.BrushOf(type?.Color);
    }

    /// <summary>Nom affiché du contact ou de l’entreprise correspondant au numéro — lookup en mémoire.</summary>
    public static string? FindName(string? number) => FindContact(number)?.Name ?? FindCompany(number)?.Name;

    /// <summary>Contact correspondant au numéro — lookup en mémoire.</summary>
    public static Contact? FindContact(string? number)
    {
        // Both sides go through ToKey, so any number formatting that normalises to the same key
        // matches. A number that normalises to nothing never matches anything.
        var key = PhoneNumberFormatter.ToKey(number);
        return key.Length > 0 && _byKey.TryGetValue(key, out var contact) ? contact : null;
    }

    /// <summary>Entreprise correspondant au numéro — lookup en mémoire.</summary>
    public static Company? FindCompany(string? number)
    {
        // Contacts are checked before companies in FindName and FindAvatar, so a number held by
        // both resolves to the person.
        var key = PhoneNumberFormatter.ToKey(number);
        return key.Length > 0 && _companyByKey.TryGetValue(key, out var company) ? company : null;
    }

    /// <summary>Avatar du contact ou du logo de l’entreprise pour ce numéro (peut être null).</summary>
    public static ImageSource? FindAvatar(string? number)
        => FindContact(number)?.Avatar ?? FindCompany(number)?.Logo;

    /// <summary>Liste complète des contacts (copie superficielle, ordre du chargement).</summary>
    public static List<Contact> GetAll() => new(_contacts);

    /// <summary>Contacts marqués favoris.</summary>
    public static List<Contact> GetFavorites() => _contacts.FindAll(contact => contact.IsFavorite);

    /// <summary>
    /// Recherche texte + chiffres dans nom/entreprise/titre/ville/e-mail/numéro, sur l’ensemble du
    /// répertoire. <paramref name="maximum"/> plafonne le nombre de résultats retournés.
    /// </summary>
    public static List<Contact> Search(string? text, int maximum)
    {
        // An empty or blank query returns an empty list rather than the whole directory.
        var results = new List<Contact>();
        var query = (text ?? "").Trim();
        if (query.Length == 0) return results;
        // Digits are pulled from the query once here, not once per contact, so a query such as "06
        // 12" can also match numbers.
        var digits = PhoneNumberFormatter.DigitsOnly(query);

        // Results keep the order the directory was loaded in, not any relevance order.
        foreach (var contact in _contacts)
        {
            if (!Matches(contact, query, digits)) continue;
            results.Add(contact);
            // Checked after adding, so maximum 0 or less still returns one result when anything
            // matches.
            if (results.Count >= maximum) break;
        }
        return results;
    }

    /// <summary>Test de correspondance d’un contact à une requête (texte et/ou chiffres).</summary>
    public static bool Matches(Contact contact, string query, string digits)
    {
        // Text fields match by substring, but RelationType needs an exact, case-insensitive
        // equality, so "Cli" does not find clients. E-mails compare ordinally, ignoring case.
        if (contact.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || (contact.Company?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
            || (contact.JobTitle?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
            || (contact.City?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
            || (contact.RelationType?.Equals(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
            || contact.Emails.Any(e => e.Email.Contains(query, StringComparison.OrdinalIgnoreCase)))
            return true;
        // Digit matching needs at least two digits, so a query with a single digit in it doesn't
        // match almost every number. It runs only after every text test has failed.
        if (digits.Length >= 2)
            return contact.Numbers.Count > 0
                ? contact.Numbers.Any(n => n.Key.Contains(digits, StringComparison.Ordinal))
                : PhoneNumberFormatter.ToKey(contact.Number).Contains(digits, StringComparison.Ordinal);
        return false;
    }

    /// <summary>Notifie les vues que l'annuaire a changé.</summary>
    public static event Action? Changed;
}

/// <summary>Numéro d’un contact avec son type (mobile, fixe, etc.).</summary>
public sealed class ContactNumber
{
    /// <summary>Identifiant en base.</summary>
    public long Id { get; set; }
    /// <summary>Type du numéro (clé normalisée dans <see cref="ContactLabels.NumberLabels"/>).</summary>
    public string Label { get; set; } = ContactLabels.Mobile;
    /// <summary>Numéro brut, tel que saisi.</summary>
    public string Number { get; set; } = "";

    /// <summary>Type affiché en français.</summary>
    public string LabelText => ContactLabels.NumberLabelText(Label);
    /// <summary>Numéro formaté pour l’affichage (jamais les chiffres collés).</summary>
    public string NumberText => PhoneNumberFormatter.Format(Number);
    /// <summary>Chiffres du numéro, sans préfixe — clé de l’index de recherche inverse.</summary>
    public string Key => PhoneNumberFormatter.ToKey(Number);
}

/// <summary>Adresse e-mail d’un contact avec son type.</summary>
public sealed class ContactEmail
{
    /// <summary>Identifiant en base.</summary>
    public long Id { get; set; }
    /// <summary>Type de l’adresse (clé normalisée dans <see cref="ContactLabels.EmailLabels"/>).</summary>
    public string Label { get; set; } = ContactLabels.Pro;
    /// <summary>Adresse e-mail.</summary>
    public string Email { get; set; } = "";

    /// <summary>Type affiché en français.</summary>
    public string LabelText => ContactLabels.EmailLabelText(Label);
}

/// <summary>Constantes et sélections autour des types de coordonnées et du consentement.</summary>
public static class ContactLabels
{
    /// <summary>
    /// These strings are the keys stored in the database; renaming one orphans existing rows, which
    /// then show their raw key as the label.
    /// </summary>
    public const string Mobile = "mobile";
    public const string Direct = "direct";
    public const string Standard = "standard";
    public const string Home = "home";
    public const string Fax = "fax";
    public const string Other = "other";

    /// <summary>
    /// Other and Billing are shared across several lists, so one stored key means the same thing in
    /// each list.
    /// </summary>
    public const string Pro = "pro";
    public const string Personal = "perso";
    public const string Billing = "billing";

    public const string Main = "main";
    public const string Office = "office";
    public const string Headquarters = "hq";
    public const string Web = "web";
    public const string LinkedIn = "linkedin";

    public const string OptIn = "optin";
    public const string OptOut = "optout";

    /// <summary>Types de numéro : clé stockée → libellé affiché (ordre du sélecteur).</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> NumberLabels = new[]
    {
        new KeyValuePair<string, string>(Mobile, "Mobile"),
        new KeyValuePair<string, string>(Direct, "Fixe direct"),
        new KeyValuePair<string, string>(Standard, "Standard"),
        new KeyValuePair<string, string>(Home, "Domicile"),
        new KeyValuePair<string, string>(Fax, "Fax"),
        new KeyValuePair<string, string>(Other, "Autre"),
    };

    /// <summary>Types d’e-mail : clé stockée → libellé affiché.</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> EmailLabels = new[]
    {
        new KeyValuePair<string, string>(Pro, "Professionnel"),
        new KeyValuePair<string, string>(Personal, "Personnel"),
        new KeyValuePair<string, string>(Billing, "Facturation"),
        new KeyValuePair<string, string>(Other, "Autre"),
    };

    /// <summary>Types d’adresse postale.</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> AddressLabels = new[]
    {
        new KeyValuePair<string, string>(Main, "Principale"),
        new KeyValuePair<string, string>(Billing, "Facturation"),
        new KeyValuePair<string, string>(Home, "Personnelle"),
        new KeyValuePair<string, string>(Office, "Locaux"),
        new KeyValuePair<string, string>(Headquarters, "Siège social"),
        new KeyValuePair<string, string>(Other, "Autre"),
    };

    /// <summary>Types de lien web.</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> LinkLabels = new[]
    {
        new KeyValuePair<string, string>(Web, "Site web"),
        new KeyValuePair<string, string>(LinkedIn, "LinkedIn"),
        new KeyValuePair<string, string>("instagram", "Instagram"),
        new KeyValuePair<string, string>("facebook", "Facebook"),
        new KeyValuePair<string, string>("x", "X (Twitter)"),
        new KeyValuePair<string, string>("youtube", "YouTube"),
        new KeyValuePair<string, string>("tiktok", "TikTok"),
        new KeyValuePair<string, string>("article", "Article"),
        new KeyValuePair<string, string>("booking", "Prise de rendez-vous"),
        new KeyValuePair<string, string>(Other, "Autre"),
    };

    /// <summary>Langues proposées pour un contact.</summary>
    public static readonly IReadOnlyList<string> Languages = new[]
    {
        "Français", "Anglais", "Allemand", "Espagnol", "Italien", "Néerlandais", "Portugais",
        "Arabe", "Chinois", "Japonais", "Russe", "Autre",
    };

    /// <summary>
    /// An unknown key is shown trimmed as-is instead of being hidden. Null or blank shows "Autre".
    /// Key comparison is ordinal and case-sensitive.
    /// </summary>
    private static string LabelText(IReadOnlyList<KeyValuePair<string, string>> labels, string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return "Autre";
        // FirstOrDefault on a KeyValuePair yields a default pair whose Value is null, which is
        // what triggers the fallback.
        return labels.FirstOrDefault(p => p.Key == label).Value ?? label.Trim();
    }

    public static string NumberLabelText(string? label) => LabelText(NumberLabels, label);
    public static string EmailLabelText(string? label) => LabelText(EmailLabels, label);
    public static string AddressLabelText(string? label) => LabelText(AddressLabels, label);
    public static string LinkLabelText(string? label) => LabelText(LinkLabels, label);

    /// <summary>Libellé du consentement marketing.</summary>
    public static string ConsentText(string? consent) => consent == OptIn ? "Opt-in" : consent == OptOut ? "Opt-out" : "Non renseigné";

    /// <summary>Devine le type d'un numéro saisi manuellement (mobile pour les 06/07, sinon fixe direct).</summary>
    public static string GuessNumberLabel(string number)
    {
        // The test runs on the normalised key, so the 06/07 prefix check depends on ToKey's output
        // form. Anything else, fax numbers included, counts as Direct.
        var key = PhoneNumberFormatter.ToKey(number);
        return key.StartsWith("06", StringComparison.Ordinal) || key.StartsWith("07", StringComparison.Ordinal) ? Mobile : Direct;
    }
}

/// <summary>Entité commerciale rattachable à des contacts.</summary>
public sealed class Company
{
    /// <summary>Identifiant en base.</summary>
    public long Id { get; set; }
    /// <summary>Raison sociale.</summary>
    public string Name { get; set; } = "";
    /// <summary>Numéro SIRET (14 chiffres).</summary>
    public string? Siret { get; set; }
    /// <summary>Numéro de TVA intracommunautaire.</summary>
    public string? Vat { get; set; }
    /// <summary>Site web de l’entreprise.</summary>
    public string? Website { get; set; }
    /// <summary>Téléphone de contact.</summary>
    public string? Phone { get; set; }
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
    /// <summary>Domaine de courriel de l’entreprise (matching à l’import).</summary>
    public string? EmailDomain { get; set; }
    /// <summary>Chemin du logo dans le cache <c>data/img</c>.</summary>
    public string? LogoPath { get; set; }
    /// <summary>Date (yyyy-MM-dd) de la dernière analyse de logo, pour la limitation mensuelle.</summary>
    public string? LogoChecked { get; set; }
    /// <summary>Notes libres.</summary>
    public string? Annotation { get; set; }
    /// <summary>Adresses e-mail générales de l’entreprise.</summary>
    public string? Email { get; set; }

    /// <summary>Vrai si l’entreprise a aussi une adresse e-mail générale.</summary>
    public bool HasEmail => !string.IsNullOrWhiteSpace(Email);

    /// <summary>URI <c>mailto:</c> pour ouvrir le client de messagerie.</summary>
    public string MailTo => "mailto:" + Email;
    /// <summary>Vrai si l’entreprise est marquée favorite.</summary>
    public bool IsFavorite { get; set; }
    /// <summary>Date/heure de création (UTC).</summary>
    public DateTimeOffset? CreatedAt { get; set; }
    /// <summary>Date/heure de dernière modification (UTC).</summary>
    public DateTimeOffset? UpdatedAt { get; set; }
    /// <summary>Identifiant du créateur.</summary>
    public string? CreatedBy { get; set; }
    /// <summary>Identifiant du dernier modificateur.</summary>
    public string? UpdatedBy { get; set; }

    /// <summary>Numéros de l’entreprise (le téléphone historique en fait partie).</summary>
    public List<ContactNumber> Numbers { get; set; } = new();

    /// <summary>Vrai si <paramref name="number"/> correspond à un numéro de l’entreprise.</summary>
    public bool HasNumber(string? number)
    {
        // Same precedence as the directory index: Phone counts only when Numbers is empty. Blank
        // input never matches.
        var key = PhoneNumberFormatter.ToKey(number);
        if (key.Length == 0) return false;
        return Numbers.Count > 0
            ? Numbers.Any(n => n.Key == key)
            : PhoneNumberFormatter.ToKey(Phone) == key;
    }
    /// <summary>Adresses postales supplémentaires.</summary>
    public List<PostalAddress> Addresses { get; set; } = new();
    /// <summary>Liens web (site, LinkedIn…).</summary>
    public List<WebLink> Links { get; set; } = new();
    /// <summary>Nombre de contacts rattachés (renseigné par le chargement de l'annuaire).</summary>
    public int ContactCount { get; set; }
    /// <summary>Libellé de l'indicateur de contacts.</summary>
    public string ContactCountText => ContactCount == 0 ? "Aucun contact" : ContactCount == 1 ? "1 contact" : ContactCount + " contacts";
    /// <summary>Avatar (logo) déterminé à partir du cache.</summary>
    public ImageSource? Logo => ContactImages.Load(LogoPath);
    /// <summary>Vrai si un logo de l'entreprise a été en cache.</summary>
    public bool HasLogo => Logo is not null;
    /// <summary>Vrai si aucun logo de l'entreprise.</summary>
    public bool HasNoLogo => Logo is null;

    /// <summary>Initiales pour l’avatar de repli (logo manquant ou cassé).</summary>
    public string Initials
    {
        get
        {
            // Uses the first two words, whereas Contact.InitialsOf uses the first and last; e.g.
            // "Société Générale de Paris" gives "SG".
            var parts = Name.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "?";
            var result = parts[0][..1];
            if (parts.Length > 1) result += parts[1][..1];
            return result.ToUpperInvariant();
        }
    }

    /// <summary>Ligne d’indicateurs (SIRET, ville, site…) pour la liste.</summary>
    public string DetailsText => string.Join(" · ",
        new[] { Siret is null ? null : "SIRET " + Siret, City, Website, PhoneText }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>Vrai s’il y a des indicateurs à afficher.</summary>
    public bool HasDetails => DetailsText.Length > 0;
    /// <summary>Téléphone de l’entreprise, formaté pour l’affichage.</summary>
    public string PhoneText => string.IsNullOrWhiteSpace(Phone) ? "" : PhoneNumberFormatter.Format(Phone);

    /// <summary>« Créé le … par … · Modifié le … par … » pour l'infobulle et la fiche détail.</summary>
    public string DatesText => Contact.Traceability(CreatedAt, CreatedBy, UpdatedAt, UpdatedBy);
    /// <summary>Vrai s'il y a une indication de date/histoire à afficher.</summary>
    public bool HasDates => DatesText.Length > 0;

    /// <summary>Clé de regroupement alphabétique (première lettre, sans accents) — <c>#</c> si non alphabétique.</summary>
    public string GroupKey => Contact.GroupKeyOf(Name);
}

/// <summary>Type de relation (rôle) d'un contact, avec sa couleur et son ordre d'affichage.</summary>
public sealed class RelationType
{
    /// <summary>Identifiant en base.</summary>
    public long Id { get; set; }

    /// <summary>Libellé du rôle (ex. Client, Prospect).</summary>
    public string Name { get; set; } = "";

    /// <summary>Couleur d'affichage en hexadécimal (<c>#RRGGBB</c>).</summary>
    public string? Color { get; set; }

    /// <summary>Ordre d'affichage (croissant).</summary>
    public int Position { get; set; }

    /// <summary>Pinceau de la couleur du rôle (mis en cache, défaut neutre si absente/invalide).</summary>
    public System.Windows.Media.Brush Brush => RelationColors.BrushOf(Color);

    /// <summary>Libellé du rôle (pratique pour les listes de choix).</summary>
    public override string ToString() => Name;
}

/// <summary>Palette prédéfinie et conversion des couleurs de rôle en pinceaux gelés.</summary>
public static class RelationColors
{
    /// <summary>
    /// Mirrors the grey palette entry and the RGB used on parse failure; the three must stay in
    /// step.
    /// </summary>
    private const string Neutral = "#8A94A6";

    /// <summary>Couleurs proposées dans l'éditeur (valeur → libellé).</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> Palette = new[]
    {
        new KeyValuePair<string, string>("#1E9E5A", "Vert"),
        new KeyValuePair<string, string>("#1036C6", "Bleu"),
        new KeyValuePair<string, string>("#D9822B", "Orange"),
        new KeyValuePair<string, string>("#7C3AED", "Violet"),
        new KeyValuePair<string, string>("#E5484D", "Rouge"),
        new KeyValuePair<string, string>("#0E9AA7", "Turquoise"),
        new KeyValuePair<string, string>("#C026D3", "Rose"),
        new KeyValuePair<string, string>("#8A94A6", "Gris"),
    };

    /// <summary>
    /// Keys are compared ignoring case, so "#1e9e5a" and "#1E9E5A" share one brush. The cache is
    /// never trimmed, so it grows with each distinct colour string seen.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.Brush> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Pinceau correspondant à une couleur hexadécimale — neutre si <c>null</c>/invalide.</summary>
    public static System.Windows.Media.Brush BrushOf(string? color)
    {
        // Trimmed so padded values reuse the same cache entry.
        var key = string.IsNullOrWhiteSpace(color) ? Neutral : color.Trim();
        // The dictionary is not thread-safe and brushes may be requested from any thread, hence
        // the lock.
        lock (Cache)
        {
            if (!Cache.TryGetValue(key, out var brush))
            {
                try
                {
                    brush = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(key));
                }
                catch (FormatException)
                {
                    brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8A, 0x94, 0xA6));
                }
                // Freezing makes the shared brush read-only and usable from any thread, which a
                // cached brush handed to many views needs.
                brush.Freeze();
                // An invalid string is cached with the neutral brush, so it isn't parsed again on
                // later calls.
                Cache[key] = brush;
            }
            return brush;
        }
    }
}
