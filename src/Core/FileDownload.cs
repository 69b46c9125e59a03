using System.Net.Http;
using System.Security.Cryptography;

namespace TelephoneSip.Core;

/// <summary>
/// Téléchargement d'un gros fichier (modèle, installateur) : chaque source tour à tour, dans un
/// fichier .part renommé seulement une fois complet et vérifié (taille, empreinte SHA-256).
/// </summary>
internal static class FileDownload
{
    // No overall timeout: a model takes minutes; the caller's token stops it.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <param name="size">Taille attendue, ou null pour se fier à la longueur annoncée par le serveur.</param>
    /// <param name="sha256">Empreinte attendue en hexadécimal, ou null pour ne pas la vérifier.</param>
    public static async Task DownloadAsync(IReadOnlyList<string> urls, string path, long? size, string? sha256,
        IProgress<double>? progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var part = path + ".part";
        Exception? last = null;
        foreach (var url in urls)
        {
            try
            {
                await FetchAsync(url, part, size, sha256, progress, cancel).ConfigureAwait(false);
                File.Move(part, path, overwrite: true);
                return;
            }
            catch (OperationCanceledException)
            {
                TryDelete(part);
                throw;
            }
            catch (Exception ex)
            {
                // The next source is tried; the last failure is the one reported.
                TryDelete(part);
                last = ex;
            }
        }
        throw last ?? new InvalidOperationException("Aucune source de téléchargement.");
    }

    private static async Task FetchAsync(string url, string part, long? size, string? sha256,
        IProgress<double>? progress, CancellationToken cancel)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = size ?? response.Content.Headers.ContentLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        await using (var input = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
        await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
        {
            var buffer = new byte[1 << 16];
            int read;
            while ((read = await input.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                hash.AppendData(buffer, 0, read);
                received += read;
                if (total > 0) progress?.Report(Math.Min(1, received / (double)total));
            }
        }
        if (total is { } expected && received != expected)
            throw new IOException($"Fichier incomplet : {received} octets reçus sur {expected}.");
        if (sha256 != null && !Convert.ToHexString(hash.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Le fichier reçu est altéré (empreinte SHA-256 différente).");
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception) { }
    }
}
