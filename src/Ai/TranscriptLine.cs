using System.Text.Json.Serialization;

namespace TelephoneSip.Ai;

/// <summary>Un paragraphe de la transcription : qui parle, à quel instant de l'appel, ce qui est dit.</summary>
public sealed class TranscriptLine
{
    public const string Me = "vous";
    public const string Other = "interlocuteur";

    /// <summary>Début du paragraphe, en secondes depuis le début de l'enregistrement.</summary>
    public double Start { get; set; }

    /// <summary>"vous" (l'usager) ou "interlocuteur".</summary>
    public string Speaker { get; set; } = Other;

    public string Text { get; set; } = "";

    /// <summary>L'instant sous la forme m:ss (h:mm:ss au-delà d'une heure).</summary>
    [JsonIgnore]
    public string TimeLabel
    {
        get
        {
            var time = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(Start)));
            return time.TotalHours >= 1 ? time.ToString("h\\:mm\\:ss") : time.ToString("m\\:ss");
        }
    }
}
