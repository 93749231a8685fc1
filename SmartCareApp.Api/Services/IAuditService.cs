using System.Threading;
using System.Threading.Tasks;

namespace SmartCareApp.Api.Services;

/// <summary>
/// Structured audit logging.
/// </summary>
public interface IAuditService
{
    /// <param name="action">e.g. ReadObservation, UpdateEncounterStatus.</param>
    /// <param name="resourceType">The FHIR resource type acted on.</param>
    /// <param name="resourceId">The resource id acted on.</param>
    /// <param name="outcome">The outcome of the action.</param>
    Task WriteAsync(string action, string resourceType, string resourceId, string outcome, CancellationToken ct);
}
