using System.Net.Http;
using System.Text.Json;
using PhoneNumbers;

namespace TelephoneSip.Core;

public sealed class AddressSuggestion
{
    /// <summary>Libellé affiché dans la liste déroulante.</summary>
    public string Label { get; init; } = "";
    public string Street { get; init; } = "";
    public string PostalCode { get; init; } = "";
    public string City { get; init; } = "";
    public string Country { get; init; } = "";
}

/// <summary>
/// Suggestions d'adresses postales, gratuites et sans clé d'API : la Base Adresse Nationale pour la
/// France (format Pappers : N°rue / Rue / Code postal / Commune), Nominatim (OpenStreetMap) pour le
/// reste du monde. Le texte est libre, les suggestions ne sont que des aides à la saisie.
/// </summary>
public static class AddressSuggest
{
    private static readonly HttpClient Http = CreateClient();

    /// <summary>Nominatim impose un User-Agent explicite et un débit limité (1 requête/seconde).</summary>
    private static DateTime _lastNominatim = DateTime.MinValue;

    /// <summary>false = mode hors-ligne, aucune requête réseau.</summary>
    public static bool Enabled { get; set; } = true;

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // Nominatim refuses requests without an explicit User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ValdaRa/2.0 (https://valdara.example)");
        client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("fr");
        return client;
    }

    public static async Task<List<AddressSuggestion>> SearchAsync(string query, string? country, CancellationToken token)
    {
        var results = new List<AddressSuggestion>();
        string text = (query ?? "").Trim();
        // Queries shorter than 4 characters after trimming return nothing and make no request.
        if (!Enabled || text.Length < 4) return results; // à partir de 4 caractères

        // No country given counts as France, so the national address service is the default.
        bool france = string.IsNullOrWhiteSpace(country)
                      || string.Equals(country, "France", StringComparison.CurrentCultureIgnoreCase)
                      || string.Equals(country, "FR", StringComparison.OrdinalIgnoreCase);
        try
        {
            return france ? await SearchBanAsync(text, token).ConfigureAwait(false)
                          : await SearchNominatimAsync(text, country, token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Réseau coupé ou service indisponible : pas de suggestions, la saisie libre reste possible.
            return results;
        }
    }

    /// <summary>API Adresse nationale : features[].properties {label, name, housenumber, postcode, city, street}.</summary>
    private static async Task<List<AddressSuggestion>> SearchBanAsync(string text, CancellationToken token)
    {
        var results = new List<AddressSuggestion>();
        string url = "https://api-adresse.data.gouv.fr/search/?limit=6&q=" + Uri.EscapeDataString(text);
        using var response = await Http.GetAsync(url, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return results;
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        if (!doc.RootElement.TryGetProperty("features", out var features)) return results;
        foreach (var feature in features.EnumerateArray())
        {
            if (!feature.TryGetProperty("properties", out var props)) continue;
            string type = Str(props, "type");
            // type "housenumber" : la voie s'appelle "name" ; "street" : "name" et "street" sont identiques.
            string street = type == "municipality" ? "" : Str(props, "name");
            string postal = Str(props, "postcode");
            string city = Str(props, "city");
            results.Add(new AddressSuggestion
            {
                Label = Str(props, "label"),
                Street = street,
                PostalCode = postal,
                City = city,
                Country = "France"
            });
        }
        return results;
    }

    /// <summary>Nominatim : addressdetails=1 renvoie address {house_number, road, city/town/village, postcode, country}.</summary>
    private static async Task<List<AddressSuggestion>> SearchNominatimAsync(string text, string? country, CancellationToken token)
    {
        var results = new List<AddressSuggestion>();

        // Respect du débit imposé : au moins 1,1 s entre deux requêtes.
        var elapsed = DateTime.UtcNow - _lastNominatim;
        if (elapsed < TimeSpan.FromSeconds(1.1))
            await Task.Delay(TimeSpan.FromSeconds(1.1) - elapsed, token).ConfigureAwait(false);
        _lastNominatim = DateTime.UtcNow;

        // countrycodes restreint la recherche au pays choisi ; plus rapide s'il est connu.
        string? code = RegionOf(country);
        string url = "https://nominatim.openstreetmap.org/search?format=jsonv2&addressdetails=1&limit=6&q="
                     + Uri.EscapeDataString(text)
                     + (code == null ? "" : "&countrycodes=" + code.ToLowerInvariant());
        using var response = await Http.GetAsync(url, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return results;
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (!item.TryGetProperty("address", out var address)) continue;
            string road = Str(address, "road");
            string street = (Str(address, "house_number") + " " + road).Trim();
            // Nominatim puts the locality under different keys depending on its size; the first
            // non-empty one wins.
            string city = FirstOf(address, "city", "town", "village", "municipality", "hamlet");
            string postal = Str(address, "postcode");
            string countryName = Str(address, "country");
            // Empty parts are dropped, e.g. street "" with "75001 Paris" and "France" gives "75001
            // Paris, France"; if all are empty, display_name is used.
            string composed = string.Join(", ", new[] { street, (postal + " " + city).Trim(), countryName }
                .Where(s => s.Length > 0));
            results.Add(new AddressSuggestion
            {
                Label = composed.Length > 0 ? composed : Str(item, "display_name"),
                Street = street,
                PostalCode = postal,
                City = city,
                Country = countryName
            });
        }
        return results;
    }

    private static string? RegionOf(string? country)
    {
        foreach (var c in PhoneNumberFormatter.Countries)
            if (string.Equals(c.Name, country, StringComparison.CurrentCultureIgnoreCase)
                || string.Equals(c.Region, country, StringComparison.OrdinalIgnoreCase))
                return c.Region;
        return null;
    }

    /// <summary>
    /// Missing or non-string properties read as an empty string, never null.
    /// </summary>
    private static string Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static string FirstOf(JsonElement element, params string[] names)
    {
        foreach (string name in names)
        {
            string value = Str(element, name);
            if (value.Length > 0) return value;
        }
        return "";
    }
}
