/*
 * Reads and writes the postal addresses kept in the addresses table, where each row belongs to an
 * owner identified by an owner type string and an owner id. LoadAll fetches every address of one
 * owner type in a single query and groups the results by owner id, in stored position order. Write
 * replaces one owner's whole set inside the caller's transaction: it deletes that owner's rows,
 * then inserts the non-empty addresses with positions counted from zero. Delete only removes the
 * rows. Blank text is stored as NULL and read back as an empty string.
 */
namespace TelephoneSip.Data;

/// <summary>Une adresse postale rattachée à un contact ou à une société.</summary>
public sealed class PostalAddress
{
    /// <summary>
    /// Only LoadAll fills this. Write never sends it, so rewritten rows get ids chosen by the
    /// database.
    /// </summary>
    public long Id { get; set; }

    /// <summary>Clé métier de l'étiquette (<see cref="ContactLabels"/>) ; « main » par défaut.</summary>
    public string Label { get; set; } = "main";

    public string LabelText => ContactLabels.AddressLabelText(Label);

    /// <summary>
    /// Text fields default to an empty string, and LoadAll turns NULL columns into one, so IsEmpty
    /// and OneLine can trim them without null checks.
    /// </summary>
    public string Address { get; set; } = "";
    public string Address2 { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "";

    /// <summary>Vrai si ni l'adresse, ni son complément, ni le code postal, ni la ville ne sont
    /// renseignés.</summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Address) && string.IsNullOrWhiteSpace(Address2)
        && string.IsNullOrWhiteSpace(PostalCode) && string.IsNullOrWhiteSpace(City);

    /// <summary>Repli d'affichage sur une seule ligne : « 1 rue X, 75001 Paris, France ».</summary>
    public string OneLine => string.Join(", ", new[]
        {
            Address.Trim(),
            Address2.Trim(),
            (PostalCode.Trim() + " " + City.Trim()).Trim(),
            Country.Trim()
        }.Where(s => s.Length > 0));
}

/// <summary>
/// Table <c>addresses</c> — adresses postales normalisées des contacts et des sociétés, liées à
/// l'entité par (<c>owner_type</c>, <c>owner_id</c>).
/// </summary>
public static class AddressStore
{
    /// <summary>
    /// These are the values written to owner_type. The methods accept any string, and LoadAll only
    /// finds rows stored under exactly the same one.
    /// </summary>
    public const string Contact = "contact";
    public const string Company = "company";

    /// <summary>Toutes les adresses d'un <paramref name="ownerType"/>, groupées par propriétaire.</summary>
    public static Dictionary<long, List<PostalAddress>> LoadAll(Microsoft.Data.Sqlite.SqliteConnection connection, string ownerType)
    {
        var map = new Dictionary<long, List<PostalAddress>>();
        using var command = connection.CreateCommand();
        // Sorting by owner, then position, then id makes each owner's list come out in the order
        // Write stored it, with id settling equal positions.
        command.CommandText = "SELECT id, owner_id, label, address, address2, postal_code, city, country FROM addresses WHERE owner_type = $type ORDER BY owner_id, position, id;";
        command.Parameters.AddWithValue("$type", ownerType);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var ownerId = reader.GetInt64(1);
            // A list is created on an owner's first row, so owners without addresses are absent
            // from the map rather than mapped to an empty list.
            if (!map.TryGetValue(ownerId, out var list)) { list = new(); map[ownerId] = list; }
            list.Add(new PostalAddress
            {
                Id = reader.GetInt64(0),
                Label = reader.GetString(2),
                Address = Str(reader, 3),
                Address2 = Str(reader, 4),
                PostalCode = Str(reader, 5),
                City = Str(reader, 6),
                Country = Str(reader, 7)
            });
        }
        return map;
    }

    /// <summary>Remplace toutes les adresses du propriétaire (les vides sont ignorées).</summary>
    public static void Write(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction, string ownerType, long ownerId, IEnumerable<PostalAddress> addresses)
    {
        // Deleting first makes Write a full replacement. Because both commands use the caller's
        // transaction, they commit or roll back together.
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM addresses WHERE owner_type = $type AND owner_id = $id;";
            delete.Parameters.AddWithValue("$type", ownerType);
            delete.Parameters.AddWithValue("$id", ownerId);
            delete.ExecuteNonQuery();
        }

        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO addresses (owner_type, owner_id, label, address, address2, postal_code, city, country, position) VALUES ($type, $id, $label, $address, $address2, $postal, $city, $country, $position);";
        insert.Parameters.AddWithValue("$type", ownerType);
        insert.Parameters.AddWithValue("$id", ownerId);
        // The insert command and its parameters are built once, and only their values change for
        // each row.
        var label = insert.Parameters.Add("$label", Microsoft.Data.Sqlite.SqliteType.Text);
        var address = insert.Parameters.Add("$address", Microsoft.Data.Sqlite.SqliteType.Text);
        var address2 = insert.Parameters.Add("$address2", Microsoft.Data.Sqlite.SqliteType.Text);
        var postal = insert.Parameters.Add("$postal", Microsoft.Data.Sqlite.SqliteType.Text);
        var city = insert.Parameters.Add("$city", Microsoft.Data.Sqlite.SqliteType.Text);
        var country = insert.Parameters.Add("$country", Microsoft.Data.Sqlite.SqliteType.Text);
        var position = insert.Parameters.Add("$position", Microsoft.Data.Sqlite.SqliteType.Integer);

        var pos = 0;
        // Empty addresses are skipped and pos advances only for written rows, so positions stay
        // contiguous: for [A, empty, B], A gets 0 and B gets 1. IsEmpty ignores Country, so an
        // address holding only a country is not written.
        foreach (var adr in addresses.Where(a => !a.IsEmpty))
        {
            // A blank label falls back to "main", the same default as PostalAddress.Label.
            label.Value = string.IsNullOrWhiteSpace(adr.Label) ? "main" : adr.Label.Trim();
            address.Value = Text(adr.Address);
            address2.Value = Text(adr.Address2);
            postal.Value = Text(adr.PostalCode);
            city.Value = Text(adr.City);
            country.Value = Text(adr.Country);
            position.Value = pos++;
            insert.ExecuteNonQuery();
        }
    }

    public static void Delete(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction, string ownerType, long ownerId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM addresses WHERE owner_type = $type AND owner_id = $id;";
        command.Parameters.AddWithValue("$type", ownerType);
        command.Parameters.AddWithValue("$id", ownerId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Blank or whitespace-only text becomes NULL in the column; anything else is stored trimmed.
    /// </summary>
    private static object Text(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    /// <summary>
    /// This is the reverse of Text when reading: NULL comes back as an empty string.
    /// </summary>
    private static string Str(Microsoft.Data.Sqlite.SqliteDataReader reader, int index) =>
        reader.IsDBNull(index) ? "" : reader.GetString(index);
}
