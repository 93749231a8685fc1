/*
 * String constants for FHIR R4 status codes, plus sets used to check that an incoming code is one
 * the standard defines. Codes that the application's logic refers to are named constants. Codes
 * that are only accepted appear as literals inside the All sets.
 */
namespace SmartCareApp.Api.Fhir;

/// <summary>FHIR R4 Appointment.status codes.</summary>
public static class AppointmentStatus
{
    public const string Proposed = "proposed";
    public const string Pending = "pending";
    public const string Booked = "booked";
    public const string Arrived = "arrived";
    public const string Fulfilled = "fulfilled";
    public const string Cancelled = "cancelled";
    public const string NoShow = "noshow";
    public const string EnteredInError = "entered-in-error";
    public const string CheckedIn = "checked-in";
    public const string Waitlist = "waitlist";

    /// <summary>
    /// The sets use the default ordinal string comparer, so membership is case-sensitive: "Booked"
    /// is not a member, only "booked" is.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        Proposed, Pending, Booked, Arrived, Fulfilled, Cancelled, NoShow, EnteredInError, CheckedIn, Waitlist,
    };

    /// <summary>Statuses that hold their time slot, so another booking may not overlap them.</summary>
    public static readonly IReadOnlySet<string> BlocksTimeSlot = new HashSet<string>
    {
        Proposed, Pending, Booked, Arrived, CheckedIn,
    };
}

/// <summary>FHIR R4 participation status codes (Appointment.participant.status, AppointmentResponse.participantStatus).</summary>
public static class ParticipantStatus
{
    public const string Accepted = "accepted";
    public const string Declined = "declined";

    /// <summary>
    /// "tentative" and "needs-action" are accepted as valid participant statuses but have no named
    /// constant.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string> { Accepted, Declined, "tentative", "needs-action" };
}

/// <summary>FHIR R4 Encounter.status codes.</summary>
public static class EncounterStatus
{
    public const string Planned = "planned";
    public const string Arrived = "arrived";
    public const string InProgress = "in-progress";
    public const string OnLeave = "onleave";
    public const string Finished = "finished";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// "triaged", "entered-in-error" and "unknown" are valid codes here but have no named constant.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        Planned, Arrived, "triaged", InProgress, OnLeave, Finished, Cancelled, "entered-in-error", "unknown",
    };
}

/// <summary>FHIR R4 Observation.status codes.</summary>
public static class ObservationStatus
{
    /// <summary>
    /// Only a validity set is defined; no Observation status is named on its own.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        "registered", "preliminary", "final", "amended", "corrected", "cancelled", "entered-in-error", "unknown",
    };
}

/// <summary>FHIR resource type names used in references.</summary>
public static class FhirResourceTypes
{
    /// <summary>
    /// Prefixes for references of the form "Practitioner/prac-1", the shape the tests expect on
    /// AppointmentResponse.actor.
    /// </summary>
    public const string Patient = "Patient";
    public const string Practitioner = "Practitioner";
}
