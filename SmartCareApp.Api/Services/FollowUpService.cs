/*
 * Builds staff follow-up views from appointments fetched through the appointment service's FHIR
 * search: a follow-up list, a no-show run that acts on that list, and a summary of status counts.
 * GetFollowUpListAsync gives each appointment in a date range at most one reason and flags only
 * overdue candidates as markable. MarkNoShowsAsync reuses that list, sets each flagged appointment
 * to no-show through the appointment service and records a follow-up note in the workflow store.
 * GetSummaryAsync queries its own default range and counts statuses.
 */
using SmartCareApp.Api.Common;
using SmartCareApp.Api.Configuration;
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Models;
using SmartCareApp.Api.Services.Rules;
using Microsoft.Extensions.Options;

namespace SmartCareApp.Api.Services;

/// <summary>
/// Task-queue views for staff: appointments that need follow-up, the no-show run and a simple
/// appointment summary report. Built on top of the appointment service.
/// </summary>
public sealed class FollowUpService
{
    private readonly AppointmentService _appointments;
    private readonly WorkflowStore _store;
    private readonly TimeProvider _clock;
    private readonly IOptions<SchedulingOptions> _scheduling;
    private readonly ILogger<FollowUpService> _logger;

    public FollowUpService(
        AppointmentService appointments,
        WorkflowStore store,
        TimeProvider clock,
        IOptions<SchedulingOptions> scheduling,
        ILogger<FollowUpService> logger)
    {
        _appointments = appointments;
        _store = store;
        _clock = clock;
        _scheduling = scheduling;
        _logger = logger;
    }

    /// <summary>Appointments in a range that staff should follow up: overdue/no-show or never-confirmed pending.</summary>
    public async Task<IReadOnlyList<FollowUpItemDto>> GetFollowUpListAsync(
        string? from, string? to, string? practitionerId, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // Without from or to, the window runs from seven days before now to one day after, and
        // ResolveRange is given a 93-day maximum span.
        var (start, end) = IsoDateTime.ResolveRange(from, to, now.AddDays(-7), now.AddDays(1), maxDays: 93);
        var grace = _scheduling.Value.NoShowGraceMinutes;

        var fhirAppointments = await _appointments.SearchFhirAsync(start, end, null, practitionerId, null, ct);
        var items = new List<FollowUpItemDto>();
        foreach (var appointment in fhirAppointments)
        {
            string? reason = null;
            var canMark = false;
            // The checks run in order and the first match wins, so an appointment gets at most one
            // reason; only the overdue case sets canMark, and MarkNoShowsAsync acts on nothing
            // else.
            if (SchedulingRules.IsNoShowCandidate(appointment, now, grace))
            {
                reason = $"Overdue: patient not arrived {grace}+ min after start";
                canMark = true;
            }
            else if (appointment.Status == AppointmentStatus.NoShow)
            {
                reason = "No-show: contact patient to rebook";
            }
            else if (appointment.Status == AppointmentStatus.Pending && appointment.Start < now)
            {
                // A pending appointment counts only once its start is before now; pending ones
                // later in the range are left out.
                reason = "Start time passed but practitioner never confirmed";
            }

            // Appointments matching none of the three cases do not appear in the list.
            if (reason is null)
            {
                continue;
            }

            var dto = FhirMapper.ToDto(appointment);
            items.Add(new FollowUpItemDto(dto.Id, dto.Status, dto.PatientName, dto.PractitionerName, dto.Start, reason, canMark));
        }

        return items;
    }

    /// <summary>Marks every overdue candidate in the range as <c>noshow</c>, recording a follow-up note each.</summary>
    public async Task<NoShowRunResult> MarkNoShowsAsync(
        string? from, string? to, string? practitionerId, CancellationToken ct)
    {
        // Candidates come from the follow-up list, so the same default range, grace minutes and
        // practitioner filter apply.
        var candidates = (await GetFollowUpListAsync(from, to, practitionerId, ct))
            .Where(i => i.CanMarkNoShow)
            .ToList();

        var marked = new List<string>();
        var skipped = new List<string>();

        foreach (var item in candidates)
        {
            try
            {
                // Each appointment is handled on its own: an AppException from the status change,
                // the reload or the note moves it to skipped and the run goes on, while other
                // exception types end the run. The note is written only after the status change
                // succeeds.
                await _appointments.UpdateStatusAsync(
                    item.AppointmentId,
                    new AppointmentStatusUpdateRequest { Status = AppointmentStatus.NoShow, Reason = "Patient did not attend" },
                    ct);

                // The appointment is read again after the update, so the note is recorded against
                // it with its new status.
                var appointment = await _appointments.RequireAppointmentAsync(item.AppointmentId, ct);
                await _store.RecordFollowUpAsync(appointment, "Call patient to rebook missed appointment", ct);
                marked.Add(item.AppointmentId);
            }
            catch (AppException ex)
            {
                skipped.Add($"{item.AppointmentId}: {ex.Message}");
            }
        }

        _logger.LogInformation("No-show run: {Checked} candidate(s), {Marked} marked, {Skipped} skipped",
            candidates.Count, marked.Count, skipped.Count);

        // The first count is all candidates, which equals marked plus skipped.
        return new NoShowRunResult(candidates.Count, marked.Count, marked, skipped);
    }

    /// <summary>Counts appointments by status within a date range for the admin report.</summary>
    public async Task<AppointmentSummaryReport> GetSummaryAsync(
        string? from, string? to, string? practitionerId, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // The summary's default window is thirty days either side of now.
        var (start, end) = IsoDateTime.ResolveRange(from, to, now.AddDays(-30), now.AddDays(30), maxDays: 93);

        // Entered-in-error appointments are dropped before counting, so they are left out of the
        // total as well.
        var list = (await _appointments.SearchFhirAsync(start, end, null, practitionerId, null, ct))
            .Where(a => a.Status != AppointmentStatus.EnteredInError)
            .ToList();

        int Count(Func<string, bool> match) => list.Count(a => match(a.Status));

        // The booked figure counts only appointments starting at or after now, so past booked ones
        // add to the total but to no column; pending and proposed share one count, as do arrived
        // and checked-in.
        return new AppointmentSummaryReport(
            start,
            end,
            list.Count,
            Count(s => s == AppointmentStatus.Fulfilled),
            Count(s => s == AppointmentStatus.Cancelled),
            Count(s => s == AppointmentStatus.NoShow),
            list.Count(a => a.Status == AppointmentStatus.Booked && a.Start >= now),
            Count(s => s == AppointmentStatus.Pending || s == AppointmentStatus.Proposed),
            Count(s => s is AppointmentStatus.Arrived or AppointmentStatus.CheckedIn));
    }
}
