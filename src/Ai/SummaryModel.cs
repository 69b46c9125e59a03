using System.Text;
using System.Text.RegularExpressions;
using LLama;
using LLama.Common;
using LLama.Native;
using LLama.Sampling;
using TelephoneSip.Core;
using TelephoneSip.Logging;

namespace TelephoneSip.Ai;

/// <summary>
/// Le modèle de langue qui écrit les résumés, sur cet ordinateur (LLamaSharp, processeur seul) :
/// un petit modèle instruit au format GGUF, téléchargé une fois par l'utilisateur à côté du modèle
/// de reconnaissance vocale.
/// </summary>
public static class SummaryModel
{
    public const string Name = "Qwen2.5 1.5B Instruct";
    public const string FileName = "qwen2.5-1.5b-instruct-q4_k_m.gguf";

    /// <summary>Taille annoncée, pour l'affichage : le téléchargement se vérifie sur la longueur reçue.</summary>
    private const long ApproximateSize = 1_120_000_000;

    /// <summary>Sources de téléchargement : le dépôt public d'abord, puis le miroir.</summary>
    public static string[] Urls => [
        $"https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/{FileName}",
        $"https://downloads.example/download/llm/{FileName}"];

    public static string SizeText => $"{ApproximateSize / 1_000_000} Mo";

    public static string FilePath => Path.Combine(AppPaths.SpeechModelDirectory, FileName);

    /// <summary>Le fichier n'est mis en place qu'une fois entièrement reçu.</summary>
    public static bool IsInstalled
    {
        get
        {
            try { return new FileInfo(FilePath) is { Exists: true, Length: > 0 }; }
            catch (Exception) { return false; }
        }
    }

    public static Task DownloadAsync(IProgress<double>? progress, CancellationToken cancel) =>
        FileDownload.DownloadAsync(Urls, FilePath, null, null, progress, cancel);

    private const string Instructions =
        "Tu résumes des appels téléphoniques professionnels, en français, à partir de leur transcription. " +
        "N'invente rien qui n'y soit pas. Réponds exactement dans ce format :\n" +
        "RÉSUMÉ : deux à quatre phrases.\n" +
        "À FAIRE :\n- action (qui, quand)\n" +
        "ATTENTION :\n- point d'attention\n" +
        "Écris « aucun » sous une rubrique vide.";

    /// <summary>Dirige les messages de la bibliothèque native vers le journal (avant son premier chargement).</summary>
    public static void UseLog(FileLog log)
    {
        try { NativeLibraryConfig.All.WithLogCallback(new FileLogLoggerFactory(log).CreateLogger("LLamaSharp")); }
        catch (Exception) { /* déjà chargée : ses messages restent hors du journal */ }
    }

    /// <summary>Écrit le résumé d'une transcription ; <paramref name="context"/> dit de quel appel il s'agit.</summary>
    public static async Task<CallSummary> SummarizeAsync(string transcript, string context, CancellationToken cancel)
    {
        // The transcript is cut to what the context window holds beside the instructions and the answer.
        const int maxChars = 20_000;
        if (transcript.Length > maxChars) transcript = transcript[..maxChars] + " […]";
        var parameters = new ModelParams(FilePath) { ContextSize = 8192, GpuLayerCount = 0 };
        using var weights = await LLamaWeights.LoadFromFileAsync(parameters, cancel).ConfigureAwait(false);
        var executor = new StatelessExecutor(weights, parameters) { ApplyTemplate = true, SystemMessage = Instructions };
        var inference = new InferenceParams
        {
            MaxTokens = 700,
            SamplingPipeline = new DefaultSamplingPipeline { Temperature = 0.2f },
        };
        var output = new StringBuilder();
        await foreach (var piece in executor.InferAsync(context + "\n\nTranscription :\n" + transcript, inference, cancel).ConfigureAwait(false))
            output.Append(piece);
        return Parse(output.ToString(), Name);
    }

    /// <summary>
    /// Relit la réponse du modèle : la rubrique RÉSUMÉ donne le texte, À FAIRE les actions
    /// (« quoi (qui, quand) »), ATTENTION les points d'attention ; « aucun » ne compte pas.
    /// Une réponse sans rubrique est prise telle quelle comme résumé.
    /// </summary>
    public static CallSummary Parse(string output, string? model)
    {
        var summary = new CallSummary { Model = model };
        var text = new List<string>();
        string? section = null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim().Trim('*').Trim();
            var header = Regex.Match(line, @"^(R[ÉE]SUM[ÉE]|[ÀA] FAIRE|ATTENTION)\s*:?\s*(.*)$", RegexOptions.IgnoreCase);
            if (header.Success)
            {
                var name = header.Groups[1].Value.ToUpperInvariant();
                section = name.StartsWith('R') ? "resume" : name.StartsWith("ATT") ? "attention" : "actions";
                line = header.Groups[2].Value.Trim();
            }
            var item = line.TrimStart('-', '•', '*', ' ').Trim();
            if (item.Length == 0 || Regex.IsMatch(item, @"^aucune?\.?$", RegexOptions.IgnoreCase)) continue;
            switch (section)
            {
                case "actions":
                    var match = Regex.Match(item, @"^(.*?)\s*\(([^()]*)\)\s*$");
                    if (match.Success)
                    {
                        var parts = match.Groups[2].Value.Split(',', 2);
                        summary.Actions.Add(new SummaryAction { What = match.Groups[1].Value.Trim(), Who = parts[0].Trim(), When = parts.Length > 1 ? parts[1].Trim() : null });
                    }
                    else summary.Actions.Add(new SummaryAction { What = item });
                    break;
                case "attention":
                    summary.Attention.Add(item);
                    break;
                default:
                    text.Add(item);
                    break;
            }
        }
        summary.Text = string.Join(" ", text);
        return summary;
    }
}
