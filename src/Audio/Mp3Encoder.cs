using System.IO;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace TelephoneSip.Audio;

/// <summary>
/// Encode en MP3 avec le codeur de Windows (Media Foundation), par NAudio.
/// </summary>
public static class Mp3Encoder
{
    /// <summary>
    /// MediaFoundationApi.Startup is called at most once per process; nothing here shuts it down.
    /// </summary>
    private static bool _started;

    /// <summary>Retire l'éventuel en-tête ID3v2 en tête du fichier.</summary>
    private static byte[] StripId3(byte[] mp3)
    {
        if (mp3.Length < 10 || mp3[0] != 'I' || mp3[1] != 'D' || mp3[2] != '3')
            return mp3;
        // The tag size is synchsafe, with 7 bits per byte: bytes 00 00 02 01 give 2×128 + 1 = 257.
        var size = (mp3[6] << 21) | (mp3[7] << 14) | (mp3[8] << 7) | mp3[9];
        // A flagged footer adds 10 more bytes.
        var footer = (mp3[5] & 0x10) != 0 ? 10 : 0;
        var offset = 10 + size + footer;
        // If nothing would remain after the tag, the data is returned unchanged.
        if (offset >= mp3.Length)
            return mp3;
        var stripped = new byte[mp3.Length - offset];
        Buffer.BlockCopy(mp3, offset, stripped, 0, stripped.Length);
        return stripped;
    }

    /// <summary>Encode un WAV en MP3 stéréo 48 kHz 128 kbit/s.</summary>
    public static byte[] FromWav(byte[] wav)
    {
        using var input = new WaveFileReader(new MemoryStream(wav));
        return Encode(input);
    }

    /// <summary>Encode n'importe quel fichier audio que le décodeur de Windows sait lire.</summary>
    public static byte[] FromFile(string path)
    {
        Start();
        using var input = new MediaFoundationReader(path);
        return Encode(input);
    }

    private static void Start()
    {
        if (!_started)
        {
            MediaFoundationApi.Startup();
            _started = true;
        }
    }

    private static byte[] Encode(WaveStream source)
    {
        Start();
        var target = new WaveFormat(48000, 16, 2);
        // The Media Foundation encoder writes to a path, so the output goes through a uniquely
        // named temporary file.
        var path = Path.Combine(Path.GetTempPath(), $"valdara-{Guid.NewGuid():N}.mp3");
        try
        {
            // Resamples to 48 kHz 16-bit stereo before encoding; 60 is the resampler's highest
            // quality.
            using (var resampler = new MediaFoundationResampler(source, target) { ResamplerQuality = 60 })
                MediaFoundationEncoder.EncodeToMp3(resampler, path, 128_000);
            return StripId3(File.ReadAllBytes(path));
        }
        finally
        {
            // A temporary file that cannot be deleted is left behind rather than failing the
            // encode.
            try { File.Delete(path); } catch (IOException) { }
        }
    }
}
