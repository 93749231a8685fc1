using SmartCareApp.Api.Data;
using SmartCareApp.Api.Infrastructure;

namespace SmartCareApp.Api.Services;

/// <summary>
/// Normalized audit model: one row per business write with action label,
/// correlation id and actor.
/// </summary>
public sealed class AuditService(
    AppDbContext db,
    IHttpContextAccessor httpContextAccessor,
    TimeProvider clock,
    ILogger<AuditService> logger) : IAuditService
{
    /// <summary>
    /// ActorId falls back to "smartcare-ui" when there is no HttpContext or the user has no name.
    /// CorrelationIdMiddleware.Get receives the context even when it is null.
    /// </summary>
    public async Task WriteAsync(string action, string resourceType, string resourceId, string outcome, CancellationToken ct)
    {
        var http = httpContextAccessor.HttpContext;
        var entry = new AuditLog
        {
            Action = action,
            ResourceType = resourceType,
            ResourceId = resourceId,
            Outcome = outcome,
            CorrelationId = CorrelationIdMiddleware.Get(http),
            ActorId = http?.User.Identity?.Name ?? "smartcare-ui",
            CreatedAt = clock.GetUtcNow(),
        };

        // Always log to the console: this is the durable record even if the
        // database write below fails.
        logger.LogInformation("AUDIT {Action} {ResourceType}/{ResourceId} -> {Outcome}",
            action, resourceType, resourceId, outcome);

        // The when filter lets cancellation propagate to the caller. Every other failure is logged
        // and swallowed after the tracker is cleared.
        try
        {
            db.AuditLogs.Add(entry);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed SaveChangesAsync leaves the tracked INSERT in
            // ChangeTracker; if it stayed there, the NEXT save from the same
            // request would retry the audit row and could attribute it to the
            // wrong resource. Swallowing here is safe precisely because of the
            // clear: auditing must never break an already-committed business
            // write.
            db.ChangeTracker.Clear();
            logger.LogError(ex, "Could not write audit row for {Action} {ResourceType}/{ResourceId}", action, resourceType, resourceId);
        }
    }
}
