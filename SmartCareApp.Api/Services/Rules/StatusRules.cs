/*
 * Decides whether an appointment or encounter may move between statuses, using two fixed tables
 * that map each status to the statuses it may enter next. The CanChange methods return a bool; the
 * Ensure methods wrap them and throw ConflictException naming both statuses. A status with no
 * table entry, such as fulfilled, cancelled or finished, allows no further move.
 */
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Fhir;

namespace SmartCareApp.Api.Services.Rules;

/// <summary>Legal status transitions, tracked separately per resource.</summary>
/// <remarks>Kept free of I/O so it is unit-testable.</remarks>
public static class StatusRules
{
    // state -> states it may move to
    private static readonly Dictionary<string, string[]> AppointmentTransitions = new()
    {
        [AppointmentStatus.Proposed] = [AppointmentStatus.Pending, AppointmentStatus.Booked, AppointmentStatus.Cancelled],
        [AppointmentStatus.Pending]  = [AppointmentStatus.Booked, AppointmentStatus.Cancelled],
        [AppointmentStatus.Waitlist] = [AppointmentStatus.Booked, AppointmentStatus.Cancelled],
        [AppointmentStatus.Booked]   = [AppointmentStatus.CheckedIn, AppointmentStatus.Arrived, AppointmentStatus.Cancelled, AppointmentStatus.NoShow],
        [AppointmentStatus.CheckedIn] = [AppointmentStatus.Arrived, AppointmentStatus.Cancelled],
        [AppointmentStatus.Arrived]  = [AppointmentStatus.Fulfilled],
    };

    /// <summary>
    /// Same shape as the appointment table; OnLeave may return to InProgress, so an encounter can
    /// go back and forth between the two before it finishes.
    /// </summary>
    private static readonly Dictionary<string, string[]> EncounterTransitions = new()
    {
        [EncounterStatus.Planned]    = [EncounterStatus.Arrived, EncounterStatus.InProgress, EncounterStatus.Cancelled],
        [EncounterStatus.Arrived]    = [EncounterStatus.InProgress, EncounterStatus.Cancelled],
        [EncounterStatus.InProgress] = [EncounterStatus.OnLeave, EncounterStatus.Finished, EncounterStatus.Cancelled],
        [EncounterStatus.OnLeave]    = [EncounterStatus.InProgress, EncounterStatus.Finished],
    };

    public static bool CanChangeAppointment(string from, string to) => CanChange(AppointmentTransitions, from, to);
    public static bool CanChangeEncounter(string from, string to) => CanChange(EncounterTransitions, from, to);

    public static void EnsureAppointmentTransition(string from, string to)
    {
        if (!CanChangeAppointment(from, to))
            throw new ConflictException($"Appointment status cannot change from '{from}' to '{to}'.");
    }

    public static void EnsureEncounterTransition(string from, string to)
    {
        if (!CanChangeEncounter(from, to))
            throw new ConflictException($"Encounter status cannot change from '{from}' to '{to}'.");
    }

    /// <summary>
    /// Returns false for a null from or for one that is not a key, and matching is exact and
    /// case-sensitive. Example: Booked to Fulfilled fails because Booked lists only CheckedIn,
    /// Arrived, Cancelled and NoShow. No status lists itself, so a same-status change is also
    /// refused.
    /// </summary>
    private static bool CanChange(Dictionary<string, string[]> map, string from, string to) =>
        from is not null && map.TryGetValue(from, out var allowed) && allowed.Contains(to);
}
