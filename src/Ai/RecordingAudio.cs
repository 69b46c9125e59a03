using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TelephoneSip.Audio;

namespace TelephoneSip.Ai;

/// <summary>
/// Un enregistrement d'appel prêt pour la reconnaissance : 16 kHz, le mélange des deux voix, et en
/// stéréo chaque voix à part (vous à gauche, l'interlocuteur à droite, comme CallRecorder l'écrit).
/// </summary>
public sealed class RecordingAudio
{
    private RecordingAudio(float[] mono, float[]? left, float[]? right)
    {
        Mono = mono;
        Left = left;
        Right = right;
    }

    public float[] Mono { get; }
    public float[]? Left { get; }
    public float[]? Right { get; }
    public bool IsStereo => Left != null;

    public static RecordingAudio Load(string path)
    {
        using var reader = new AudioFileReader(path);
        ISampleProvider source = reader;
        if (reader.WaveFormat.SampleRate != SpeechToText.SampleRate)
            source = new WdlResamplingSampleProvider(source, SpeechToText.SampleRate);
        int channels = source.WaveFormat.Channels;
        var all = new List<float>();
        var buffer = new float[SpeechToText.SampleRate * channels];
        int read;
        while ((read = source.Read(buffer)) > 0)
            all.AddRange(buffer.AsSpan(0, read));
        if (channels == 1) return new RecordingAudio(all.ToArray(), null, null);

        int frames = all.Count / channels;
        var mono = new float[frames];
        var left = new float[frames];
        var right = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            left[i] = all[i * channels];
            right[i] = all[i * channels + 1];
            // Summed, not averaged: most of the time only one side speaks.
            mono[i] = Math.Clamp(left[i] + right[i], -1f, 1f);
        }
        return new RecordingAudio(mono, left, right);
    }

    /// <summary>La voix la plus forte sur l'intervalle ("vous" ou "interlocuteur"), null en mono.</summary>
    public string? SpeakerAt(TimeSpan start, TimeSpan end)
    {
        if (Left == null || Right == null) return null;
        int from = Math.Clamp((int)(start.TotalSeconds * SpeechToText.SampleRate), 0, Left.Length);
        int to = Math.Clamp((int)(end.TotalSeconds * SpeechToText.SampleRate), from, Left.Length);
        double left = 0, right = 0;
        for (int i = from; i < to; i++)
        {
            left += Left[i] * Left[i];
            right += Right[i] * Right[i];
        }
        return left >= right ? TranscriptLine.Me : TranscriptLine.Other;
    }
}
