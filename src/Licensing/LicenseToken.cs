using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelephoneSip.Licensing;

/// <summary>
/// Jeton de licence émis par l'API : charge utile JSON en base64url, signée ECDSA P-256 (SHA-256, signature DER en base64url).
/// Aucun secret ici : la clé publique ne sert qu'à VÉRIFIER, jamais à signer.
/// </summary>
public sealed class LicenseToken
{
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0GwNQpMTqXFhAvuobmVNk6UXoRgH\n+ncn9jO+tws6iYl/a8+E3utO9mZePrVtx7N+/09YMXM8Fzh81vUq284rdw==\n-----END PUBLIC KEY-----";

    private LicenseToken(string raw) => Raw = raw;

    public string Raw { get; }
    public string Key { get; private set; } = "";
    public string Plan { get; private set; } = "";      // solo|max|entreprise
    public int Seats { get; private set; }
    public string? Email { get; private set; }
    public string? CustomerName { get; private set; }
    public string Term { get; private set; } = "";      // monthly|yearly ; vide pour pro_vie
    public bool IsTrial { get; private set; }
    public string DeviceId { get; private set; } = "";
    public DateTimeOffset IssuedAt { get; private set; }
    /// <summary>Fin de licence. null pour les jetons pro_vie : licence illimitée dans le temps.</summary>
    public DateTimeOffset? ExpiresAt { get; private set; }
    public DateTimeOffset RevalidateBy { get; private set; }
    /// <summary>Type de licence : pro_annuel|pro_vie|equipe|entreprise. Vide sur les jetons antérieurs aux jetons d'équipe.</summary>
    public string Type { get; private set; } = "";
    /// <summary>Utilisateurs inclus dans l'offre (licences équipe/entreprise ; 1 pour un jeton Pro classique).</summary>
    public int Users { get; private set; } = 1;
    /// <summary>Version majeure couverte par la licence (ex. 2026) ; absente si le jeton n'en précise pas.</summary>
    public int? MajorVersion { get; private set; }
    /// <summary>Adresse du compte client quand la licence est rattachée à un compte ; absent sinon.</summary>
    public string? AccountEmail { get; private set; }
    /// <summary>Fin du délai de grâce hors-ligne ; absent si le jeton n'en précise pas.</summary>
    public DateTimeOffset? OfflineUntil { get; private set; }
    /// <summary>Jeton de bêta en cours : toutes les fonctions Pro offertes jusqu'à l'ouverture des ventes.</summary>
    public bool IsBeta { get; private set; }

    /// <summary>Vérifie la signature puis décode la charge utile. Renvoie null si le jeton est invalide.</summary>
    public static LicenseToken? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // The format is exactly "payload.signature". Any other number of dots is invalid.
        var parts = raw.Trim().Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var sig = FromBase64Url(parts[1]);
            // The signature covers the base64url text of the payload as ASCII, not the decoded
            // JSON bytes.
            var payload = Encoding.ASCII.GetBytes(parts[0]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            // The signature is DER encoded, not the raw r||s form.
            if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;

            using var doc = JsonDocument.Parse(FromBase64Url(parts[0]));
            var root = doc.RootElement;
            // "v" is optional. When present it must be 1.
            if (root.TryGetProperty("v", out var ver) && ver.GetInt32() != 1) return null;

            // Missing "iat" or "chk", or a value of the wrong type, throws and ends in null.
            var token = new LicenseToken(raw.Trim())
            {
                Key = GetString(root, "lic") ?? "",
                Plan = GetString(root, "plan") ?? "",
                Seats = root.TryGetProperty("seats", out var s) ? s.GetInt32() : 1,
                Email = GetString(root, "email"),
                CustomerName = GetString(root, "name"),
                Term = GetString(root, "term") ?? "",
                IsTrial = root.TryGetProperty("trial", out var trial) && trial.ValueKind == JsonValueKind.True,
                DeviceId = GetString(root, "dev") ?? "",
                IssuedAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("iat").GetInt64()),
                RevalidateBy = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("chk").GetInt64()),
            };
            // "exp" absent (ou null) = licence à vie : pas d'échéance côté jeton.
            if (root.TryGetProperty("exp", out var exp) && exp.ValueKind == JsonValueKind.Number)
                token.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64());
            token.Type = GetString(root, "type") ?? "";
            token.AccountEmail = GetString(root, "acct");
            token.IsBeta = root.TryGetProperty("beta", out var beta) && beta.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("users", out var users) && users.ValueKind == JsonValueKind.Number)
                token.Users = users.GetInt32();
            if (root.TryGetProperty("maj", out var maj) && maj.ValueKind == JsonValueKind.Number)
                token.MajorVersion = maj.GetInt32();
            if (root.TryGetProperty("off", out var off) && off.ValueKind == JsonValueKind.Number)
                token.OfflineUntil = DateTimeOffset.FromUnixTimeSeconds(off.GetInt64());
            // A token with no plan or no device id is rejected, even with a valid signature.
            return token.Plan.Length > 0 && token.DeviceId.Length > 0 ? token : null;
        }
        catch { return null; }
    }

    private static string? GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of 4: a length of 10 gets 2 "=", a length of 12 gets
        // none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}
