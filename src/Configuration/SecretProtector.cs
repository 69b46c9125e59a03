using System.Security.Cryptography;
using System.Text;

namespace TelephoneSip.Configuration;

/// <summary>
/// Chiffre les secrets des réglages (mots de passe, jetons) avec DPAPI, pour l'utilisateur Windows courant.
/// </summary>
public static class SecretProtector
{
    public static string? Protect(string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return null;
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    /// <summary>Null quand la valeur est vide ou illisible (autre utilisateur, autre poste).</summary>
    public static string? Unprotect(string? protectedSecret)
    {
        if (string.IsNullOrEmpty(protectedSecret)) return null;
        try
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
