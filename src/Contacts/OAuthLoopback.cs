using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TelephoneSip.Contacts;

/// <summary>
/// Autorisation OAuth 2.0 par le flux PKCE avec redirection en boucle locale,
/// le standard des applications de bureau (RFC 8252). ValdaRa ouvre le
/// navigateur du poste, le fournisseur renvoie le code sur l'adresse locale
/// d'écoute, qui est échangé contre un jeton d'accès et un jeton de
/// rafraîchissement. Un secret de client n'est joint que si le fournisseur en
/// déclare un.
/// </summary>
public static class OAuthLoopback
{
    /// <summary>
    /// One shared client serves every token request; the 30-second timeout covers each token call
    /// but not the wait for the browser redirect, which has its own limit.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Ouvre le navigateur, attend la redirection et échange le code.</summary>
    public static async Task<OAuthTokens> AuthorizeAsync(OAuthProvider provider, CancellationToken cancel = default)
    {
        if (!provider.IsConfigured)
            throw new InvalidOperationException($"La connexion {provider.Name} n'est pas encore disponible dans cette version d'ValdaRa.");

        // 64 random bytes give an 86-character base64url verifier, inside the 43 to 128 characters
        // PKCE allows; the challenge is the base64url SHA-256 of exactly these ASCII characters.
        string verifier = RandomToken(64);
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The state value is echoed back by the provider and compared below, so a redirect that
        // this sign-in did not start is refused.
        string state = RandomToken(24);
        using var listener = new HttpListener();
        // The port is chosen before the listener starts, so another process could take it in
        // between; Start would then throw rather than listen elsewhere.
        int port = FreePort();
        // The redirect address must be sent identically in the authorize query and in the code
        // exchange, so it is built once and reused in both.
        string redirect = $"http://{provider.RedirectHost}:{port}/";
        listener.Prefixes.Add(redirect);
        listener.Start();

        var query = new Dictionary<string, string>
        {
            ["client_id"] = provider.ClientId,
            ["redirect_uri"] = redirect,
            ["response_type"] = "code",
            ["scope"] = provider.Scopes,
            ["state"] = state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
        };
        // Provider extras go in after the standard keys and overwrite any key of the same name,
        // including state or the challenge.
        foreach (var kv in provider.ExtraAuthorizeParameters)
            query[kv.Key] = kv.Value;
        string url = provider.AuthorizeEndpoint + "?" + Form(query);

        // Le poste est souvent à distance (bureau à distance métier) : le
        // lien est aussi copié dans le presse-papiers, à coller dans le
        // navigateur de l'utilisateur quand celui du poste ne s'ouvre pas.
        try { System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(url)); }
        catch { }
        // The shell opens the address with the default browser; if no handler exists this throws
        // before any waiting starts.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

        string code;
        // The linked source ends the wait either on the caller's cancel or after the consent
        // timeout, and the message below tells the two apart.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            timeout.CancelAfter(ConsentTimeout);
            // GetContextAsync takes no token, so stopping the listener is the only way to end a
            // pending wait; the registration is removed once a request arrives.
            using (timeout.Token.Register(() =>
            {
                try { listener.Stop(); } catch { }
            }))
            {
                HttpListenerContext context;
                try
                {
                    // Only the first request on the prefix is taken; a browser probe arriving
                    // first, such as a favicon request without code, would end the sign-in as a
                    // failure.
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (timeout.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancel.IsCancellationRequested
                        ? "Connexion annulée."
                        : "Aucune réponse du navigateur en 5 minutes : connexion abandonnée.");
                }
                var incoming = context.Request.QueryString;
                string? error = incoming["error"];
                string? returnedState = incoming["state"];
                code = incoming["code"] ?? "";
                // A missing code, any error parameter or a state mismatch all count as failure;
                // the browser still gets a page before the exception is thrown.
                bool ok = error is null && code.Length > 0 && returnedState == state;
                await RespondAsync(context.Response, ok, provider.Name).ConfigureAwait(false);
                if (!ok)
                    throw new InvalidOperationException(error == "access_denied"
                        ? "Vous avez refusé l'accès : aucun contact n'a été lu."
                        : $"Réponse inattendue du fournisseur ({error ?? "état invalide"}).");
            }
        }

        // Un ordinateur lent (réseau de clinique saturé, antivirus au démarrage)
        // peut ne pas joindre le jeton dans le délai de consentement : une fois la
        // redirection revenue, l'échange du code est fait jusqu'au bout.
        var fields = new Dictionary<string, string>
        {
            ["client_id"] = provider.ClientId,
            ["code"] = code,
            ["code_verifier"] = verifier,
            ["grant_type"] = "authorization_code",
            ["redirect_uri"] = redirect,
        };
        if (!string.IsNullOrEmpty(provider.ClientSecret))
            fields["client_secret"] = provider.ClientSecret;
        // The caller's token is used here, not the timed one, so the five-minute consent limit no
        // longer applies once the code has arrived.
        return await TokenRequestAsync(provider, fields, previousRefresh: null, cancel).ConfigureAwait(false);
    }

    /// <summary>Échange un jeton de rafraîchissement contre un jeton d'accès neuf.</summary>
    public static async Task<OAuthTokens> RefreshAsync(OAuthProvider provider, string refreshToken, CancellationToken cancel = default)
    {
        var fields = new Dictionary<string, string>
        {
            ["client_id"] = provider.ClientId,
            ["refresh_token"] = refreshToken,
            ["grant_type"] = "refresh_token",
        };
        // Le jeton de rafraîchissement exige le même client authentifié qu'à
        // l'obtention : secret s'il y en a un (application d'organisation),
        // sinon les scopes explicités du client public (déclaration Azure).
        if (!string.IsNullOrEmpty(provider.ClientSecret))
            fields["client_secret"] = provider.ClientSecret;
        // The scope is added only when ClientSecret is null; an empty but non-null secret sends
        // neither secret nor scope.
        if (provider.Scopes.Length > 0 && provider.ClientSecret is null)
            fields["scope"] = provider.Scopes;
        // Passing the current refresh token lets the result keep it when the response carries no
        // new one.
        return await TokenRequestAsync(provider, fields, previousRefresh: refreshToken, cancel).ConfigureAwait(false);
    }

    private static async Task<OAuthTokens> TokenRequestAsync(OAuthProvider provider, Dictionary<string, string> form, string? previousRefresh, CancellationToken cancel)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await Http.PostAsync(provider.TokenEndpoint, content, cancel).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The error body may be absent or not JSON; the status code alone is then reported.
            string code = "";
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var errorElement))
                    code = errorElement.GetString() ?? "";
            }
            catch (JsonException) { }
            // Ces trois codes signifient la même chose : le jeton n'est plus
            // accepté, seule une nouvelle connexion rétablit l'accès.
            if (code is "invalid_grant" or "interaction_required" or "invalid_client")
                throw new OAuthRevokedException($"L'accès à {provider.Name} a expiré ou a été retiré : reconnectez le compte.");
            // Any other failure is a plain error, so callers can retry it instead of asking the
            // user to reconnect.
            throw new InvalidOperationException($"{provider.Name} a refusé la demande de jeton ({(int)response.StatusCode}{(code.Length > 0 ? ", " + code : "")}).");
        }
        using var json = JsonDocument.Parse(body);
        var root = json.RootElement;
        var tokens = new OAuthTokens
        {
            AccessToken = root.GetProperty("access_token").GetString() ?? "",
            // Le fournisseur ne renvoie pas toujours un jeton de rafraîchissement
            // neuf : le précédent reste alors valable.
            RefreshToken = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : previousRefresh,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(root.TryGetProperty("expires_in", out var ex) && ex.TryGetInt32(out int seconds) ? seconds : 3600),
        };
        // The account name is read only when an id_token is present; otherwise Account stays at
        // its default.
        if (root.TryGetProperty("id_token", out var idToken))
            tokens.Account = AccountFromIdToken(idToken.GetString());
        return tokens;
    }

    /// <summary>Le courriel du compte se lit dans le jeton d'identité (claim email ou preferred_username).</summary>
    private static string? AccountFromIdToken(string? idToken)
    {
        try
        {
            // A JWT has three dot-separated parts; only the middle payload is decoded and the
            // signature is not checked.
            string[] parts = (idToken ?? "").Split('.');
            if (parts.Length < 2)
                return null;
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops padding, so it is restored to a multiple of 4: a 22-character
            // payload gets 2 '=' and a 24-character one none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var json = JsonDocument.Parse(Convert.FromBase64String(payload));
            var root = json.RootElement;
            return root.TryGetProperty("email", out var e) ? e.GetString()
                : root.TryGetProperty("preferred_username", out var u) ? u.GetString()
                : null;
        }
        catch (Exception)
        {
            // Any malformed token yields no account name rather than failing the whole sign-in.
            return null;
        }
    }

    private static async Task RespondAsync(HttpListenerResponse response, bool ok, string provider)
    {
        // The provider name goes into the HTML unescaped.
        string page = "<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>ValdaRa</title>"
            + "<style>body{font-family:Segoe UI,Arial,sans-serif;background:#f4f6fb;color:#1b2340;display:flex;"
            + "align-items:center;justify-content:center;height:100vh;margin:0}div{background:#fff;border-radius:16px;"
            + "padding:36px 44px;box-shadow:0 8px 30px rgba(20,30,60,.08);text-align:center;max-width:460px}"
            + "h1{font-size:22px;margin:0 0 10px}p{margin:0;color:#5b647a}</style></head><body><div>"
            + (ok ? $"<h1>Compte {provider} connecté</h1><p>Vous pouvez fermer cet onglet et revenir dans ValdaRa : vos contacts arrivent.</p>"
                  : "<h1>Connexion non effectuée</h1><p>ValdaRa n'a reçu aucune autorisation. Vous pouvez fermer cet onglet.</p>")
            + "</div></body></html>";
        byte[] bytes = Encoding.UTF8.GetBytes(page);
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        // The page write ignores cancellation so the browser always receives a full response
        // before the listener is disposed.
        await response.OutputStream.WriteAsync(bytes, CancellationToken.None).ConfigureAwait(false);
        response.Close();
    }

    private static readonly TimeSpan ConsentTimeout = TimeSpan.FromMinutes(5);

    private static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port, which is read and released at once.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string RandomToken(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// Base64url form: no padding, '-' and '_' instead of '+' and '/', as PKCE and JWT expect.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Form(Dictionary<string, string> values)
    {
        var sb = new StringBuilder();
        foreach (var kv in values)
        {
            if (sb.Length > 0)
                sb.Append('&');
            // Keys and values are percent-encoded separately, so '&', '=' and spaces inside scopes
            // or the redirect cannot break the query.
            sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
        }
        return sb.ToString();
    }
}

/// <summary>Le jeton de rafraîchissement n'est plus reconnu par le fournisseur : l'utilisateur doit rouvrir la connexion.</summary>
public sealed class OAuthRevokedException : Exception
{
    public OAuthRevokedException(string message) : base(message) { }
}
