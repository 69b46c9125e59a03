using System.Text.Json.Serialization;
using TelephoneSip.Ovh;
using TelephoneSip.Sms;

namespace TelephoneSip.Configuration;

/// <summary>
/// Une ligne SIP supplémentaire : son compte et ses propres règles, sur le modèle des réglages de
/// la ligne principale (<see cref="AppSettings"/>).
/// </summary>
public sealed class SipLine
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>Faux tant que la ligne suit encore les règles de la ligne principale (avant la 1.7).</summary>
    public bool HasOwnConfig { get; set; }

    public string SipUser { get; set; } = "";
    public string SipServer { get; set; } = "";
    public int SipPort { get; set; } = 5060;
    public string Transport { get; set; } = "UDP";
    public string? SipAuthUser { get; set; }
    public string? OutboundProxy { get; set; }
    public string? ProtectedPassword { get; set; }
    public string? CallerDisplayName { get; set; }
    public string? CallerNameSpoken { get; set; }
    public string? PresentedNumber { get; set; }
    public string? ForwardNumber { get; set; }

    /// <summary>« available », « dnd », « closed », « vacation » ou « forward ».</summary>
    public string Status { get; set; } = "available";

    public bool ScheduleEnabled { get; set; }
    public string ScheduleDays { get; set; } = "1111100";
    public string ScheduleStart { get; set; } = "09:00";
    public string ScheduleEnd { get; set; } = "18:00";
    public string ScheduleAction { get; set; } = "closed";
    public string? ScheduleBreakStart { get; set; }
    public string? ScheduleBreakEnd { get; set; }

    public bool VoicemailEnabled { get; set; }
    public int VoicemailDelaySeconds { get; set; } = 20;
    public bool VoicemailOnDoNotDisturb { get; set; } = true;
    public string? VoicemailFolder { get; set; }
    public string? VoicemailGreetingMode { get; set; }
    public string? VoicemailGreetingText { get; set; }
    public string? VoicemailGreetingFile { get; set; }
    public string VoicemailClosedMode { get; set; } = "texte";
    public string? VoicemailClosedText { get; set; }
    public string? VoicemailClosedFile { get; set; }
    public string ClosedVoicemailMode { get; set; } = "messagerie";
    public string? ClosedVoicemailText { get; set; }
    public string? HoldMessageMode { get; set; }
    public string? HoldMessageText { get; set; }
    public string? HoldMessageFile { get; set; }
    public string? TransferMessageMode { get; set; }
    public string? TransferMessageText { get; set; }
    public string? TransferMessageFile { get; set; }
    public string AiVoice { get; set; } = "fr-femme";

    public bool OvhControl { get; set; } = true;
    public List<OvhClosure> OvhClosures { get; set; } = [];
    public string? OvhClosureMode { get; set; }
    public string? OvhClosureText { get; set; }
    public string? OvhClosureFile { get; set; }
    public string? OvhWelcomeMode { get; set; }
    public string? OvhWelcomeText { get; set; }
    public string? OvhWelcomeFile { get; set; }
    public string? OvhBusyMode { get; set; }
    public string? OvhBusyText { get; set; }
    public string? OvhBusyFile { get; set; }
    public string? OvhHoldMode { get; set; }
    public string? OvhHoldFile { get; set; }
    /// <summary>Les sons déjà envoyés chez OVH pour cette ligne.</summary>
    public List<OvhSoundRecord> OvhSounds { get; set; } = [];

    /// <summary>Les SMS automatiques de la ligne ; null tant qu'ils n'ont pas été réglés.</summary>
    public SmsRules? Sms { get; set; }

    /// <summary>Le libellé, sinon l'identifiant SIP.</summary>
    [JsonIgnore]
    public string DisplayLabel => Label.Trim().Length > 0 ? Label.Trim() : SipUser.Trim();

    [JsonIgnore]
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(SipUser) &&
        !string.IsNullOrWhiteSpace(SipServer) &&
        !string.IsNullOrEmpty(ProtectedPassword) &&
        SipPort is > 0 and <= 65535;

    [JsonIgnore]
    public bool UseTcp => string.Equals(Transport, "TCP", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool UseTls => string.Equals(Transport, "TLS", StringComparison.OrdinalIgnoreCase);

    /// <summary>Copie modifiable : les fermetures et les règles SMS ne sont pas partagées.</summary>
    public SipLine Clone()
    {
        var copy = (SipLine)MemberwiseClone();
        copy.OvhClosures = OvhClosures.Select(c => c.Clone()).ToList();
        copy.Sms = Sms?.Clone();
        return copy;
    }

    /// <summary>
    /// Reprend les règles d'appel de la ligne principale (renvoi, horaires, répondeur, messages,
    /// contrôle OVH, SMS) ; la ligne a ensuite ses propres règles.
    /// </summary>
    public void CopyRulesFrom(AppSettings s)
    {
        ForwardNumber = s.ForwardNumber;
        ScheduleEnabled = s.ScheduleEnabled;
        ScheduleDays = s.ScheduleDays;
        ScheduleStart = s.ScheduleStart;
        ScheduleEnd = s.ScheduleEnd;
        ScheduleAction = s.ScheduleAction;
        ScheduleBreakStart = s.ScheduleBreakStart;
        ScheduleBreakEnd = s.ScheduleBreakEnd;
        VoicemailEnabled = s.VoicemailEnabled;
        VoicemailDelaySeconds = s.VoicemailDelaySeconds;
        VoicemailOnDoNotDisturb = s.VoicemailOnDoNotDisturb;
        VoicemailFolder = s.VoicemailFolder;
        ClosedVoicemailMode = s.ClosedVoicemailMode;
        ClosedVoicemailText = s.ClosedVoicemailText;
        LineMessages.FromSettings(s).ApplyTo(this, true);
        OvhControl = s.OvhControl;
        OvhClosures = s.OvhClosures.Select(c => c.Clone()).ToList();
        Sms = s.Sms?.Clone();
        HasOwnConfig = true;
    }
}
