namespace TelephoneSip.Licensing;

/// <summary>État de la licence sur ce poste.</summary>
public enum LicenseStatus
{
    Free,
    Trial,
    Active,
    Expired,
    NeedsCheck
}
