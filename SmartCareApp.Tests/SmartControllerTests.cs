/*
 * Drives the SMART launch flow through the test server. /smart/launch redirects to the authorize
 * endpoint with PKCE parameters and a state, and /smart/callback trades the code at the stubbed
 * token endpoint and opens a session, which /smart/context reads and /smart/logout ends. The
 * client keeps cookies between calls, so later calls see the session the callback created. The
 * last test calls the token provider directly to show which token FHIR calls receive.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using SmartCareApp.Api.Fhir;

namespace SmartCareApp.Tests;

public class SmartControllerTests : IDisposable
{
    private readonly ApiFactory _api = new();
    private readonly HttpClient _client;

    public void Dispose() => _api.Dispose();

    /// <summary>
    /// Redirects are not followed, so each test can read the Location header itself.
    /// </summary>
    public SmartControllerTests() =>
        _client = _api.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// Asserts that the launch answered with a redirect to the local authorize endpoint, then
    /// returns that URL's query as one string per key.
    /// </summary>
    private async Task<Dictionary<string, string?>> LaunchAsync(string url)
    {
        var response = await _client.GetAsync(url);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith("http://localhost:8103/oauth2/authorize?", response.Headers.Location!.ToString());
        return QueryHelpers.ParseQuery(response.Headers.Location.Query).ToDictionary(p => p.Key, p => (string?)p.Value.ToString());
    }

    [Fact]
    public async Task Ehr_launch_redirects_to_authorize_with_pkce_and_the_launch()
    {
        var query = await LaunchAsync("/smart/launch?iss=http://localhost:8103/fhir/R4/&launch=L1");
        Assert.Equal("S256", query["code_challenge_method"]);
        // 43 characters is the length of an unpadded base64url SHA-256 digest, which is what S256
        // produces.
        Assert.Equal(43, query["code_challenge"]!.Length);
        Assert.Equal("L1", query["launch"]);
        Assert.NotEmpty(query["state"]!);
    }

    [Fact]
    public async Task Standalone_launch_sends_no_launch_parameter()
    {
        var query = await LaunchAsync("/smart/launch");
        Assert.False(query.ContainsKey("launch"));
    }

    [Fact]
    public async Task Launch_from_an_unknown_fhir_server_is_refused() =>
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/smart/launch?iss=https://elsewhere.example/fhir")).StatusCode);

    [Fact]
    public async Task Callback_exchanges_the_code_and_the_context_shows_the_launch()
    {
        // Here iss has no trailing slash, unlike the first test, so both forms must count as the
        // known FHIR server.
        var query = await LaunchAsync("/smart/launch?iss=http://localhost:8103/fhir/R4&launch=L1");
        var callback = await _client.GetAsync($"/smart/callback?code=abc&state={query["state"]}");

        Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
        Assert.Equal("/", callback.Headers.Location!.ToString());
        // Single also proves that the callback made exactly one token request.
        var exchange = QueryHelpers.ParseQuery(_api.Auth.Requests.Single().Body);
        Assert.Equal("abc", exchange["code"]);
        // Hashing the verifier sent in the exchange must give the challenge sent at launch, which
        // ties both to the same pending launch.
        Assert.Equal(query["code_challenge"], SmartSessionStore.CodeChallenge(exchange["code_verifier"]!));

        var context = await _client.GetFromJsonAsync<JsonElement>("/smart/context");
        Assert.True(context.GetProperty("launched").GetBoolean());
        // Both values come from the stub's token answer: the patient field, and the id part of the
        // Practitioner/prac-1 profile reference.
        Assert.Equal("pat-1", context.GetProperty("patientId").GetString());
        Assert.Equal("prac-1", context.GetProperty("practitionerId").GetString());
    }

    [Fact]
    public async Task Callback_with_an_error_or_a_state_that_was_never_issued_is_refused()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/smart/callback?error=access_denied")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/smart/callback?code=abc&state=forged")).StatusCode);
        // Neither refusal may reach the token endpoint.
        Assert.Empty(_api.Auth.Requests);
    }

    [Fact]
    public async Task Context_without_a_launch_is_not_launched()
    {
        var context = await _client.GetFromJsonAsync<JsonElement>("/smart/context");
        Assert.False(context.GetProperty("launched").GetBoolean());
    }

    [Fact]
    public async Task Logout_ends_the_session()
    {
        var query = await LaunchAsync("/smart/launch");
        await _client.GetAsync($"/smart/callback?code=abc&state={query["state"]}");

        Assert.Equal(HttpStatusCode.NoContent, (await _client.PostAsync("/smart/logout", null)).StatusCode);
        var context = await _client.GetFromJsonAsync<JsonElement>("/smart/context");
        Assert.False(context.GetProperty("launched").GetBoolean());
    }

    [Fact]
    public async Task Fhir_calls_use_the_session_token_and_otherwise_the_client_credentials_token()
    {
        var tokens = _api.Services.GetRequiredService<IMedplumTokenProvider>();
        var accessor = _api.Services.GetRequiredService<IHttpContextAccessor>();
        // The session goes straight into the store, skipping the launch flow. The provider finds
        // it through the accessor's context by the cookie built from its id.
        var sessionId = _api.Services.GetRequiredService<SmartSessionStore>()
            .AddSession(new SmartSession("user-token", ApiFactory.Now.AddHours(1), null, null, null, null));
        var context = new DefaultHttpContext();
        context.Request.Headers.Cookie = $"{SmartSessionStore.SessionCookie}={sessionId}";

        accessor.HttpContext = context;
        Assert.Equal("user-token", await tokens.GetAccessTokenAsync(default));
        // With no HTTP context there is no session, so the provider falls back to the client
        // credentials token.
        accessor.HttpContext = null;
        Assert.Equal("service-token", await tokens.GetAccessTokenAsync(default));
    }
}
