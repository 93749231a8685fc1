using System.Net;
using System.Net.Http.Headers;
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Infrastructure;

namespace SmartCareApp.Api.Fhir;

public sealed partial class MedplumFhirClient
{
    /// <summary>
    /// Sends a request built anew for each attempt, with a bearer token and the request's
    /// correlation id. A 401 drops the token and tries once more with a fresh one; a request that
    /// is safe to repeat is retried on a transient status up to MaxReadRetries times. Logs name the
    /// path only, never the query string or the body.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> create, bool isSafeToRetry, CancellationToken ct)
    {
        var maxRetries = isSafeToRetry ? _options.Value.MaxReadRetries : 0;
        var retries = 0;
        var tokenRenewed = false;
        while (true)
        {
            using var request = create();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokens.GetAccessTokenAsync(ct));
            if (CorrelationIdMiddleware.Get(_httpContextAccessor.HttpContext) is { } correlationId)
                request.Headers.TryAddWithoutValidation(CorrelationIdMiddleware.HeaderName, correlationId);
            var path = PathWithoutQuery(request);

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, ct);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                _logger.LogError("Medplum {Method} {Path} timed out", request.Method, path);
                throw new UpstreamTimeoutException();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Could not reach Medplum for {Method} {Path}", request.Method, path);
                throw new UpstreamServiceException("Could not reach the FHIR server.");
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized && !tokenRenewed)
            {
                _logger.LogInformation("Medplum {Method} {Path} answered 401; renewing the token", request.Method, path);
                response.Dispose();
                _tokens.Invalidate();
                tokenRenewed = true;
                continue;
            }

            if (IsTransient(response.StatusCode) && retries < maxRetries)
            {
                retries++;
                _logger.LogWarning("Medplum {Method} {Path} answered {StatusCode}; retry {Retry} of {MaxRetries}",
                    request.Method, path, (int)response.StatusCode, retries, maxRetries);
                response.Dispose();
                await BackoffAsync(retries, ct);
                continue;
            }

            return response;
        }
    }
}
