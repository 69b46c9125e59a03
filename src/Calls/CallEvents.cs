/*
 * Defines the states of a call, the triggers that move it, and a table-driven state machine that
 * applies a trigger only when its (state, trigger) pair is listed, all under one lock.
 */
using TelephoneSip.Core;

namespace TelephoneSip.Calls;

public enum CallState
{
    /// <summary>
    /// No table entry starts from Idle, so a machine created in this state refuses every trigger.
    /// </summary>
    Idle,
    Incoming,
    Dialing,
    /// <summary>Répondre envoyé, en attente que la confirmation réussisse.</summary>
    Answering,
    Active,
    Held,
    /// <summary>
    /// Terminal: no entry leaves Ended.
    /// </summary>
    Ended
}

/// <summary>Les événements qui font avancer un appel d'un état à l'autre.</summary>
public enum CallTrigger
{
    Incoming,
    Dialing,
    Answer,
    DialAnswered,
    DialFailed,
    AnswerSucceeded,
    AnswerFailed,
    Hold,
    Resume,
    Reject,
    LocalHangup,
    RemoteHangup,
    RemoteCancel,
    EndWatchdog
}

/// <summary>
/// Les transitions légales, nommées. Une transition inconnue ne touche pas l'état.
/// </summary>
public sealed class CallStateMachine
{
    /// <summary>
    /// Hold and Resume apply only between Active and Held, Reject only from Incoming, and
    /// LocalHangup is not listed for Incoming or Answering.
    /// </summary>
    static readonly Dictionary<(CallState, CallTrigger), CallState> Transitions = new()
    {
        { (CallState.Incoming, CallTrigger.Answer), CallState.Answering },
        { (CallState.Incoming, CallTrigger.Reject), CallState.Ended },
        { (CallState.Incoming, CallTrigger.RemoteCancel), CallState.Ended },
        { (CallState.Incoming, CallTrigger.RemoteHangup), CallState.Ended },
        { (CallState.Answering, CallTrigger.AnswerSucceeded), CallState.Active },
        { (CallState.Answering, CallTrigger.AnswerFailed), CallState.Ended },
        { (CallState.Answering, CallTrigger.RemoteCancel), CallState.Ended },
        { (CallState.Answering, CallTrigger.RemoteHangup), CallState.Ended },
        { (CallState.Active, CallTrigger.Hold), CallState.Held },
        { (CallState.Active, CallTrigger.LocalHangup), CallState.Ended },
        { (CallState.Active, CallTrigger.RemoteHangup), CallState.Ended },
        { (CallState.Held, CallTrigger.Resume), CallState.Active },
        { (CallState.Held, CallTrigger.LocalHangup), CallState.Ended },
        { (CallState.Held, CallTrigger.RemoteHangup), CallState.Ended },
        { (CallState.Dialing, CallTrigger.DialAnswered), CallState.Active },
        { (CallState.Dialing, CallTrigger.DialFailed), CallState.Ended },
        { (CallState.Dialing, CallTrigger.LocalHangup), CallState.Ended },
        { (CallState.Dialing, CallTrigger.RemoteHangup), CallState.Ended }
    };

    CallState _state;
    readonly object _lock = new();

    public CallStateMachine(CallState initial) => _state = initial;

    public CallState State { get { lock (_lock) return _state; } }

    /// <summary>
    /// Reads and updates under one lock, so concurrent triggers cannot both act on the same state.
    /// Example: Incoming + Answer gives from Incoming, to Answering and true; a second Answer gives
    /// false, with both set to Answering.
    /// </summary>
    public bool TryFire(CallTrigger trigger, out CallState from, out CallState to)
    {
        lock (_lock)
        {
            from = _state;
            if (Transitions.TryGetValue((_state, trigger), out to))
            {
                _state = to;
                return true;
            }
            to = _state;
            return false;
        }
    }
}
