using SmartCareApp.Api.Exceptions;

namespace SmartCareApp.Api.Fhir;

/// <summary>
/// Prefers the signed‑in user's own access token.
/// Falls back to the service client when there is no user session.
/// </summary>
public sealed class SessionAwareTokenProvider : IMedplumTokenProvider
{
    private readonly MedplumTokenProvider _serviceTokens;
    private readonly SmartSessionStore _sessions;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public SessionAwareTokenProvider(
        MedplumTokenProvider serviceTokens,
        SmartSessionStore sessions,
        IHttpContextAccessor httpContextAccessor)
    {
        _serviceTokens = serviceTokens;
        _sessions = sessions;
        _httpContextAccessor = httpContextAccessor;
    }

    public Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        var context = _httpContextAccessor.HttpContext;
        var sessionId = SmartSessionStore.GetSessionId(context);

        // No user session: we are running on behalf of the app itself.
        if (sessionId is null)
            return _serviceTokens.GetAccessTokenAsync(ct);

        // A session id with no stored session throws SessionExpiredException instead of falling
        // back to the service credentials.
        var session = _sessions.GetSession(sessionId)
            ?? throw new SessionExpiredException();

        // The session's token is returned as stored; nothing here refreshes it.
        return Task.FromResult(session.AccessToken);
    }

    public void Invalidate()
    {
        var sessionId = SmartSessionStore.GetSessionId(_httpContextAccessor.HttpContext);
        if (sessionId is null)
            _serviceTokens.Invalidate();
        else
            _sessions.RemoveSession(sessionId);
    }
}
