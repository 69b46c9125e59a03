/*
 * Reads and writes companies in SQLite. Each load returns the company row plus three child lists
 * (addresses, named links and named phone numbers) and a count of contacts tied to it. Save cleans
 * the three lists and copies the first entry of each back into the matching scalar columns. It
 * then writes the row and replaces all child rows in one transaction. Each public method opens its
 * own connection from the injected database, and Read depends on columns arriving in the order
 * below.
 */
using System.Globalization;

namespace TelephoneSip.Data;

/// <summary>Storage for companies, with their contact count.</summary>
public sealed class CompanyRepository(Database database)
{
    /// <summary>
    /// Read maps these by position 0 to 20, and queries append the contact count at index 21; Get
    /// and FindByName repeat the same list inline, so a column change must be made in all three
    /// places.
    /// </summary>
    private const string Columns = "id, name, siret, vat, website, phone, address, address2, postal_code, city, country, email_domain, logo_path, logo_checked, annotation, created_at, updated_at, created_by, updated_by, favorite, email";

    /// <summary>Utilisateur courant des colonnes <c>created_by</c>/<c>updated_by</c>.</summary>
    public static string CurrentUser => Environment.UserName;

    /// <summary>All companies by name.</summary>
    public List<Company> GetAll()
    {
        var companies = new List<Company>();
        using (var connection = database.Open())
        using (var command = connection.CreateCommand())
        {
            // The UNION removes duplicates, so a contact linked both by its own company_id and by
            // a contact_companies row counts once, e.g. contact 5 with company_id 3 plus row (5,
            // 3) counts 1 for company 3. Ordering by id after the case-insensitive name keeps
            // equal names in a stable order.
            command.CommandText = "SELECT " + Columns + ", (SELECT COUNT(*) FROM (SELECT id FROM contacts WHERE contacts.company_id = companies.id UNION SELECT contact_id FROM contact_companies WHERE contact_companies.company_id = companies.id)) FROM companies ORDER BY name COLLATE NOCASE, id;";
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var c = Read(reader);
                    // Index 21 is the count subquery appended after the 21 mapped columns.
                    c.ContactCount = reader.GetInt32(21);
                    companies.Add(c);
                }
            }

            // Child rows for every company are loaded with one query per kind and matched by id. A
            // company with no entries keeps whatever lists Company starts with.
            var addressesByOwner = AddressStore.LoadAll(connection, "company");
            var numbersByOwner = LoadNumbers(connection);
            var linksByOwner = LinkStore.LoadAll(connection, "company");
            foreach (var company in companies)
            {
                if (addressesByOwner.TryGetValue(company.Id, out var addresses))
                {
                    company.Addresses = addresses;
                }
                if (linksByOwner.TryGetValue(company.Id, out var links))
                {
                    company.Links = links;
                }
                if (numbersByOwner.TryGetValue(company.Id, out var numbers))
                {
                    company.Numbers = numbers;
                }
            }
        }
        return companies;
    }

    /// <summary>Single company with its address lines, or null.</summary>
    public Company? Get(long id)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // Same column layout and contact count as GetAll, limited to one id.
        command.CommandText = "SELECT id, name, siret, vat, website, phone, address, address2, postal_code, city, country, email_domain, logo_path, logo_checked, annotation, created_at, updated_at, created_by, updated_by, favorite, email, (SELECT COUNT(*) FROM (SELECT id FROM contacts WHERE contacts.company_id = companies.id UNION SELECT contact_id FROM contact_companies WHERE contact_companies.company_id = companies.id)) FROM companies WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }
        var company = Read(reader);
        company.ContactCount = reader.GetInt32(21);
        // The row is fully read before the follow-up queries reuse this connection.
        reader.Close();
        // This loads the addresses of all companies and keeps only this company's entry.
        if (AddressStore.LoadAll(connection, "company").TryGetValue(company.Id, out var addresses))
        {
            company.Addresses = addresses;
        }
        if (LoadNumbers(connection).TryGetValue(company.Id, out var numbers))
        {
            company.Numbers = numbers;
        }
        if (LinkStore.LoadAll(connection, "company").TryGetValue(company.Id, out var links))
        {
            company.Links = links;
        }
        return company;
    }

    /// <summary>Toutes les lignes nommées des sociétés.</summary>
    private static Dictionary<long, List<ContactNumber>> LoadNumbers(Microsoft.Data.Sqlite.SqliteConnection connection)
    {
        var byOwner = new Dictionary<long, List<ContactNumber>>();
        using var command = connection.CreateCommand();
        // Position is the list index written by Save, so numbers come back in saved order, and the
        // first one is the value mirrored into Phone.
        command.CommandText = "SELECT id, company_id, label, number FROM company_numbers ORDER BY company_id, position, id;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var owner = reader.GetInt64(1);
            // The list for an owner is created on its first row; companies with no numbers get no
            // key at all.
            if (!byOwner.TryGetValue(owner, out var list))
            {
                list = [];
                byOwner[owner] = list;
            }
            list.Add(new ContactNumber
            {
                Id = reader.GetInt64(0),
                Label = reader.GetString(2),
                Number = reader.GetString(3),
            });
        }
        return byOwner;
    }

    /// <summary>Exact-name match (trimmed, case-insensitive), or null.</summary>
    public Company? FindByName(string name)
    {
        // Blank or null names return null without touching the database.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // The stored name is trimmed in SQL and the parameter in C#, and both are lowercased.
        // SQLite's built-in lower() folds only ASCII letters. If several names match, the lowest
        // id wins, and the literal 0 fills the count slot, which Read ignores.
        command.CommandText = "SELECT id, name, siret, vat, website, phone, address, address2, postal_code, city, country, email_domain, logo_path, logo_checked, annotation, created_at, updated_at, created_by, updated_by, favorite, email, 0 FROM companies WHERE lower(trim(name)) = lower($name) ORDER BY id LIMIT 1;";
        command.Parameters.AddWithValue("$name", name.Trim());
        using var reader = command.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>Returns the id of the company with that exact name, creating it if needed; null if the name is blank.</summary>
    public long? EnsureByName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var existing = FindByName(name);
        // A company that does not exist is inserted through Save with Id 0, so the new rowid is
        // returned.
        return existing?.Id ?? Save(new Company { Name = name.Trim() });
    }

    /// <summary>
    /// Name and favorite are read without a null check; every other text column may be NULL.
    /// </summary>
    private static Company Read(Microsoft.Data.Sqlite.SqliteDataReader reader)
    {
        return new Company
        {
            Id = reader.GetInt64(0),
            Name = reader.GetString(1),
            Siret = Str(reader, 2),
            Vat = Str(reader, 3),
            Website = Str(reader, 4),
            Phone = Str(reader, 5),
            Address = Str(reader, 6),
            Address2 = Str(reader, 7),
            PostalCode = Str(reader, 8),
            City = Str(reader, 9),
            Country = Str(reader, 10),
            EmailDomain = Str(reader, 11),
            LogoPath = Str(reader, 12),
            LogoChecked = Str(reader, 13),
            Annotation = Str(reader, 14),
            CreatedAt = Date(reader, 15),
            UpdatedAt = Date(reader, 16),
            CreatedBy = Str(reader, 17),
            UpdatedBy = Str(reader, 18),
            IsFavorite = reader.GetInt64(19) != 0,
            Email = Str(reader, 20),
        };
    }

    /// <summary>Creates (Id=0) or updates a company; returns its id.</summary>
    public long Save(Company company)
    {
        // Liste d'adresses unifiée ; les champs scalaires (index des requêtes rapides) suivent l'adresse principale.
        company.Addresses = [.. company.Addresses.Where(a => !a.IsEmpty)];
        // If every listed address was empty but the scalar street, city or postal code is filled,
        // those scalars become the single address. A country alone does not trigger this.
        if (company.Addresses.Count == 0 && (!string.IsNullOrWhiteSpace(company.Address) || !string.IsNullOrWhiteSpace(company.City) || !string.IsNullOrWhiteSpace(company.PostalCode)))
        {
            company.Addresses.Add(new PostalAddress { Address = company.Address ?? "", Address2 = company.Address2 ?? "", PostalCode = company.PostalCode ?? "", City = company.City ?? "", Country = company.Country ?? "" });
        }
        // Liens nommés : l'URL web principale reste dans le champ scalaire.
        company.Links = [.. company.Links.Where(l => !string.IsNullOrWhiteSpace(l.Url))];
        // A scalar website with no links becomes one link labelled "web".
        if (company.Links.Count == 0 && !string.IsNullOrWhiteSpace(company.Website))
        {
            company.Links.Add(new WebLink { Label = "web", Url = company.Website.Trim() });
        }
        // Website is reassigned from the link list through LinkStore.First with the "web" label,
        // so the scalar column follows the list.
        company.Website = LinkStore.First(company.Links, "web");
        // Numéros nommés : le premier reste dans le champ scalaire Phone.
        company.Numbers = [.. company.Numbers.Where(n => n.Number.Trim().Length > 0)];
        if (company.Numbers.Count == 0 && !string.IsNullOrWhiteSpace(company.Phone))
        {
            company.Numbers.Add(new ContactNumber { Label = "standard", Number = company.Phone.Trim() });
        }
        // For example, numbers [" ", "01 23"] filter to ["01 23"], so Phone becomes "01 23"; an
        // empty list sets Phone to null.
        company.Phone = company.Numbers.Count > 0 ? company.Numbers[0].Number.Trim() : null;
        // With no addresses, all five scalar address fields become null, clearing those columns on
        // write.
        var primary = company.Addresses.FirstOrDefault();
        company.Address = primary?.Address;
        company.Address2 = primary?.Address2;
        company.PostalCode = primary?.PostalCode;
        company.City = primary?.City;
        company.Country = primary?.Country;
        using var connection = database.Open();
        // The row, addresses, links and numbers are written together; if anything throws before
        // Commit, the undisposed transaction is rolled back.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // This is stored with the round-trip "o" format, which Date parses back with its offset.
        var now = DateTimeOffset.Now;
        if (company.Id == 0)
        {
            // A new row gets the same time and user for both created and updated columns, and the
            // trailing SELECT returns the new rowid.
            command.CommandText = "INSERT INTO companies (name, siret, vat, website, phone, address, address2, postal_code, city, country, email_domain, logo_path, logo_checked, annotation, email, created_at, updated_at, created_by, updated_by)\n                      VALUES ($name, $siret, $vat, $website, $phone, $address, $address2, $postal, $city, $country, $domain, $logo, $checked, $annotation, $email, $now, $now, $user, $user);\n                      SELECT last_insert_rowid();";
        }
        else
        {
            // The update leaves created_at, created_by and favorite alone. It also copies the name
            // into the company text of contacts linked by company_id. IS NOT also matches a NULL
            // company, and it skips contacts whose text already matches.
            command.CommandText = "UPDATE companies SET name = $name, siret = $siret, vat = $vat, website = $website, phone = $phone, address = $address, address2 = $address2,\n                      postal_code = $postal, city = $city, country = $country, email_domain = $domain, logo_path = $logo, logo_checked = $checked, annotation = $annotation, email = $email,\n                      updated_at = $now, updated_by = $user WHERE id = $id;\n                      UPDATE contacts SET company = $name WHERE company_id = $id AND company IS NOT $name;\n                      SELECT $id;";
            command.Parameters.AddWithValue("$id", company.Id);
        }
        command.Parameters.AddWithValue("$name", company.Name.Trim());
        command.Parameters.AddWithValue("$siret", Text(company.Siret));
        command.Parameters.AddWithValue("$vat", Text(company.Vat));
        command.Parameters.AddWithValue("$website", Text(company.Website));
        command.Parameters.AddWithValue("$phone", Text(company.Phone));
        command.Parameters.AddWithValue("$address", Text(company.Address));
        command.Parameters.AddWithValue("$address2", Text(company.Address2));
        command.Parameters.AddWithValue("$postal", Text(company.PostalCode));
        command.Parameters.AddWithValue("$city", Text(company.City));
        command.Parameters.AddWithValue("$country", Text(company.Country));
        command.Parameters.AddWithValue("$domain", Text(company.EmailDomain));
        command.Parameters.AddWithValue("$logo", Text(company.LogoPath));
        command.Parameters.AddWithValue("$checked", Text(company.LogoChecked));
        command.Parameters.AddWithValue("$annotation", Text(company.Annotation));
        command.Parameters.AddWithValue("$email", Text(company.Email));
        command.Parameters.AddWithValue("$now", now.ToString("o"));
        command.Parameters.AddWithValue("$user", CurrentUser);
        // The scalar is either the new rowid or the echoed $id.
        var id = Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        AddressStore.Write(connection, transaction, "company", id, company.Addresses);
        LinkStore.Write(connection, transaction, "company", id, company.Links);
        // Numbers are deleted and reinserted on every save, so their ids change each time and
        // position is rewritten as the list index.
        using (var del = connection.CreateCommand())
        {
            del.Transaction = transaction;
            del.CommandText = "DELETE FROM company_numbers WHERE company_id = $id;";
            del.Parameters.AddWithValue("$id", id);
            del.ExecuteNonQuery();
            del.CommandText = "INSERT INTO company_numbers (company_id, label, number, number_key, position) VALUES ($id, $label, $number, $key, $position);";
            // The parameters are created once and only their values change per row.
            var label = del.Parameters.Add("$label", Microsoft.Data.Sqlite.SqliteType.Text);
            var number = del.Parameters.Add("$number", Microsoft.Data.Sqlite.SqliteType.Text);
            var key = del.Parameters.Add("$key", Microsoft.Data.Sqlite.SqliteType.Text);
            var pos = del.Parameters.Add("$position", Microsoft.Data.Sqlite.SqliteType.Integer);
            for (var i = 0; i < company.Numbers.Count; i++)
            {
                label.Value = company.Numbers[i].Label;
                number.Value = company.Numbers[i].Number.Trim();
                key.Value = TelephoneSip.Core.PhoneNumberFormatter.ToKey(company.Numbers[i].Number);
                pos.Value = i;
                del.ExecuteNonQuery();
            }
        }
        transaction.Commit();
        // The object is updated only after commit. CreatedAt is set only if it was null, so an
        // update keeps the loaded value.
        company.Id = id;
        company.CreatedAt ??= now;
        company.UpdatedAt = now;
        return id;
    }

    /// <summary>Toggles the favorite flag.</summary>
    public void SetFavorite(long id, bool favorite)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE companies SET favorite = $favorite WHERE id = $id;";
        // Stored as 1 or 0; Read treats any non-zero value as favorite.
        command.Parameters.AddWithValue("$favorite", favorite ? 1 : 0);
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>Records the cached logo path and the domain already tried (found or not).</summary>
    public void SetLogo(long id, string? logoPath, string domain)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // A blank or null logoPath becomes NULL, so COALESCE keeps the existing path, while
        // logo_checked is always overwritten. email_domain is filled only when it is NULL; an
        // existing value stays.
        command.CommandText = "UPDATE companies SET logo_path = COALESCE($logo, logo_path), logo_checked = $domain, email_domain = COALESCE(email_domain, $domain) WHERE id = $id;";
        command.Parameters.AddWithValue("$logo", Text(logoPath));
        command.Parameters.AddWithValue("$domain", domain);
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>Deletes the company, unlinking its contacts.</summary>
    public void Delete(long id)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // Contacts are unlinked and the join rows, numbers, addresses and links are removed before
        // the company row itself. The company text already copied onto contacts is left unchanged.
        command.CommandText = "UPDATE contacts SET company_id = NULL WHERE company_id = $id; DELETE FROM contact_companies WHERE company_id = $id; DELETE FROM company_numbers WHERE company_id = $id; DELETE FROM addresses WHERE owner_type = 'company' AND owner_id = $id; DELETE FROM links WHERE owner_type = 'company' AND owner_id = $id; DELETE FROM companies WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    private static object Text(string? value)
    {
        // Whitespace-only text is stored as NULL; other text is trimmed.
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
    }
    private static string? Str(Microsoft.Data.Sqlite.SqliteDataReader reader, int index)
    {
        return reader.IsDBNull(index) ? null : reader.GetString(index);
    }
    private static DateTimeOffset? Date(Microsoft.Data.Sqlite.SqliteDataReader reader, int index)
    {
        // NULL or unparsable text yields null; RoundtripKind keeps the offset written by the "o"
        // format.
        return reader.IsDBNull(index) || !DateTimeOffset.TryParse(reader.GetString(index), null, DateTimeStyles.RoundtripKind, out var date) ? null : date;
    }
}
