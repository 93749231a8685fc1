/*
 * Wraps the rest of the pipeline in a try/catch so that failures become FHIR OperationOutcome
 * responses with the application/fhir+json content type. Both catch clauses apply only while the
 * response has not started. Once bytes have been sent, the exception propagates unchanged, because
 * the status and headers can no longer be replaced. OperationCanceledException is excluded from
 * the general clause, so an aborted request is neither logged as an error nor answered with a 500.
 */
using System.Text.Json;
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;

namespace SmartCareApp.Api.Infrastructure;

/// <summary>
/// Turns an <see cref="AppException"/> into a FHIR OperationOutcome with the exception's status
/// code, one issue per field error or FHIR issue it holds. Any other exception gives a 500 whose
/// body names no internals.
/// </summary>
public sealed class AppExceptionMiddleware(RequestDelegate next, ILogger<AppExceptionMiddleware> logger)
{
    /// <summary>
    /// Only exceptions thrown by components after this one in the pipeline reach these catch
    /// clauses, so its place in the pipeline decides what it covers.
    /// </summary>
    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next(context);
        }
        catch (AppException ex) when (!context.Response.HasStarted)
        {
            logger.LogInformation("Request failed with {StatusCode} {Title}", ex.StatusCode, ex.Title);
            // Builds one message per issue. A RequestValidationException field with two messages
            // gives two entries, each "field: message". A FhirValidationException prefixes every
            // issue with its Source. Any other AppException gives its Message alone.
            var messages = ex switch
            {
                RequestValidationException v => v.Errors.SelectMany(e => e.Value.Select(m => $"{e.Key}: {m}")).ToList(),
                FhirValidationException f => f.Issues.Select(i => $"{f.Source}: {i}").ToList(),
                _ => [ex.Message],
            };
            await WriteOutcomeAsync(context, ex.StatusCode, IssueCode(ex.StatusCode), ex.Title, messages);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !context.Response.HasStarted)
        {
            logger.LogError(ex, "Unhandled exception");
            // The body carries a fixed text and no exception detail; the exception itself goes
            // only to the log.
            await WriteOutcomeAsync(context, StatusCodes.Status500InternalServerError, "exception", "Server error",
                ["An unexpected error occurred. Quote the correlation id when reporting it."]);
        }
    }

    /// <summary>
    /// Maps the HTTP status to a FHIR issue type. Any status not listed, such as 500 or 502, falls
    /// through to "exception".
    /// </summary>
    private static string IssueCode(int status) => status switch
    {
        StatusCodes.Status400BadRequest => "invalid",
        StatusCodes.Status401Unauthorized => "login",
        StatusCodes.Status403Forbidden => "forbidden",
        StatusCodes.Status404NotFound => "not-found",
        StatusCodes.Status409Conflict => "conflict",
        StatusCodes.Status422UnprocessableEntity => "business-rule",
        StatusCodes.Status504GatewayTimeout => "timeout",
        _ => "exception",
    };

    private static Task WriteOutcomeAsync(HttpContext context, int status, string code, string title, IEnumerable<string> messages)
    {
        // All issues share the severity, code and title, and differ only in Diagnostics. An empty
        // message list yields an OperationOutcome with no issues.
        var outcome = new OperationOutcome
        {
            Issue = messages.Select(m => new OperationOutcomeIssue
            {
                Severity = "error",
                Code = code,
                Diagnostics = m,
                Details = new CodeableConcept { Text = title },
            }).ToList(),
        };
        // Clear discards headers and status already set by the failing component. This works only
        // because both callers checked that HasStarted was false.
        context.Response.Clear();
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/fhir+json";
        return context.Response.WriteAsync(JsonSerializer.Serialize(outcome, FhirJson.Options));
    }
}
