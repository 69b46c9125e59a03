using TelephoneSip.Data;

namespace TelephoneSip.Core;

/// <summary>
/// Logo d'une entreprise d'après son domaine : le domaine se lit sur son site web ou sur une adresse
/// courriel, et l'icône publiée par le site est copiée dans le cache d'images.
/// </summary>
public static class CompanyLogos
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Messageries grand public : leur domaine ne dit rien de l'entreprise.</summary>
    private static readonly HashSet<string> PublicMailDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "hotmail.com", "hotmail.fr", "outlook.com", "outlook.fr", "live.com", "live.fr",
        "msn.com", "yahoo.com", "yahoo.fr", "icloud.com", "me.com", "aol.com", "orange.fr", "wanadoo.fr", "free.fr",
        "sfr.fr", "neuf.fr", "bbox.fr", "laposte.net", "gmx.fr", "gmx.com", "protonmail.com", "proton.me",
    };

    /// <summary>Domaine d'une adresse de site (« https://www.exemple.fr/contact » → « exemple.fr »), ou null.</summary>
    public static string? DomainOfWebsite(string? website)
    {
        if (string.IsNullOrWhiteSpace(website)) return null;
        var text = website.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !uri.Host.Contains('.')) return null;
        var host = uri.Host.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    /// <summary>Domaine d'une adresse courriel, ou null (adresse invalide ou messagerie grand public).</summary>
    public static string? DomainOfEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        var at = email.LastIndexOf('@');
        if (at < 0) return null;
        var domain = email[(at + 1)..].Trim().ToLowerInvariant();
        return domain.Contains('.') && !PublicMailDomains.Contains(domain) ? domain : null;
    }

    /// <summary>Récupère l'icône du site du domaine dans le cache d'images ; null si aucune image n'est trouvée.</summary>
    public static async Task<string?> FetchAsync(string domain)
    {
        // The touch icon is larger than the favicon, so it is tried first.
        foreach (var url in new[] { $"https://{domain}/apple-touch-icon.png", $"https://{domain}/favicon.ico" })
        {
            var temp = Path.GetTempFileName();
            try
            {
                using var response = await Http.GetAsync(url).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
                    continue;
                await File.WriteAllBytesAsync(temp, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)).ConfigureAwait(false);
                // Re-encoding through the image cache checks that the bytes are really an image.
                return ContactImages.SaveFile(temp, "logo", 256);
            }
            catch (Exception) { }
            finally
            {
                try { File.Delete(temp); } catch (Exception) { }
            }
        }
        return null;
    }
}
