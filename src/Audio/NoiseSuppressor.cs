using System.Diagnostics;
using System.Runtime.InteropServices;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace TelephoneSip.Audio;

/// <summary>
/// Suppresseur de bruit pour voix téléphonique, par RNNoise.
///
/// RNNoise travaille à 48 kHz, sur blocs de 480 échantillons, à l'échelle du 16 bits en
/// virgule flottante. Une porte de parole atténue en plus les blocs jugés sans voix.
/// </summary>
public sealed class NoiseSuppressor : IDisposable
{
    private const string Library = "rnnoise";
    private const int FrameSize = 480;
    private const int NativeRate = 48000;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint rnnoise_create(nint model);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void rnnoise_destroy(nint state);

    /// <summary>Rend la probabilité de voix d'une trame de 480 échantillons.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern float rnnoise_process_frame(nint state, float[] output, float[] input);

    /// <summary>Au-delà de cette part de la durée d'une trame, le filtre se désactive.</summary>
    private const double OverloadRatio = 0.4;

    /// <summary>
    /// The result of the first probe is cached for the rest of the process.
    /// </summary>
    private static bool? _available;

    /// <summary>Vrai si la bibliothèque native se charge.</summary>
    public static bool IsAvailable
    {
        get
        {
            if (!_available.HasValue)
            {
                try
                {
                    var state = rnnoise_create(nint.Zero);
                    _available = state != nint.Zero;
                    if (state != nint.Zero)
                        rnnoise_destroy(state);
                }
                catch (Exception)
                {
                    _available = false;
                }
            }
            return _available.Value;
        }
    }

    private readonly object _lock = new();
    private nint _state;
    private volatile bool _enabled;
    private readonly float[] _in = new float[FrameSize];
    private readonly float[] _out = new float[FrameSize];
    private float[] _up = [];
    private float[] _clean = [];
    private readonly float[] _upHistory = new float[LowPass.Length];
    private readonly float[] _downHistory = new float[LowPass.Length];
    private float[] _pending = [];
    private int _pendingCount;
    private readonly Stopwatch _watch = new();
    private double _averageMs;
    private int _frames;
    private float _gain = 1f;
    private int _hangover = HangoverFrames;
    private int _voicedRun;

    public NoiseSuppressor(bool enabled) => _enabled = enabled;

    public bool Enabled { get => _enabled; set => _enabled = value; }

    /// <summary>La probabilité de voix de la trame la plus récente.</summary>
    public float LastVoiceProbability { get; private set; }

    /// <summary>Déclenché quand le filtre se désactive parce qu'il prend trop de temps.</summary>
    public event Action? Overloaded;

    /// <summary>
    /// Filtre la trame en place, si le suppresseur est actif et qu'il sait unir les deux
    /// fréquences d'échantillonnage. Sinon la trame est laissée telle quelle.
    /// </summary>
    public void Process(short[] pcm, int sampleRate)
    {
        // The input rate has to divide 48000 exactly: 8000 gives a factor of 6 and 16000 gives 3,
        // while 44100 is passed through untouched.
        if (!_enabled || pcm.Length == 0 || sampleRate <= 0 || NativeRate % sampleRate != 0)
            return;

        lock (_lock)
        {
            try
            {
                if (_state == nint.Zero)
                {
                    // The native state is created on the first frame. If it cannot be created, the
                    // filter turns itself off instead of throwing.
                    _state = rnnoise_create(nint.Zero);
                    if (_state == nint.Zero)
                    {
                        _enabled = false;
                        return;
                    }
                }
            }
            catch (Exception)
            {
                _enabled = false;
                return;
            }

            _watch.Restart();
            var factor = NativeRate / sampleRate;
            Upsample(pcm, factor);
            Denoise(_up, pcm.Length * factor);
            Downsample(pcm, factor);
            _watch.Stop();
            // The frame duration used for the load check: 160 samples at 8000 Hz is 20 ms.
            WatchLoad(_watch.Elapsed.TotalMilliseconds, pcm.Length * 1000.0 / sampleRate);
        }
    }

    private void Upsample(short[] pcm, int factor)
    {
        // Insertion de zéros, puis passe-bas vers 3,6 kHz. Une trame de 20 ms à 8 kHz donne
        // 960 échantillons à 48 kHz, soit deux blocs de RNNoise.
        var n = pcm.Length * factor;
        if (_up.Length != n)
        {
            _up = new float[n];
            _clean = new float[n];
        }

        // Must equal LowPass.Length (49) and the size of the history buffers.
        const int taps = 49;
        for (var i = 0; i < n; i++)
        {
            // Each input sample is multiplied by the factor to make up for the amplitude lost to
            // the inserted zeros.
            ShiftIn(_upHistory, i % factor == 0 ? pcm[i / factor] * factor : 0f);
            var value = 0f;
            for (var k = 0; k < taps; k++)
                value += _upHistory[k] * LowPass[k];
            _up[i] = value;
        }
    }

    private void Denoise(float[] signal, int count)
    {
        // Le signal est découpé en blocs de 480 échantillons ; un reste incomplet attend la
        // trame suivante.
        if (_pending.Length < count + FrameSize)
            Array.Resize(ref _pending, count + FrameSize);
        Array.Copy(signal, 0, _pending, _pendingCount, count);
        _pendingCount += count;

        int written = 0, consumed = 0;
        while (_pendingCount - consumed >= FrameSize)
        {
            Array.Copy(_pending, consumed, _in, 0, FrameSize);
            var voice = rnnoise_process_frame(_state, _out, _in);
            Gate(voice);
            Array.Copy(_out, 0, _clean, written, Math.Min(FrameSize, count - written));
            written += FrameSize;
            consumed += FrameSize;
            // Stops once the frame is covered; any further complete block stays pending for the
            // next call.
            if (written >= count)
                break;
        }
        if (written < count)   // Sans bloc filtré, le reste passe tel quel.
            Array.Copy(signal, written, _clean, written, count - written);

        // The leftover moves to the front of the buffer and waits for the next frame.
        var leftover = _pendingCount - consumed;
        Array.Copy(_pending, consumed, _pending, 0, leftover);
        _pendingCount = leftover;
    }

    private void Gate(float voiceProbability)
    {
        LastVoiceProbability = voiceProbability;
        // Any block below the threshold resets the run of consecutive voiced blocks.
        _voicedRun = voiceProbability >= VoiceThreshold ? _voicedRun + 1 : 0;
        // Deux blocs consécutifs au-dessus du seuil (20 ms) ouvrent la porte ; tant qu'elle
        // est ouverte, un seul bloc au-dessus du seuil suffit à la maintenir.
        if (_voicedRun >= 2 || (_hangover > 0 && voiceProbability >= VoiceThreshold))
            _hangover = HangoverFrames;
        else if (_hangover > 0)
            _hangover--;

        // Outside speech, the signal is held at 18 % instead of being muted.
        var target = _hangover > 0 ? 1f : FloorGain;
        for (var i = 0; i < FrameSize; i++)
        {
            // Ouverture rapide, fermeture lente pour ne pas couper les fins de mots.
            _gain += (target - _gain) * (target > _gain ? 0.02f : 0.00035f);
            _out[i] *= _gain;
        }
    }

    private void Downsample(short[] pcm, int factor)
    {
        for (var i = 0; i < pcm.Length; i++)
        {
            for (var k = 0; k < factor; k++)
                ShiftIn(_downHistory, _clean[i * factor + k]);
            var value = 0f;
            for (var t = 0; t < LowPass.Length; t++)
                value += _downHistory[t] * LowPass[t];
            // Arrondi au plus près plutôt que troncature.
            pcm[i] = (short)Math.Clamp(Math.Round(value), short.MinValue, short.MaxValue);
        }
    }

    private static void ShiftIn(float[] history, float value)
    {
        Array.Copy(history, 0, history, 1, history.Length - 1);
        history[0] = value;
    }

    private void WatchLoad(double elapsedMs, double frameMs)
    {
        _frames++;
        // A running mean over roughly the last 50 frames. After 50 frames, an average above 40 %
        // of the frame duration (8 ms for a 20 ms frame) turns the filter off, resets the counters
        // and raises Overloaded.
        _averageMs += (elapsedMs - _averageMs) / Math.Min(_frames, 50);
        if (_frames > 50 && _averageMs > frameMs * OverloadRatio)
        {
            _enabled = false;
            _frames = 0;
            _averageMs = 0;
            Overloaded?.Invoke();
        }
    }

    /// <summary>Sinus cardinal fenêtré (Blackman), normalisé à un gain unité.</summary>
    private static float[] BuildLowPass(int taps, double cutoff)
    {
        var kernel = new float[taps];
        var mid = taps - 1;
        double sum = 0;
        for (var i = 0; i < taps; i++)
        {
            // The kernel is centred on tap 24.
            var x = i - mid / 2.0;
            // The cutoff is a fraction of the sample rate: 0.075 × 48000 = 3600 Hz.
            var sinc = x == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * x) / (Math.PI * x);
            var window = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / mid) + 0.08 * Math.Cos(4 * Math.PI * i / mid);
            kernel[i] = (float)(sinc * window);
            sum += kernel[i];
        }
        // Dividing by the sum gives the kernel a gain of 1 at zero frequency.
        for (var i = 0; i < taps; i++)
            kernel[i] = (float)(kernel[i] / sum);
        return kernel;
    }

    /// <summary>
    /// The upsampling and downsampling filters share this kernel.
    /// </summary>
    private static readonly float[] LowPass = BuildLowPass(49, 0.075);

    /// <summary>Gain appliqué hors parole.</summary>
    private const float FloorGain = 0.18f;

    /// <summary>Probabilité de voix à partir de laquelle un bloc compte comme parole.</summary>
    private const float VoiceThreshold = 0.6f;

    /// <summary>Maintien de la porte, en blocs de 10 ms, après le dernier bloc de parole.</summary>
    private const int HangoverFrames = 15;

    public void Dispose()
    {
        lock (_lock)
        {
            if (_state != nint.Zero)
            {
                rnnoise_destroy(_state);
                _state = nint.Zero;
            }
        }
    }
}

/// <summary>
/// Encodeur SIPSorcery qui filtre le bruit de la trame, en place, avant de l'encoder.
/// </summary>
public sealed class DenoisingAudioEncoder : IAudioEncoder
{
    private readonly AudioEncoder _inner = new(false, false);

    public DenoisingAudioEncoder(NoiseSuppressor suppressor) => Suppressor = suppressor;

    public NoiseSuppressor Suppressor { get; }

    public List<AudioFormat> SupportedFormats => _inner.SupportedFormats;

    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        // The caller's buffer is modified in place before it is encoded.
        Suppressor.Process(pcm, format.ClockRate);
        return _inner.EncodeAudio(pcm, format);
    }

    public short[] DecodeAudio(byte[] encodedSample, AudioFormat format) => _inner.DecodeAudio(encodedSample, format);
}
