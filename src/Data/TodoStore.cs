using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace TelephoneSip.Data;

/// <summary>
/// Liste de tâches (To Do) : nom, couleur, position et nombre de tâches
/// ouvertes.
/// </summary>
public sealed class TodoList
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public int Position { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public int OpenCount { get; set; }

    public bool IsSelected { get; set; }

    /// <summary>
    /// An empty string instead of "0", so lists with no open tasks show no count.
    /// </summary>
    public string CountText => OpenCount == 0 ? "" : OpenCount.ToString();
}

/// <summary>Élément de la checklist d'une tâche, sérialisé en JSON avec les
/// clés <c>texte</c>/<c>fait</c>.</summary>
public sealed class TodoCheckItem
{
    [JsonPropertyName("texte")]
    public string Text { get; set; } = "";

    [JsonPropertyName("fait")]
    public bool Done { get; set; }
}

/// <summary>Pièce jointe d'une tâche, sérialisée en JSON avec les clés
/// <c>nom</c>/<c>cible</c>.</summary>
public sealed class TodoAttachment
{
    [JsonPropertyName("nom")]
    public string Name { get; set; } = "";

    [JsonPropertyName("cible")]
    public string Target { get; set; } = "";

    /// <summary>
    /// Computed from Target and kept out of the JSON, so it is never written to the attachments
    /// column.
    /// </summary>
    [JsonIgnore]
    public bool IsLink => Target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || Target.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
}
