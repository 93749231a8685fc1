/*
 * Maps FHIR Patient, Practitioner, Location, Appointment, Encounter and Observation resources to
 * the API's summary and DTO records, and builds new resources for the booking-to-visit flow. The
 * builders take already loaded resources plus a caller-supplied current time, and none of them
 * sets an Id. FindParticipant and FindActor locate appointment participants by the resource type
 * of their actor reference, and both ToDto and BuildEncounter depend on them. BuildEncounter
 * reuses the Location participant written by BuildAppointment. BuildObservation and the encounter
 * ToDto treat the first encounter participant, which BuildEncounter fills with the practitioner,
 * as the practitioner.
 */
using SmartCareApp.Api.Common;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Api.Fhir;

public static class FhirMapper
{
    /// <summary>
    /// A null Id becomes an empty string. Active counts as true unless it is explicitly false, so a
    /// missing flag reads as active. The identifier is the first of any kind, and the phone is the
    /// first telecom entry whose system is "phone".
    /// </summary>
    public static PatientSummary ToSummary(Patient p) => new(
        p.Id ?? "",
        FormatName(p.Name),
        p.Gender,
        p.BirthDate,
        p.Identifier?.FirstOrDefault()?.Value,
        p.Telecom?.FirstOrDefault(t => t.System == "phone")?.Value,
        p.Active != false);

    /// <summary>
    /// Uses the same null and active rules as the patient summary.
    /// </summary>
    public static PractitionerSummary ToSummary(Practitioner p) => new(
        p.Id ?? "",
        FormatName(p.Name),
        p.Identifier?.FirstOrDefault()?.Value,
        p.Telecom?.FirstOrDefault(t => t.System == "phone")?.Value,
        p.Active != false);

    public static LocationSummary ToSummary(Location l) => new(
        l.Id ?? "",
        l.Name ?? "(unnamed location)",
        l.Status);

    public static string FormatName(List<HumanName>? names)
    {
        // Prefers the first name whose use is "official" and otherwise takes the first name. For
        // example, [usual "Bob", official "Robert Smith"] picks the official entry.
        var n = names?.FirstOrDefault(x => x.Use == "official") ?? names?.FirstOrDefault();
        if (n is null) return "(no name)";
        // A non-blank Text value wins over the assembled parts.
        if (!string.IsNullOrWhiteSpace(n.Text)) return n.Text!;
        // Parts are joined in prefix, given, family order, so Prefix ["Dr"], Given ["Ana","Maria"]
        // and Family "Lopez" give "Dr Ana Maria Lopez". A null or empty list, or a name with no
        // parts, yields "(no name)".
        var parts = new List<string>();
        if (n.Prefix is not null) parts.AddRange(n.Prefix);
        if (n.Given is not null) parts.AddRange(n.Given);
        if (!string.IsNullOrWhiteSpace(n.Family)) parts.Add(n.Family!);
        return parts.Count > 0 ? string.Join(' ', parts) : "(no name)";
    }

    /// <summary>
    /// request.Reason is trimmed without a null check, so it must be non-null. The patient starts
    /// as accepted and the practitioner as needs-action, a status that BuildAppointmentResponse
    /// later records as a decision.
    /// </summary>
    public static Appointment BuildAppointment(AppointmentCreateRequest request, DateTimeOffset start, DateTimeOffset end,
        Patient patient, Practitioner practitioner, Location? location, DateTimeOffset now)
    {
        var participants = new List<AppointmentParticipant>
        {
            new()
            {
                Actor = FhirReference.To("Patient", patient.Id, FormatName(patient.Name)),
                Required = "required",
                Status = "accepted"
            },
            new()
            {
                Actor = FhirReference.To("Practitioner", practitioner.Id, FormatName(practitioner.Name)),
                Required = "required",
                Status = "needs-action"
            }
        };

        // Location is optional. When it is absent, the appointment has only the two person
        // participants.
        if (location is not null)
        {
            participants.Add(new AppointmentParticipant
            {
                Actor = FhirReference.To("Location", location.Id, location.Name),
                Required = "required",
                Status = "accepted"
            });
        }

        // MinutesDuration truncates partial minutes, so 09:00 to 09:45:30 gives 45. A blank
        // Description falls back to the trimmed reason.
        return new Appointment
        {
            Status = "pending", // new appointments await the practitioner's response
            ReasonCode = [new CodeableConcept { Text = request.Reason.Trim() }],
            Description = string.IsNullOrWhiteSpace(request.Description) ? request.Reason.Trim() : request.Description.Trim(),
            Start = start,
            End = end,
            MinutesDuration = (int)(end - start).TotalMinutes,
            Created = IsoDateTime.ToFhirInstant(now),
            Participant = participants
        };
    }

    public static AppointmentDto ToDto(Appointment a)
    {
        var patient = FindActor(a, "Patient");
        var primary = FindActor(a, "Practitioner");
        var location = FindActor(a, "Location");

        // A missing participant list becomes an empty list, and a participant with no status reads
        // as "unknown".
        var participants = a.Participant?.Select(p => new ParticipantDto(
            p.Actor?.Reference, p.Actor?.Display, p.Status ?? "unknown")).ToList() ?? [];

        return new AppointmentDto(
            a.Id ?? "",
            a.Status ?? "unknown",
            patient?.IdPart,
            patient?.Display,
            primary?.IdPart,
            primary?.Display,
            location?.IdPart,
            location?.Display,
            a.Start,
            a.End,
            a.ReasonCode?.FirstOrDefault()?.Text ?? a.Description,
            a.Description,
            a.CancelationReason?.Text,
            participants,
            a.Meta?.VersionId);
    }

    /// <summary>Finds the Appointment participant entry whose actor is of the given resource type.</summary>
    public static AppointmentParticipant? FindParticipant(Appointment a, string resourceType) =>
        a.Participant?.FirstOrDefault(p => p.Actor?.ResourceTypePart == resourceType);

    /// <summary>
    /// Only the first participant of each type is found, so a second practitioner is never returned
    /// here.
    /// </summary>
    public static FhirReference? FindActor(Appointment a, string resourceType) =>
        FindParticipant(a, resourceType)?.Actor;

    /// <summary>Builds a FHIR AppointmentResponse capturing a practitioner accept/reject decision.</summary>
    public static AppointmentResponse BuildAppointmentResponse(Appointment appointment, AppointmentParticipant participant,
        string status, string? comment) => new()
        {
            Appointment = FhirReference.To("Appointment", appointment.Id),
            Actor = participant.Actor?.Copy(),
            ParticipantStatus = status,
            Start = appointment.Start,
            End = appointment.End,
            Comment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim()
        };

    /// <summary>
    /// The encounter period starts at now, not at the appointment start. ReasonCode is assigned the
    /// appointment's own list, so both objects refer to the same list instance. A missing Location
    /// participant leaves Location null rather than an empty list.
    /// </summary>
    public static Encounter BuildEncounter(Appointment appointment, FhirReference patient, FhirReference practitioner,
        DateTimeOffset now)
    {
        var location = FindActor(appointment, "Location");

        return new Encounter
        {
            Status = "in-progress",
            Class = new Coding
            {
                System = FhirSystems.ActCode,
                Code = "AMB",
                Display = "ambulatory"
            },
            Subject = patient.Copy(),
            Participant =
            [
                new EncounterParticipant
                {
                    // The single participant is typed as primary performer. ToDto and
                    // BuildObservation read the first participant's Individual as the
                    // practitioner, so this position matters.
                    Type =
                    [
                        new CodeableConcept
                        {
                            Coding =
                            [
                                new Coding
                                {
                                    System = FhirSystems.ParticipationType,
                                    Code = "PPRF",
                                    Display = "primary performer"
                                }
                            ]
                        }
                    ],
                    Individual = practitioner.Copy()
                }
            ],
            Appointment = [FhirReference.To("Appointment", appointment.Id)],
            Period = new Period { Start = now },
            ReasonCode = appointment.ReasonCode,
            Location = location is null ? null : [new EncounterLocation { Location = location.Copy() }]
        };
    }

    public static EncounterDto ToDto(Encounter e)
    {
        // The practitioner is taken positionally from the first participant, and the appointment
        // id from the first Appointment reference.
        var practitioner = e.Participant?.FirstOrDefault()?.Individual;
        return new EncounterDto(
            e.Id ?? "",
            e.Status ?? "unknown",
            e.Subject?.IdPart,
            e.Subject?.Display,
            practitioner?.IdPart,
            practitioner?.Display,
            e.Appointment?.FirstOrDefault()?.IdPart,
            e.Period?.Start,
            e.Period?.End,
            e.Meta?.VersionId);
    }

    public static Observation BuildObservation(Encounter encounter, VitalSignDefinition vital, decimal value, string? note,
        DateTimeOffset now)
    {
        // With no encounter participant, Performer stays null. A null encounter Subject leaves the
        // observation Subject null.
        var practitioner = encounter.Participant?.FirstOrDefault()?.Individual;

        return new Observation
        {
            Status = "final",
            Category =
            [
                new CodeableConcept
                {
                    Coding =
                    [
                        new Coding
                        {
                            System = FhirSystems.ObservationCategory,
                            Code = "vital-signs",
                            Display = "Vital Signs"
                        }
                    ]
                }
            ],
            Code = new CodeableConcept
            {
                Coding = [new Coding { System = FhirSystems.Loinc, Code = vital.LoincCode, Display = vital.Display }],
                Text = vital.Display
            },
            Subject = encounter.Subject?.Copy(),
            Encounter = FhirReference.To("Encounter", encounter.Id),
            EffectiveDateTime = IsoDateTime.ToFhirInstant(now),
            Performer = practitioner is null ? null : [practitioner.Copy()],
            ValueQuantity = new Quantity
            {
                Value = value,
                Unit = vital.Unit,
                System = FhirSystems.Ucum,
                Code = vital.UcumCode
            },
            Note = string.IsNullOrWhiteSpace(note) ? null : [new Annotation { Text = note.Trim() }]
        };
    }

    public static ObservationDto ToDto(Observation o)
    {
        // Only a coding whose system is LOINC is used for the lookup. A coding from another system
        // does not count.
        var loinc = o.Code?.Coding?.FirstOrDefault(c => c.System == FhirSystems.Loinc)?.Code;
        var vital = VitalSignCatalog.FindByLoinc(loinc);
        // The code falls back from the catalog's own code to the raw LOINC code and then to
        // "unknown". The name falls back from Code.Text to the first coding display and then to
        // "Observation". Only the first note is returned.
        return new ObservationDto(
            o.Id ?? "",
            o.Status ?? "unknown",
            vital?.Code ?? loinc ?? "unknown",
            o.Code?.Text ?? o.Code?.Coding?.FirstOrDefault()?.Display ?? "Observation",
            o.ValueQuantity?.Value,
            o.ValueQuantity?.Unit,
            o.EffectiveDateTime,
            o.Note?.FirstOrDefault()?.Text);
    }
}
