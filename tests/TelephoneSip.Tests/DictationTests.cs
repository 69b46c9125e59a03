using TelephoneSip.Audio;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>Voice dictation's rules: where the phrase lands in the field, and what counts as speech.</summary>
public sealed class DictationTests
{
    [Theory]
    [InlineData("", 0, "Bonjour.", "Bonjour.", 8)]
    [InlineData("Rappeler", 8, "demain matin", "Rappeler demain matin", 21)]
    [InlineData("Rappeler.", 8, " demain ", "Rappeler demain.", 15)]
    [InlineData("Note ici", 5, "importante", "Note importante ici", 15)]
    [InlineData("ab", 99, "c", "ab c", 4)]
    public void PhraseIsInsertedAtTheCaretWithItsSpaces(string text, int caret, string phrase, string expected, int place)
    {
        Assert.Equal(expected, VoiceDictation.Insert(text, caret, phrase, out int at));
        Assert.Equal(place, at);
    }

    [Theory]
    [InlineData(0.0, 1.0, false)]   // a muted microphone
    [InlineData(0.003, 1.0, false)] // its background hiss
    [InlineData(0.2, 0.06, false)]  // a click, shorter than 100 ms
    [InlineData(0.2, 0.3, true)]    // a voice
    public void SpeechIsHeardOnlyAboveTheSilenceLevelForLongEnough(double level, double seconds, bool expected)
    {
        var samples = new float[16000 * 2];
        for (int i = 0; i < seconds * 16000; i++)
            samples[8000 + i] = (float)(level * Math.Sin(2 * Math.PI * 300 * i / 16000));
        Assert.Equal(expected, VoiceDictation.HasSpeech(samples));
    }
}
