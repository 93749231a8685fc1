namespace SmartCareApp.Api.Exceptions;

/// <summary>The request failed validation; holds the messages grouped by field (400).</summary>
public sealed class RequestValidationException(IDictionary<string, string[]> errors)
    : AppException("One or more request fields are invalid.")
{
    public IDictionary<string, string[]> Errors { get; } = errors;
    public override int StatusCode => StatusCodes.Status400BadRequest;
    public override string Title => "Invalid request";

    /// <summary>A validation error for a single field.</summary>
    public static RequestValidationException For(string field, string message) =>
        new(new Dictionary<string, string[]> { [field] = [message] });
}

/// <summary>The requested resource does not exist (404).</summary>
public sealed class NotFoundException(string message) : AppException(message)
{
    public override int StatusCode => StatusCodes.Status404NotFound;
    public override string Title => "Not found";

    /// <summary>A not-found error naming the resource, e.g. "Patient/123 was not found."</summary>
    public static NotFoundException For(string resourceType, string id) => new($"{resourceType}/{id} was not found.");
}

/// <summary>The change clashes with the current state of the record (409).</summary>
public sealed class ConflictException(string message) : AppException(message)
{
    public override int StatusCode => StatusCodes.Status409Conflict;
    public override string Title => "Conflict";
}

/// <summary>The request is well formed but breaks a business rule (422).</summary>
public sealed class BusinessRuleException(string message) : AppException(message)
{
    public override int StatusCode => StatusCodes.Status422UnprocessableEntity;
    public override string Title => "Business rule violated";
}

/// <summary>The FHIR server refused the operation for this client (403).</summary>
public sealed class ForbiddenException(string message) : AppException(message)
{
    public override int StatusCode => StatusCodes.Status403Forbidden;
    public override string Title => "Forbidden";
}

/// <summary>The FHIR or authorization server failed or answered with an error (502).</summary>
public sealed class UpstreamServiceException(string message, int? upstreamStatusCode = null) : AppException(message)
{
    /// <summary>The status the upstream server answered with, when it answered at all.</summary>
    public int? UpstreamStatusCode { get; } = upstreamStatusCode;
    public override int StatusCode => StatusCodes.Status502BadGateway;
    public override string Title => "Upstream service error";
}

/// <summary>The FHIR or authorization server did not answer in time (504).</summary>
public sealed class UpstreamTimeoutException() : AppException("The FHIR server did not respond in time.")
{
    public override int StatusCode => StatusCodes.Status504GatewayTimeout;
    public override string Title => "Upstream timeout";
}

/// <summary>The browser's SMART session is no longer held on the server (401).</summary>
public sealed class SessionExpiredException() : AppException("The SMART session has expired. Launch SmartCare again.")
{
    public override int StatusCode => StatusCodes.Status401Unauthorized;
    public override string Title => "Session expired";
}

/// <summary>
/// A FHIR resource failed validation, either locally ("SmartCare") or on the server ("Medplum") (422).
/// </summary>
public sealed class FhirValidationException(IReadOnlyList<string> issues, string source)
    : AppException($"The FHIR resource failed {source} validation.")
{
    public IReadOnlyList<string> Issues { get; } = issues;
    public override string? Source { get; set; } = source;
    public override int StatusCode => StatusCodes.Status422UnprocessableEntity;
    public override string Title => "FHIR validation failed";
}
