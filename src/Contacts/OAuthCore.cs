using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelephoneSip.Contacts;

/// <summary>
/// Connexion OAuth 2.0 « de bureau » (RFC 8252) : le jeton s'obtient dans le
/// navigateur du compte, jamais dans l'application ni sur serveur. La boucle de
/// retour est locale ; les jetons, eux, vivent dans le coffre du compte Windows.
///
/// Les comptes en ligne (Google / Microsoft) n'autorisent plus les navigateurs
/// embarqués : cet échange passe donc toujours par le navigateur par défaut,
/// dans l'onglet où le compte est déjà ouvert.
/// </summary>
public static class OAuthApps
{
    // JSON : Contacts → contacts.readonly.
    private const string GoogleClientIdValue =
        "<google-client-id>.apps.googleusercontent.com";
    private const string GoogleClientSecretValue = "<google-client-secret>";

    public static string GoogleClientId =>
        Override("ALLODESK_GOOGLE_CLIENT_ID") ?? GoogleClientIdValue;

    /// <summary>
    /// Google distribue un secret pour les applications « Desktop » aussi —
    /// réservé aux services installés, il n'établit rien en soi : le vrai contrôle
    /// passe par PKCE. On le reprend pour ne pas dépendre d'une variable d'environnement.
    /// </summary>
    public static string? GoogleClientSecret =>
        Override("ALLODESK_GOOGLE_CLIENT_SECRET") ?? (GoogleClientSecretValue.Length > 0 ? GoogleClientSecretValue : null);

    private const string MicrosoftClientIdValue = "";
    public static string MicrosoftClientId =>
        Override("ALLODESK_MS_CLIENT_ID") ?? MicrosoftClientIdValue;

    private static string? Override(string variable) => null;
}

/// <summary>Jetons d'un compte. L'accès est gardé en mémoire, le renouvellement est sur disque.</summary>
public sealed class OAuthTokens
{
    public string AccessToken { get; set; } = "";
    public string? RefreshToken { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>Adresse du compte, relevée à la connexion.</summary>
    public string? Account { get; set; }

    /// <summary>
    /// Counts as expired two minutes early: a token ending at 10:00 is renewed from 09:58, so it
    /// does not lapse during a request.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresAt - TimeSpan.FromMinutes(2);
}

public sealed class OAuthProvider
{
    public string Name { get; init; } = "";
    public string AuthorizeEndpoint { get; init; } = "";
    public string TokenEndpoint { get; init; } = "";
    public string ClientId { get; init; } = "";
    public string? ClientSecret { get; init; }
    public string Scopes { get; init; } = "";

    /// <summary>« 127.0.0.1 » pour Google (la boucle de retour accepte n'importe
    /// quel port), « localhost » pour Microsoft (chemin fixé au port).</summary>
    public string RedirectHost { get; init; } = "127.0.0.1";

    public IReadOnlyDictionary<string, string> ExtraAuthorizeParameters { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    /// Without a client id no sign-in can start.
    /// </summary>
    public bool IsConfigured => ClientId.Length > 0;

    /// <summary>
    /// A copy with other scopes; the extra parameters are shared with the original, not duplicated.
    /// </summary>
    public OAuthProvider WithScopes(string scopes) => new()
    {
        Name = Name,
        AuthorizeEndpoint = AuthorizeEndpoint,
        TokenEndpoint = TokenEndpoint,
        ClientId = ClientId,
        ClientSecret = ClientSecret,
        Scopes = scopes,
        RedirectHost = RedirectHost,
        ExtraAuthorizeParameters = ExtraAuthorizeParameters,
    };
}
