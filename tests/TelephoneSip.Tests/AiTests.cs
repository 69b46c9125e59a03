/*
 * Tests the AI call analysis that runs without a speech model; tests that store calls each use a
 * fresh call-history database. Helpers synthesize a one-second stereo G.711 call through
 * CallRecorder, with your channel loud in the first half and the caller's in the second, and store
 * it against an answered incoming call. The tests then drive CallAnalysisQueue through its busy
 * callback and Poke, give transcript segments to speakers from that recording, and round-trip
 * transcripts and summaries through their JSON.
 */
using TelephoneSip.Ai;
using TelephoneSip.Audio;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>
/// AI call analysis as far as it runs without a model: the transcript built from a stereo call
/// recording, the JSON the conversation screens read and edit, and the summary model's answer.
/// </summary>
public sealed class AiTests
{
    /// <summary>
    /// One 20 ms frame: 160 samples at 8000 Hz of a 440 Hz sine that peaks at level times full
    /// scale, so 0.3 gives about 9830.
    /// </summary>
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
        // 50 frames of 20 ms make one second. Frames 0 to 24 pair your 0.3 tone with a faint 0.01
        // caller tone, and frames 25 to 49 pair your silence with the caller at 0.3.
        for (int f = 0; f < 50; f++)
        {
            recorder.AddLocal(G711.Encode(Tone(f < 25 ? 0.3 : 0), false), false);
            recorder.AddRemote(G711.Encode(Tone(f < 25 ? 0.01 : 0.3), false), 0);
        }
        recorder.Stop();
        return path;
    }

    private static long RecordedCall(CallHistoryRepository history, string? recording)
    {
        // The recording path is stored as given, whether or not a file exists there; the queue
        // test uses a path that is never written.
        var id = history.InsertIncoming(null, "0612345678", null, null, DateTimeOffset.Now, null);
        history.Close(id, DateTimeOffset.Now, 1, CallRecord.StatusAnswered);
        history.SetRecording(id, recording);
        return id;
    }

    [Fact]
    public async Task QueueWaitsForTheCallThenEndsEachRequestWithTheStatusTheNoteShows()
    {
        var history = new CallHistoryRepository(CallHistoryTests.NewDatabase());
        var missing = RecordedCall(history, Path.Combine(TestEnvironment.NewFolder(), "parti.wav"));
        var recorded = RecordedCall(history, StereoCall());
        // The busy callback reads this flag. While it is true, the two requests stay pending,
        // which the 300 ms wait and the empty-list check confirm.
        var busy = true;
        var done = new List<(long, string)>();
        var finished = new TaskCompletionSource();
        using var queue = new CallAnalysisQueue(history, new FileLog(TestEnvironment.NewFolder()), () => busy,
            () => (true, true, false), _ => "Appel entrant.");
        // The lock guards the list in case Completed is raised on another thread.
        queue.Completed += (id, status) => { lock (done) { done.Add((id, status)); if (done.Count == 2) finished.TrySetResult(); } };

        queue.Request(missing);
        queue.Request(recorded);
        await Task.Delay(300);
        Assert.Empty(done);

        // Once the flag clears, Poke prompts the queue, and both results must then arrive, in
        // request order, within 20 seconds.
        busy = false;
        queue.Poke();
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // No recording left to read is skipped; no speech model installed here is an error.
        Assert.Equal(new[] { (missing, CallRecord.AiSkipped), (recorded, CallRecord.AiFailed) }, done);
        Assert.Equal(CallRecord.AiFailed, history.Get(recorded)!.AiStatus);
        Assert.Null(queue.CurrentCallId);
    }

    [Fact]
    public void StereoRecordingGivesEachPassageToTheLouderVoice()
    {
        var history = new CallHistoryRepository(CallHistoryTests.NewDatabase());
        var id = RecordedCall(history, StereoCall());
        var audio = RecordingAudio.Load(history.Get(id)!.RecordingPath!);
        Assert.True(audio.IsStereo);
        var transcript = CallTranscript.FromSegments([
            (TimeSpan.Zero, TimeSpan.FromSeconds(0.45), "Bonjour, ici Paul."),
            (TimeSpan.FromSeconds(0.55), TimeSpan.FromSeconds(0.8), "Bonjour Paul,"),
            (TimeSpan.FromSeconds(0.8), TimeSpan.FromSeconds(1), "je vous rappelle.")], audio);
        history.SetAi(id, CallRecord.AiTranscribed, transcript.ToJson(), null);
        // Passing null for the transcript here leaves the one stored above in place, as the
        // read-back below shows.
        history.SetAi(id, CallRecord.AiSummarized, null, new CallSummary { Text = "Paul rappelle." }.ToJson());

        // Read back as the conversations page does.
        var record = Assert.Single(history.GetTranscribed(10));
        Assert.Equal("Paul rappelle.", CallSummary.FromJson(record.SummaryJson)!.Text);
        var read = CallTranscript.FromJson(record.TranscriptJson)!;
        Assert.True(read.Attributed);
        // The 0 to 0.45 s segment falls in your loud half. The two later segments fall in the
        // caller's half and, being consecutive for one speaker, merge into one line.
        Assert.Equal(new[] { ("vous", "Bonjour, ici Paul."), ("interlocuteur", "Bonjour Paul, je vous rappelle.") },
            read.Lines.Select(l => (l.Speaker, l.Text)));
        // 3 words in the first line plus 5 in the second give 8.
        Assert.Equal(8, read.WordCount);
        // Both lines start under one minute and show [0:00], so the 0.55 s start is truncated, not
        // rounded.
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
        // An action's text is What, then Who and When in parentheses when given; an action with
        // neither shows What alone.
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
        // The bold RÉSUMÉ label is stripped, and its two lines join with a space.
        Assert.Equal("M. Durand appelle pour sa facture. Il conteste le montant.", summary.Text);
        // A trailing (Who, When) splits into its parts, and an action without parentheses keeps
        // null for both.
        Assert.Equal(new[] { ("Envoyer un avoir", "Marie", "vendredi"), ("Vérifier le contrat", null, null) },
            summary.Actions.Select(a => (a.What, a.Who, a.When)));
        Assert.Empty(summary.Attention);

        // An answer with no headings is taken whole as the summary text.
        Assert.Equal("Appel bref sans suite.", SummaryModel.Parse("Appel bref sans suite.", "test").Text);
    }
}
