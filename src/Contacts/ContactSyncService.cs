/*
 * Keeps a local contact repository in step with external address books, one account per key,
 * storing each account's encrypted refresh token, account name, calendar flag, cursor and last
 * sync time in the current settings object and writing it through the settings store after each
 * change. Connecting or granting calendar access runs a browser authorization, stores the result
 * and starts a sync. A timer created in the constructor calls SyncAllAsync 20 seconds later and
 * then every 15 minutes. Each account sync holds a one-slot semaphore, gets a cached or refreshed
 * access token, asks the source for changes since the stored cursor, and applies them to the
 * repository either as a full replacement or as an incremental merge.
 */
using System.Text.Json;
using TelephoneSip.Configuration;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using Timer = System.Threading.Timer;

namespace TelephoneSip.Contacts;

/// <summary>
/// Synchronisation des annuaires externes : gère la connexion (jetons chiffrés dans les réglages)
/// et mémorise les curseurs. Les événements sont émis sur le thread appelant.
/// </summary>
public sealed class ContactSyncService : IDisposable
{
    const string Category = "Contacts";
    /// <summary>
    /// Period of the timer. The first pass runs after its own 20-second delay.
    /// </summary>
    static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    /// <summary>Source à l'identifiant donné (« google » ou « microsoft »).</summary>
    public IContactSource Source(string key) => Sources[key == "microsoft" ? 1 : 0];

    readonly ContactRepository _contacts;
    /// <summary>
    /// Not readonly because UseSettings can replace it. Every getter and setter reads whichever
    /// object is current at call time, so values written before a replacement stay in the old
    /// object.
    /// </summary>
    AppSettings _settings;
    readonly SettingsStore _store;
    readonly FileLog _log;
    readonly Func<bool> _allowed;
    readonly Timer _timer;
    /// <summary>
    /// In-memory cache of the latest tokens per key. Only the refresh token is persisted,
    /// encrypted, in the settings.
    /// </summary>
    readonly Dictionary<string, OAuthTokens> _tokens = new();
    /// <summary>
    /// A null value means no current error. A key that is absent also reads as null through
    /// LastErrorOf.
    /// </summary>
    readonly Dictionary<string, string?> _errors = new();
    /// <summary>
    /// Lets only one SyncAsync run at a time across both accounts, so a timer pass that overlaps a
    /// manual sync waits for it.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    bool _disposed;
    /// <summary>
    /// Counts the passes that were not skipped. SyncAllAsync uses it to decide when to force a full
    /// reread.
    /// </summary>
    int _passes;

    public event Action? ContactsChanged;

    /// <summary>État d'un compte : connexion, erreur ou synchronisation réussie (clé de source).</summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Source(key) selects entries by position, so index 0 must stay Google and index 1 Microsoft.
    /// Any key other than "microsoft" resolves to index 0.
    /// </summary>
    public IReadOnlyList<IContactSource> Sources { get; } = new IContactSource[]
    {
        new GoogleContactsSource(),
        new MicrosoftContactsSource(),
    };

    /// <param name="allowed">Vrai tant que l'on peut joindre les serveurs ; sinon la passe est sautée.</param>
    public ContactSyncService(ContactRepository contacts, AppSettings settings, SettingsStore store, FileLog log, Func<bool> allowed)
    {
        _contacts = contacts;
        _settings = settings;
        _store = store;
        _log = log;
        _allowed = allowed;
        // The returned task is discarded, so failures must not escape. SyncAllAsync catches the
        // failure of each account itself.
        _timer = new Timer(_ => _ = SyncAllAsync(), null, TimeSpan.FromSeconds(20), Interval);
        // Diagnostic is static on the source, so the most recently constructed service receives
        // its messages.
        GoogleContactsSource.Diagnostic = message => _log.Info(Category, message);
    }

    /// <summary>Réglages remplacés par l'application (paramètres enregistrés) : jetons et curseurs s'y écrivent désormais.</summary>
    public void UseSettings(AppSettings settings) => _settings = settings;

    /// <summary>
    /// Only the stored refresh token counts here. An account whose access token was dropped after a
    /// revocation still reads as connected.
    /// </summary>
    public bool IsConnected(string key) => !string.IsNullOrEmpty(RefreshTokenOf(key));
    public string? AccountOf(string key) => key == "microsoft" ? _settings.ContactsMicrosoftAccount : _settings.ContactsGoogleAccount;
    public DateTimeOffset? LastSyncOf(string key) => key == "microsoft" ? _settings.ContactsMicrosoftSyncedAt : _settings.ContactsGoogleSyncedAt;
    public string? LastErrorOf(string key) => _errors.TryGetValue(key, out var error) ? error : null;

    /// <summary>Vrai si l'accès à l'agenda a déjà été accordé pour ce compte.</summary>
    public bool CalendarGranted(string key) => key == "microsoft" ? _settings.ContactsMicrosoftCalendar : _settings.ContactsGoogleCalendar;

    OAuthProvider ProviderFor(string key, bool withCalendar)
    {
        var provider = Source(key).Provider;
        var calendarScope = key == "microsoft" ? "https://graph.microsoft.com/Calendars.Read" : "https://www.googleapis.com/auth/calendar.readonly";
        return withCalendar ? provider.WithScopes(provider.Scopes + " " + calendarScope) : provider;
    }

    /// <summary>
    /// Demande l'accès à l'agenda pour un compte déjà connecté : le navigateur s'ouvre avec le
    /// consentement du fournisseur, puis la synchronisation démarre si elle n'a pas encore eu lieu.
    /// </summary>
    public async Task GrantCalendarAsync(string key, CancellationToken cancel = default)
    {
        var source = Source(key);
        var tokens = await OAuthLoopback.AuthorizeAsync(ProviderFor(key, true), cancel).ConfigureAwait(false);
        if (string.IsNullOrEmpty(tokens.RefreshToken))
            throw new InvalidOperationException(source.Label + " n'a pas fourni d'accès durable : réessayez en acceptant toutes les autorisations demandées.");
        _tokens[key] = tokens;
        SetRefreshToken(key, tokens.RefreshToken);
        // Keeps the existing account name when this authorization does not return one.
        SetAccount(key, tokens.Account ?? AccountOf(key));
        SetCalendarGranted(key, true);
        Save();
        _log.Info(Category, source.Label + " : accès à l'agenda accordé.");
        StatusChanged?.Invoke(key);
        // Syncs only if this account has no cursor yet. The sync runs in the background and is not
        // awaited.
        if (CursorOf(key) == null)
            _ = SyncAllAsync();
    }

    /// <summary>
    /// Connecte un compte (navigateur, puis synchronisation immédiate). L'accès à l'agenda
    /// n'est pas demandé ici.
    /// </summary>
    public async Task ConnectAsync(string key, CancellationToken cancel = default)
    {
        var source = Source(key);
        var tokens = await OAuthLoopback.AuthorizeAsync(ProviderFor(key, false), cancel).ConfigureAwait(false);
        if (string.IsNullOrEmpty(tokens.RefreshToken))
            throw new InvalidOperationException(source.Label + " n'a pas fourni d'accès durable : réessayez en acceptant toutes les autorisations demandées.");
        _tokens[key] = tokens;
        SetRefreshToken(key, tokens.RefreshToken);
        SetAccount(key, tokens.Account);
        // Clearing the cursor makes the first sync a full reread. The calendar flag is reset
        // because this authorization did not request that scope.
        SetCursor(key, null);
        SetCalendarGranted(key, false);
        _errors[key] = null;
        Save();
        _log.Info(Category, source.Label + " : compte connecté" + (tokens.Account != null ? " (" + tokens.Account + ")" : "") + ".");
        StatusChanged?.Invoke(key);
        // Awaited, so a sync failure reaches the caller even though the account is already saved
        // as connected.
        await SyncAsync(key, cancel).ConfigureAwait(false);
    }

    public void Disconnect(string key)
    {
        _tokens.Remove(key);
        _errors[key] = null;
        SetRefreshToken(key, null);
        SetAccount(key, null);
        SetCursor(key, null);
        SetSyncedAt(key, null);
        SetCalendarGranted(key, false);
        Save();
        try
        {
            // If this fails, the failure is only logged, and both events still fire below.
            var removed = _contacts.DetachExternal(key);
            _log.Info(Category, Source(key).Label + " : compte déconnecté, " + removed + " contact(s) importé(s) conservé(s) comme fiches locales.");
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Retrait des contacts importés impossible.", ex);
        }
        StatusChanged?.Invoke(key);
        ContactsChanged?.Invoke();
    }

    /// <summary>
    /// Passe de synchronisation périodique : chaque compte connecté reçoit les changements
    /// depuis son curseur ; relecture complète à la première passe puis toutes les 16 passes.
    /// La passe est sautée si <c>_allowed</c> renvoie faux.
    /// </summary>
    public async Task SyncAllAsync()
    {
        // A skipped pass does not increment the counter.
        if (_disposed || !_allowed()) return;
        var pass = Interlocked.Increment(ref _passes);
        // For example, pass 1 is full, passes 2 to 15 are incremental, and passes 16, 32 and 48
        // are full. At 15 minutes per pass, that is a full reread every 4 hours after the first.
        var full = pass == 1 || pass % 16 == 0;
        foreach (var source in Sources)
        {
            if (!IsConnected(source.Key)) continue;
            // SyncAsync has already recorded and logged the error, so it is swallowed here. A
            // failure on one account does not stop the next one.
            try { await SyncAsync(source.Key, CancellationToken.None, full).ConfigureAwait(false); }
            catch (Exception) { /* mémorisé par le compte, journalisé à sa source */ }
        }
    }

    public async Task SyncAsync(string key, CancellationToken cancel, bool full = false)
    {
        var source = Source(key);
        // The wait comes before the try, so a cancelled wait never reaches the Release in finally.
        await _gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            var accessToken = await AccessTokenAsync(key, cancel).ConfigureAwait(false);
            var result = await source.SyncAsync(accessToken, full ? null : CursorOf(key), cancel).ConfigureAwait(false);
            // Tests result.Full rather than the local full flag, because the source can fall back
            // to a full read when its cursor has expired.
            var count = result.Full ? _contacts.ReplaceExternal(key, result.Upserts) : _contacts.ApplyExternal(key, result.Upserts, result.TouchedPersons, result.DeletedPersons);
            // The cursor advances only after the repository has applied the changes. If applying
            // them throws, the old cursor stays and the same changes are requested again.
            SetCursor(key, result.Cursor);
            SetSyncedAt(key, DateTimeOffset.Now);
            _errors[key] = null;
            Save();
            _log.Info(Category, source.Label + " : " + (result.Full
                ? "annuaire relu, " + count + " fiche(s)"
                : result.Upserts.Count + " fiche(s) mise(s) à jour, " + result.DeletedPersons.Count + " personne(s) supprimée(s)") + ".");
            // ContactsChanged fires only for a full reread or when something changed.
            // StatusChanged fires after every successful sync.
            if (result.Full || result.Upserts.Count > 0 || result.DeletedPersons.Count > 0) ContactsChanged?.Invoke();
            StatusChanged?.Invoke(key);
        }
        catch (OperationCanceledException) { throw; }
        catch (OAuthRevokedException ex)
        {
            // Dropping the cached token forces the next attempt to refresh. The refresh token
            // stays in the settings, so the account still counts as connected.
            _tokens.Remove(key);
            _errors[key] = ex.Message;
            _log.Warn(Category, source.Label + " : " + ex.Message, null);
            StatusChanged?.Invoke(key);
            throw;
        }
        catch (Exception ex)
        {
            _errors[key] = "Synchronisation impossible pour le moment (" + ex.Message + ").";
            _log.Warn(Category, source.Label + " : synchronisation impossible.", ex);
            StatusChanged?.Invoke(key);
            throw;
        }
        finally
        {
            // Releases the semaphore on every path once it has been acquired, including
            // cancellation and rethrown errors.
            _gate.Release();
        }
    }

    /// <summary>Jeton d'accès valide pour le compte, rafraîchi au besoin.</summary>
    public async Task<string> AccessTokenAsync(string key, CancellationToken cancel)
    {
        // The cached token is reused until it reports itself expired.
        if (_tokens.TryGetValue(key, out var cached) && !cached.IsExpired)
            return cached.AccessToken;
        var refresh = RefreshTokenOf(key);
        // This exception type sends a missing token through SyncAsync's revocation path.
        if (string.IsNullOrEmpty(refresh))
            throw new OAuthRevokedException("Compte non connecté.");
        var tokens = await OAuthLoopback.RefreshAsync(ProviderFor(key, CalendarGranted(key)), refresh, cancel).ConfigureAwait(false);
        _tokens[key] = tokens;
        // The token is saved again only when the provider returns a different, rotated refresh
        // token.
        if (tokens.RefreshToken != null && tokens.RefreshToken != refresh)
        {
            SetRefreshToken(key, tokens.RefreshToken);
            Save();
        }
        return tokens.AccessToken;
    }

    string? RefreshTokenOf(string key) =>
        SecretProtector.Unprotect(key == "microsoft" ? _settings.ContactsMicrosoftTokenProtected : _settings.ContactsGoogleTokenProtected);

    void SetRefreshToken(string key, string? token)
    {
        // A null token clears the stored value. Any other token is encrypted before it is stored.
        var protectedToken = token == null ? null : SecretProtector.Protect(token);
        if (key == "microsoft") _settings.ContactsMicrosoftTokenProtected = protectedToken;
        else _settings.ContactsGoogleTokenProtected = protectedToken;
    }

    string? CursorOf(string key) => key == "microsoft" ? _settings.ContactsMicrosoftCursor : _settings.ContactsGoogleCursor;

    void SetCursor(string key, string? cursor)
    {
        if (key == "microsoft") _settings.ContactsMicrosoftCursor = cursor;
        else _settings.ContactsGoogleCursor = cursor;
    }

    void SetAccount(string key, string? account)
    {
        if (key == "microsoft") _settings.ContactsMicrosoftAccount = account;
        else _settings.ContactsGoogleAccount = account;
    }

    void SetCalendarGranted(string key, bool granted)
    {
        if (key == "microsoft") _settings.ContactsMicrosoftCalendar = granted;
        else _settings.ContactsGoogleCalendar = granted;
    }

    void SetSyncedAt(string key, DateTimeOffset? at)
    {
        if (key == "microsoft") _settings.ContactsMicrosoftSyncedAt = at;
        else _settings.ContactsGoogleSyncedAt = at;
    }

    /// <summary>
    /// Save failures are logged, not thrown. The in-memory settings keep the new values either way.
    /// </summary>
    void Save()
    {
        try
        {
            _store.Save(_settings);
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Réglages de synchronisation non enregistrés.", ex);
        }
    }

    public void Dispose()
    {
        // The flag stops later SyncAllAsync passes. A sync that is already running still
        // completes.
        _disposed = true;
        _timer.Dispose();
    }
}
