using TelephoneSip.Ai;
using TelephoneSip.Audio;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>
/// AI call analysis as far as it runs without a model: the transcript built from a stereo call
/// recording, the JSON the conversation screens read and edit, and the summary model's answer.
/// </summary>
public sealed class AiTests
{
    private static short[] Tone(double level)
    {
        var frame = new short[160];
        for (int i = 0; i < frame.Length; i++) frame[i] = (short)(level * short.MaxValue * Math.Sin(2 * Math.PI * 440 * i / 8000));
        return frame;
    }

    /// <summary>Half a second of your voice, then half a second of the caller's, as CallRecorder writes a stereo call.</summary>
    private static string StereoCall()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "appel.wav");
        using var recorder = new CallRecorder(path, stereo: true);
        for (int f = 0; f < 50; f++)
        {
            recorder.AddLocal(G711.Encode(Tone(f < 25 ? 0.3 : 0), false), false);
            recorder.AddRemote(G711.Encode(Tone(f < 25 ? 0.01 : 0.3), false), 0);
        }
        recorder.Stop();
        return path;
    }

    [Fact]
    public void StereoRecordingGivesEachPassageToTheLouderVoice()
    {
        var audio = RecordingAudio.Load(StereoCall());
        Assert.True(audio.IsStereo);
        var transcript = CallTranscript.FromSegments([
            (TimeSpan.Zero, TimeSpan.FromSeconds(0.45), "Bonjour, ici Paul."),
            (TimeSpan.FromSeconds(0.55), TimeSpan.FromSeconds(0.8), "Bonjour Paul,"),
            (TimeSpan.FromSeconds(0.8), TimeSpan.FromSeconds(1), "je vous rappelle.")], audio);

        // Saved and read back as the conversation window does.
        var read = CallTranscript.FromJson(transcript.ToJson())!;
        Assert.True(read.Attributed);
        Assert.Equal(new[] { ("vous", "Bonjour, ici Paul."), ("interlocuteur", "Bonjour Paul, je vous rappelle.") },
            read.Lines.Select(l => (l.Speaker, l.Text)));
        Assert.Equal(8, read.WordCount);
        Assert.Equal("[0:00] Vous : Bonjour, ici Paul." + Environment.NewLine + "[0:00] Interlocuteur : Bonjour Paul, je vous rappelle.",
            read.ToText(withTimes: true));
    }

    [Fact]
    public void SummaryEditedInTheConversationWindowKeepsItsActions()
    {
        var summary = new CallSummary { Text = "Devis demandé.", Model = SummaryModel.Name, Attention = { "Client pressé" } };
        summary.Actions.Add(new SummaryAction { What = "Envoyer le devis", Who = "Marie", When = "lundi" });
        summary.Actions.Add(new SummaryAction { What = "Rappeler", Who = "Paul" });
        summary.Actions.Add(new SummaryAction { What = "Archiver" });

        var read = CallSummary.FromJson(summary.ToJson())!;
        Assert.Equal(new[] { "Envoyer le devis (Marie, lundi)", "Rappeler (Paul)", "Archiver" }, read.Actions.Select(a => a.Text));
        Assert.Equal(SummaryModel.Name, read.Model);
        Assert.Equal(string.Join(Environment.NewLine, "Devis demandé.", "", "À faire :", "• Envoyer le devis (Marie, lundi)",
            "• Rappeler (Paul)", "• Archiver", "", "Points d'attention :", "• Client pressé"), read.ToText());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("{pas du json")]
    public void UnreadableAiColumnsGiveNothing(string? json)
    {
        Assert.Null(CallTranscript.FromJson(json));
        Assert.Null(CallSummary.FromJson(json));
    }

    [Fact]
    public void ModelAnswerIsReadIntoSummaryActionsAndAttention()
    {
        var summary = SummaryModel.Parse("""
            **RÉSUMÉ :** M. Durand appelle pour sa facture.
            Il conteste le montant.
            À FAIRE :
            - Envoyer un avoir (Marie, vendredi)
            - Vérifier le contrat
            ATTENTION :
            - aucun
            """, "test");
        Assert.Equal("M. Durand appelle pour sa facture. Il conteste le montant.", summary.Text);
        Assert.Equal(new[] { ("Envoyer un avoir", "Marie", "vendredi"), ("Vérifier le contrat", null, null) },
            summary.Actions.Select(a => (a.What, a.Who, a.When)));
        Assert.Empty(summary.Attention);

        Assert.Equal("Appel bref sans suite.", SummaryModel.Parse("Appel bref sans suite.", "test").Text);
    }
}
