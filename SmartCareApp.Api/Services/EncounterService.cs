using SmartCareApp.Api.Common;
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Models;
using SmartCareApp.Api.Services.Rules;

namespace SmartCareApp.Api.Services;

/// <summary>
/// Manages visits (FHIR <see cref="Encounter"/>) linked to appointments: starting a visit checks the
/// patient in and moves the encounter through its status lifecycle.
/// </summary>
public sealed class EncounterService
{
    private readonly IFhirClient _fhir;
    private readonly AppointmentService _appointments;
    private readonly FhirValidationService _validation;
    private readonly WorkflowStore _store;
    private readonly IAuditService _audit;
    private readonly KeyedLock _locks;
    private readonly TimeProvider _clock;
    private readonly ILogger<EncounterService> _logger;

    public EncounterService(
        IFhirClient fhir,
        AppointmentService appointments,
        FhirValidationService validation,
        WorkflowStore store,
        IAuditService audit,
        KeyedLock locks,
        TimeProvider clock,
        ILogger<EncounterService> logger)
    {
        _fhir = fhir;
        _appointments = appointments;
        _validation = validation;
        _store = store;
        _audit = audit;
        _locks = locks;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Starts a visit: creates an in-progress encounter for the appointment and marks the appointment
    /// arrived. Refuses when a visit has already been started for the appointment.
    /// </summary>
    public async Task<EncounterDto> StartVisitAsync(string appointmentId, CancellationToken ct)
    {
        // Per-appointment lock, held until the method returns, so two concurrent starts cannot
        // both pass the duplicate check below and create two encounters. The same key is taken by
        // CompleteAppointmentAsync.
        using var _ = await _locks.AcquireAsync($"appointment:{appointmentId}", ct);

        var appointment = await _appointments.RequireAppointmentAsync(appointmentId, ct);
        // "checked-in" is accepted alongside "booked", so a visit can still start for an
        // appointment that was already checked in.
        if (appointment.Status is not ("booked" or "checked-in"))
        {
            throw new ConflictException($"A visit can only start for a booked appointment (current status: '{appointment.Status}').");
        }

        var patient = FhirMapper.FindActor(appointment, FhirResourceTypes.Patient)
            ?? throw new BusinessRuleException("The appointment has no patient participant.");
        var practitioner = FhirMapper.FindActor(appointment, FhirResourceTypes.Practitioner)
            ?? throw new BusinessRuleException("The appointment has no practitioner participant.");

        // A visit counts if either the local store or the FHIR search finds one. The search runs
        // only when the store finds nothing.
        var hasVisit = await _store.HasEncounterForAppointmentAsync(appointmentId, ct)
            || await FindActiveEncounterAsync(appointmentId, ct) is not null;
        if (hasVisit)
        {
            throw new ConflictException("A visit has already been started for this appointment.");
        }

        var encounter = FhirMapper.BuildEncounter(appointment, patient, practitioner, _clock.GetUtcNow());
        // Checked before validation or any write, so a mismatch leaves nothing behind in FHIR, the
        // store or the audit log.
        if (encounter.Subject?.Reference != patient.Reference)
        {
            throw new BusinessRuleException("Encounter patient must match the appointment patient.");
        }

        await _validation.EnsureValidAsync(encounter, ct);
        var created = await _fhir.CreateAsync(encounter, ct);
        _logger.LogInformation("Started Encounter/{EncounterId} for Appointment/{AppointmentId}", created.Id, appointmentId);
        await _store.RecordEncounterAsync(created, appointmentId, ct);
        await _audit.WriteAsync("encounter.start", nameof(Encounter), created.Id, "success", ct);

        // The encounter is already created and recorded at this point. A failure to mark the
        // appointment arrived is logged and the created visit is still returned. Only AppException
        // is caught; any other exception propagates with the encounter already in place.
        try
        {
            await _appointments.ChangeStatusForVisitAsync(appointment, "arrived", ct);
        }
        catch (AppException ex)
        {
            _logger.LogWarning("Encounter/{EncounterId} created but Appointment/{AppointmentId} could not be set to arrived: {Reason}",
                created.Id, appointmentId, ex.Message);
        }

        return FhirMapper.ToDto(created);
    }

    public async Task<EncounterDto> GetAsync(string encounterId, CancellationToken ct) =>
        FhirMapper.ToDto(await RequireEncounterAsync(encounterId, ct));

    /// <summary>Returns the visit linked to an appointment.</summary>
    public async Task<EncounterDto> GetForAppointmentAsync(string appointmentId, CancellationToken ct)
    {
        FhirId.Ensure(appointmentId, nameof(appointmentId));
        var encounter = await FindActiveEncounterAsync(appointmentId, ct)
            ?? throw new NotFoundException($"No visit has been started for Appointment/{appointmentId}.");
        return FhirMapper.ToDto(encounter);
    }

    /// <summary>Loads an encounter, throwing when it does not exist.</summary>
    public async Task<Encounter> RequireEncounterAsync(string encounterId, CancellationToken ct)
    {
        FhirId.Ensure(encounterId, nameof(encounterId));
        return await _fhir.ReadAsync<Encounter>(encounterId, ct)
            ?? throw NotFoundException.For(nameof(Encounter), encounterId);
    }

    /// <summary>
    /// Moves an encounter through its lifecycle. Finishing stamps the period end and marks the appointment
    /// fulfilled when the patient is still linked.
    /// </summary>
    public async Task<EncounterDto> UpdateStatusAsync(string encounterId, EncounterStatusUpdateRequest request, CancellationToken ct)
    {
        // Locked on the encounter key. When finishing, CompleteAppointmentAsync then takes the
        // appointment lock while this one is still held, so the order is always encounter first,
        // then appointment.
        using var _ = await _locks.AcquireAsync($"encounter:{encounterId}", ct);

        var encounter = await RequireEncounterAsync(encounterId, ct);
        StatusRules.EnsureEncounterTransition(encounter.Status, request.Status);

        // One timestamp is used for both the FHIR period end and the store, so the two agree.
        var now = _clock.GetUtcNow();
        encounter.Status = request.Status;
        if (request.Status is "finished" or "cancelled")
        {
            (encounter.Period ??= new Period()).End = now;
        }

        await _validation.EnsureValidAsync(encounter, ct);
        var updated = await _fhir.UpdateAsync(encounter, ct);
        _logger.LogInformation("Encounter/{EncounterId} status changed to {Status}", encounterId, updated.Status);
        await _store.UpdateEncounterStatusAsync(encounterId, request.Status, request.Status is "finished" or "cancelled" ? now : null, ct);
        await _audit.WriteAsync($"encounter.status.{request.Status}", nameof(Encounter), encounterId, "success", ct);

        // Only "finished" completes the appointment. A cancelled visit leaves the appointment as
        // it was.
        if (request.Status == "finished")
        {
            await CompleteAppointmentAsync(updated, ct);
        }

        return FhirMapper.ToDto(updated);
    }

    /// <summary>
    /// Marks the visit's appointment <c>fulfilled</c> — never if the patient has since changed.
    /// Best effort: a failure here is logged, never surfaced, since the visit itself has finished.
    /// </summary>
    private async Task CompleteAppointmentAsync(Encounter encounter, CancellationToken ct)
    {
        // Only the first appointment reference is used. With none, there is nothing to complete.
        var appointmentId = encounter.Appointment?.FirstOrDefault()?.IdPart;
        if (appointmentId is null)
        {
            return;
        }

        using var _ = await _locks.AcquireAsync($"appointment:{appointmentId}", ct);
        try
        {
            var appointment = await _appointments.RequireAppointmentAsync(appointmentId, ct);
            // Only an arrived appointment becomes fulfilled. It could still be booked if setting
            // arrived failed when the visit started, and a repeat call finds it already fulfilled
            // and does nothing.
            if (appointment.Status != "arrived")
            {
                return;
            }

            if (FhirMapper.FindActor(appointment, FhirResourceTypes.Patient)?.Reference != encounter.Subject?.Reference)
            {
                _logger.LogWarning("Encounter/{EncounterId} patient does not match Appointment/{AppointmentId}; appointment left unchanged",
                    encounter.Id, appointmentId);
                return;
            }

            await _appointments.ChangeStatusForVisitAsync(appointment, "fulfilled", ct);
        }
        catch (AppException ex)
        {
            _logger.LogWarning("Could not mark Appointment/{AppointmentId} fulfilled: {Reason}", appointmentId, ex.Message);
        }
    }

    /// <summary>
    /// Returns the first visit for an appointment that was not cancelled or entered in error. The
    /// appointment carries no pointer back to its encounter, so one is found by searching on its FHIR
    /// <c>appointment</c> reference.
    /// </summary>
    private async Task<Encounter?> FindActiveEncounterAsync(string appointmentId, CancellationToken ct)
    {
        // At most 10 encounters come back. The first that is neither cancelled nor entered in
        // error is returned.
        var encounters = await _fhir.SearchAsync<Encounter>($"appointment=Appointment/{appointmentId}&_count=10", ct);
        return encounters.FirstOrDefault(e => e.Status is not ("cancelled" or "entered-in-error"));
    }
}
