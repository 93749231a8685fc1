/*
 * Checks when the token provider goes back to the token endpoint. It sets the test clock to a
 * point relative to the fixed start and counts the requests that the stubbed endpoint has
 * recorded.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using SmartCareApp.Api.Fhir;

namespace SmartCareApp.Tests;

public class MedplumTokenProviderTests : IDisposable
{
    private readonly ApiFactory _api = new();

    public void Dispose() => _api.Dispose();

    /// <summary>
    /// The count is cumulative across calls within one test, because the factory and its request
    /// recorder are shared.
    /// </summary>
    private async Task<int> RequestsAfter(int seconds)
    {
        _api.Clock.Now = ApiFactory.Now.AddSeconds(seconds);
        await _api.Services.GetRequiredService<MedplumTokenProvider>().GetAccessTokenAsync(default);
        return _api.Auth.Requests.Count;
    }

    [Fact]
    public async Task The_token_is_cached_until_a_minute_before_it_expires()
    {
        Assert.Equal(1, await RequestsAfter(0));
        Assert.Equal(1, await RequestsAfter(3539));
        // With expires_in 3600, a new token is fetched once 3540 seconds have passed, which is
        // sixty seconds before expiry.
        Assert.Equal(2, await RequestsAfter(3540));
        Assert.Contains("grant_type=client_credentials", _api.Auth.Requests[0].Body);
    }

    [Fact]
    public async Task A_short_lived_token_is_kept_for_thirty_seconds()
    {
        _api.Auth.Respond = (_, _) => StubHandler.Json(HttpStatusCode.OK, """{"access_token":"t","expires_in":10}""");
        Assert.Equal(1, await RequestsAfter(0));
        Assert.Equal(1, await RequestsAfter(29));
        // A ten-second lifetime still gives thirty seconds of reuse here.
        Assert.Equal(2, await RequestsAfter(30));
    }
}
