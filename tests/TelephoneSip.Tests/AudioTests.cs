/*
 * Checks three audio helpers: the G.711 encode, decode and mix routines, the loader that turns a
 * recorded greeting file into samples, and the spoken text of the closed-office greeting built
 * from a schedule. Each test makes its input in memory or in a fresh temporary folder and checks
 * the result only through the public static helpers.
 */
using NAudio.Wave;
using TelephoneSip.Audio;
using TelephoneSip.Configuration;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>G.711 as the conference bridge and the recorder use it, and the voicemail greetings.</summary>
public sealed class AudioTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void G711RoundTripStaysWithinTheQuantisationStep(bool aLaw)
    {
        // i runs from -512 to 511, so the samples go from -32768 to 32704 in steps of 64, with
        // short.MaxValue added at the end; both signs, zero and both extremes go through the
        // codec.
        var samples = Enumerable.Range(-512, 1024).Select(i => (short)(i * 64)).Append(short.MaxValue).ToArray();
        var back = G711.Decode(G711.Encode(samples, aLaw), aLaw);
        for (var i = 0; i < samples.Length; i++)
            Assert.InRange(Math.Abs(back[i] - samples[i]), 0, Math.Max(16, Math.Abs((int)samples[i]) / 16));
        // 30000 plus 10000 would overflow a short, so the mix has to clamp at 32767 and not wrap
        // to a negative value.
        Assert.Equal(short.MaxValue, G711.Mix([30000], [10000], 1)[0]);
    }

    [Fact]
    public void GreetingFileIsBroughtTo8kHzMonoAndSavedAsWav()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "accueil.wav");
        // The input is one second of a 440 Hz tone at 16 kHz stereo, so the builder has to halve
        // both the sample rate and the channel count.
        using (var writer = new WaveFileWriter(file, new WaveFormat(16000, 16, 2)))
            for (var i = 0; i < 16000; i++)
            {
                var sample = (short)(Math.Sin(2 * Math.PI * 440 * i / 16000.0) * 10000);
                writer.WriteSamples([sample, sample], 0, 2);
            }

        var samples = VoicemailGreeting.Build("ignoré", file, "Cabinet Martin");
        // One second at 8 kHz is 8000 samples; the range leaves a little slack for resampling at
        // the edges.
        Assert.InRange(samples.Length, 7900, 8100);
        // The tone was written with a peak of 10000, so the peak must stay close to that level
        // after conversion.
        Assert.InRange(samples.Max(), (short)8000, (short)12000);
        using var wav = new WaveFileReader(new MemoryStream(VoicemailGreeting.ToWavBytes(samples)));
        Assert.Equal(new WaveFormat(8000, 16, 1), wav.WaveFormat);
        Assert.Equal(samples.Length, (int)wav.SampleCount);
    }

    [Theory]
    [InlineData("1111100", "12:30", "du lundi au vendredi de 9 h à 12 h 30 et de 14 h à 18 h.")]
    [InlineData("1010100", null, "le lundi, le mercredi et le vendredi de 9 h à 18 h.")]
    [InlineData("0000010", null, "le samedi de 9 h à 18 h.")]
    public void ClosedGreetingTellsTheOpeningHours(string days, string? breakStart, string hours)
    {
        // Days are flags starting with Monday. With a break start, the break end is 14:00, so the
        // spoken hours split into a morning range and an afternoon range.
        var schedule = AvailabilitySchedule.FromSettings(new AppSettings
        {
            ScheduleEnabled = true, ScheduleDays = days, ScheduleStart = "09:00", ScheduleEnd = "18:00",
            ScheduleBreakStart = breakStart, ScheduleBreakEnd = breakStart is null ? null : "14:00",
        });
        Assert.Equal("Bonjour, vous êtes bien chez Cabinet Martin. Nos bureaux sont actuellement fermés. Nous vous accueillons "
            + hours + " Merci de nous rappeler pendant nos heures d'ouverture.",
            VoicemailGreeting.DefaultClosedText(schedule, "Cabinet Martin"));
        // A default schedule with no office name must produce no hour phrase at all.
        Assert.DoesNotContain(" h", VoicemailGreeting.DefaultClosedText(new AvailabilitySchedule(), null));
    }
}
