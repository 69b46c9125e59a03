/*
 * Exercises the call history repository over a fresh database file per test. Calls are inserted as
 * incoming or outgoing, marked answered, and closed with an end time, a duration and a status.
 * They are then read back through the page queries, the menu counts, the caller memo, billing, the
 * AI columns, the CSV export and the startup maintenance steps. The Closed helper records a
 * finished call in one step, and NewDatabase initialises each new database before handing it out.
 */
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>The call history as CallManager writes it and the pages read it back.</summary>
public sealed class CallHistoryTests
{
    /// <summary>
    /// The start time carries a +1 hour offset, so the stored values must come back with the same
    /// offset.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 3, 2, 9, 0, 0, TimeSpan.FromHours(1));

    /// <summary>
    /// Each call builds a database in its own new folder and runs Initialize before returning it,
    /// so no two tests share rows.
    /// </summary>
    internal static Database NewDatabase()
    {
        var database = new Database(Path.Combine(TestEnvironment.NewFolder(), "historique.db"), new FileLog(TestEnvironment.NewFolder()));
        database.Initialize();
        return database;
    }

    [Fact]
    public void IncomingAnsweredAndOutgoingCallsReadBackNewestFirst()
    {
        var history = new CallHistoryRepository(NewDatabase());
        var incoming = history.InsertIncoming("sip-1", "+33612345678", "Jean Dupont", "0140000000", T0, null);
        history.MarkAnswered(incoming, T0.AddSeconds(5));
        history.Close(incoming, T0.AddSeconds(65), 60, CallRecord.StatusAnswered);
        var outgoing = history.InsertOutgoing("0145454545", T0.AddMinutes(10), "Ligne 2");
        history.Close(outgoing, T0.AddMinutes(10), 0, CallRecord.StatusNotConnected);

        var record = history.Get(incoming)!;
        Assert.Equal((CallRecord.TypeIncoming, CallRecord.StatusAnswered, 60), (record.CallType, record.Status, record.DurationSeconds));
        Assert.Equal(T0, record.StartedAt);
        Assert.Equal(T0.AddSeconds(5), record.AnsweredAt);
        Assert.Equal(("Jean Dupont", "0140000000"), (record.CallerName, record.CalledNumber));
        // GetRecent puts the newest first: the outgoing call, ten minutes later, comes ahead of
        // the incoming one.
        Assert.Equal([outgoing, incoming], history.GetRecent(10).Select(r => r.Id));
        Assert.Equal(("Ligne 2", CallRecord.TypeOutgoing), (history.Get(outgoing)!.LineLabel, history.Get(outgoing)!.CallType));
        // An id that was never inserted gives null.
        Assert.Null(history.Get(999));
    }

    [Fact]
    public void VoicemailsRecordingsAndTranscriptsFeedTheirPagesAndTheBadge()
    {
        var history = new CallHistoryRepository(NewDatabase());
        // The arguments are the caller number, the start, the duration in seconds, the line label
        // and the message file path.
        history.ImportVoicemail("0612345678", T0, 42, null, "/tmp/message.wav");
        var recorded = history.InsertIncoming(null, "0611111111", null, null, T0.AddMinutes(1), null);
        history.SetRecording(recorded, "/tmp/appel.wav");
        history.SetAi(recorded, CallRecord.AiTranscribed, "{\"t\":1}", null);

        var message = Assert.Single(history.GetVoicemails(10));
        Assert.True(message.IsNewVoicemail);
        Assert.Equal((42, CallRecord.TypeIncoming), (message.DurationSeconds, message.CallType));
        Assert.Equal(recorded, Assert.Single(history.GetRecordings(10)).Id);
        // The first count is the voicemail page; the other two hold the recorded call and the
        // transcribed call here.
        Assert.Equal((1, 1, 1), history.CountMenuPages());
        Assert.Equal(1, history.CountUnheardVoicemails());

        history.SetHeard(message.Id, true);
        Assert.Equal(0, history.CountUnheardVoicemails());
        // Deleting the message's file clears its path: the voicemail page empties.
        history.SetRecording(message.Id, null);
        Assert.Equal((0, 1, 1), history.CountMenuPages());
    }

    [Theory]
    [InlineData(null, 4, 3, 2)]
    [InlineData("", 2, 2, 1)]
    [InlineData("Ligne 2", 2, 1, 1)]
    [InlineData("Ligne 9", 0, 0, 0)]
    public void LineFilterNarrowsRecentNotesAndVoicemails(string? filter, int recent, int notes, int unheard)
    {
        var history = new CallHistoryRepository(NewDatabase());
        history.UpdateNotes(history.InsertIncoming(null, "0611111111", null, null, T0, null), "principale");
        history.UpdateNotes(history.InsertIncoming(null, "0622222222", null, null, T0, "Ligne 2"), "ligne 2");
        history.ImportVoicemail("0633333333", T0, 10, "", "/tmp/m.wav");
        history.ImportVoicemail("0644444444", T0, 10, "Ligne 2", "/tmp/n.wav");
        history.UpdateNotes(history.GetVoicemails(10).Single(v => v.CallerNumber == "0633333333").Id, "message");

        history.LineFilter = filter;

        Assert.Equal(recent, history.GetRecent(10).Count);
        Assert.Equal(notes, history.GetWithNotes(10).Count);
        Assert.Equal(unheard, history.CountUnheardVoicemails());
    }

    [Fact]
    public void MemoPrefersThePinnedNoteThenTheLatestAndIgnoresTheCallInProgress()
    {
        var history = new CallHistoryRepository(NewDatabase());
        // A number with no calls has no memo at all.
        Assert.Null(history.FindMemo("0612345678"));

        // The number is written in three ways here (international, spaced, national), and the
        // lookup below uses a fourth; all of them must resolve to the same caller.
        var old = Closed(history, "+33612345678", T0);
        history.SaveNote(old, "Client pressé", pinned: true, "attention");
        var recent = Closed(history, "06 12 34 56 78", T0.AddDays(1));
        history.SaveNote(recent, "Rappeler jeudi", pinned: false, "info");
        var last = Closed(history, "0612345678", T0.AddDays(2));
        // This call is never closed, so it must not count as the last exchange.
        history.InsertIncoming(null, "0612345678", null, null, T0.AddDays(3), null);

        var memo = history.FindMemo("+33 6 12 34 56 78")!;
        // The pinned note wins over the newer unpinned one, and its "attention" level sets
        // IsAttention.
        Assert.Equal(("Client pressé", true, true), (memo.Note, memo.Pinned, memo.IsAttention));
        Assert.Equal(T0, memo.NoteDate);
        Assert.Equal(history.Get(last)!.StartedAt, memo.LastExchange);

        // Clearing the pinned note falls back to the latest note, unpinned.
        history.SaveNote(old, null, pinned: true, "attention");
        memo = history.FindMemo("0612345678")!;
        Assert.Equal(("Rappeler jeudi", false), (memo.Note, memo.Pinned));
        Assert.Equal(recent, Assert.Single(history.GetWithNotes(10)).Id);
        // Clearing the note also clears its level.
        Assert.Null(history.Get(old)!.NoteLevel);

        // A caller with calls but no note still gets the date of the last exchange.
        Closed(history, "0799999999", T0);
        Assert.Equal((null, T0), (history.FindMemo("0799999999")!.Note, history.FindMemo("0799999999")!.LastExchange));
    }

    [Fact]
    public void BillingResultsAndCaseRatesReachTheTimeQuery()
    {
        var history = new CallHistoryRepository(NewDatabase());
        var talked = Closed(history, "0612345678", T0, CallRecord.StatusAnswered, 300);
        // The adjusted time of 600 s replaces the 300 s actually talked, and the call is marked
        // not billable.
        history.SaveBilling(talked, "Succession Martin", 600, billable: false);
        Closed(history, "0612345678", T0.AddHours(1), CallRecord.StatusMissed, 0);
        Closed(history, "0612345678", T0.AddDays(-40), CallRecord.StatusAnswered, 60);

        // Only the answered call on that local day comes back. The missed call the same day was
        // never talked, and the 40-day-old call lies outside the range.
        var call = Assert.Single(history.GetTalkedBetween(T0.LocalDateTime.Date, T0.LocalDateTime.Date.AddDays(1)));
        Assert.Equal(("Succession Martin", 600, false), (call.CaseName, call.AdjustedSeconds, call.Billable));

        // Case names are keyed without regard to case, so the second rate replaces the first; a
        // null rate removes the "Autre" entry.
        history.SetCaseRate("Succession Martin", 120);
        history.SetCaseRate("succession martin", 150);
        history.SetCaseRate("Autre", 80);
        history.SetCaseRate("Autre", null);
        Assert.Equal(150, Assert.Single(history.GetCaseRates()).Value);
        Assert.Equal(150, history.GetCaseRates()["SUCCESSION MARTIN"]);
    }

    [Fact]
    public void AiResultsKeepOrClearTheirColumnsAndArePurgedAfterRetention()
    {
        var database = NewDatabase();
        var history = new CallHistoryRepository(database);
        var id = Closed(history, "0612345678", T0);
        // A null argument keeps the existing column, so the second call adds the summary and keeps
        // the transcript.
        history.SetAi(id, CallRecord.AiTranscribed, "[transcript]", null);
        history.SetAi(id, CallRecord.AiSummarized, null, "{summary}");
        var record = Assert.Single(history.GetTranscribed(10));
        Assert.Equal(("[transcript]", "{summary}", CallRecord.AiSummarized), (record.TranscriptJson, record.SummaryJson, record.AiStatus));

        // An empty string clears the summary to null, while the null transcript keeps its earlier
        // value.
        history.SetAi(id, CallRecord.AiTranscribed, null, "");
        Assert.Equal(("[transcript]", null), (history.Get(id)!.TranscriptJson, history.Get(id)!.SummaryJson));

        // Retention is counted in days from ai_at. A fresh result survives; backdating ai_at with
        // direct SQL makes it old enough to purge.
        history.PurgeAi(30);
        Assert.Single(history.GetTranscribed(10));
        using (var connection = database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "UPDATE calls SET ai_at = $at;";
            command.Parameters.AddWithValue("$at", "2020-01-01T00:00:00.0000000+00:00");
            command.ExecuteNonQuery();
        }
        history.PurgeAi(30);
        Assert.Empty(history.GetTranscribed(10));

        history.SetAi(id, CallRecord.AiTranscribed, "[t]", "{s}");
        history.ClearAi(id);
        // After ClearAi, the call has no voicemail, recording or transcript left, so every page
        // count is zero.
        Assert.Equal((0, 0, 0), history.CountMenuPages());
    }

    [Fact]
    public void StartupClosesDanglingCallsAndStripsOldSummariesThenClearingEmptiesTheHistory()
    {
        var history = new CallHistoryRepository(NewDatabase());
        var missed = history.InsertIncoming(null, "0611111111", null, null, T0, null);
        var answered = history.InsertIncoming(null, "0622222222", null, null, T0, null);
        history.MarkAnswered(answered, T0.AddSeconds(3));
        var outgoing = history.InsertOutgoing("0633333333", T0, null);
        Closed(history, "0644444444", T0);
        history.UpdateNotes(missed, "Rappeler lundi\n\n🤖 Résumé\nLe client demande un devis.");
        history.UpdateNotes(outgoing, "🤖 Résumé\nRien.");
        history.UpdateNotes(answered, "Note simple");

        // Three calls were left open. An unanswered incoming call becomes missed, an answered one
        // stays answered, and an outgoing call becomes not connected. A second pass finds nothing
        // left to close.
        Assert.Equal(3, history.CloseDanglingRecords());
        Assert.Equal(0, history.CloseDanglingRecords());
        Assert.Equal([CallRecord.StatusMissed, CallRecord.StatusAnswered, CallRecord.StatusNotConnected],
            new[] { missed, answered, outgoing }.Select(id => history.Get(id)!.Status));

        // Two notes hold a "🤖 Résumé" section and lose it. A note that held only a summary becomes
        // null, and the plain note is untouched.
        Assert.Equal(2, history.StripSummariesFromNotes());
        Assert.Equal(["Rappeler lundi", null, "Note simple"], new[] { missed, outgoing, answered }.Select(id => history.Get(id)!.Notes));

        // Clear returns the number of rows deleted, here the four calls.
        Assert.Equal(4, history.Clear());
        Assert.Empty(history.GetRecent(10));
    }

    [Fact]
    public void TheHistoryPageExportsOneQuotedCsvLinePerCallShown()
    {
        var history = new CallHistoryRepository(NewDatabase());
        var id = Closed(history, "0698765401", T0, seconds: 65);
        // The note starts with "=" and contains a line break and double quotes, to exercise CSV
        // escaping.
        history.UpdateNotes(id, "=SOMME(A1)\nligne 2 \"ok\"");

        var lines = CallHistoryCsv.Export(history.GetRecent(10)).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal("N°;Date;Début;Réponse;Fin;Durée;Nom;Numéro;Numéro appelé;Type;Statut;Note", lines[0]);
        var fields = Assert.Single(lines.Skip(1)).Split(';');
        Assert.Equal(id.ToString(), fields[0]);
        // The duration is written as hh:mm:ss (65 s gives 00:01:05). Text fields are quoted and
        // the number is grouped in pairs. Inside the note, quotes are doubled, the line break
        // becomes a space, and an apostrophe is put before the leading "=" so a spreadsheet does
        // not read it as a formula.
        Assert.Equal(["00:01:05", "\"\"", "\"06 98 76 54 01\"", "\"\"", "\"Entrant\"", "\"Répondu\"", "\"'=SOMME(A1) ligne 2 \"\"ok\"\"\""], fields[5..]);
    }

    [Theory]
    [InlineData(CallRecord.StatusAnswered, false)]
    [InlineData(CallRecord.StatusVoicemail, true)]
    [InlineData(CallRecord.StatusRejected, false)]
    public void StatisticsReadThePeriodFromItsFirstDayAndCountMissedCalls(string status, bool missed)
    {
        var history = new CallHistoryRepository(NewDatabase());
        Closed(history, "0698765402", T0.AddDays(-1), status);
        var inPeriod = Closed(history, "0698765402", T0, status);

        // GetSince includes a call that starts exactly at the given moment and leaves out the one
        // from the day before.
        var record = Assert.Single(history.GetSince(T0, 100));
        Assert.Equal((inPeriod, missed), (record.Id, record.IsMissed));
    }

    /// <summary>
    /// Marks the call answered only when the status is answered, then closes it the given number of
    /// seconds after it started.
    /// </summary>
    internal static long Closed(CallHistoryRepository history, string number, DateTimeOffset at,
        string status = CallRecord.StatusAnswered, int seconds = 30)
    {
        var id = history.InsertIncoming(null, number, null, null, at, null);
        if (status == CallRecord.StatusAnswered) history.MarkAnswered(id, at);
        history.Close(id, at.AddSeconds(seconds), seconds, status);
        return id;
    }
}
