using System.Net.Http;
using System.Text.Json;

namespace TelephoneSip.Core;

/// <summary>
/// Interroge le serveur de mise à jour (version.json : version, url de l'installateur, sha256)
/// et télécharge l'installateur d'une version plus récente.
/// </summary>
public sealed class UpdateChecker
{
    public const string ManifestUrl = "https://updates.example/version.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>La version publiée si elle est plus récente que <paramref name="current"/>, sinon null.</summary>
    public async Task<UpdateInfo?> CheckAsync(Version current)
    {
        var json = await Http.GetStringAsync(ManifestUrl).ConfigureAwait(false);
        return Newer(json, current);
    }

    /// <summary>
    /// Lit le manifeste et garde la version si elle dépasse <paramref name="current"/>. Les
    /// numéros manquants comptent pour zéro : « 2.4 » et 2.4.0.0 sont la même version.
    /// </summary>
    public static UpdateInfo? Newer(string manifestJson, Version current)
    {
        using var doc = JsonDocument.Parse(manifestJson);
        var root = doc.RootElement;
        var version = Version.Parse(root.GetProperty("version").GetString() ?? "");
        var url = root.GetProperty("url").GetString();
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidDataException("Le manifeste de mise à jour ne donne pas d'installateur.");
        var sha256 = root.TryGetProperty("sha256", out var hash) ? hash.GetString() : null;
        return Normalize(version) > Normalize(current) ? new UpdateInfo(version, url, sha256) : null;
    }

    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Télécharge l'installateur dans le dossier temporaire et rend son chemin.</summary>
    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<double>? progress = null)
    {
        var name = Path.GetFileName(new Uri(update.Url).LocalPath);
        if (string.IsNullOrWhiteSpace(name)) name = "installation-" + update.VersionText + ".exe";
        var path = Path.Combine(Path.GetTempPath(), "TelephoneSip-maj", name);
        await FileDownload.DownloadAsync([update.Url], path, null, update.Sha256, progress, CancellationToken.None).ConfigureAwait(false);
        return path;
    }
}
