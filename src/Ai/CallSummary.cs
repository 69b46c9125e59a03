using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelephoneSip.Ai;

/// <summary>
/// Le résumé d'un appel, avec ce qui en découle, enregistré en JSON dans l'historique (colonne summary).
/// </summary>
public sealed class CallSummary
{
    public string Text { get; set; } = "";

    /// <summary>Le modèle qui l'a écrit.</summary>
    public string? Model { get; set; }

    public List<SummaryAction> Actions { get; set; } = new();

    /// <summary>Les points d'attention.</summary>
    public List<string> Attention { get; set; } = new();

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text) && Actions.Count == 0 && Attention.Count == 0;

    /// <summary>null si le texte est vide ou illisible.</summary>
    public static CallSummary? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<CallSummary>(json, CallTranscript.Json); }
        catch (JsonException) { return null; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, CallTranscript.Json);

    /// <summary>Le texte à copier : le résumé, puis les actions et les points d'attention en listes.</summary>
    public string ToText()
    {
        var text = new StringBuilder(Text.Trim());
        Append(text, "À faire", Actions.Select(a => a.Text));
        Append(text, "Points d'attention", Attention);
        return text.ToString();
    }

    private static void Append(StringBuilder text, string title, IEnumerable<string> items)
    {
        var list = items.ToList();
        if (list.Count == 0) return;
        if (text.Length > 0) text.Append(Environment.NewLine).Append(Environment.NewLine);
        text.Append(title).Append(" :");
        foreach (var item in list) text.Append(Environment.NewLine).Append("• ").Append(item);
    }
}
