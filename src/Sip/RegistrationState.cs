namespace TelephoneSip.Sip;

/// <summary>État de l'enregistrement d'une ligne auprès de l'opérateur.</summary>
public enum RegistrationState
{
    Disconnected,
    Connecting,
    Connected,
    Error
}
