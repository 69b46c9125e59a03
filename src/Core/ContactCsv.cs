using System.Globalization;
using System.Text;
using TelephoneSip.Data;

namespace TelephoneSip.Core;

/// <summary>
/// Export et import CSV du carnet de contacts (page Contacts) : export riche, toutes les
/// colonnes de la fiche ; import de cet export ou d'un fichier quelconque dont on devine les
/// colonnes, sans doublon de numéro.
/// </summary>
public static class ContactCsv
{
    // Format riche : toutes les colonnes de la fiche.
    // La première colonne reste « Nom » et la deuxième « Numéro ».
    private static readonly string[] ExportColumns =
    {
        "Nom", "Numéro", "Favori", "Prénom", "Nom de famille", "Fonction", "Entreprise",
        "Type de relation", "E-mail", "Autres numéros", "Autres e-mails", "Adresse",
        "Complément d'adresse", "Code postal", "Ville", "Pays", "Autres adresses",
        "Langue", "LinkedIn", "Site web", "Autres liens", "Consentement RGPD",
        "Date du consentement", "Annotation", "Créé le", "Créé par", "Modifié le", "Modifié par",
    };

    /// <summary>Le carnet au format CSV riche, en-tête compris.</summary>
    public static string Export(IEnumerable<Contact> contacts)
    {
        var csv = new StringBuilder();
        // The header is always written with ';', and the import's separator guess also prefers
        // ';' on a tie.
        csv.AppendLine(string.Join(";", ExportColumns));
        foreach (var c in contacts)
        {
            var row = new[]
            {
                c.Name, c.Number, c.IsFavorite ? "oui" : "non",
                c.FirstName ?? "", c.LastName ?? "", c.JobTitle ?? "", c.Company ?? "", c.RelationType ?? "",
                c.Email ?? "",
                string.Join(" | ", c.Numbers.Skip(1).Select(n => n.LabelText + " " + n.Number)),
                string.Join(" | ", c.Emails.Skip(1).Select(m => m.LabelText + " " + m.Email)),
                c.Address ?? "", c.Address2 ?? "", c.PostalCode ?? "", c.City ?? "", c.Country ?? "",
                string.Join(" | ", c.Addresses.Skip(1).Select(a => a.LabelText + " : " + a.OneLine)),
                c.Language ?? "", c.LinkedIn ?? "", c.Website ?? "",
                string.Join(" | ", c.Links.Where(l => l.Label != "web" && l.Label != "linkedin")
                    .Select(l => l.LabelText + " : " + l.Url)),
                c.Consent == "optin" ? "opt-in" : c.Consent == "optout" ? "opt-out" : "",
                c.ConsentAt.HasValue && c.Consent != null
                    ? c.ConsentAt.Value.LocalDateTime.ToString("dd/MM/yyyy") : "",
                c.Annotation ?? "",
                c.CreatedAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm") ?? "", c.CreatedBy ?? "",
                c.UpdatedAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm") ?? "", c.UpdatedBy ?? "",
            };
            csv.AppendLine(string.Join(";", row.Select(CsvField)));
        }

        return csv.ToString();
    }

    /// <summary>
    /// Champ CSV protégé contre l'injection de formule : les tableurs
    /// exécutent comme formule une cellule qui débute par « = », « - »
    /// ou « @ ». Le préfixe « ' » neutralise l'exécution.
    /// </summary>
    private static string CsvField(string value)
    {
        // Line breaks become spaces so each contact stays on one CSV line; this also means they do
        // not survive an export and re-import.
        var safe = value.Replace("\r", " ").Replace("\n", " ");
        if (safe.Length > 0 && (safe[0] == '=' || safe[0] == '-' || safe[0] == '@'))
        {
            safe = "'" + safe;
        }

        // Every field is quoted and inner quotes are doubled, so ';' inside a value does not split
        // it.
        return "\"" + safe.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Importe le texte d'un fichier CSV dans le carnet ; les numéros principaux de
    /// <paramref name="known"/> comptent comme déjà présents.
    /// </summary>
    public static (int Added, int Duplicates, int Ignored) Import(string text, IEnumerable<Contact> known, ContactRepository repository)
    {
        // The whole file is parsed before any row is saved. A parse error therefore saves
        // nothing, while an error during saving keeps the rows already saved.
        var rows = ParseCsv(text);
        // Déjà connus : les numéros principaux des fiches du carnet
        var knownKeys = new HashSet<string>(
            known.Select(c => PhoneNumberFormatter.ToKey(c.Number)));
        // Every data row ends up in exactly one of these three counters.
        int added = 0, duplicates = 0, ignored = 0;

        // En-tête reconnu (export riche) : lecture par colonnes
        Dictionary<string, int>? header = null;
        // A file is read as a rich export only when its first two header cells are exactly
        // "Nom" and "Numéro" (after trimming) and it has at least three columns. Any other
        // file falls back to guessing columns.
        if (rows.Count > 0 && rows[0].Length >= 3 && rows[0][0].Trim() == "Nom" && rows[0][1].Trim() == "Numéro")
        {
            // Header names are matched ignoring case. If a name appears twice, the later
            // column wins.
            header = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            for (int k = 0; k < rows[0].Length; k++)
            {
                header[rows[0][k].Trim()] = k;
            }
        }

        foreach (var row in rows)
        {
            if (header != null)
            {
                // A header was detected, so rows[0] is the header itself. It is skipped by
                // reference, because ParseCsv gives each row its own array.
                if (row == rows[0])
                {
                    continue;
                }

                var result = ImportRichRow(row, header, knownKeys, repository);
                added += result == ImportResult.Added ? 1 : 0;
                duplicates += result == ImportResult.Duplicate ? 1 : 0;
                ignored += result == ImportResult.Ignored ? 1 : 0;
                continue;
            }

            // Colonnes « nom » et « numéro » devinées : premier champ plausible
            // pour le numéro, premier autre champ non vide pour le nom
            var numberIndex = Array.FindIndex(row, LooksLikeNumber);
            // A row with no cell that looks dialable is counted as ignored, not as an error.
            if (numberIndex < 0)
            {
                ignored++;
                continue;
            }

            var number = row[numberIndex].Trim();
            var name = "";
            for (var i = 0; i < row.Length; i++)
            {
                // The name is the first non-blank cell other than the number, even when it
                // comes after the number column.
                if (i != numberIndex && row[i].Trim().Length > 0)
                {
                    name = row[i].Trim();
                    break;
                }
            }

            if (name.Length == 0)
            {
                ignored++;
                continue;
            }

            var key = PhoneNumberFormatter.ToKey(number);
            // knownKeys starts with the main numbers already in the book and grows with every
            // row taken. So a number repeated inside the same file counts as a duplicate, not
            // only one already in the book.
            if (!knownKeys.Add(key))
            {
                duplicates++;
                continue;
            }

            var contact = new Contact
            {
                Name = name.Length > 80 ? name[..80] : name,
                Number = number,
            };
            var id = repository.Save(contact);
            // In a guessed layout the favourite flag is read from the cell right after the
            // number, if there is one. This matches the order of the exported columns (Nom,
            // Numéro, Favori).
            if (numberIndex + 1 < row.Length && IsYes(row[numberIndex + 1]))
            {
                repository.SetFavorite(id, true);
            }

            added++;
        }

        return (added, duplicates, ignored);
    }

    /// <summary>Ligne de l'export riche : chaque champ a sa place, pas de devinette.</summary>
    private static ImportResult ImportRichRow(string[] row, Dictionary<string, int> header, HashSet<string> knownKeys, ContactRepository repository)
    {
        // A column absent from the header, or beyond the end of a short row, reads as an empty
        // string and never throws.
        string Cell(string column) =>
            header.TryGetValue(column, out var i) && i < row.Length ? row[i].Trim() : "";

        var number = Cell("Numéro");
        var name = Cell("Nom");
        var first = Cell("Prénom");
        var last = Cell("Nom de famille");
        // A row is ignored when it has no dialable number, or when it has no name of any kind
        // (full, first or last).
        if (number.Length == 0 || !LooksLikeNumber(number) || (name.Length == 0 && first.Length == 0 && last.Length == 0))
        {
            return ImportResult.Ignored;
        }

        var key = PhoneNumberFormatter.ToKey(number);
        // Add both checks and reserves the key, so the first row carrying a number wins and any
        // later row with it counts as a duplicate.
        if (!knownKeys.Add(key))
        {
            return ImportResult.Duplicate;
        }

        // With no first or last name columns, the single name is split at its first space. "Jean
        // de la Tour" gives first "Jean" and last "de la Tour". "Dupont" has no space, so first is
        // "" and the whole text becomes the last name.
        if (first.Length == 0 && last.Length == 0)
        {
            var space = name.IndexOf(' ');
            first = space > 0 ? name[..space] : "";
            // A leading space (space == 0) is not treated as a split, so the whole name goes to
            // the last name.
            last = space > 0 ? name[(space + 1)..].Trim() : name;
        }

        var contact = new Contact
        {
            Name = name.Length > 0 ? name : Contact.FullName(first, last),
            FirstName = first, LastName = last, JobTitle = Cell("Fonction"),
            Number = number, Company = Cell("Entreprise"),
            RelationType = Cell("Type de relation") is { Length: > 0 } rt ? rt : null,
            Address = Cell("Adresse"), Address2 = Cell("Complément d'adresse"),
            PostalCode = Cell("Code postal"), City = Cell("Ville"), Country = Cell("Pays"),
            Language = Cell("Langue") is { Length: > 0 } l ? l : null,
            LinkedIn = Cell("LinkedIn"), Website = Cell("Site web"), Annotation = Cell("Annotation"),
        };
        // The main number is also added as the first entry of Numbers. The export leaves that
        // first entry out of "Autres numéros", so it is not written twice.
        contact.Numbers.Add(new ContactNumber { Label = ContactLabels.GuessNumberLabel(number), Number = number });
        foreach (var entry in Cell("Autres numéros").Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var (label, value) = SplitLabelled(entry, ContactLabels.NumberLabels, "other");
            // Extra numbers also claim their key in knownKeys. A later row whose main number
            // matches one of them is then reported as a duplicate, and an extra number already
            // known is dropped without ending the row.
            if (value.Length > 0 && LooksLikeNumber(value) && knownKeys.Add(PhoneNumberFormatter.ToKey(value)))
            {
                contact.Numbers.Add(new ContactNumber { Label = label, Number = value });
            }
        }

        var email = Cell("E-mail");
        // Any cell holding an '@' is taken as an address; a blank or malformed cell adds no
        // e-mail.
        if (email.Contains('@'))
        {
            contact.Emails.Add(new ContactEmail { Email = email });
        }

        foreach (var entry in Cell("Autres e-mails").Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var (label, value) = SplitLabelled(entry, ContactLabels.EmailLabels, "other");
            if (value.Contains('@'))
            {
                contact.Emails.Add(new ContactEmail { Label = label, Email = value });
            }
        }

        // Case and spaces are ignored, so "Opt In", "OPT-IN" and "optin" all give "optin". Any
        // other text leaves Consent null.
        var consent = Cell("Consentement RGPD").ToLowerInvariant().Replace(" ", "");
        if (consent is "opt-in" or "optin")
        {
            contact.Consent = "optin";
        }
        else if (consent is "opt-out" or "optout")
        {
            contact.Consent = "optout";
        }

        if (contact.Consent != null)
        {
            // A consent date is kept only when a consent value was recognised. If the date cell is
            // missing or not dd/MM/yyyy, the import time is used instead.
            contact.ConsentAt = DateTime.TryParseExact(
                Cell("Date du consentement"), "dd/MM/yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var consentDate) ? new DateTimeOffset(consentDate) : DateTimeOffset.Now;
        }

        var id = repository.Save(contact);
        // The favourite flag is applied after saving, because it is set through the id that Save
        // returns.
        if (IsYes(Cell("Favori")))
        {
            repository.SetFavorite(id, true);
        }

        return ImportResult.Added;
    }

    /// <summary>« mobile 0601020304 » → (mobile, 0601020304) ; repli sur fallback.</summary>
    private static (string Label, string Value) SplitLabelled(
        string text,
        IReadOnlyList<KeyValuePair<string, string>> labels,
        string fallback)
    {
        var clean = text.Trim();
        foreach (var option in labels)
        {
            // Labels are tried in list order, and the first whose display text plus a space starts
            // the entry wins. "mobile 0601020304" gives the key for "mobile" and "0601020304".
            // Text with no known prefix keeps the fallback label and the whole trimmed text.
            if (clean.StartsWith(option.Value + " ", StringComparison.CurrentCultureIgnoreCase))
            {
                return (option.Key, clean[(option.Value.Length + 1)..].Trim());
            }
        }

        return (fallback, clean);
    }

    private enum ImportResult
    {
        Added,
        Duplicate,
        Ignored,
    }

    /// <summary>Cellule qui ressemble à un numéro composable (appel possible).</summary>
    private static bool LooksLikeNumber(string cell)
    {
        var clean = cell.Trim();
        // A cell needs at least three digits and a dial string. "12" is rejected on length alone,
        // whatever ToDialString would say.
        return PhoneNumberFormatter.DigitsOnly(clean).Length >= 3
               && PhoneNumberFormatter.ToDialString(clean, out _) != null;
    }

    private static bool IsYes(string cell)
    {
        var value = cell.Trim().ToLowerInvariant();
        // "oui", "yes", "1", "true" and "x" in any case count as yes; anything else, including
        // empty, counts as no.
        return value is "oui" or "yes" or "1" or "true" or "x";
    }

    /// <summary>Lit un fichier de contacts : UTF-8 d'abord, repli Latin-1 (exports Windows).</summary>
    public static string ReadText(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        try
        {
            // throwOnInvalidBytes makes bad UTF-8 throw, which is what triggers the Latin-1
            // fallback. A leading BOM is removed so the first header cell still reads "Nom".
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Pas de l'UTF-8 : on suppose un export Windows (Latin-1)
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>Mini-parseur CSV : séparateur « ; », virgule ou tabulation, guillemets échappés (RFC 4180 simplifiée).</summary>
    private static List<string[]> ParseCsv(string text)
    {
        // Le séparateur est deviné sur la première ligne seulement
        var firstLineEnd = text.IndexOfAny(new[] { '\r', '\n' });
        var firstLine = firstLineEnd < 0 ? text : text[..firstLineEnd];
        // The separator with the most occurrences in the first line wins, and a tie keeps ';'.
        // "a,b;c;d" gives ';' (2 against 1). A first line with none of the three also keeps ';'.
        char delimiter = ';';
        int best = firstLine.Count(c => c == ';');
        foreach (var candidate in new[] { ',', '\t' })
        {
            int count = firstLine.Count(c => c == candidate);
            if (count > best)
            {
                best = count;
                delimiter = candidate;
            }
        }

        var rows = new List<string[]>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Inside quotes, separators and line breaks are kept as text, so a quoted cell may
                // span several lines.
                if (c != '"')
                {
                    cell.Append(c);
                }
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else
                {
                    quoted = false;
                }
            }
            else if (c == '"')
            {
                // A quote met outside quotes switches to quoted mode even mid-cell, and the quote
                // itself is not kept.
                quoted = true;
            }
            else if (c == delimiter)
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else if (c == '\r' || c == '\n')
            {
                // CRLF counts as a single line break, so Windows files do not produce empty rows
                // in between.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                cells.Add(cell.ToString());
                cell.Clear();
                // Rows whose cells are all blank, including lines with only separators, are
                // dropped.
                if (cells.Any(cell => cell.Trim().Length > 0))
                {
                    rows.Add(cells.ToArray());
                }

                cells.Clear();
            }
            else
            {
                cell.Append(c);
            }
        }

        // The last line is flushed here, because a file need not end with a line break.
        cells.Add(cell.ToString());
        if (cells.Any(cell => cell.Trim().Length > 0))
        {
            rows.Add(cells.ToArray());
        }

        return rows;
    }
}
