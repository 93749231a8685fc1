/*
 * Books, reads, searches and changes the status of FHIR Appointment resources for the scheduling
 * API. Each write follows the same sequence: check the inputs and current state, build or change
 * the resource, validate it, send it to the FHIR server, then record it in the workflow store and
 * write an audit row. Writes to an existing appointment hold a lock keyed by the appointment id,
 * and a booking holds locks for its practitioner and patient, so writes sharing a key run one at a
 * time within the process. Patients, practitioners and locations are looked up through
 * DirectoryService.
 */
using SmartCareApp.Api.Common;
using SmartCareApp.Api.Configuration;
using SmartCareApp.Api.Data;
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Infrastructure;
using SmartCareApp.Api.Models;
using SmartCareApp.Api.Services.Rules;
using Microsoft.Extensions.Options;

namespace SmartCareApp.Api.Services;

/// <summary>
/// Creating and searching appointments, the participants' accept/decline
/// replies and status changes. Every write is validated before it is sent to
/// the FHIR server.
/// </summary>
public sealed class AppointmentService(
    IFhirClient fhir,
    DirectoryService directory,
    FhirValidationService validation,
    WorkflowStore store,
    IAuditService audit,
    KeyedLock locks,
    TimeProvider clock,
    IOptions<SchedulingOptions> scheduling,
    ILogger<AppointmentService> logger)
{
    /// <summary>
    /// Both times must carry an offset. Patient, practitioner and location are looked up before the
    /// locks are taken, so the locks cover only the overlap checks and the write.
    /// </summary>
    public async Task<AppointmentDto> CreateAsync(AppointmentCreateRequest request, CancellationToken ct)
    {
        // Both times are parsed first, so a malformed time or one without an offset is rejected
        // before any FHIR read is made.
        var start = IsoDateTime.ParseWithOffset(request.Start, "start");
        var end = IsoDateTime.ParseWithOffset(request.End, "end");

        // Both lookups keep the default mustBeActive of true, so a missing or inactive patient or
        // practitioner stops the booking here.
        var patient = await directory.RequirePatientAsync(request.PatientId, ct);
        var practitioner = await directory.RequirePractitionerAsync(request.PractitionerId, ct);
        // A missing, empty or whitespace LocationId means no location: nothing is looked up and
        // null goes to the mapper. A given id must resolve to a location that is neither inactive
        // nor suspended.
        var location = string.IsNullOrWhiteSpace(request.LocationId)
            ? null
            : await directory.RequireLocationAsync(request.LocationId, ct);

        // Double-booking prevention is a read-then-write sequence that two
        // concurrent requests could both pass; the per-practitioner and
        // per-patient locks, always taken in that order, serialize it within
        // this process.
        using (await locks.AcquireAsync($"practitioner:{practitioner.Id}", ct))
        using (await locks.AcquireAsync($"patient:{patient.Id}", ct))
        {
            // The practitioner is checked before the patient, so when both are double-booked the
            // caller sees the practitioner message. Each check searches by a reference such as
            // Practitioner/123 on the matching FHIR search parameter.
            await EnsureNoOverlapAsync("practitioner", $"Practitioner/{practitioner.Id}", start, end,
                "The practitioner already has an appointment at this time", ct);
            await EnsureNoOverlapAsync("patient", $"Patient/{patient.Id}", start, end,
                "The patient already has an appointment at this time", ct);

            // The creation time comes from the injected clock, the same source used for the other
            // time decisions in this class.
            var appointment = FhirMapper.BuildAppointment(request, start, end, patient,
                practitioner, location, clock.GetUtcNow());
            // Validation runs before the create, so an invalid resource never reaches the server
            // and nothing is stored or audited for it.
            await validation.EnsureValidAsync(appointment, ct);
            var created = await fhir.CreateAsync(appointment, ct);

            logger.LogInformation("Created Appointment/{AppointmentId} for Practitioner/{PractitionerId}",
                created.Id, practitioner.Id);
            // These run only after the FHIR create has succeeded, and still inside the locks. The
            // non-null Id assumes the server assigned one on create.
            await store.RecordAppointmentAsync(created, ct);
            await audit.WriteAsync("appointment.create", "Appointment", created.Id!, "success", ct);
            // The DTO is built from the resource the server returned, so server-assigned values
            // such as the id appear in the response.
            return FhirMapper.ToDto(created);
        }
    }

    public async Task<AppointmentDto> GetAsync(string id, CancellationToken ct) =>
        FhirMapper.ToDto(await RequireAppointmentAsync(id, ct));

    /// <summary>
    /// Checks the id format first and only then reads; a null read result becomes
    /// NotFoundException. GetAsync, RespondAsync and UpdateStatusAsync all load appointments
    /// through this method.
    /// </summary>
    public async Task<Appointment> RequireAppointmentAsync(string id, CancellationToken ct)
    {
        FhirId.Ensure(id, "appointmentId");
        return await fhir.ReadAsync<Appointment>(id, ct)
            ?? throw NotFoundException.For("Appointment", id);
    }

    /// <summary>
    /// Appointments by date range (default -7d..+30d) with server-side
    /// filters.
    /// </summary>
    public async Task<IReadOnlyList<AppointmentDto>> SearchAsync(string? from, string? to, string? status,
        string? practitionerId, string? patientId, CancellationToken ct)
    {
        // With no from or to, the range runs from 7 days before now to 30 days after, a 37-day
        // span; 93 is passed as the maximum number of days.
        var now = clock.GetUtcNow();
        var (start, end) = IsoDateTime.ResolveRange(from, to, now.AddDays(-7), now.AddDays(30), maxDays: 93);

        var appointments = await SearchFhirAsync(start, end, status, practitionerId, patientId, ct);
        return appointments.Select(a => FhirMapper.ToDto(a)).ToList();
    }

    /// <summary>
    /// Builds the query from the range and optional filters, joined with &amp;. For example, with
    /// only practitioner id 42 it is
    /// date=ge…&amp;date=lt…&amp;_count=500&amp;practitioner=Practitioner/42. The value 500 is the
    /// _count asked of the server.
    /// </summary>
    public async Task<IReadOnlyList<Appointment>> SearchFhirAsync(DateTimeOffset from, DateTimeOffset to,
        string? status, string? practitionerId, string? patientId, CancellationToken ct)
    {
        var query = new List<string>
        {
            $"date=ge{IsoDateTime.ToFhirInstant(from)}",
            $"date=lt{IsoDateTime.ToFhirInstant(to)}", // end-exclusive
            "_count=500",
        };

        if (!string.IsNullOrWhiteSpace(status))
        {
            // The status is checked against AppointmentStatus.All before it is put into the query
            // unescaped, so an unknown value is a validation error rather than an empty result.
            if (!AppointmentStatus.All.Contains(status))
            {
                throw RequestValidationException.For("status", $"'{status}' is not a valid appointment status.");
            }
            query.Add($"status={status}");
        }
        if (!string.IsNullOrWhiteSpace(practitionerId))
        {
            // Ids are format-checked by FhirId.Ensure before being put into the query.
            FhirId.Ensure(practitionerId, "practitionerId");
            query.Add($"practitioner=Practitioner/{practitionerId}");
        }
        if (!string.IsNullOrWhiteSpace(patientId))
        {
            FhirId.Ensure(patientId, "patientId");
            query.Add($"patient=Patient/{patientId}");
        }

        var results = await fhir.SearchAsync<Appointment>(string.Join('&', query), ct);
        // Sorting by Start happens here, after the server responds, so callers get start-time
        // order whatever order the server used.
        return results.OrderBy(a => a.Start).ToList();
    }

    /// <summary>
    /// A participant accepts or declines: an AppointmentResponse is recorded
    /// per reply, and the Appointment's status is derived from the
    /// participants.
    /// </summary>
    public async Task<AppointmentReplyResult> RespondAsync(string appointmentId,
        AppointmentReplyRequest request, CancellationToken ct)
    {
        // This is the same key UpdateStatusAsync takes, so a reply and a status change for one
        // appointment cannot interleave between the read and the update.
        using (await locks.AcquireAsync($"appointment:{appointmentId}", ct))
        {
            var appointment = await RequireAppointmentAsync(appointmentId, ct);
            // Only proposed, pending and booked appointments accept replies. Any other status,
            // including a null one, is a conflict.
            if (appointment.Status is not ("proposed" or "pending" or "booked"))
            {
                throw new ConflictException($"Cannot reply to an appointment with status '{appointment.Status}'.");
            }

            var actorReference = $"{request.ActorType}/{request.ActorId}";
            // The actor is matched by exact reference string: ActorType Practitioner and ActorId 7
            // give Practitioner/7. An appointment with no participant list, or with no matching
            // actor, is a business-rule error.
            var participant = appointment.Participant?.FirstOrDefault(p => p.Actor?.Reference == actorReference)
                ?? throw new BusinessRuleException($"{actorReference} is not a participant of this appointment.");

            // 1. Record the reply as an AppointmentResponse.
            var reply = FhirMapper.BuildAppointmentResponse(appointment, participant, request.Status, request.Comment);
            await validation.EnsureValidAsync(reply, ct);
            // The response is created before the appointment is changed, so it exists on the
            // server even if the appointment validation or update below throws.
            var createdReply = await fhir.CreateAsync(reply, ct);

            // 2. Update the participant status and re-derive the appointment status.
            participant.Status = request.Status;
            // The participant object belongs to the loaded appointment. Its status must be set
            // first so that the derivation sees the new reply.
            var newStatus = SchedulingRules.DeriveStatusFromParticipants(appointment);
            if (newStatus != appointment.Status)
            {
                // The transition is checked only when the derived status differs. A reply that
                // leaves the status unchanged still updates the appointment so the participant's
                // new status is saved.
                StatusRules.EnsureAppointmentTransition(appointment.Status, newStatus);
                appointment.Status = newStatus;
                if (newStatus == "cancelled")
                {
                    // For example, an ActorType of Patient gives the text Declined by patient.
                    appointment.CancelationReason = new CodeableConcept { Text = $"Declined by {request.ActorType.ToLowerInvariant()}" };
                }
            }

            await validation.EnsureValidAsync(appointment, ct);
            var updated = await fhir.UpdateAsync(appointment, ct);

            logger.LogInformation("AppointmentResponse/{ResponseId}: {Actor} {Status}; Appointment/{AppointmentId} is now {AppointmentStatus}",
                createdReply.Id, request.ActorType, request.Status, appointmentId, updated.Status);
            // If the server returns no status, an empty string is stored.
            await store.UpdateAppointmentStatusAsync(appointmentId, updated.Status ?? "", ct);
            await audit.WriteAsync($"appointment.reply.{request.Status}", "AppointmentResponse", createdReply.Id!, "success", ct);

            return new AppointmentReplyResult(createdReply.Id ?? "", request.Status, FhirMapper.ToDto(updated));
        }
    }

    /// <summary>
    /// Changes the appointment status, for example to cancelled or no-show.
    /// </summary>
    public async Task<AppointmentDto> UpdateStatusAsync(string appointmentId,
        AppointmentStatusUpdateRequest request, CancellationToken ct)
    {
        using (await locks.AcquireAsync($"appointment:{appointmentId}", ct))
        {
            var appointment = await RequireAppointmentAsync(appointmentId, ct);
            // graceMinutes is read once and used both in the check and in the error message.
            var graceMinutes = scheduling.Value.NoShowGraceMinutes;

            // The no-show check runs before the general transition rule, so a rejected no-show
            // gets this message rather than the transition error.
            if (request.Status == "noshow"
                && !SchedulingRules.IsNoShowCandidate(appointment, clock.GetUtcNow(), graceMinutes))
            {
                throw new BusinessRuleException($"Only booked appointments can be marked no-show, and only {graceMinutes} minutes after the start time.");
            }

            StatusRules.EnsureAppointmentTransition(appointment.Status, request.Status);
            appointment.Status = request.Status;
            // Cancelled and noshow both carry a reason. A blank reason gets a default: Patient did
            // not attend for noshow, Cancelled for cancelled. Otherwise the text is trimmed, so '
            // ill ' is stored as 'ill'.
            if (request.Status is "cancelled" or "noshow")
            {
                appointment.CancelationReason = new CodeableConcept
                {
                    Text = string.IsNullOrWhiteSpace(request.Reason)
                        ? (request.Status == "noshow" ? "Patient did not attend" : "Cancelled")
                        : request.Reason.Trim(),
                };
            }

            await validation.EnsureValidAsync(appointment, ct);
            var updated = await fhir.UpdateAsync(appointment, ct);

            logger.LogInformation("Appointment/{AppointmentId} status changed to {Status}", appointmentId, updated.Status);
            await store.UpdateAppointmentStatusAsync(appointmentId, updated.Status ?? "", ct);
            // The audit action includes the requested status, for example
            // appointment.status.cancelled.
            await audit.WriteAsync($"appointment.status.{request.Status}", "Appointment", appointmentId, "success", ct);
            return FhirMapper.ToDto(updated);
        }
    }

    /// <summary>Status change for an already loaded appointment.</summary>
    internal async Task<Appointment> ChangeStatusForVisitAsync(Appointment appointment, string newStatus, CancellationToken ct)
    {
        // Takes no lock and reads nothing itself: the caller passes an appointment it has already
        // loaded, which must have a non-null Id. Unlike UpdateStatusAsync, this passes newStatus
        // to the store rather than the status the server returned, and it writes no log line.
        StatusRules.EnsureAppointmentTransition(appointment.Status, newStatus);
        appointment.Status = newStatus;
        await validation.EnsureValidAsync(appointment, ct);
        var updated = await fhir.UpdateAsync(appointment, ct);
        await store.UpdateAppointmentStatusAsync(appointment.Id!, newStatus, ct);
        await audit.WriteAsync($"appointment.status.{newStatus}", "Appointment", appointment.Id!, "success", ct);
        return updated;
    }

    /// <summary>
    /// Rejects when any other appointment for the same person overlaps
    /// [start, end). Searches a window extended by the longest allowed duration
    /// so appointments that start well before but run into the window are
    /// caught; the precise overlap check below is authoritative.
    /// </summary>
    private async Task EnsureNoOverlapAsync(string searchParameter, string reference,
        DateTimeOffset start, DateTimeOffset end, string message, CancellationToken ct)
    {
        // If MaxDurationMinutes were 120, a request for 10:00–10:30 would search from 08:00 up to,
        // but not including, 10:30. That catches an existing 09:00–10:15 appointment that starts
        // before the new one.
        var windowStart = start.AddMinutes(-scheduling.Value.MaxDurationMinutes);
        var query = $"{searchParameter}={reference}" +
                    $"&date=ge{IsoDateTime.ToFhirInstant(windowStart)}" +
                    $"&date=lt{IsoDateTime.ToFhirInstant(end)}" +
                    "&_count=100";
        var existing = await fhir.SearchAsync<Appointment>(query, ct);

        // Only appointments whose status BlocksTimeSlot and that have both Start and End are
        // considered, and the first overlap found is reported. The appointment being created is
        // not on the server yet, so it cannot clash with itself.
        var clash = existing.FirstOrDefault(a =>
            SchedulingRules.BlocksTimeSlot(a.Status)
            && a.Start is { } existingStart && a.End is { } existingEnd
            && SchedulingRules.Overlaps(start, end, existingStart, existingEnd));

        if (clash is not null)
        {
            logger.LogInformation("Scheduling conflict: {Reference} overlaps Appointment/{AppointmentId}", reference, clash.Id);
            throw new ConflictException($"{message} (overlaps appointment {clash.Id}).");
        }
    }
}
