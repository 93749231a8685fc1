/*
 * Obtains an OAuth2 client-credentials token from Medplum's token endpoint and keeps it in memory
 * until shortly before it expires. GetAccessTokenAsync returns the cached token without locking
 * while it is still valid. Otherwise it refreshes under a single-permit semaphore and checks again
 * after acquiring it, so concurrent callers share one request. Invalidate clears the token so the
 * next call fetches a new one.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using SmartCareApp.Api.Configuration;
using SmartCareApp.Api.Exceptions;

namespace SmartCareApp.Api.Fhir;

/// <summary>
/// Acquires and caches an OAuth2 client-credentials access token for Medplum.
/// </summary>
public sealed class MedplumTokenProvider : IMedplumTokenProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<MedplumOptions> _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<MedplumTokenProvider> _logger;
    /// <summary>
    /// One permit, so at most one refresh is in flight, and callers that were waiting reuse the
    /// token it stores.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private string? _accessToken;
    /// <summary>
    /// Starts at MinValue so the first call always refreshes.
    /// </summary>
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Name under which the token endpoint's HttpClient is requested from the factory.
    /// </summary>
    public const string HttpClientName = "medplum-auth";

    public MedplumTokenProvider(
        IHttpClientFactory httpClientFactory,
        IOptions<MedplumOptions> options,
        TimeProvider clock,
        ILogger<MedplumTokenProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        // This fast path reads the fields without the lock; a slightly stale read only sends the
        // caller into the locked path below.
        if (_accessToken is not null && _clock.GetUtcNow() < _expiresAt)
            return _accessToken;

        await _refreshLock.WaitAsync(ct);
        try
        {
            // Another caller may have refreshed while we were waiting on the lock.
            if (_accessToken is not null && _clock.GetUtcNow() < _expiresAt)
                return _accessToken;

            var settings = _options.Value;
            var client = _httpClientFactory.CreateClient(HttpClientName);

            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = settings.ClientId,
                ["client_secret"] = settings.ClientSecret
            });

            HttpResponseMessage response;
            try
            {
                // TokenPath is passed as given, so a relative path depends on the named client's
                // BaseAddress.
                response = await client.PostAsync(settings.TokenPath, form, ct);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached when the request was cancelled but the caller's token was not, meaning
                // the HttpClient timeout fired; real caller cancellation propagates unchanged.
                _logger.LogError("Medplum token endpoint timed out");
                throw new UpstreamTimeoutException();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Could not reach the Medplum token endpoint");
                throw new UpstreamServiceException("Could not reach the Medplum authorization server.");
            }

            using (response)
            {

                if (!response.IsSuccessStatusCode)
                {
                    // Only the status code is logged, and the response body is not read on
                    // failure.
                    _logger.LogError("Medplum token request failed with status {StatusCode}", (int)response.StatusCode);
                    throw new UpstreamServiceException(
                        "Medplum rejected the client credentials. Check Medplum:ClientId and Medplum:ClientSecret.",
                        (int)response.StatusCode);
                }

                var payload = await response.Content.ReadFromJsonAsync<TokenResponse>(ct);
                if (string.IsNullOrEmpty(payload?.AccessToken))
                    throw new UpstreamServiceException("Medplum returned an empty access token.");

                // Example: expires_in 3600 caches the token for 3540 s, while expires_in 60 or a
                // missing value of 0 falls back to the 30-second floor.
                _accessToken = payload.AccessToken;
                // Subtract a small skew so we never hand out a token on its last legs.
                _expiresAt = _clock.GetUtcNow().AddSeconds(Math.Max(30, payload.ExpiresIn - 60));

                // The token itself is never logged, only its lifetime in seconds.
                _logger.LogInformation("Obtained Medplum access token (valid {ExpiresIn}s)", payload.ExpiresIn);
                return _accessToken;
            }
        }
        finally
        {
            // Released in finally so a failed refresh cannot leave later callers blocked.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Clears only the token; the expiry may still lie ahead, but the null check forces the next
    /// call to refresh.
    /// </summary>
    public void Invalidate() => _accessToken = null;

    private sealed class TokenResponse
    {
        /// <summary>
        /// Maps the snake_case fields of the token response, and other fields in the response are
        /// ignored.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
