namespace TelephoneSip.Core;

/// <summary>
/// Emplacements des données de l'application, sous le dossier d'application de l'utilisateur
/// (%LOCALAPPDATA%\TelephoneSip). Le mode démo (argument --demo) a son propre dossier.
/// </summary>
public static class AppPaths
{
    /// <summary>Vrai quand l'application tourne en démonstration : ses données restent à part.</summary>
    public static bool IsDemo { get; } = Environment.GetCommandLineArgs().Contains("--demo");

    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        IsDemo ? "TelephoneSip.Demo" : "TelephoneSip");

    public static string LogsDirectory => Path.Combine(DataDirectory, "diag");
    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public static string DatabaseFile => Path.Combine(DataDirectory, "historique.db");
    /// <summary>Numéro tel: transmis par une seconde instance à la première.</summary>
    public static string PendingDialFile => Path.Combine(DataDirectory, "numero-a-composer.txt");
    public static string PiperDirectory => Path.Combine(DataDirectory, "piper");
    public static string SpeechModelDirectory => Path.Combine(DataDirectory, "modeles");

    /// <summary>Messages du répondeur : dans Documents, sinon dans le dossier de données.</summary>
    public static string DefaultVoicemailDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "TelephoneSip", "Messagerie");
    public static string FallbackVoicemailDirectory => Path.Combine(DataDirectory, "Messagerie");

    /// <summary>Enregistrements d'appels : dans Documents, sinon dans le dossier de données.</summary>
    public static string DefaultRecordingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "TelephoneSip", "Enregistrements");
    public static string FallbackRecordingsDirectory => Path.Combine(DataDirectory, "Enregistrements");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
