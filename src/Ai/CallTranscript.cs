using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelephoneSip.Ai;

/// <summary>
/// La transcription d'un appel, enregistrée en JSON dans l'historique (colonne transcript).
/// </summary>
public sealed class CallTranscript
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public List<TranscriptLine> Lines { get; set; } = new();

    /// <summary>Vrai quand chaque paragraphe a son correspondant (enregistrement stéréo, ou corrigé à la main).</summary>
    public bool Attributed { get; set; }

    [JsonIgnore]
    public bool IsEmpty => Lines.All(l => string.IsNullOrWhiteSpace(l.Text));

    [JsonIgnore]
    public int WordCount => Lines.Sum(l => l.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);

    /// <summary>
    /// Les passages reconnus, en paragraphes : sur un enregistrement stéréo (vous à gauche,
    /// l'interlocuteur à droite), chaque passage revient à la voix la plus forte sur son intervalle,
    /// et les passages consécutifs d'une même voix se suivent dans un paragraphe.
    /// </summary>
    public static CallTranscript FromSegments(IEnumerable<(TimeSpan Start, TimeSpan End, string Text)> segments, RecordingAudio audio)
    {
        var transcript = new CallTranscript { Attributed = audio.IsStereo };
        foreach (var (start, end, text) in segments)
        {
            var speaker = audio.SpeakerAt(start, end) ?? TranscriptLine.Other;
            var last = transcript.Lines.Count > 0 ? transcript.Lines[^1] : null;
            if (audio.IsStereo && last != null && last.Speaker == speaker)
                last.Text += " " + text.Trim();
            else
                transcript.Lines.Add(new TranscriptLine { Start = start.TotalSeconds, Speaker = speaker, Text = text.Trim() });
        }
        return transcript;
    }

    /// <summary>null si le texte est vide ou illisible.</summary>
    public static CallTranscript? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<CallTranscript>(json, Json); }
        catch (JsonException) { return null; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Le texte à copier : un paragraphe par ligne, avec son instant et son correspondant s'ils sont connus.</summary>
    public string ToText(bool withTimes) => string.Join(Environment.NewLine, Lines
        .Where(l => !string.IsNullOrWhiteSpace(l.Text))
        .Select(l => (withTimes ? "[" + l.TimeLabel + "] " : "")
                     + (Attributed ? (l.Speaker == TranscriptLine.Me ? "Vous" : "Interlocuteur") + " : " : "")
                     + l.Text.Trim()));
}
