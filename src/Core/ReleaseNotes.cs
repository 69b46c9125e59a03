/*
 * Parses the embedded release notes text into a list of entries, one per header line, in file
 * order. A header line opens a new entry and a dash line adds an item to the most recent one. Dash
 * lines before the first header and all other lines are dropped. Any failure keeps the entries
 * read so far.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace TelephoneSip.Core;

/// <summary>
/// Le journal des nouveautés, embarqué comme ressource ; format :
/// une ligne "# version | date" par version (la plus récente d'abord), puis des
/// lignes "- nouveauté".
/// </summary>
public sealed class ReleaseEntry
{
    public ReleaseEntry(string version, string date)
    {
        Version = version;
        Date = date;
    }

    public string Version { get; }
    public string Date { get; }
    public List<string> Items { get; } = [];
    public string Title => "Version " + Version;
}

public static class ReleaseNotes
{
    private const string ResourceName = "TelephoneSip.nouveautes.txt";

    public static List<ReleaseEntry> Load()
    {
        var list = new List<ReleaseEntry>();
        try
        {
            using var stream = typeof(ReleaseNotes).Assembly.GetManifestResourceStream(ResourceName);
            // A missing resource yields an empty list rather than an error.
            if (stream == null) return list;
            using var reader = new StreamReader(stream, Encoding.UTF8);

            ReleaseEntry? current = null;
            string? raw;
            while ((raw = reader.ReadLine()) != null)
            {
                var line = raw.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    var parts = line.TrimStart('#').Split('|');
                    // Text after the hashes is split on '|'. "# A | B" gives version "A" and date
                    // "B". Without a bar the date is empty, and pieces after a second bar are
                    // ignored.
                    current = new ReleaseEntry(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : "");
                    list.Add(current);
                }
                else if (line.StartsWith("-", StringComparison.Ordinal) && current != null)
                {
                    current.Items.Add(line[1..].Trim());
                }
            }
        }
        catch { /* journal illisible : on garde ce qui a été lu */ }
        return list;
    }
}
