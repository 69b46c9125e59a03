/*
 * Runs whole calls end to end. A SipService registers a line, and SIPTransport.PresentIncomingCall
 * plays the far end, returning a RemoteParty that records the responses, holds, keys and transfers
 * it received. CallManager, subscribed to the service's IncomingCall event as the application
 * does, rings, answers, refuses, forwards, records and transfers; its history goes to a temporary
 * database. Each test gets a new service, manager and registered line in a fresh folder. Dispose
 * hangs up, disposes the service and empties the static block list. Effects that land later, such
 * as SMS triggers or recording paths, are awaited with Until.
 */
using SIPSorcery.SIP;
using TelephoneSip.Audio;
using TelephoneSip.Calls;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using TelephoneSip.Sip;
using TelephoneSip.Sms;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>
/// The call jobs through SipService on the SIPSorcery stand-in and CallManager, joined as App joins
/// them, with the history in a temporary database.
/// </summary>
[Collection("AppData")]
public sealed class CallTests : IDisposable
{
    /// <summary>
    /// Static and incremented with Interlocked, so every line started in the process gets its own
    /// user number: 101, 102 and so on.
    /// </summary>
    private static int _lines;
    private readonly string _folder = TestEnvironment.NewFolder();
    private readonly FileLog _log;
    private readonly CallHistoryRepository _history;
    private readonly SipService _sip;
    private readonly CallManager _manager;
    private readonly string _aor;
    /// <summary>
    /// Filled by the SmsTriggered handler under a lock and read only through the Sms copy.
    /// </summary>
    private readonly List<SmsTrigger> _sms = new();

    public CallTests()
    {
        _log = new FileLog(Path.Combine(_folder, "logs"));
        var database = new Database(Path.Combine(_folder, "historique.db"), _log);
        database.Initialize();
        _history = new CallHistoryRepository(database);
        _sip = new SipService(_log);
        // The manager gets factories: one builds the audio for each call, passing the secure flag
        // through; the other two create outgoing legs and turn a number into a URI through this
        // same SipService, ignoring their second argument.
        _manager = new CallManager(_history, secure => new CallAudio(AudioDevices.DefaultIndex, AudioDevices.DefaultIndex, secure),
            (number, _) => _sip.CreateOutgoingCall(number), (number, _) => _sip.BuildNumberUri(number), _log)
        {
            VoicemailDirectory = Path.Combine(_folder, "messages"),
            RecordingsDirectory = Path.Combine(_folder, "enregistrements"),
        };
        _manager.SmsTriggered += (trigger, _, _, _) => { lock (_sms) _sms.Add(trigger); };
        _sip.IncomingCall += _manager.OnIncomingCall;
        _aor = StartLine(_sip);
    }

    public void Dispose()
    {
        // Calls are hung up before the service is disposed. Loading an empty block list resets the
        // static list that the blocked-number case fills.
        _manager.HangupAll();
        _sip.Dispose();
        BlockList.Load([]);
        _log.Dispose();
    }

    [Fact]
    public async Task CallerWhoHangsUpBeforeAnswerIsMissed()
    {
        var (party, call) = Ring();
        Assert.Equal(("0612345678", "Jean Dupont", CallState.Incoming), (call.CallerNumber, call.CallerName, call.State));
        Assert.Equal(SIPResponseStatusCodesEnum.Ringing, party.LastStatus);

        // A cancel before answering ends the call as Missed and stores "manque". The Missed SMS
        // trigger may arrive later, so it is polled.
        party.Cancel();

        Assert.Equal((CallState.Ended, CallOutcome.Missed), (call.State, call.Outcome));
        Assert.Equal("manque", _history.Get(call.HistoryId)!.Status);
        await Until(() => Sms.SequenceEqual([SmsTrigger.Missed]));
    }

    [Fact]
    public async Task AnsweredCallIsLoggedWithItsDuration()
    {
        var (party, call) = await Answered();
        Assert.Equal(SIPResponseStatusCodesEnum.Ok, party.LastStatus);
        // Waiting just over a second makes the stored duration at least 1 s; the range up to 3 s
        // allows for a slow run.
        await Task.Delay(1100);

        await _manager.HangupAsync(call);

        Assert.True(party.HungUp);
        var row = _history.Get(call.HistoryId)!;
        Assert.Equal("repondu", row.Status);
        Assert.InRange(row.DurationSeconds, 1, 3);
        // An answered call triggers no SMS.
        Assert.Empty(Sms);
    }

    [Fact]
    public async Task RejectedCallIsRefusedAndItsQuickReturnRingsSilently()
    {
        var (party, call) = Ring();
        await _manager.RejectAsync(call);

        Assert.Equal(SIPResponseStatusCodesEnum.Decline, party.LastStatus);
        Assert.Equal("refuse", _history.Get(call.HistoryId)!.Status);
        // The operator presenting the same call again at once: no new call, nothing answered.
        var again = SIPTransport.PresentIncomingCall(_aor, "+33612345678", "Jean Dupont");
        // The call presented again right after the refusal creates no new call in the manager and
        // is only answered with Ringing.
        Assert.Empty(_manager.Snapshot());
        Assert.Equal(SIPResponseStatusCodesEnum.Ringing, again.LastStatus);
    }

    [Theory]
    [InlineData(false, SIPResponseStatusCodesEnum.BusyHere, "manque", "Ne pas déranger")]
    [InlineData(true, SIPResponseStatusCodesEnum.Decline, "refuse", "Numéro bloqué")]
    public async Task DoNotDisturbAndBlockedNumbersAreRefusedWithoutRinging(bool blocked,
        SIPResponseStatusCodesEnum response, string status, string note)
    {
        // The block entry is spaced while the caller number is not, so matching must ignore
        // spacing.
        if (blocked) BlockList.Load([new BlockedNumber { Number = "06 12 34 56 78" }]);
        else _manager.DoNotDisturb = true;

        var party = SIPTransport.PresentIncomingCall(_aor, "0612345678", null);

        Assert.Empty(_manager.Snapshot());
        Assert.Equal(response, party.LastStatus);
        var row = _history.GetRecent(5).Single();
        Assert.Equal((status, note), (row.Status, row.Notes));
        // The pause lets any SMS trigger arrive before checking. Do not disturb sends one; a
        // blocked number gets none.
        await Task.Delay(300);
        Assert.Equal(blocked ? Array.Empty<SmsTrigger>() : [SmsTrigger.DoNotDisturb], Sms);
    }

    [Fact]
    public void ForwardingRedirectsTheCallerElsewhere()
    {
        _manager.ForwardTo = "0699999999";

        var party = SIPTransport.PresentIncomingCall(_aor, "0612345678", null);

        // Forwarding answers with a 302. The target URI is built from the digits at the line's
        // domain and port, and the history note shows the target grouped in pairs.
        Assert.Equal((SIPResponseStatusCodesEnum.MovedTemporarily, "sip:0699999999@pbx.test:5060"),
            (party.LastStatus, party.RedirectTarget));
        var row = _history.GetRecent(5).Single();
        Assert.Equal(("renvoye", "Renvoyé vers 06 99 99 99 99"), (row.Status, row.Notes));
    }

    [Fact]
    public async Task VoicemailTakesTheCallAfterTheRingDelayAndKeepsTheMessage()
    {
        _manager.VoicemailAllowed = true;
        _manager.VoicemailEnabled = true;
        _manager.VoicemailDelaySeconds = 0; // at least 3 s all the same

        var (party, call) = Ring();
        // Two seconds in, below the minimum delay, the call must still be ringing; the voicemail
        // then answers it with Ok and starts recording.
        await Task.Delay(2000);
        Assert.Equal(CallState.Incoming, call.State);
        await Until(() => call.RecordingPath is not null, 5000);
        Assert.True(call.IsVoicemail);
        Assert.Equal(SIPResponseStatusCodesEnum.Ok, party.LastStatus);
        await Task.Delay(2000);

        await _manager.HangupAsync(call);

        var row = _history.Get(call.HistoryId)!;
        Assert.Equal(("repondeur", call.RecordingPath), (row.Status, row.RecordingPath));
        Assert.StartsWith(Path.Combine(_folder, "messages"), row.RecordingPath);
        // The file must hold more than 16000 bytes, so audio was written during the two-second
        // wait and not only a header.
        Assert.True(new FileInfo(row.RecordingPath!).Length > 8000 * 2);
        await Until(() => Sms.SequenceEqual([SmsTrigger.Missed]));
    }

    // The settings App hands to CallManager (DeclineOnReject, RecordAllCalls, VoicemailOnDoNotDisturb).
    [Fact]
    public async Task WithoutDeclineARejectedCallIsRefusedAsBusy()
    {
        _manager.RejectWithDecline = false;
        var (party, call) = Ring();

        await _manager.RejectAsync(call);

        Assert.Equal((SIPResponseStatusCodesEnum.BusyHere, "refuse"), (party.LastStatus, _history.Get(call.HistoryId)!.Status));
    }

    [Fact]
    public async Task RecordAllCallsRecordsEachAnsweredCall()
    {
        // Both flags are set: RecordingAllowed permits recording at all, and RecordAllCalls starts
        // it as soon as a call is answered.
        _manager.RecordingAllowed = true;
        _manager.RecordAllCalls = true;

        var (_, call) = await Answered();

        await Until(() => call.IsRecording);
        Assert.StartsWith(Path.Combine(_folder, "enregistrements"), call.RecordingPath);
    }

    [Fact]
    public async Task VoicemailOnDoNotDisturbTakesTheCallAtOnce()
    {
        _manager.VoicemailAllowed = true;
        _manager.VoicemailEnabled = true;
        _manager.VoicemailOnDoNotDisturb = true;
        _manager.DoNotDisturb = true;

        var (party, call) = Ring();

        // With both do not disturb and voicemail on do not disturb set, the voicemail answers
        // almost at once and not after the ring delay.
        await Until(() => call.RecordingPath is not null, 1500);
        Assert.Equal((true, SIPResponseStatusCodesEnum.Ok), (call.IsVoicemail, party.LastStatus));
        Assert.StartsWith(Path.Combine(_folder, "messages"), call.RecordingPath);
    }

    [Fact]
    public async Task PlacedCallRingsIsAnsweredAndLogged()
    {
        // A service that was never started cannot create an outgoing call.
        using (var offline = new SipService(_log))
            Assert.Null(offline.CreateOutgoingCall("0612345678"));

        // A null result means the dial went ahead; the far end then rings and answers on its own.
        Assert.Null(await _manager.DialAsync("0612345678"));
        var call = _manager.Snapshot().Single();
        Assert.Equal(CallState.Dialing, call.State);
        await Until(() => call.IsRemoteRinging);
        await Until(() => call.State == CallState.Active);
        await _manager.HangupAsync(call);

        var row = _history.Get(call.HistoryId)!;
        // For an outgoing call, the dialled number is stored in CallerNumber.
        Assert.Equal((CallRecord.TypeOutgoing, "repondu", "0612345678"), (row.CallType, row.Status, row.CallerNumber));
    }

    [Theory]
    [InlineData("localhost:5070", "sip:127.0.0.1:5070")]
    [InlineData("sip:localhost;transport=tcp", "sip:127.0.0.1;transport=tcp")]
    [InlineData("proxy.invalid", null)]
    public void AnOutboundProxyGivenByNameIsResolvedBeforeTheLineRegisters(string proxy, string? reached)
    {
        using var sip = new SipService(_log);
        var aor = StartLine(sip, proxy);

        Assert.Equal(reached, SIPTransport.PresentIncomingCall(aor, "0612345678", null).Proxy);
    }

    [Fact]
    public async Task HoldAndResumeReachTheFarEnd()
    {
        var (party, call) = await Answered();

        await _manager.HoldAsync(call);
        Assert.Equal((CallState.Held, true), (call.State, party.OnHold));
        await _manager.ResumeAsync(call);
        Assert.Equal((CallState.Active, false), (call.State, party.OnHold));
    }

    [Theory]
    [InlineData(DtmfMode.RtpEvent)]
    [InlineData(DtmfMode.SipInfo)]
    public async Task KeysReachTheFarEndInTheChosenMode(DtmfMode mode)
    {
        var (party, call) = await Answered();
        // The mode is changed after answering, so it takes effect for keys sent during the call.
        _manager.DtmfMode = mode;

        // 'x' is not a DTMF key and is skipped; 5, # and * reach the far end in both modes.
        foreach (var key in "5#x*") await _manager.SendDtmfAsync(call, key);

        Assert.Equal("5#*", party.Dtmf);
    }

    [Fact]
    public async Task TransfersHandTheCallerOverAndEndTheCalls()
    {
        var (party, call) = await Answered();
        // In a blind transfer, a null result means success. The number loses its spaces in the
        // target URI, and the call ends but stays recorded as answered.
        Assert.Null(await _manager.TransferAsync(call, "06 11 11 11 11"));
        Assert.Equal(("sip:0611111111@pbx.test:5060", CallState.Ended), (party.TransferTarget, call.State));
        Assert.Equal("repondu", _history.Get(call.HistoryId)!.Status);

        var (first, a) = await Answered("0611111111");
        var (second, b) = await Answered("0622222222");
        // Answering the second call put the first one on hold.
        Assert.Equal(CallState.Held, a.State);
        Assert.Null(await _manager.AttendedTransferAsync(a, b));
        // The held caller receives a transfer that replaces the second call's dialog, identified
        // by its Call-ID.
        Assert.Equal("replaces:" + second.CallId, first.TransferTarget);
        Assert.Equal((CallState.Ended, CallState.Ended), (a.State, b.State));
        // Once both calls have ended, a second attempt returns an error message and not null.
        Assert.NotNull(await _manager.AttendedTransferAsync(a, b));
    }

    [Fact]
    public async Task ConferenceJoinsTheActiveAndTheHeldCall()
    {
        _manager.ConferenceAllowed = true;
        var (_, a) = await Answered("0611111111");
        var (_, b) = await Answered("0622222222");
        // The active call b can start a conference because a is held.
        Assert.True(_manager.CanStartConference(b));

        await _manager.StartConferenceAsync(b);

        // Starting the conference resumes the held call a. When a hangs up, b stays active on its
        // own and leaves the conference.
        Assert.Equal((CallState.Active, true, true), (a.State, a.IsInConference, b.IsInConference));
        await _manager.HangupAsync(a);
        Assert.Equal((CallState.Active, false), (b.State, b.IsInConference));
    }

    [Fact]
    public async Task RecordingWritesAStereoWavFile()
    {
        var (_, call) = await Answered();
        // Without RecordingAllowed, the toggle starts nothing and no path is set.
        await _manager.ToggleRecordingAsync(call);
        Assert.Null(call.RecordingPath);

        _manager.RecordingAllowed = true;
        await _manager.ToggleRecordingAsync(call);
        Assert.True(call.IsRecording);
        await Task.Delay(500);
        await _manager.HangupAsync(call);

        var path = _history.Get(call.HistoryId)!.RecordingPath!;
        Assert.Equal(call.RecordingPath, path);
        Assert.StartsWith(Path.Combine(_folder, "enregistrements"), path);
        var header = File.ReadAllBytes(path);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(header, 0, 4));
        // In the WAV header, byte 22 holds the channel count, 2 here. Byte 40 holds the data size,
        // which must equal the file length minus the 44-byte header, so the header was completed
        // at hang-up.
        Assert.Equal(2, BitConverter.ToInt16(header, 22));
        Assert.Equal(header.Length - 44, BitConverter.ToInt32(header, 40));
    }

    [Fact]
    public void ALineWithItsOwnPolicyIgnoresThePriorityContactsOfTheMainLine()
    {
        using var second = new SipService(_log) { LineId = "l2", LineLabel = "Ligne 2" };
        second.IncomingCall += _manager.OnIncomingCall;
        var secondAor = StartLine(second);
        _manager.DoNotDisturb = true;
        // The main line is in do not disturb, but every caller is an exception. Line l2 has its
        // own policy with do not disturb and no exceptions, so the same caller rings on the main
        // line and gets busy on l2.
        _manager.DoNotDisturbException = _ => true;
        _manager.SetLinePolicy("l2", new LinePolicy { DoNotDisturb = true });

        var main = SIPTransport.PresentIncomingCall(_aor, "0612345678", null);
        var other = SIPTransport.PresentIncomingCall(secondAor, "0612345678", null);

        Assert.Equal((SIPResponseStatusCodesEnum.Ringing, SIPResponseStatusCodesEnum.BusyHere), (main.LastStatus, other.LastStatus));
        // The missed row carries the second line's label.
        Assert.Equal("Ligne 2", _history.GetRecent(5).Single(r => r.Status == "manque").LineLabel);
    }

    [Theory]
    [InlineData(false, "+33 6 12 34 56 78", "sip:0033612345678@pbx.test:5060")]
    [InlineData(true, "+33 6 12 34 56 78", "sip:+33612345678@pbx.test:5060")]
    [InlineData(false, "*21#", "sip:*21%23@pbx.test:5060")]
    [InlineData(false, "06 AB", null)]
    public void NumbersBecomeSipUrisAtTheLinesOperator(bool keepPlus, string number, string? uri)
    {
        // Without keepPlus, "+33" becomes "0033"; with it, the plus stays. "#" is percent-encoded
        // as %23, and letters make the number unusable, giving null. A service that was never
        // started gives null for any number.
        _sip.SetDialFormat(keepPlus);
        Assert.Equal(uri, _sip.BuildNumberUri(number));
        using var offline = new SipService(_log);
        Assert.Null(offline.BuildNumberUri(number));
    }

    [Theory]
    [InlineData(CallState.Incoming, CallTrigger.Answer, true, CallState.Answering)]
    [InlineData(CallState.Answering, CallTrigger.RemoteCancel, true, CallState.Ended)]
    [InlineData(CallState.Dialing, CallTrigger.DialAnswered, true, CallState.Active)]
    [InlineData(CallState.Held, CallTrigger.Resume, true, CallState.Active)]
    [InlineData(CallState.Incoming, CallTrigger.LocalHangup, false, CallState.Incoming)]
    [InlineData(CallState.Held, CallTrigger.Hold, false, CallState.Held)]
    [InlineData(CallState.Ended, CallTrigger.Resume, false, CallState.Ended)]
    public void StateMachineMovesOnlyAlongItsTransitions(CallState from, CallTrigger trigger, bool moves, CallState to)
    {
        var machine = new CallStateMachine(from);
        // A trigger allowed in the current state moves the machine and reports both states. One
        // that is not allowed returns false and leaves before and after equal to the starting
        // state.
        Assert.Equal((moves, from, to), (machine.TryFire(trigger, out var before, out var after), before, after));
        Assert.Equal(to, machine.State);
    }

    private List<SmsTrigger> Sms { get { lock (_sms) return [.. _sms]; } }

    private static string StartLine(SipService sip, string? proxy = null)
    {
        // The counter is shared, so the line in a test that starts a second service gets a
        // different user and address.
        var user = (100 + Interlocked.Increment(ref _lines)).ToString();
        sip.Start(new SipAccount(user, "secret", "pbx.test", 5060, SipTransportKind.Udp, 300, outboundProxy: proxy), trace: false);
        // Polls for up to five seconds for registration to complete, then asserts it did.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (sip.State != RegistrationState.Connected && DateTime.UtcNow < deadline) Thread.Sleep(10);
        Assert.Equal(RegistrationState.Connected, sip.State);
        return "sip:" + user + "@pbx.test";
    }

    private (RemoteParty Party, Call Call) Ring(string number = "0612345678", string? name = "Jean Dupont")
    {
        var party = SIPTransport.PresentIncomingCall(_aor, number, name);
        // The manager's call is matched to the far end through the SIP Call-ID.
        return (party, _manager.Snapshot().Single(c => c.Leg.SipCallId == party.CallId));
    }

    private async Task<(RemoteParty Party, Call Call)> Answered(string number = "0612345678")
    {
        var (party, call) = Ring(number);
        await _manager.AnswerAsync(call);
        Assert.Equal(CallState.Active, call.State);
        return (party, call);
    }

    /// <summary>
    /// Polls every 20 ms until the condition holds or the time runs out. The final check asserts
    /// once more, so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition, int milliseconds = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(20);
        Assert.True(condition());
    }
}
