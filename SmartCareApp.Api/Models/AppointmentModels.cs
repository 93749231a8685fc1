/*
 * Data shapes for the appointment API: an immutable flattened appointment view with its
 * participants, the outcome of replying to one, and mutable request bodies for a reply and a
 * status change.
 */
using System;
using System.Collections.Generic;

namespace SmartCareApp.Api.Models;

public sealed record ParticipantDto(string Reference, string? Display, string? Status);
public sealed record AppointmentDto(
    string Id, string? Status,
    string? PatientId, string? PatientName,
    string? PractitionerId, string? PractitionerName,
    string? LocationId, string? LocationName,
    DateTimeOffset? Start, DateTimeOffset? End,
    string? Reason, string? Description, string? CancelReason,
    IReadOnlyList<ParticipantDto> Participants,
    string? VersionId);

public sealed record AppointmentReplyResult(string AppointmentResponseId, string? ParticipantStatus, AppointmentDto Appointment);
public sealed class AppointmentReplyRequest
{
    public string? Comment { get; set; }
    /// <summary>
    /// An omitted ActorType falls back to "Practitioner", while ActorId and Status fall back to
    /// empty strings rather than null.
    /// </summary>
    public string ActorType { get; set; } = "Practitioner";
    public string ActorId { get; set; } = "";
    public string Status { get; set; } = "";
}

public sealed class AppointmentStatusUpdateRequest
{
    public string Status { get; set; } = "";
    /// <summary>
    /// Unlike Status, Reason may be null.
    /// </summary>
    public string? Reason { get; set; }
}
