using System.Text.RegularExpressions;
using SmartCareApp.Api.Fhir.Models;

namespace SmartCareApp.Api.Fhir;

/// <summary>
/// A conservative, assertion-style validator for the FHIR R4 resources this API
/// writes. It enforces the cardinality (1..1) and structural rules of the base FHIR
/// spec: required elements, coded vocabularies, and the invariants that the spec
/// expresses as "constraint" rules.
///
/// It is deliberately not a full FHIRPath engine. Structural validation of the handful
/// of resource types SmartCare emits gives the safety needed for those types, server-side
/// validation (when enabled) gives the authoritative answer, and `$validate` covers anything else.
/// Ref: https://build.fhir.org/validation.html
/// </summary>
public static partial class FhirResourceValidator
{
    /// <summary>Validates a resource and returns every issue found (empty list = valid).</summary>
    public static IReadOnlyList<string> Validate(Resource resource) => resource switch
    {
        Appointment a => ValidateAppointment(a),
        AppointmentResponse r => ValidateAppointmentResponse(r),
        Encounter e => ValidateEncounter(e),
        Observation o => ValidateObservation(o),
        _ => new List<string>()
    };

    // ---- Appointment (FHIR R4 cardinalities: status [1..1], participant [1..*]) ----
    private static List<string> ValidateAppointment(Appointment a)
    {
        // Every check runs and adds to this list with no early return, so the caller sees all
        // problems at once.
        var issues = new List<string>();

        // A missing or blank status is reported as required; any other value must be in the
        // allowed set exactly.
        RequireCode(issues, a.Status, "Appointment.status", AppointmentStatus.All);

        if (a.Participant is null || a.Participant.Count == 0)
        {
            issues.Add("Appointment.participant: at least one participant is required.");
        }
        else
        {
            for (var i = 0; i < a.Participant.Count; i++)
            {
                var p = a.Participant[i];
                // The index in the path tells the caller which participant failed, e.g.
                // "Appointment.participant[2].status".
                var path = $"Appointment.participant[{i}]";
                RequireCode(issues, p.Status, $"{path}.status", ParticipantStatus.All);
                // app-1: either type or actor must be present.
                if (p.Actor is null && (p.Type is null || p.Type.Count == 0))
                    issues.Add($"{path}: either type or actor must be specified (app-1).");
                // No expected type is passed, so an actor of any resource type is accepted.
                if (p.Actor is not null) CheckReference(issues, p.Actor, $"{path}.actor");
                // A null required is allowed; any given value must match one of the three codes
                // exactly, including case.
                if (p.Required is not null &&
                    p.Required != "required" &&
                    p.Required != "optional" &&
                    p.Required != "information-only")
                    issues.Add($"{path}.required '{p.Required}' is not a valid code.");
            }
            // Participants without an actor never count here, so a list made only of typed
            // participants fails this check.
            if (!a.Participant.Any(p => p.Actor?.ResourceTypePart == "Patient"))
                issues.Add("Appointment.participant: a Patient participant is required.");
        }

        // app-2: start and end are either both present or both absent.
        if (a.Start.HasValue != a.End.HasValue)
            issues.Add("Appointment: start and end must both be present or both absent (app-2).");
        // app-3: only the proposed/cancelled/waitlist statuses may omit them.
        if (a.Start is null && a.Status is not ("proposed" or "cancelled" or "waitlist"))
            issues.Add("Appointment: only proposed, cancelled or waitlisted appointments may omit start/end (app-3).");
        // This only runs when both are present because app-2 already reports a mismatch. An end
        // equal to start is rejected.
        if (a.Start is not null && a.End is not null && a.End <= a.Start)
            issues.Add("Appointment.end must be after Appointment.start.");

        // A null duration passes; 0 and negative values fail.
        if (a.MinutesDuration is < 1)
            issues.Add("Appointment.minutesDuration must be a positive integer.");

        // app-4: cancelationReason is only allowed when the appointment stands cancelled/no-show.
        if (a.CancelationReason is not null && a.Status is not ("cancelled" or "noshow"))
            issues.Add("Appointment.cancelationReason is only allowed for cancelled or no-show appointments (app-4).");

        return issues;
    }

    // ---- AppointmentResponse (status [1..1], participantStatus [1..1], actor [1..1], appointment [1..1]) ----
    private static List<string> ValidateAppointmentResponse(AppointmentResponse r)
    {
        var issues = new List<string>();
        // The reference format is only checked when the reference exists, so a missing appointment
        // gives a single issue.
        if (r.Appointment is null) issues.Add("AppointmentResponse.appointment is required.");
        else CheckReference(issues, r.Appointment, "AppointmentResponse.appointment", expectedType: "Appointment");

        RequireCode(issues, r.ParticipantStatus, "AppointmentResponse.participantStatus", ParticipantStatus.All);

        if (r.Actor is null) issues.Add("AppointmentResponse: an actor (who is replying) is required (apr-1).");
        else CheckReference(issues, r.Actor, "AppointmentResponse.actor");

        return issues;
    }

    // ---- Encounter (status [1..1], class [1..1], subject [1..1]) ----
    private static List<string> ValidateEncounter(Encounter e)
    {
        var issues = new List<string>();
        RequireCode(issues, e.Status, "Encounter.status", EncounterStatus.All);
        // A blank system or code counts as missing, the same as a null class.
        if (e.Class is null || string.IsNullOrWhiteSpace(e.Class.Code) || string.IsNullOrWhiteSpace(e.Class.System))
            issues.Add("Encounter.class (system + code) is required.");
        if (e.Subject is null) issues.Add("Encounter.subject (the patient) is required.");
        else CheckReference(issues, e.Subject, "Encounter.subject", expectedType: "Patient");

        // A null list is treated as empty. Every entry must point to an Appointment.
        foreach (var appt in e.Appointment ?? new List<FhirReference>())
            CheckReference(issues, appt, "Encounter.appointment", expectedType: "Appointment");

        // Equal start and end are allowed here, unlike Appointment, where end must be strictly
        // later.
        if (e.Period?.Start is not null && e.Period.End is not null && e.Period.End < e.Period.Start)
            issues.Add("Encounter.period.end cannot be before period.start.");
        return issues;
    }

    // ---- Observation (status [1..1], code [1..1], subject required here) ----
    private static List<string> ValidateObservation(Observation o)
    {
        var issues = new List<string>();
        RequireCode(issues, o.Status, "Observation.status", ObservationStatus.All);
        // One coding with both system and code is enough; other codings may be incomplete.
        if (o.Code?.Coding is null || !o.Code.Coding.Any(c => !string.IsNullOrWhiteSpace(c.System) && !string.IsNullOrWhiteSpace(c.Code)))
            issues.Add("Observation.code needs at least one coding with system and code (e.g. LOINC).");
        if (o.Subject is null) issues.Add("Observation.subject (the patient) is required.");
        else CheckReference(issues, o.Subject, "Observation.subject", expectedType: "Patient");

        if (o.Encounter is not null) CheckReference(issues, o.Encounter, "Observation.encounter", expectedType: "Encounter");

        if (o.ValueQuantity is not null)
        {
            if (o.ValueQuantity.Value is null) issues.Add("Observation.valueQuantity.value is required.");
            // The system must match this exact string. A missing value and a bad unit can both be
            // reported for one quantity.
            if (o.ValueQuantity.System != FhirSystems.Ucum || string.IsNullOrWhiteSpace(o.ValueQuantity.Code))
                issues.Add("Observation.valueQuantity must use a UCUM unit code.");
        }

        // Category-aware rule: vital signs need effectiveDateTime.
        if (o.Category?.Any(c => c.Coding?.Any(x => x.Code == "vital-signs") == true) == true &&
            string.IsNullOrWhiteSpace(o.EffectiveDateTime))
            issues.Add("Vital-sign Observations need effectiveDateTime.");
        return issues;
    }

    // ---- helpers ----

    private static void RequireCode(List<string> issues, string? value, string path, IReadOnlySet<string> allowed)
    {
        // A whitespace-only value is reported as required and is not also tested against the
        // allowed set.
        if (string.IsNullOrWhiteSpace(value)) issues.Add($"{path} is required.");
        else if (!allowed.Contains(value)) issues.Add($"{path} '{value}' is not a valid FHIR R4 code.");
    }

    private static void CheckReference(List<string> issues, FhirReference reference, string path, string? expectedType = null)
    {
        // "Patient/abc-1.2" passes; "patient/1" and "Patient/" fail. Returning here keeps a
        // malformed reference to one issue and skips the type check.
        if (string.IsNullOrWhiteSpace(reference.Reference) || !ReferencePattern().IsMatch(reference.Reference!))
        {
            issues.Add($"{path} must look like 'ResourceType/id'.");
            return;
        }
        // Without expectedType, any well-formed reference passes.
        if (expectedType is not null && reference.ResourceTypePart != expectedType)
            issues.Add($"{path} must reference a {expectedType}.");
    }

    // Covers the FHIR 1..64-char id rule.
    [GeneratedRegex(@"^[A-Z][A-Za-z]+/[A-Za-z0-9\-\.]{1,64}$")]
    private static partial Regex ReferencePattern();
}
