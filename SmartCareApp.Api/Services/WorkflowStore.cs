using Microsoft.EntityFrameworkCore;
using SmartCareApp.Api.Data;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;

namespace SmartCareApp.Api.Services;

/// <summary>
/// PostgreSQL side of the appointment pipeline.
///
/// Medplum holds the FHIR resources; PostgreSQL holds the operational state: status history,
/// encounter links, and follow-ups. Every write here is best-effort — if the table is missing
/// or the database is unreachable the error is logged and swallowed, so a healthy Medplum write
/// never turns into a 502 just because the audit table is unavailable.
/// </summary>
public sealed class WorkflowStore(AppDbContext db, TimeProvider clock, ILogger<WorkflowStore> logger)
{
    // -------------------------------------------------------------- AppointmentWorkflow

    public Task RecordAppointmentAsync(Appointment appointment, CancellationToken ct) => SafeAsync(
        "save appointment workflow",
        async () =>
        {
            // One timestamp for both fields, so a new row always has CreatedAt equal to UpdatedAt.
            var now = clock.GetUtcNow();
            db.AppointmentWorkflows.Add(new AppointmentWorkflow
            {
                Id = Guid.NewGuid(),
                AppointmentFhirId = appointment.Id,
                PatientFhirId = FhirMapper.FindActor(appointment, "Patient")?.IdPart ?? "",
                PractitionerFhirId = FhirMapper.FindActor(appointment, "Practitioner")?.IdPart ?? "",
                Status = appointment.Status ?? "",
                CreatedAt = now,
                UpdatedAt = now
            });
            await db.SaveChangesAsync(ct);
        });

    public Task UpdateAppointmentStatusAsync(string appointmentId, string status, CancellationToken ct) =>
        SafeAsync("update appointment workflow", async () =>
        {
            var row = await db.AppointmentWorkflows.FirstOrDefaultAsync(x => x.AppointmentFhirId == appointmentId, ct);
            // If no workflow row exists, for example because the insert was swallowed, the update
            // is skipped and no row is created.
            if (row is null) return;
            row.Status = status;
            row.UpdatedAt = clock.GetUtcNow();
            await db.SaveChangesAsync(ct);
        });

    // -------------------------------------------------------------- EncounterLink

    public async Task<bool> HasEncounterForAppointmentAsync(string appointmentId, CancellationToken ct)
    {
        // Cancellation still propagates. Any other failure returns false, so the duplicate-visit
        // check depends on the FHIR search alone.
        try { return await db.EncounterLinks.AnyAsync(x => x.AppointmentFhirId == appointmentId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "PostgreSQL unavailable for the duplicate-visit check; relying on the FHIR search");
            return false;
        }
    }

    public Task RecordEncounterAsync(Encounter encounter, string appointmentId, CancellationToken ct) => SafeAsync(
        "save encounter link",
        async () =>
        {
            // StartedAt falls back to the current time when the encounter has no period start. It
            // is always stored in UTC.
            db.EncounterLinks.Add(new EncounterLink
            {
                Id = Guid.NewGuid(),
                EncounterFhirId = encounter.Id,
                AppointmentFhirId = appointmentId,
                PatientFhirId = encounter.Subject?.IdPart ?? "",
                Status = encounter.Status ?? "",
                StartedAt = (encounter.Period?.Start ?? clock.GetUtcNow()).ToUniversalTime()
            });
            await db.SaveChangesAsync(ct);
        });

    public Task UpdateEncounterStatusAsync(string encounterId, string status, DateTimeOffset? finishedAt, CancellationToken ct) =>
        SafeAsync("update encounter link", async () =>
        {
            var row = await db.EncounterLinks.FirstOrDefaultAsync(x => x.EncounterFhirId == encounterId, ct);
            if (row is null) return;
            row.Status = status;
            // A null finishedAt clears any FinishedAt recorded earlier rather than keeping it.
            row.FinishedAt = finishedAt?.ToUniversalTime();
            await db.SaveChangesAsync(ct);
        });

    // -------------------------------------------------------------- FollowUpItem

    /// Recorded once per appointment, due one day after it is created.
    public Task RecordFollowUpAsync(Appointment appointment, string reason, CancellationToken ct) => SafeAsync(
        "save follow-up item",
        async () =>
        {
            // Only one follow-up per appointment. A repeat call returns without a write, and its
            // reason is discarded.
            if (await db.FollowUpItems.AnyAsync(x => x.AppointmentFhirId == appointment.Id, ct)) return;
            var now = clock.GetUtcNow();
            // DueAt is exactly 24 hours after creation: an item created at 09:30 UTC is due at
            // 09:30 UTC the next day.
            db.FollowUpItems.Add(new FollowUpItem
            {
                Id = Guid.NewGuid(),
                AppointmentFhirId = appointment.Id,
                PatientFhirId = FhirMapper.FindActor(appointment, "Patient")?.IdPart ?? "",
                PractitionerFhirId = FhirMapper.FindActor(appointment, "Practitioner")?.IdPart ?? "",
                Reason = reason,
                DueAt = now.AddDays(1),
                Status = FollowUpStatus.Open,
                CreatedAt = now
            });
            await db.SaveChangesAsync(ct);
        });

    // -------------------------------------------------------------- internals

    private async Task SafeAsync(string operation, Func<Task> action)
    {
        // Cancellation is rethrown. Every other exception is logged and swallowed, so callers
        // never learn that a write failed.
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed save can leave the context's change tracker holding an invalid entity;
            // left in place, every later SaveChanges would throw again.
            db.ChangeTracker.Clear();
            logger.LogError(ex, "PostgreSQL: could not {Operation}. Medplum data is not affected.", operation);
        }
    }
}
