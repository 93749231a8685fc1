namespace SmartCareApp.Api.Infrastructure;

/// <summary>
/// Gives every request a correlation id: the caller's X-Correlation-ID header when it sends one,
/// else the request's trace identifier. The id is echoed in the response header and opens a log
/// scope, so every log line of the request carries it.
/// </summary>
public sealed class CorrelationIdMiddleware(RequestDelegate next, ILogger<CorrelationIdMiddleware> logger)
{
    public const string HeaderName = "X-Correlation-ID";

    public async Task InvokeAsync(HttpContext context)
    {
        var correlationId = context.Request.Headers[HeaderName].FirstOrDefault() is { Length: > 0 } given
            ? given
            : context.TraceIdentifier;
        context.Items[HeaderName] = correlationId;
        context.Response.Headers[HeaderName] = correlationId;

        using (logger.BeginScope("CorrelationId:{CorrelationId}", correlationId))
        {
            await next(context);
        }
    }

    /// <summary>The correlation id of the request, or <c>null</c> outside a request.</summary>
    public static string? Get(HttpContext? context) => context?.Items[HeaderName] as string;
}
