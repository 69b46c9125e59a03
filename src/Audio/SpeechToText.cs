using System.Text;
using System.Text.RegularExpressions;
using Whisper.net;

namespace TelephoneSip.Audio;

/// <summary>
/// Reconnaissance de la parole sur cet ordinateur (Whisper, modèle <see cref="SpeechModel"/>) :
/// échantillons 16 kHz mono en flottants, texte en français.
/// </summary>
public static class SpeechToText
{
    public const int SampleRate = 16000;

    private static readonly object Gate = new();
    private static WhisperFactory? _factory;

    /// <summary>Le texte dicté, d'un seul tenant.</summary>
    public static async Task<string> TranscribeAsync(float[] samples, CancellationToken cancel)
    {
        var text = new StringBuilder();
        // Off the UI thread: the first dictation also loads the model.
        foreach (var segment in await Task.Run(() => SegmentsAsync(samples, null, cancel), cancel).ConfigureAwait(false))
            text.Append(' ').Append(segment.Text);
        return text.ToString().Trim();
    }

    /// <summary>
    /// Les passages reconnus avec leurs instants. <paramref name="progress"/> reçoit l'avancement
    /// de 0 à 1. Les annotations de Whisper ([Musique], (rires)…) sont écartées.
    /// </summary>
    public static async Task<List<(TimeSpan Start, TimeSpan End, string Text)>> SegmentsAsync(
        float[] samples, Action<double>? progress, CancellationToken cancel)
    {
        var builder = Factory().CreateBuilder().WithLanguage("fr");
        if (progress != null)
        {
            // A background analysis leaves half the cores to the rest of the computer.
            builder = builder.WithThreads(Math.Max(1, Environment.ProcessorCount / 2))
                             .WithProgressHandler(percent => progress(percent / 100.0));
        }
        var list = new List<(TimeSpan, TimeSpan, string)>();
        await using var processor = builder.Build();
        await foreach (var segment in processor.ProcessAsync(samples, cancel).ConfigureAwait(false))
        {
            var text = segment.Text.Trim();
            if (text.Length > 0 && !Regex.IsMatch(text, @"^[\[\(].*[\]\)]$"))
                list.Add((segment.Start, segment.End, text));
        }
        return list;
    }

    /// <summary>Le modèle n'est chargé qu'une fois, au premier usage.</summary>
    private static WhisperFactory Factory()
    {
        lock (Gate)
        {
            if (_factory != null) return _factory;
            if (!SpeechModel.IsInstalled)
                throw new FileNotFoundException("Le module de reconnaissance vocale n'est pas installé.", SpeechModel.FilePath);
            return _factory = WhisperFactory.FromPath(SpeechModel.FilePath);
        }
    }
}
