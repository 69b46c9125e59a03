using TelephoneSip.Audio;
using TelephoneSip.Sip;
using TelephoneSip.Sms;

namespace TelephoneSip.Calls;

/// <summary>
/// Un appel en cours ou qui vient de se terminer : sa jambe SIP, son état (machine d'états de
/// <see cref="CallStateMachine"/>), son audio et ce que l'historique et les écrans en retiennent.
/// </summary>
public sealed class Call
{
    private readonly CallStateMachine _machine;

    /// <summary>Passé à 1 (Interlocked) par la clôture de l'appel, qui ne s'exécute qu'une fois.</summary>
    public int FinishedFlag;

    public Call(SipCallLeg leg)
    {
        Leg = leg;
        _machine = new CallStateMachine(leg.IsOutgoing ? CallState.Dialing : CallState.Incoming);
    }

    public SipCallLeg Leg { get; }
    public CallState State => _machine.State;

    public bool TryFire(CallTrigger trigger, out CallState from, out CallState to) =>
        _machine.TryFire(trigger, out from, out to);

    public string CallerNumber => Leg.CallerNumber;
    public string? CallerName => Leg.CallerName;
    public string? CalledNumber => Leg.CalledNumber;
    public string? LineId => Leg.LineId;
    public string? LineLabel => Leg.LineLabel;
    /// <summary>L'appel est arrivé ou part sur une ligne nommée (pas la ligne principale).</summary>
    public bool HasLine => !string.IsNullOrWhiteSpace(LineLabel);
    public bool IsOutgoing => Leg.IsOutgoing;

    public DateTimeOffset StartedAt { get; } = DateTimeOffset.Now;
    public DateTimeOffset? AnsweredAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    /// <summary>Ligne de l'historique ; 0 si elle n'a pas pu être écrite.</summary>
    public long HistoryId { get; set; }
    public CallAudio? Audio { get; set; }
    public bool IsRecording => Audio?.IsRecording ?? false;
    public string? RecordingPath { get; set; }

    /// <summary>Pris par le répondeur (ou le message de fermeture).</summary>
    public bool IsVoicemail { get; set; }
    public bool IsClosedAnnouncement { get; set; }
    /// <summary>Raison du SMS automatique déjà décidée (fermeture, Ne pas déranger).</summary>
    public SmsTrigger? SmsReason { get; set; }
    public bool IsInConference { get; set; }
    public bool IsOnRemoteHold { get; set; }
    public bool IsRemoteRinging { get; set; }
    public bool IsMuted { get; set; }
    public bool RejectedByUser { get; set; }
    /// <summary>Refusé alors qu'une autre conversation était en cours (SMS « occupé »).</summary>
    public bool RejectedWhileBusy { get; set; }
    public bool CancelledByUser { get; set; }
    /// <summary>À sa reprise, l'appel en attente entend l'annonce de reprise.</summary>
    public bool TakeBackPending { get; set; }
    /// <summary>Cause d'un appel sortant non abouti (« occupé », « annulé »…).</summary>
    public string? FailureReason { get; set; }
    /// <summary>Fixée à la fin de l'appel ; null tant qu'il dure.</summary>
    public CallOutcome? Outcome { get; set; }
}
