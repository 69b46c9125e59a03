using System.Globalization;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TelephoneSip.Configuration;

namespace TelephoneSip.Audio;

/// <summary>
/// Annonces du répondeur et des messages de ligne, en échantillons 8 kHz mono 16 bits (le format
/// des appels) : lues d'un fichier audio ou synthétisées, plus leurs textes par défaut.
/// </summary>
public static class VoicemailGreeting
{
    private const int SampleRate = 8000;
    private static readonly string[] DayNames = ["lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi", "dimanche"];

    /// <summary>Le fichier s'il est donné et existe, sinon le texte, sinon le texte par défaut.</summary>
    public static short[] Build(string? text, string? file, string? name, string? voice = null) =>
        !string.IsNullOrWhiteSpace(file) && File.Exists(file)
            ? LoadWavAs8k(file)
            : Synthesize(string.IsNullOrWhiteSpace(text) ? DefaultText(name) : text.Trim(), voice);

    /// <summary>La voix IA locale si elle est prête, sinon une voix de Windows.</summary>
    public static short[] Synthesize(string text, string? voice = null)
    {
        var ai = AiVoice.TrySynthesize(text, voice);
        if (ai is not null) return ai;
        using var synthesizer = new SpeechSynthesizer();
        synthesizer.SelectVoiceByHints(AiVoice.Normalize(voice).EndsWith("homme") ? VoiceGender.Male : VoiceGender.Female,
            VoiceAge.Adult, 0, CultureInfo.GetCultureInfo("fr-FR"));
        using var stream = new MemoryStream();
        synthesizer.SetOutputToAudioStream(stream,
            new SpeechAudioFormatInfo(SampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
        synthesizer.Speak(AiVoice.Spoken(text));
        synthesizer.SetOutputToNull();
        var bytes = stream.ToArray();
        var samples = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
        return samples;
    }

    /// <summary>Fichier WAV 8 kHz mono 16 bits.</summary>
    public static byte[] ToWavBytes(short[] samples)
    {
        using var stream = new MemoryStream();
        using (var writer = new WaveFileWriter(stream, new WaveFormat(SampleRate, 16, 1)))
            writer.WriteSamples(samples, 0, samples.Length);
        return stream.ToArray();
    }

    /// <summary>Lit un fichier audio (WAV ; les autres formats par le décodeur de Windows) et le ramène à 8 kHz mono.</summary>
    public static short[] LoadWavAs8k(string path)
    {
        using WaveStream reader = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
            ? new WaveFileReader(path) : new MediaFoundationReader(path);
        var source = reader.ToSampleProvider();
        if (source.WaveFormat.Channels == 2) source = source.ToMono();
        if (source.WaveFormat.SampleRate != SampleRate) source = new WdlResamplingSampleProvider(source, SampleRate);
        var samples = new List<short>();
        var buffer = new float[SampleRate];
        int read;
        while ((read = source.Read(buffer)) > 0)
            for (var i = 0; i < read; i++)
                samples.Add((short)Math.Clamp(buffer[i] * 32767f, short.MinValue, short.MaxValue));
        return samples.ToArray();
    }

    public static string DefaultText(string? name) =>
        Hello(name) + "Nous ne pouvons pas vous répondre pour le moment. Laissez-nous un message après le bip, "
        + "nous vous rappellerons dès que possible.";

    /// <summary>Message de fermeture, avec les horaires d'ouverture quand ils sont réglés.</summary>
    public static string DefaultClosedText(AvailabilitySchedule schedule, string? name)
    {
        var hours = OpeningHours(schedule, Spoken);
        return Hello(name) + "Nos bureaux sont actuellement fermés. "
            + (hours.Length == 0 ? "Merci de nous rappeler ultérieurement."
                : "Nous vous accueillons " + hours + ". Merci de nous rappeler pendant nos heures d'ouverture.");
    }

    /// <summary>Ancienne formulation du message de fermeture par défaut, reconnue pour être remplacée.</summary>
    public static string LegacyClosedText(AvailabilitySchedule schedule, string? name)
    {
        var hours = OpeningHours(schedule, AvailabilitySchedule.Format);
        return Hello(name) + "Nous sommes actuellement fermés. "
            + (hours.Length == 0 ? "" : "Nos horaires d'ouverture : " + hours + ". ") + "Merci de votre appel.";
    }

    public static string DefaultVacationText(string? name, bool announcementOnly) =>
        Hello(name) + "Nous sommes actuellement en congés. " + (announcementOnly
            ? "Merci de nous rappeler à notre retour."
            : "Laissez-nous un message après le bip, nous vous rappellerons à notre retour.");

    private static string Hello(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "Bonjour. " : "Bonjour, vous êtes bien chez " + name.Trim() + ". ";

    /// <summary>« du lundi au vendredi de 9 h à 12 h 30 et de 14 h à 18 h » ; vide sans horaires réglés.</summary>
    private static string OpeningHours(AvailabilitySchedule schedule, Func<TimeSpan, string> time)
    {
        var days = Enumerable.Range(0, 7).Where(d => d < schedule.Days.Length && schedule.Days[d]).ToList();
        if (!schedule.Enabled || days.Count == 0) return "";
        var contiguous = days[^1] - days[0] == days.Count - 1;
        var dayText = days.Count == 7 ? "tous les jours"
            : days.Count == 1 ? "le " + DayNames[days[0]]
            : contiguous ? "du " + DayNames[days[0]] + " au " + DayNames[days[^1]]
            : string.Join(", ", days.SkipLast(1).Select(d => "le " + DayNames[d])) + " et le " + DayNames[days[^1]];
        var timeText = schedule.BreakStart is { } breakStart && schedule.BreakEnd is { } breakEnd
            ? "de " + time(schedule.Start) + " à " + time(breakStart) + " et de " + time(breakEnd) + " à " + time(schedule.End)
            : "de " + time(schedule.Start) + " à " + time(schedule.End);
        return dayText + " " + timeText;
    }

    private static string Spoken(TimeSpan time) =>
        time.Minutes == 0 ? time.Hours + " h" : time.Hours + " h " + time.Minutes.ToString("00", CultureInfo.InvariantCulture);
}
