using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TelephoneSip.Ai;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Un appel de l'historique et son traitement IA — l'entrée d'une ligne de la liste Conversations.
/// Le résumé et la transcription ne sont désérialisés qu'ici, sur les lignes transcrites seulement.
/// </summary>
public sealed class ConversationCall
{
    public ConversationCall(CallRecord record)
    {
        Record = record;
        // Either parse may yield null; the code below tolerates that with null checks and ?. so a
        // row with only a summary or only a transcript still builds.
        var transcript = CallTranscript.FromJson(record.TranscriptJson);
        var summary    = CallSummary.FromJson(record.SummaryJson);
        HasSummary = summary is { IsEmpty: false };

        // Ligne d'aperçu : le résumé s'il existe, sinon le début de la transcription.
        var preview = summary is not null && !string.IsNullOrWhiteSpace(summary.Text) ? summary.Text
                    : transcript is { Lines.Count: > 0 } ? transcript.Lines[0].Text
                    : "";
        // Newlines are flattened so the preview stays on a single row of the list.
        Preview = preview.Replace('\n', ' ');

        // Tout le texte du traitement, pour le filtre de recherche.
        SearchText = record.CallerName + " " + record.DisplayText + " "
                   + transcript?.ToText(false) + " " + summary?.ToText();
    }

    public CallRecord Record { get; }
    public bool HasSummary { get; }
    public string Preview { get; }
    public string SearchText { get; }

    public string WhenText
    {
        get
        {
            // Quand + durée.
            var when = Record.StartedAt.LocalDateTime
                .ToString("dddd d MMMM yyyy 'à' HH:mm", CultureInfo.GetCultureInfo("fr-FR"));
            // The French culture gives the weekday in lowercase, so only its first character is
            // raised. The format always yields text, so when[0] exists.
            when = char.ToUpperInvariant(when[0]) + when[1..];
            var d = Record.DurationSeconds;
            // For example, 125 seconds gives "2 min 05 s" and 45 seconds gives "45 s".
            var dur = d >= 60 ? $"{d / 60} min {d % 60:00} s" : $"{d} s";
            return $"{when} · {dur}";
        }
    }

    /// <summary>Flèche dans le sens de l'appel.</summary>
    public Geometry DirectionIcon => (Geometry)Application.Current.FindResource(
        Record.CallType == "sortant" ? "Icon.ArrowUpRight" : "Icon.ArrowDownLeft");
}
