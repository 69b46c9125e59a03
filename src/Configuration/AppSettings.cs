/*
 * Holds the application's settings as one mutable object whose property initializers supply the
 * defaults, ready for System.Text.Json to read and write. The three computed properties marked
 * [JsonIgnore] derive checks from stored fields and stay out of the JSON. IsSmsActive combines an
 * optional flag with the chosen SMS provider. Clone makes a shallow copy, so nested lists and
 * objects stay shared with the source.
 */
using System.Text.Json.Serialization;

namespace TelephoneSip.Configuration;

public sealed class AppSettings
{
    public string SipUser { get; set; } = "";
    public string SipServer { get; set; } = "";
    /// <summary>
    /// IsComplete rejects any port outside 1 to 65535, so 0 or 70000 leaves the settings
    /// incomplete.
    /// </summary>
    public int SipPort { get; set; } = 5060;
    public string DtmfMode { get; set; } = "RtpEvent";
    /// <summary>
    /// UseTcp and UseTls compare this case-insensitively with "TCP" and "TLS". "tls" sets UseTls,
    /// while the default "UDP" or any other text leaves both false.
    /// </summary>
    public string Transport { get; set; } = "UDP";
    public string? SipAuthUser { get; set; } = null;
    public string? OutboundProxy { get; set; } = null;
    public int RegisterExpirySeconds { get; set; } = 60;
    public bool UseSrtp { get; set; } = false;
    public bool GlobalShortcuts { get; set; } = true;
    public bool DeclineOnReject { get; set; } = true;
    public bool NotifyMissedCalls { get; set; } = true;
    public bool NotifyPopup { get; set; } = true;
    public bool NotifyWindows { get; set; } = true;
    public bool KeepPlusPrefix { get; set; } = false;
    /// <summary>
    /// IsComplete tests this with IsNullOrEmpty. Unlike SipUser and SipServer, a whitespace-only
    /// value still counts as present.
    /// </summary>
    public string? ProtectedPassword { get; set; } = null;
    public string? AudioInputDevice { get; set; } = null;
    public string? AudioOutputDevice { get; set; } = null;
    public string? CallerDisplayName { get; set; } = null;
    public string? PresentedNumber { get; set; } = null;
    public string? ForwardNumber { get; set; } = null;
    public bool ScheduleEnabled { get; set; } = false;
    public string ScheduleDays { get; set; } = "1111100";
    public string ScheduleStart { get; set; } = "09:00";
    public string ScheduleEnd { get; set; } = "18:00";
    public string ScheduleAction { get; set; } = "dnd";
    public string? ScheduleBreakStart { get; set; } = null;
    public string? ScheduleBreakEnd { get; set; } = null;
    public bool MenuCompact { get; set; } = false;
    public bool CallerMessages { get; set; } = true;
    /// <summary>Fournisseur SMS (ex. "ovh", "twilio") ; vide = pas de SMS automatique.</summary>
    public string SmsProvider { get; set; } = "";

    public string? StartupLine { get; set; }

    public string? OvhConsumerKeyProtected { get; set; }

    /// <summary>Activation du fournisseur ; absent des réglages anciens = actif dès qu'un fournisseur est choisi.</summary>
    public bool? SmsActive { get; set; }
    /// <summary>
    /// An explicit SmsActive wins, and a non-empty SmsProvider decides only when SmsActive is null.
    /// Null with "ovh" gives true, null with "" gives false, and false with "ovh" gives false.
    /// </summary>
    public bool IsSmsActive => SmsActive ?? SmsProvider.Length > 0;

    public string? OvhSmsService { get; set; }
    public string? OvhSmsSender { get; set; }
    public string? TwilioAccountSid { get; set; }
    public string? TwilioAuthTokenProtected { get; set; }
    public string? TwilioFrom { get; set; }
    public bool SmsInternational { get; set; }
    public string SmsWindowStart { get; set; } = "08:30";
    public string SmsWindowEnd { get; set; } = "20:00";
    public int SmsMaxPerNumberHours { get; set; } = 24;
    public TelephoneSip.Sms.SmsRules Sms { get; set; } = new();
    public bool CompanyLogos { get; set; } = true;
    public bool AddressSuggestions { get; set; } = true;
    public bool TimeTracking { get; set; } = false;
    public double BillingRate { get; set; } = 0;
    public int BillingMinimum { get; set; } = 0;
    public int BillingRounding { get; set; } = 1;
    public string? CallerNameSpoken { get; set; }
    public bool NoiseSuppression { get; set; } = true;
    public bool RecordAllCalls { get; set; } = false;
    public string? RecordingsFolder { get; set; }
    public bool AiTranscription { get; set; } = false;
    public bool AiWhenIdleOnly { get; set; } = false;
    public string AiVoice { get; set; } = "fr-femme";
    public string AiVoiceSpeed { get; set; } = "normale";
    public string AiVoicePause { get; set; } = "normales";
    public bool AiSummary { get; set; } = true;
    public int AiRetentionDays { get; set; } = 90;
    public string? ContactsGoogleTokenProtected { get; set; }
    public string? ContactsGoogleAccount { get; set; }
    public string? ContactsGoogleCursor { get; set; }
    public DateTimeOffset? ContactsGoogleSyncedAt { get; set; }
    public string? ContactsMicrosoftTokenProtected { get; set; }
    public string? ContactsMicrosoftAccount { get; set; }
    public string? ContactsMicrosoftCursor { get; set; }
    public DateTimeOffset? ContactsMicrosoftSyncedAt { get; set; }
    public bool ContactsGoogleCalendar { get; set; } = false;
    public bool ContactsMicrosoftCalendar { get; set; } = false;
    public bool FocusEnabled { get; set; } = false;
    public bool FocusGoogle { get; set; }
    public bool FocusMicrosoft { get; set; }
    public string FocusAction { get; set; } = "dnd";
    /// <summary>Pendant une réunion, l'heure de rappel des SMS est la fin de la réunion.</summary>
    public bool FocusCallbackEnabled { get; set; } = true;
    public string? FocusPriorityNumbers { get; set; }
    /// <summary>
    /// Unlike the collection settings further down, FocusLines has no initializer and starts as
    /// null.
    /// </summary>
    public List<string>? FocusLines { get; set; }
    public int VoicemailDelaySeconds { get; set; } = 20;
    public bool VoicemailOnDoNotDisturb { get; set; } = true;
    public bool VoicemailEnabled { get; set; }
    public string? VoicemailGreetingText { get; set; }
    public string? VoicemailGreetingFile { get; set; }
    public string? VoicemailGreetingMode { get; set; }
    public string? VoicemailFolder { get; set; }
    public string VoicemailClosedMode { get; set; } = "texte";
    public string? VoicemailClosedText { get; set; }
    public string? VoicemailClosedFile { get; set; }
    public bool OvhControl { get; set; } = true;
    public string? OvhClosureMode { get; set; }
    public string? OvhClosureText { get; set; }
    public string? OvhClosureFile { get; set; }
    public string? OvhBusyMode { get; set; }
    public string? OvhBusyText { get; set; }
    public string? OvhBusyFile { get; set; }
    public string? OvhWelcomeMode { get; set; }
    public string? OvhWelcomeText { get; set; }
    public string? OvhWelcomeFile { get; set; }
    public string? OvhHoldMode { get; set; }
    public string? HoldMessageMode { get; set; }
    public string? HoldMessageText { get; set; }
    public string? HoldMessageFile { get; set; }
    public string? TransferMessageMode { get; set; }
    public string? TransferMessageText { get; set; }
    public string? TransferMessageFile { get; set; }
    public bool VacationMain { get; set; } = false;
    public string? OvhHoldFile { get; set; }
    public string ClosedVoicemailMode { get; set; } = "messagerie";
    public string? ClosedVoicemailText { get; set; }
    /// <summary>
    /// This and the following collections start empty rather than null, so code can enumerate them
    /// right after construction without a null check.
    /// </summary>
    public List<TelephoneSip.Ovh.OvhClosure> OvhClosures { get; set; } = [];
    public string? OvhModesTokenProtected { get; set; }
    public List<TelephoneSip.Ovh.OvhSoundRecord> OvhSounds { get; set; } = [];
    public Dictionary<string, List<string>> OvhBlockedAdded { get; set; } = [];
    public List<long> OvhImportedVoicemails { get; set; } = [];
    public List<SipLine> ExtraLines { get; set; } = [];
    public int OutputVolume { get; set; } = 100;
    public string? LastRunVersion { get; set; }
    /// <summary>
    /// Starts at DateTimeOffset.MinValue, which is earlier than any real timestamp, until a value
    /// is stored.
    /// </summary>
    public DateTimeOffset MissedSeenAt { get; set; } = DateTimeOffset.MinValue;
    public bool StartWithWindows { get; set; } = false;
    public bool VerboseSipLog { get; set; } = true;
    public bool VerboseLogDefaultApplied { get; set; } = false;
    public bool AutoUpdate { get; set; } = true;
    public bool TodoMail { get; set; } = false;
    public string? TodoMailHost { get; set; }
    public int TodoMailPort { get; set; } = 587;
    public string? TodoMailUser { get; set; }
    public string? TodoMailPasswordProtected { get; set; }
    public string? TodoMailFrom { get; set; }
    public string? TodoMailTo { get; set; }
    public bool TodoMailTls { get; set; } = true;
    public bool TodoSms { get; set; } = false;
    public string? TodoSmsNumber { get; set; }
    public bool TodoOverdueAlert { get; set; } = true;
    public string TodoRecap { get; set; } = "daily";
    public string TodoRecapTime { get; set; } = "08:30";
    public string? TodoLastRecap { get; set; }
    public string? TodoLastOverdueAlert { get; set; }

    /// <summary>
    /// True only when SipUser and SipServer hold visible text, ProtectedPassword is non-empty and
    /// SipPort is in range. For example, user "101", any non-blank server, a stored password and
    /// port 5060 pass. The same values with port 0 or a blank server fail.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(SipUser) &&
        !string.IsNullOrWhiteSpace(SipServer) &&
        !string.IsNullOrEmpty(ProtectedPassword) &&
        SipPort is > 0 and <= 65535;

    /// <summary>
    /// Computed from Transport on every read and excluded from JSON, so only Transport itself is
    /// stored. Because both properties compare the same string against different values, UseTcp and
    /// UseTls can never both be true.
    /// </summary>
    [JsonIgnore]
    public bool UseTcp => string.Equals(Transport, "TCP", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool UseTls => string.Equals(Transport, "TLS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// MemberwiseClone copies each property value as it stands. Strings, numbers and dates end up
    /// independent, but ExtraLines, OvhClosures, OvhSounds, OvhBlockedAdded, OvhImportedVoicemails,
    /// FocusLines and Sms still refer to the same instances. Adding to a list on the clone
    /// therefore changes the original as well, while assigning a new list to the clone does not.
    /// </summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}
