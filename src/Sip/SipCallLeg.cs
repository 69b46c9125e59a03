using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using TelephoneSip.Audio;

namespace TelephoneSip.Sip;

/// <summary>
/// Une jambe SIP d'appel, entrante ou sortante, portée par un agent utilisateur SIPSorcery. Les
/// événements du correspondant sont remontés tels quels : CallManager décide de leur suite.
/// </summary>
public sealed class SipCallLeg : IDisposable
{
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(10);
    private readonly SIPUserAgent _ua;
    private readonly SIPTransport _transport;
    /// <summary>Côté répondant d'un appel entrant ; null pour un appel sortant.</summary>
    private readonly SIPServerUserAgent? _uas;
    /// <summary>Ce que compose un appel sortant ; null pour un appel entrant.</summary>
    private readonly SIPCallDescriptor? _descriptor;
    private readonly string? _inviteCallId;

    /// <summary>Appel entrant : l'INVITE reçu donne l'appelant et le numéro appelé.</summary>
    internal SipCallLeg(SIPUserAgent ua, SIPServerUserAgent uas, SIPRequest invite, SIPTransport transport,
        string? lineId, string? lineLabel)
        : this(ua, transport, lineId, lineLabel)
    {
        _uas = uas;
        _inviteCallId = invite.Header.CallId;
        var user = invite.Header.From?.FromURI?.User;
        // An anonymous caller has no number; the screens then show it as hidden.
        CallerNumber = string.Equals(user, "anonymous", StringComparison.OrdinalIgnoreCase) ? "" : user ?? "";
        var name = invite.Header.From?.FromName?.Trim().Trim('"').Trim();
        CallerName = string.IsNullOrEmpty(name) ? null : name;
        CalledNumber = invite.Header.To?.ToURI?.User;
        // SDES-SRTP is offered as RTP/SAVP in the SDP.
        OffersSecureMedia = invite.Body?.Contains("RTP/SAVP", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>Appel sortant vers <paramref name="number"/>.</summary>
    internal SipCallLeg(SIPUserAgent ua, SIPCallDescriptor descriptor, string number, SIPTransport transport,
        string? lineId, string? lineLabel)
        : this(ua, transport, lineId, lineLabel)
    {
        _descriptor = descriptor;
        CallerNumber = number;
        IsOutgoing = true;
    }

    private SipCallLeg(SIPUserAgent ua, SIPTransport transport, string? lineId, string? lineLabel)
    {
        _ua = ua;
        _transport = transport;
        LineId = lineId;
        LineLabel = lineLabel;
        _ua.ServerCallCancelled += (_, _) => RemoteCancelled?.Invoke();
        _ua.OnCallHungup += _ => RemoteHungUp?.Invoke();
        _ua.ClientCallRinging += (_, _) => RemoteRinging?.Invoke();
        _ua.ClientCallFailed += (_, error, response) =>
        {
            FailureText = Describe(response?.Status);
            FailureMessage = error;
        };
        _ua.RemotePutOnHold += () => RemoteHoldChanged?.Invoke(true);
        _ua.RemoteTookOffHold += () => RemoteHoldChanged?.Invoke(false);
    }

    /// <summary>Le correspondant : l'appelant d'un appel entrant, le numéro composé d'un appel sortant.</summary>
    public string CallerNumber { get; } = "";
    public string? CallerName { get; }
    /// <summary>Numéro que l'appelant a composé (appel entrant), null pour un appel sortant.</summary>
    public string? CalledNumber { get; }
    public string SipCallId => _inviteCallId ?? _ua.Dialogue?.CallId ?? "";
    public string? LineId { get; }
    public string? LineLabel { get; }
    public bool IsOutgoing { get; }
    public bool IsCancelledByCaller => _uas?.IsCancelled == true;
    public bool OffersSecureMedia { get; }
    /// <summary>Cause courte d'un appel sortant qui n'a pas abouti (« occupé », « refusé »…).</summary>
    public string? FailureText { get; private set; }
    /// <summary>Message détaillé de l'échec, pour le journal.</summary>
    public string? FailureMessage { get; private set; }

    public event Action? RemoteCancelled;
    public event Action? RemoteHungUp;
    public event Action? RemoteRinging;
    public event Action<bool>? RemoteHoldChanged;

    /// <summary>Décroche un appel entrant. False si l'appelant a raccroché entre-temps.</summary>
    public Task<bool> AnswerAsync(CallAudio audio) =>
        _uas is null ? Task.FromResult(false) : _ua.Answer(_uas, audio.Session);

    /// <summary>Compose l'appel sortant ; se termine quand le correspondant décroche (true) ou non.</summary>
    public Task<bool> DialAsync(CallAudio audio) =>
        _descriptor is null ? Task.FromResult(false) : _ua.Call(_descriptor, audio.Session);

    /// <summary>Touche en événement RTP (RFC 4733) : 0 à 9, 10 pour *, 11 pour #.</summary>
    public Task SendDtmfAsync(byte code) => _ua.SendDtmf(code);

    /// <summary>Touche en requête SIP INFO (application/dtmf-relay).</summary>
    public Task SendDtmfInfoAsync(char key)
    {
        var dialogue = _ua.Dialogue ?? throw new InvalidOperationException("L'appel n'est pas établi.");
        var info = dialogue.GetInDialogRequest(SIPMethodsEnum.INFO);
        info.Header.ContentType = "application/dtmf-relay";
        info.Body = "Signal=" + key + "\r\nDuration=160\r\n";
        return _transport.SendRequestAsync(info);
    }

    /// <summary>Transfert aveugle (REFER). True si l'opérateur l'accepte.</summary>
    public Task<bool> BlindTransferAsync(string uri) =>
        _ua.BlindTransfer(SIPURI.ParseSIPURI(uri), TransferTimeout, CancellationToken.None);

    /// <summary>Transfert assisté : ce correspondant remplace l'appel <paramref name="target"/> (REFER avec Replaces).</summary>
    public Task<bool> AttendedTransferAsync(SipCallLeg target) =>
        target._ua.Dialogue is { } dialogue
            ? _ua.AttendedTransfer(dialogue, TransferTimeout, CancellationToken.None)
            : Task.FromResult(false);

    /// <summary>Renvoie l'appel entrant vers <paramref name="uri"/> (302).</summary>
    public void Redirect(string uri) =>
        _uas?.Redirect(SIPResponseStatusCodesEnum.MovedTemporarily, SIPURI.ParseSIPURI(uri));

    /// <summary>Refuse l'appel entrant : 603 Decline, sinon 486 Busy Here.</summary>
    public void Reject(bool decline) =>
        _uas?.Reject(decline ? SIPResponseStatusCodesEnum.Decline : SIPResponseStatusCodesEnum.BusyHere, null);

    public void Hangup() => _ua.Hangup();

    public void CancelDial() => _ua.Cancel();

    public void Hold() => _ua.PutOnHold();

    public void Resume() => _ua.TakeOffHold();

    public void Dispose() => _ua.Dispose();

    private static string Describe(SIPResponseStatusCodesEnum? status) => status switch
    {
        SIPResponseStatusCodesEnum.BusyHere or SIPResponseStatusCodesEnum.BusyEverywhere => "occupé",
        SIPResponseStatusCodesEnum.Decline => "refusé",
        SIPResponseStatusCodesEnum.NotFound => "numéro inconnu",
        SIPResponseStatusCodesEnum.TemporarilyUnavailable => "injoignable",
        SIPResponseStatusCodesEnum.Unauthorised or SIPResponseStatusCodesEnum.ProxyAuthenticationRequired
            or SIPResponseStatusCodesEnum.Forbidden => "refusé par l'opérateur",
        SIPResponseStatusCodesEnum.RequestTerminated => "annulé",
        SIPResponseStatusCodesEnum.NotAcceptableHere => "son incompatible",
        SIPResponseStatusCodesEnum.ServiceUnavailable => "opérateur indisponible",
        null or SIPResponseStatusCodesEnum.RequestTimeout => "pas de réponse",
        { } other => "échec " + (int)other
    };
}
