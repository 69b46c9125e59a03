/*
 * Keeps web links in the links table, keyed by an owner type string and an owner id, for both
 * contact and company records. LoadAll reads every link of one owner type, grouped by owner. Write
 * replaces one owner's links inside a transaction the caller supplies and commits. First picks the
 * first usable link with a given label.
 */
using Microsoft.Data.Sqlite;

namespace TelephoneSip.Data;

public sealed class WebLink
{
    public long Id { get; set; }
    public string Label { get; set; } = "web";
    public string Url { get; set; } = "";
    public string LabelText => ContactLabels.LinkLabelText(Label);
    public string Href => Url.Contains("://", StringComparison.Ordinal) ? Url.Trim() : $"https://{Url.Trim()}";
}

/// <summary>Liens web multi-libellés partagés par les fiches contact/entreprise.</summary>
public static class LinkStore
{
    /// <summary>
    /// Builds one list per owner id, in saved order. The ORDER BY uses position and then id, which
    /// breaks ties. Owners without links get no dictionary entry, so callers must handle a missing
    /// key.
    /// </summary>
    public static Dictionary<long, List<WebLink>> LoadAll(SqliteConnection connection, string ownerType)
    {
        var result = new Dictionary<long, List<WebLink>>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, owner_id, label, url FROM links WHERE owner_type = $type ORDER BY owner_id, position, id;";
        command.Parameters.AddWithValue("$type", ownerType);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var ownerId = reader.GetInt64(1);
            if (!result.TryGetValue(ownerId, out var links))
            {
                links = [];
                result[ownerId] = links;
            }
            links.Add(new WebLink { Id = reader.GetInt64(0), Label = reader.GetString(2), Url = reader.GetString(3) });
        }
        return result;
    }

    /// <summary>
    /// Replaces an owner's links: it deletes all of that owner's rows, then inserts the kept ones.
    /// Both commands use the caller's transaction, so the delete and the inserts commit or roll
    /// back together.
    /// </summary>
    public static void Write(SqliteConnection connection, SqliteTransaction transaction, string ownerType, long ownerId, IEnumerable<WebLink> links)
    {
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM links WHERE owner_type = $type AND owner_id = $id;";
            delete.Parameters.AddWithValue("$type", ownerType);
            delete.Parameters.AddWithValue("$id", ownerId);
            delete.ExecuteNonQuery();
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO links (owner_type, owner_id, label, url, position) VALUES ($type, $id, $label, $url, $position);";
        command.Parameters.AddWithValue("$type", ownerType);
        command.Parameters.AddWithValue("$id", ownerId);
        // The parameters are created once and reassigned for each row.
        var labelParameter = command.Parameters.Add("$label", SqliteType.Text);
        var urlParameter = command.Parameters.Add("$url", SqliteType.Text);
        var positionParameter = command.Parameters.Add("$position", SqliteType.Integer);
        var position = 0;
        // Links with blank URLs are dropped, and positions are renumbered from 0 over the kept
        // links only. For the input web "a", web " ", linkedin "b", the rows stored are "a" at
        // position 0 and "b" at position 1.
        foreach (var link in links.Where(l => !string.IsNullOrWhiteSpace(l.Url)))
        {
            // A blank label is stored as "other". Any other label is stored trimmed.
            labelParameter.Value = string.IsNullOrWhiteSpace(link.Label) ? "other" : link.Label.Trim();
            urlParameter.Value = link.Url.Trim();
            positionParameter.Value = position++;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Compares labels exactly and case-sensitively, skipping links with blank URLs. Returns the
    /// trimmed URL, or null when no link matches.
    /// </summary>
    public static string? First(IEnumerable<WebLink> links, string label)
        => links.FirstOrDefault(l => l.Label == label && !string.IsNullOrWhiteSpace(l.Url))?.Url.Trim();
}
