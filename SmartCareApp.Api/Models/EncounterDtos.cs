/*
 * Immutable encounter details, plus a settable request body carrying a new status.
 */
namespace SmartCareApp.Api.Models;

public sealed record EncounterDto(
    string Id,
    string Status,
    string? PatientId,
    string? PatientName,
    string? PractitionerId,
    string? PractitionerName,
    string? AppointmentId,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    string? VersionId
);

public sealed class EncounterStatusUpdateRequest
{
    /// <summary>
    /// Defaults to empty, so an unset status is never null.
    /// </summary>
    public string Status { get; set; } = "";
}
