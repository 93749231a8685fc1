namespace SmartCareApp.Api.Fhir;

/// <summary>
/// Identity metadata gathered during a SMART launch and stored server-side so the rest of
/// the application doesn't need to thread tokens through every request. The browser only
/// ever sees its ASP.NET session cookie id; the access token stays in process.
/// </summary>
public sealed record SmartSession(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string? PatientId,
    string? EncounterId,
    string? UserReference,
    string? Scope);

/// <summary>In-memory store for outstanding OAuth handshakes and live SMART sessions.</summary>
/// <remarks>
/// Process-local: a deliberate v1 limit (single-instance only). A multi-instance hosting
/// model would replace this with a distributed cache keyed by an opaque session id.
/// </remarks>
public sealed class SmartSessionStore
{
    /// <summary>Pending state/PKCE records expire after ten minutes.</summary>
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _clock;
    /// <summary>
    /// Renaming this cookie makes every cookie already issued under the old name go unread, so
    /// GetSessionId returns null for it.
    /// </summary>
    public const string SessionCookie = "SmartCare.Session";
    public const string StateCookie = "SmartCare.State";

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PendingLaunch>
        _pending = new();

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SmartSession>
        _sessions = new();

    /// <summary>
    /// Every expiry check in this class reads this clock, never the system time directly.
    /// </summary>
    public SmartSessionStore(TimeProvider clock) => _clock = clock;

    /// <summary>Stores the state/PKCE record and returns the OAuth <c>state</c> parameter.</summary>
    public string AddPending(PendingLaunch launch)
    {
        // Expired launches are only swept here, when a new one is added. Abandoned handshakes stay
        // in memory until the next launch.
        RemoveExpiredPending();
        var id = NewRandomId();
        _pending[id] = launch;
        return id;
    }

    /// <summary>Removes and returns the pending launch bound to <paramref name="state"/>.</summary>
    public PendingLaunch? TakePending(string state)
    {
        // The record is removed before its age is checked, so each state value works once, and an
        // expired state is also used up.
        if (!_pending.TryRemove(state, out var pending)) return null;
        // The window is exclusive: a launch exactly ten minutes old is rejected, which matches the
        // >= test in RemoveExpiredPending.
        return _clock.GetUtcNow() - pending.CreatedAt < PendingLifetime ? pending : null;
    }

    /// <summary>Stores a SMART session and returns the secure server-side cookie id.</summary>
    public string AddSession(SmartSession session)
    {
        var id = NewRandomId();
        _sessions[id] = session;
        return id;
    }

    /// <summary>Returns the live session for a cookie id, or <c>null</c> if absent/expired.</summary>
    public SmartSession? GetSession(string id)
    {
        if (!_sessions.TryGetValue(id, out var session)) return null;
        // Expired sessions are dropped when they are read. A session that is never read again
        // stays in the dictionary.
        if (_clock.GetUtcNow() >= session.ExpiresAt)
        {
            _sessions.TryRemove(id, out _);
            return null;
        }

        return session;
    }

    /// <summary>Removes a specific session.</summary>
    public void RemoveSession(string id) => _sessions.TryRemove(id, out _);

    /// <summary>Returns the session cookie from an active HTTP context.</summary>
    public static string? GetSessionId(HttpContext? context)
        => context is null ? null : context.Request.Cookies[SessionCookie] is { Length: > 0 } id
            ? id
            : null;

    /// <summary>
    /// 32 random bytes encode to 43 base64url characters once the single '=' pad is trimmed.
    /// </summary>
    public static string NewRandomId()
        => Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// PKCE S256 challenge: base64url of the SHA-256 of the ASCII verifier. The 32-byte hash always
    /// yields 43 characters.
    /// </summary>
    public static string CodeChallenge(string verifier)
        => Base64Url(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Dropping padding and mapping '+' and '/' to '-' and '_' lets the value sit in URLs and
    /// cookies without escaping.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Removes pending launches whose ten-minute authorization window has elapsed.</summary>
    private void RemoveExpiredPending()
    {
        var now = _clock.GetUtcNow();
        // ConcurrentDictionary allows removal while it is being enumerated, so this loop does not
        // throw if another request changes it.
        foreach (var (key, pending) in _pending)
        {
            if (now - pending.CreatedAt >= PendingLifetime) _pending.TryRemove(key, out _);
        }
    }
}

/// <summary>The state/PKCE record created by the SMART launch before the provider callback.</summary>
/// <param name="CodeVerifier">The secret PKCE verifier that is exchanged for an access token.</param>
/// <param name="Launch">The SMART launch context value, when supplied by the provider.</param>
/// <param name="CreatedAt">The time used to enforce a ten-minute authorization window.</param>
public sealed record PendingLaunch(string CodeVerifier, string? Launch, DateTimeOffset CreatedAt);
