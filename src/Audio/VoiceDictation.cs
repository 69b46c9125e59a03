using NAudio.Wave;

namespace TelephoneSip.Audio;

/// <summary>
/// Une dictée : le micro choisi dans les réglages, capté en 16 kHz mono (le format de la
/// reconnaissance vocale) jusqu'à l'arrêt ou jusqu'à la durée maximale.
/// </summary>
public sealed class VoiceDictation : IDisposable
{
    /// <summary>Au-delà, la dictée s'arrête d'elle-même (LimitReached).</summary>
    public static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(2);

    /// <summary>Micro choisi dans les réglages (null : celui de Windows par défaut).</summary>
    public static string? InputDeviceName { get; set; }

    private readonly object _lock = new();
    private readonly List<float> _samples = new();
    private WaveIn? _capture;
    private bool _stopped;
    private bool _limitRaised;

    /// <summary>La durée maximale est atteinte : l'appelant arrête la dictée.</summary>
    public event Action? LimitReached;

    /// <summary>Le micro s'est arrêté de lui-même (périphérique retiré…), avec la raison.</summary>
    public event Action<string>? Failed;

    public void Start()
    {
        var capture = new WaveIn
        {
            DeviceNumber = AudioDevices.ResolveIndex(InputDeviceName, AudioDevices.GetInputs()),
            WaveFormat = new WaveFormat(SpeechToText.SampleRate, 16, 1),
            BufferMilliseconds = 100,
        };
        capture.DataAvailable += OnData;
        capture.RecordingStopped += (_, e) =>
        {
            // Only a stop the user did not ask for is a failure.
            bool stopped;
            lock (_lock) stopped = _stopped;
            if (!stopped) Failed?.Invoke(e.Exception?.Message ?? "fin de la capture.");
        };
        _capture = capture;
        capture.StartRecording();
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        bool limit;
        lock (_lock)
        {
            if (_stopped) return;
            for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                _samples.Add(BitConverter.ToInt16(e.Buffer, i) / 32768f);
            limit = !_limitRaised && _samples.Count >= MaxDuration.TotalSeconds * SpeechToText.SampleRate;
            if (limit) _limitRaised = true;
        }
        if (limit) LimitReached?.Invoke();
    }

    /// <summary>Arrête le micro et rend ce qui a été capté.</summary>
    public float[] Stop()
    {
        lock (_lock) _stopped = true;
        try { _capture?.StopRecording(); }
        catch (Exception) { }
        Dispose();
        lock (_lock) return _samples.ToArray();
    }

    public void Dispose()
    {
        lock (_lock) _stopped = true;
        var capture = _capture;
        _capture = null;
        capture?.Dispose();
    }

    /// <summary>
    /// Vrai si l'extrait contient de la parole : au moins 100 ms dont le niveau dépasse celui
    /// d'un micro resté muet (environ -40 dB).
    /// </summary>
    public static bool HasSpeech(float[] samples)
    {
        const int frame = SpeechToText.SampleRate / 50; // 20 ms
        const double threshold = 0.01;
        int loud = 0;
        for (int start = 0; start + frame <= samples.Length; start += frame)
        {
            double sum = 0;
            for (int i = start; i < start + frame; i++) sum += samples[i] * samples[i];
            if (Math.Sqrt(sum / frame) >= threshold && ++loud >= 5) return true;
        }
        return false;
    }

    /// <summary>
    /// Insère la phrase à la place du curseur, séparée par une espace du texte qui la touche ;
    /// <paramref name="place"/> reçoit la position du curseur juste après la phrase.
    /// </summary>
    public static string Insert(string text, int caret, string phrase, out int place)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        phrase = phrase.Trim();
        var before = caret > 0 && !char.IsWhiteSpace(text[caret - 1]) ? " " : "";
        var after = caret < text.Length && !char.IsWhiteSpace(text[caret]) && !char.IsPunctuation(text[caret]) ? " " : "";
        place = caret + before.Length + phrase.Length;
        return text[..caret] + before + phrase + after + text[caret..];
    }
}
