/*
 * Models one blocked caller number and stores the list in the blocked_numbers table. The model
 * derives what the list shows: DisplayText takes a name found by ContactDirectory, then the
 * entered name, then the formatted number. HasName and Initials build on that choice. The
 * repository opens a new connection for each call. Add matches numbers through the key from
 * PhoneNumberFormatter.ToKey, which is stored next to the number as entered.
 */
using System.Globalization;
using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>Un numéro bloqué (« Numéros à bloquer »).</summary>
public sealed class BlockedNumber
{
    public long Id { get; set; }

    /// <summary>Numéro. On refuse les appels dont le numéro (l'appelant) correspond.</summary>
    public string Number { get; set; } = "";

    public string NumberText => PhoneNumberFormatter.Format(Number);

    /// <summary>Optionnel (ex. « Démarchage ») ; affiché à la place du numéro.</summary>
    public string? Name { get; set; }

    /// <summary>Ce que la liste affiche : le nom trouvé pour ce numéro, sinon le nom saisi,
    /// sinon le numéro.</summary>
    public string DisplayText => ContactDirectory.FindName(Number) ?? (string.IsNullOrWhiteSpace(Name) ? NumberText : Name)!;

    /// <summary>
    /// This is true whenever DisplayText differs from the formatted number, so a name equal to
    /// NumberText counts as no name.
    /// </summary>
    public bool HasName => DisplayText != NumberText;

    public DateTimeOffset BlockedAt { get; set; }

    /// <summary>
    /// The date and time are shown in local time, whatever offset was stored.
    /// </summary>
    public string BlockedAtText => $"Bloqué le {BlockedAt.LocalDateTime:dd/MM/yyyy} à {BlockedAt.LocalDateTime:HH:mm}";

    /// <summary>Initiales (prénom/nom) ; vide sinon.</summary>
    public string Initials
    {
        get
        {
            if (!HasName) return "";
            // Splitting on spaces and hyphens, then taking the first letter of the first and last
            // parts, gives "AA" for "Appel-Spam Auto" and "D" for the single word "Démarchage".
            var parts = DisplayText.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries);
            var s = parts[0][..1];
            if (parts.Length > 1) s += parts[^1][..1];
            return s.ToUpperInvariant();
        }
    }

    public bool HasInitials => Initials.Length > 0;
    public bool HasNoInitials => Initials.Length == 0;
}

/// <summary>Table <c>blocked_numbers</c>.</summary>
public sealed class BlockedNumberRepository
{
    private readonly Database _database;

    public BlockedNumberRepository(Database database) => _database = database;

    public List<BlockedNumber> GetAll()
    {
        var list = new List<BlockedNumber>();
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Highest id first, so the most recently added numbers head the list.
        command.CommandText = "SELECT id, number, name, blocked_at FROM blocked_numbers ORDER BY id DESC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new BlockedNumber
            {
                Id = reader.GetInt64(0),
                Number = reader.GetString(1),
                Name = reader.IsDBNull(2) ? null : reader.GetString(2),
                BlockedAt = DateTimeOffset.TryParse(reader.GetString(3), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var at) ? at : default
            });
        }
        return list;
    }

    /// <summary>Vrai si ajouté ; faux si ce numéro est déjà dans la liste.</summary>
    public bool Add(string number, string? name)
    {
        var key = PhoneNumberFormatter.ToKey(number);
        // An input that yields an empty key is refused without touching the database.
        if (key.Length == 0) return false;
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT OR IGNORE INTO blocked_numbers (number, number_key, name, blocked_at)
                              VALUES ($number, $key, $name, $at);
            """;
        command.Parameters.AddWithValue("$number", number.Trim());
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$name", string.IsNullOrWhiteSpace(name) ? DBNull.Value : name.Trim());
        // The date is stored in round-trip "o" format, which GetAll reads back with RoundtripKind.
        command.Parameters.AddWithValue("$at", DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));
        // With INSERT OR IGNORE, a row count of zero means the insert was ignored, and that is
        // reported as false.
        return command.ExecuteNonQuery() > 0;
    }

    public void Remove(long id)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM blocked_numbers WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }
}
