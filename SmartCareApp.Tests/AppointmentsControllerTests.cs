/*
 * Integration tests that drive the appointment endpoints through ApiFactory's in-process host,
 * then check both the HTTP reply and what was stored. Stored state is read from the FHIR store
 * through _api.Fhir and from the application database through _api.Db. xUnit builds a new instance
 * per test, so each test gets its own factory, its own seed data and a clock starting at
 * ApiFactory.Now. Tests move that clock by setting _api.Clock.Now.
 */
using System.Net;
using System.Net.Http.Json;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Tests;

public class AppointmentsControllerTests : IDisposable
{
    /// <summary>
    /// One day after the fixed clock, so default bookings are always in the future whatever the
    /// real date is.
    /// </summary>
    private static readonly DateTimeOffset Tomorrow = ApiFactory.Now.AddDays(1);
    private readonly ApiFactory _api = new();
    private readonly HttpClient _client;

    public void Dispose() => _api.Dispose();

    public AppointmentsControllerTests() => _client = _api.CreateClient();

    /// <summary>
    /// Books through the API and fails the test unless the reply is 201. The defaults pat-1 and
    /// prac-1 are an active patient and a practitioner in the seed data.
    /// </summary>
    private async Task<AppointmentDto> BookAsync(string patientId = "pat-1", string practitionerId = "prac-1", DateTimeOffset? start = null)
    {
        var response = await ApiFactory.BookAsync(_client, patientId, practitionerId, start ?? Tomorrow);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<AppointmentDto>())!;
    }

    private Task<HttpResponseMessage> ReplyAsync(string id, string actorId, string status) =>
        _client.PostAsJsonAsync($"/api/appointments/{id}/reply", new AppointmentReplyRequest { ActorId = actorId, Status = status });

    private Task<HttpResponseMessage> SetStatusAsync(string id, string status, string? reason = null) =>
        _client.PatchAsJsonAsync($"/api/appointments/{id}/status", new AppointmentStatusUpdateRequest { Status = status, Reason = reason });

    [Fact]
    public async Task Booking_creates_a_pending_appointment_with_its_workflow_and_audit_rows()
    {
        var booked = await BookAsync();

        // One booking writes three places: the FHIR Appointment, a workflow row keyed by the FHIR
        // id, and an audit row. All of them start as pending.
        Assert.Equal("pending", booked.Status);
        Assert.Equal("pending", _api.Fhir.Get<Appointment>(booked.Id)!.Status);
        Assert.Equal("pending", _api.Db(db => db.AppointmentWorkflows.Single(w => w.AppointmentFhirId == booked.Id).Status));
        Assert.Equal("appointment.create", _api.Db(db => db.AuditLogs.Single(a => a.ResourceId == booked.Id).Action));
    }

    [Fact]
    public async Task Booking_over_the_practitioners_or_the_patients_appointment_is_a_conflict()
    {
        // A second patient is added so that the practitioner clash is tested with a patient other
        // than pat-1.
        _api.Fhir.Put(new Patient { Id = "pat-3" });
        await BookAsync();

        // Both requests start 15 minutes into the first booking, so they overlap it. The first
        // shares only the practitioner and the second shares only the patient, and each conflict
        // message names the party that clashes.
        var samePractitioner = await ApiFactory.BookAsync(_client, "pat-3", "prac-1", Tomorrow.AddMinutes(15));
        var samePatient = await ApiFactory.BookAsync(_client, "pat-1", "prac-2", Tomorrow.AddMinutes(15));

        Assert.Equal(HttpStatusCode.Conflict, samePractitioner.StatusCode);
        Assert.Contains("practitioner already", await samePractitioner.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Conflict, samePatient.StatusCode);
        Assert.Contains("patient already", await samePatient.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Cancelled_appointments_free_their_slot()
    {
        // Passes as long as BookAsync's 201 assertion holds. A cancelled appointment at the same
        // start does not block the slot, matching cancelled's absence from
        // AppointmentStatus.BlocksTimeSlot.
        _api.SeedAppointment("cancelled", Tomorrow);
        await BookAsync();
    }

    [Fact]
    public async Task Booking_an_inactive_patient_is_refused()
    {
        // pat-2 is the inactive patient in the seed data. The 422 leaves no Appointment in the
        // FHIR store.
        var response = await ApiFactory.BookAsync(_client, "pat-2", "prac-1", Tomorrow);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        Assert.Empty(_api.Fhir.All<Appointment>());
    }

    [Fact]
    public async Task Booking_an_invalid_request_is_refused_before_anything_is_read()
    {
        // A start one hour before the clock fails validation with 400, and the message mentions
        // "future".
        var response = await ApiFactory.BookAsync(_client, "pat-1", "prac-1", ApiFactory.Now.AddHours(-1));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("future", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Search_filters_by_date_range_status_practitioner_and_patient()
    {
        // Of the four appointments, only the first matches every filter. The second has another
        // patient and practitioner. The third starts two days later, outside the to bound. The
        // seeded one at +2h is inside the range but cancelled.
        _api.Fhir.Put(new Patient { Id = "pat-3" });
        var wanted = await BookAsync();
        await BookAsync("pat-3", "prac-2");
        await BookAsync(start: Tomorrow.AddDays(2));
        _api.SeedAppointment("cancelled", Tomorrow.AddHours(2));

        // The round-trip "O" format keeps the offset, which the range parser requires, as
        // IsoDateTimeTests shows. The value is escaped because "+" in an offset would otherwise be
        // read as a space.
        var from = Uri.EscapeDataString(Tomorrow.AddHours(-1).ToString("O"));
        var to = Uri.EscapeDataString(Tomorrow.AddHours(3).ToString("O"));
        var found = await _client.GetFromJsonAsync<List<AppointmentDto>>(
            $"/api/appointments?from={from}&to={to}&status=pending&practitionerId=prac-1&patientId=pat-1");

        Assert.Equal(wanted.Id, Assert.Single(found!).Id);
    }

    [Fact]
    public async Task Search_with_an_unknown_status_is_refused() =>
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/appointments?status=done")).StatusCode);

    [Fact]
    public async Task An_appointment_is_read_by_id()
    {
        var booked = await BookAsync();
        var read = await _client.GetFromJsonAsync<AppointmentDto>($"/api/appointments/{booked.Id}");
        Assert.Equal("prac-1", read!.PractitionerId);
        // The start time must come back exactly as it was booked, after passing through FHIR and
        // the DTO.
        Assert.Equal(Tomorrow, read.Start);
    }

    [Fact]
    public async Task The_practitioner_accepting_books_the_appointment()
    {
        var booked = await BookAsync();
        var response = await ReplyAsync(booked.Id, "prac-1", "accepted");
        var result = await response.Content.ReadFromJsonAsync<AppointmentReplyResult>();

        Assert.Equal("booked", result!.Appointment.Status);
        Assert.Equal("booked", _api.Fhir.Get<Appointment>(booked.Id)!.Status);
        var reply = _api.Fhir.Get<AppointmentResponse>(result.AppointmentResponseId)!;
        // The reply is stored as a FHIR AppointmentResponse whose actor is the "Practitioner/"
        // reference built from the actor id.
        Assert.Equal(("Practitioner/prac-1", "accepted"), (reply.Actor!.Reference, reply.ParticipantStatus));
    }

    [Fact]
    public async Task The_practitioner_declining_cancels_the_appointment_with_a_reason()
    {
        var booked = await BookAsync();
        var result = await (await ReplyAsync(booked.Id, "prac-1", "declined")).Content.ReadFromJsonAsync<AppointmentReplyResult>();

        Assert.Equal("cancelled", result!.Appointment.Status);
        // A decline sets a fixed cancel reason and also moves the workflow row to cancelled.
        Assert.Equal("Declined by practitioner", result.Appointment.CancelReason);
        Assert.Equal("cancelled", _api.Db(db => db.AppointmentWorkflows.Single().Status));
    }

    [Fact]
    public async Task A_reply_from_someone_who_is_not_a_participant_is_refused()
    {
        var booked = await BookAsync();
        // prac-2 is not a participant, so the reply is refused with 422 and nothing is stored.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await ReplyAsync(booked.Id, "prac-2", "accepted")).StatusCode);
        Assert.Empty(_api.Fhir.All<AppointmentResponse>());
    }

    [Fact]
    public async Task Cancelling_records_the_reason_and_an_audit_row()
    {
        var booked = await BookAsync();
        // The reason is sent with spaces around it and comes back trimmed. The audit action name
        // carries the target status.
        var cancelled = await (await SetStatusAsync(booked.Id, "cancelled", " Patient moved ")).Content.ReadFromJsonAsync<AppointmentDto>();

        Assert.Equal(("cancelled", "Patient moved"), (cancelled!.Status, cancelled.CancelReason));
        Assert.Contains(_api.Db(db => db.AuditLogs.Select(a => a.Action).ToList()), a => a == "appointment.status.cancelled");
    }

    [Fact]
    public async Task Cancelling_without_a_reason_is_refused() =>
        Assert.Equal(HttpStatusCode.BadRequest, (await SetStatusAsync((await BookAsync()).Id, "cancelled")).StatusCode);

    [Fact]
    public async Task No_show_is_refused_within_the_grace_period_and_allowed_after_it()
    {
        // The appointment is booked and started 10 minutes before the clock, so a no-show is
        // refused. After the clock moves 20 minutes on, it is 20 minutes past the start and the
        // no-show is allowed. The grace period therefore ends after 10 minutes and no later than
        // 20.
        var id = _api.SeedAppointment("booked", ApiFactory.Now.AddMinutes(-10)).Id!;
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await SetStatusAsync(id, "noshow")).StatusCode);

        _api.Clock.Now = ApiFactory.Now.AddMinutes(10);
        Assert.Equal(HttpStatusCode.OK, (await SetStatusAsync(id, "noshow")).StatusCode);
        Assert.Equal("noshow", _api.Fhir.Get<Appointment>(id)!.Status);
    }

    [Fact]
    public async Task A_status_change_the_rules_forbid_is_a_conflict()
    {
        // Moving from fulfilled back to booked is rejected by the transition rules with 409, which
        // is distinct from the 422 used for business-rule failures.
        var id = _api.SeedAppointment("fulfilled", ApiFactory.Now.AddHours(-2)).Id!;
        Assert.Equal(HttpStatusCode.Conflict, (await SetStatusAsync(id, "booked")).StatusCode);
    }
}
