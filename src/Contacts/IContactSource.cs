namespace TelephoneSip.Contacts;

/// <summary>Annuaire externe synchronisé (Google, Microsoft 365).</summary>
public interface IContactSource
{
    /// <summary>Identifiant de la source : « google » ou « microsoft ».</summary>
    string Key { get; }

    /// <summary>Nom affiché de la source.</summary>
    string Label { get; }

    /// <summary>Connexion OAuth de la source.</summary>
    OAuthProvider Provider { get; }

    /// <summary>Lit les changements depuis <paramref name="cursor"/> ; sans curseur, tout l'annuaire.</summary>
    Task<SyncResult> SyncAsync(string accessToken, string? cursor, CancellationToken cancel);
}
