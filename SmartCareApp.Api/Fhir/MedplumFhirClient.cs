/*
 * Wraps FHIR read, search, create, update and server-side validation against Medplum over a shared
 * HttpClient, building URLs from the resource type name. Each public method hands SendAsync a
 * lambda that builds a new HttpRequestMessage, together with an isSafeToRetry flag. The response
 * then goes through EnsureSuccessAsync and ReadBodyAsync. EnsureSuccessAsync turns failure
 * statuses into the app's own exception types, using ReadIssuesAsync to pull OperationOutcome
 * text, so callers see typed errors rather than raw HTTP codes.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using SmartCareApp.Api.Configuration;
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Fhir.Models;

namespace SmartCareApp.Api.Fhir;

/// <inheritdoc />
public sealed partial class MedplumFhirClient : IFhirClient
{
    private readonly HttpClient _http;
    private readonly IMedplumTokenProvider _tokens;
    private readonly IOptions<MedplumOptions> _options;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<MedplumFhirClient> _logger;

    public MedplumFhirClient(
        HttpClient http,
        IMedplumTokenProvider tokens,
        IOptions<MedplumOptions> options,
        IHttpContextAccessor httpContextAccessor,
        ILogger<MedplumFhirClient> logger)
    {
        _http = http;
        _tokens = tokens;
        _options = options;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public async Task<T?> ReadAsync<T>(string id, CancellationToken ct)
        where T : Resource
    {
        // The CLR type name doubles as the FHIR resource type in the URL, so Patient reads from
        // Patient/{id}, and the id is escaped so a slash or question mark in it cannot change the
        // path.
        var type = typeof(T).Name;
        using var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, $"{type}/{Uri.EscapeDataString(id)}"),
            isSafeToRetry: true,
            ct);

        // Gone treated as Not Found. 
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return null;

        // Only reached for statuses other than 404 and 410, so a missing resource yields null
        // while every other failure throws.
        await EnsureSuccessAsync(response, $"read {type}", ct);
        return await ReadBodyAsync<T>(response, ct);
    }

    public async Task<IReadOnlyList<T>> SearchAsync<T>(string query, CancellationToken ct)
        where T : Resource
    {
        var type = typeof(T).Name;
        // The query is appended unescaped, so callers must pass an already encoded search string
        // such as name=Smith&_count=10.
        using var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, $"{type}?{query}"),
            isSafeToRetry: true,
            ct);

        await EnsureSuccessAsync(response, $"search {type}", ct);

        var bundle = await ReadBodyAsync<Bundle<T>>(response, ct);
        // Keeps only entries whose search mode is absent or match, which drops included and
        // outcome entries, and skips any resource without an id; a bundle with no Entry array
        // gives an empty list.
        return bundle.Entry?
            .Where(e => e.Search?.Mode is null or "match")
            .Select(e => e.Resource)
            .Where(r => r?.Id is not null)
            .Select(r => r!)
            .ToList() ?? [];
    }

    public async Task<T> CreateAsync<T>(T resource, CancellationToken ct)
        where T : Resource
    {
        // Marked not safe to retry because a repeated POST could create a second copy of the
        // resource.
        using var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, resource.ResourceType)
            {
                Content = ToContent(resource)
            },
            isSafeToRetry: false,
            ct);

        await EnsureSuccessAsync(response, $"create {resource.ResourceType}", ct);
        return await ReadBodyAsync<T>(response, ct);
    }

    public async Task<T> UpdateAsync<T>(T resource, CancellationToken ct)
        where T : Resource
    {
        // Checked before sending so an id-less resource never goes out as a PUT to an empty path.
        if (string.IsNullOrEmpty(resource.Id))
            throw new InvalidOperationException("Cannot update a resource without an id.");

        using var response = await SendAsync(
            () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Put, $"{resource.ResourceType}/{Uri.EscapeDataString(resource.Id)}")
                {
                    Content = ToContent(resource)
                };
                // When the resource carries a version, the PUT is made conditional with a weak
                // ETag, for example VersionId 3 gives If-Match W/"3"; a 409 or 412 answer is then
                // mapped to ConflictException by EnsureSuccessAsync.
                if (!string.IsNullOrEmpty(resource.Meta?.VersionId))
                    request.Headers.TryAddWithoutValidation("If-Match", $"W/\"{resource.Meta.VersionId}\"");
                return request;
            },
            isSafeToRetry: false,
            ct);

        await EnsureSuccessAsync(response, $"update {resource.ResourceType}", ct);
        return await ReadBodyAsync<T>(response, ct);
    }

    public async Task ValidateOnServerAsync<T>(T resource, CancellationToken ct)
        where T : Resource
    {
        using var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, $"{resource.ResourceType}/$validate")
            {
                Content = ToContent(resource)
            },
            isSafeToRetry: true,
            ct);

        // Rejection statuses are handled here, before EnsureSuccessAsync, so only error and fatal
        // issues reach the exception and warnings are left out.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity)
            throw new FhirValidationException(await ReadIssuesAsync(response, errorsOnly: true, ct), "Medplum");

        await EnsureSuccessAsync(response, $"validate {resource.ResourceType}", ct);

        // A successful validate response can still carry an OperationOutcome with errors, so the
        // body is inspected and any error or fatal issue raises FhirValidationException.
        var issues = await ReadIssuesAsync(response, errorsOnly: true, ct);
        if (issues.Count > 0)
            throw new FhirValidationException(issues, "Medplum");
    }

    /// <summary>
    /// Maps a non‑success FHIR response to the appropriate <see cref="AppException"/>.
    /// The raw upstream body is never logged or placed into the exception message, so
    /// nothing resembling a patient name or health detail can leak to a client.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage response, string operation, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        // Issues of every severity are read here, but only their count reaches the log, together
        // with the status and the operation label.
        var status = (int)response.StatusCode;
        var issues = await ReadIssuesAsync(response, errorsOnly: false, ct);

        _logger.LogWarning("Medplum {Operation} failed with {StatusCode} ({IssueCount} issues)",
            operation, status, issues.Count);

        // Example: a 412 from a stale If-Match update becomes ConflictException, a 401 becomes
        // ForbiddenException, and a 502 or any other unmapped status becomes
        // UpstreamServiceException carrying the numeric status.
        throw response.StatusCode switch
        {
            HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity =>
                new FhirValidationException(issues.Count > 0 ? issues : ["Medplum rejected the resource."], "Medplum"),

            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                new ForbiddenException("SmartCare is not permitted to perform this FHIR operation. Check the Medplum access policy."),

            HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed =>
                new ConflictException("The record was changed by someone else. Reload it and try again."),

            HttpStatusCode.NotFound or HttpStatusCode.Gone =>
                new NotFoundException($"Medplum could not find the resource for '{operation}'."),

            _ => new UpstreamServiceException($"The FHIR server returned an error during '{operation}'.", status)
        };
    }

    private static async Task<T> ReadBodyAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // The body is deserialized straight from the stream; a literal null body yields null
            // and is reported as an empty response.
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            var value = await JsonSerializer.DeserializeAsync<T>(stream, FhirJson.Options, ct);
            return value ?? throw new UpstreamServiceException("The FHIR server returned an empty response.");
        }
        catch (JsonException)
        {
            // The JsonException is not passed on, so no parser detail about the body reaches the
            // caller.
            throw new UpstreamServiceException("The FHIR server returned a response that could not be read.");
        }
    }

    private static StringContent ToContent<T>(T resource)
        where T : Resource
    {
        // Uses the same FhirJson options as reading, and labels the body application/fhir+json in
        // UTF-8.
        var json = JsonSerializer.Serialize(resource, FhirJson.Options);
        return new StringContent(json, Encoding.UTF8, "application/fhir+json");
    }

    /// <summary>
    /// Any 5xx counts as transient, as do 408 and 429; for example 503 is transient and 404 is not.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status) =>
        (int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;

    /// <summary>
    /// The delay grows linearly with the attempt number: attempt 1 waits 300 ms and attempt 3 waits
    /// 900 ms, while cancellation ends the wait early by throwing.
    /// </summary>
    private static Task BackoffAsync(int attempt, CancellationToken ct) =>
        Task.Delay(TimeSpan.FromMilliseconds(300 * attempt), ct);

    /// <summary>Path portion of a request URL, without the query string.</summary>
    private static string PathWithoutQuery(HttpRequestMessage request)
    {
        // Uses OriginalString so a relative URI such as Patient?name=x still yields Patient; with
        // no RequestUri the result is empty.
        var raw = request.RequestUri?.OriginalString ?? "";
        var q = raw.IndexOf('?');
        return q >= 0 ? raw[..q] : raw;
    }

    private static async Task<List<string>> ReadIssuesAsync(
        HttpResponseMessage response,
        bool errorsOnly,
        CancellationToken ct)
    {
        try
        {
            // The body is read as a string first so a blank body can return an empty list before
            // any parsing.
            var content = await response.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(content))
                return [];

            var outcome = JsonSerializer.Deserialize<OperationOutcome>(content, FhirJson.Options);
            // Each issue's text falls back from Diagnostics to Details.Text to Code and finally to
            // a fixed placeholder; with errorsOnly set, only error and fatal severities are kept.
            return outcome?.Issue?
                .Where(i => !errorsOnly || i.Severity is "error" or "fatal")
                .Select(i => i.Diagnostics ?? i.Details?.Text ?? i.Code ?? "Unknown FHIR issue")
                .ToList() ?? [];
        }
        catch (JsonException)
        {
            // A body that is not JSON, such as an HTML error page, gives no issues instead of
            // replacing the status-based exception with a parse error.
            return [];
        }
    }
}
