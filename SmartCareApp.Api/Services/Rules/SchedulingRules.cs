using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;

namespace SmartCareApp.Api.Services.Rules;

/// <summary>
/// Scheduling business rules kept together and free of I/O so they are unit-testable.
/// </summary>
public static class SchedulingRules
{
    /// Two bookings conflict when their times intersect.
    public static bool Overlaps(DateTimeOffset aStart, DateTimeOffset aEnd, DateTimeOffset bStart, DateTimeOffset bEnd) =>
        aStart < bEnd && bStart < aEnd;

    /// True when the status is one of those that hold the time slot.
    public static bool BlocksTimeSlot(string? status) => status is not null && AppointmentStatus.BlocksTimeSlot.Contains(status);

    /// Booked but still not checked in past the grace window.
    public static bool IsNoShowCandidate(Appointment appointment, DateTimeOffset now, int graceMinutes) =>
        appointment.Status == "booked"
        && appointment.Start.HasValue
        && appointment.Start.Value.AddMinutes(graceMinutes) < now;

    /// <summary>
    /// Overall shared status for an appointment, derived from its participants.
    /// </summary>
    /// <remarks>
    /// Uses only participants with <c>required = required</c> (other values don't count).
    /// Any decline → cancelled · everyone has accepted → booked · otherwise pending.
    /// </remarks>
    public static string DeriveStatusFromParticipants(Appointment appointment)
    {
        // Only participants whose Required is exactly "required" count. A null participant list is
        // treated as empty.
        var required = (appointment.Participant ?? []).Where(p => p.Required is "required").ToList();
        // With no required participants, the appointment keeps its current status, or pending if
        // it has none.
        if (required.Count == 0) return appointment.Status ?? AppointmentStatus.Pending;
        // Declines are checked first, so one decline cancels the appointment even if everyone else
        // accepted.
        if (required.Any(p => p.Status is ParticipantStatus.Declined)) return AppointmentStatus.Cancelled;
        // Any status other than accepted, on any required participant, leaves the result pending.
        if (required.All(p => p.Status is ParticipantStatus.Accepted)) return AppointmentStatus.Booked;
        return AppointmentStatus.Pending;
    }
}
