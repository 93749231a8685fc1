/*
 * Immutable follow-up row for an appointment, with its reason and a no-show flag.
 */
namespace SmartCareApp.Api.Models;

public sealed record FollowUpItemDto(
    string AppointmentId,
    string Status,
    string? PatientName,
    string? PractitionerName,
    DateTimeOffset? Start,
    string Reason,
    bool CanMarkNoShow
);
