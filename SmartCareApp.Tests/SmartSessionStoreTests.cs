/*
 * Tests the session store on its own against a fixed clock. Pending launches can be taken only
 * once and expire, and expired sessions are dropped.
 */
using SmartCareApp.Api.Fhir;

namespace SmartCareApp.Tests;

public class SmartSessionStoreTests
{
    private readonly FixedClock _clock = new(ApiFactory.Now);
    private readonly SmartSessionStore _store;

    public SmartSessionStoreTests() => _store = new SmartSessionStore(_clock);

    [Fact]
    public void A_pending_launch_is_taken_once()
    {
        var state = _store.AddPending(new PendingLaunch("verifier", null, ApiFactory.Now));
        Assert.Equal("verifier", _store.TakePending(state)!.CodeVerifier);
        Assert.Null(_store.TakePending(state));
    }

    [Fact]
    public void A_pending_launch_expires_after_ten_minutes()
    {
        var state = _store.AddPending(new PendingLaunch("verifier", null, ApiFactory.Now));
        // Exactly ten minutes after creation already counts as expired.
        _clock.Now = ApiFactory.Now.AddMinutes(10);
        Assert.Null(_store.TakePending(state));
    }

    [Fact]
    public void An_expired_session_is_gone()
    {
        var id = _store.AddSession(new SmartSession("token", ApiFactory.Now.AddHours(1), null, null, null, null));
        _clock.Now = ApiFactory.Now.AddHours(1);
        Assert.Null(_store.GetSession(id));
        // Rewinding the clock still finds nothing, so the expired session was removed and not just
        // hidden.
        _clock.Now = ApiFactory.Now;
        Assert.Null(_store.GetSession(id));
    }
}
