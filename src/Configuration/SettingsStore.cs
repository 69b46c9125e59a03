using System.Text.Json;
using TelephoneSip.Logging;

namespace TelephoneSip.Configuration;

/// <summary>
/// Lit et enregistre les réglages (<see cref="AppSettings"/>) dans un fichier JSON.
/// </summary>
public sealed class SettingsStore
{
    private const string Category = "Réglages";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    private readonly FileLog _log;

    public SettingsStore(string path, FileLog log)
    {
        _path = path;
        _log = log;
    }

    /// <summary>Les réglages enregistrés ; ceux par défaut quand le fichier manque ou est illisible.</summary>
    public AppSettings Load()
    {
        if (!File.Exists(_path))
        {
            _log.Info(Category, "Aucun fichier de réglages : réglages par défaut.");
            return new AppSettings();
        }
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _log.Warn(Category, "Fichier de réglages illisible : réglages par défaut.", ex);
            return new AppSettings();
        }
    }

    /// <summary>Enregistre les réglages ; une erreur d'écriture remonte à l'appelant.</summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Json));
    }
}
