using Microsoft.Win32;

namespace TelephoneSip.Configuration;

/// <summary>
/// Déclare l'application pour les liens tel: et callto: de l'utilisateur courant : un clic sur un
/// numéro la lance avec le lien en argument (voir <see cref="Core.TelLink"/>).
/// </summary>
public static class TelLinkRegistration
{
    public static void Apply()
    {
        var command = $"\"{Environment.ProcessPath}\" \"%1\"";
        foreach (var scheme in new[] { "tel", "callto" })
        {
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}");
            key.SetValue("", $"URL:{scheme}");
            key.SetValue("URL Protocol", "");
            using var open = key.CreateSubKey(@"shell\open\command");
            open.SetValue("", command);
        }
    }
}
