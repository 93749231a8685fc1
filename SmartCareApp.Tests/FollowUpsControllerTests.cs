/*
 * Tests the follow-up list, the no-show run and the status summary. All three use appointments
 * seeded at fixed offsets from ApiFactory.Now.
 */
using System.Net.Http.Json;
using SmartCareApp.Api.Data;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Tests;

public class FollowUpsControllerTests : IDisposable
{
    private readonly ApiFactory _api = new();
    private readonly HttpClient _client;

    public void Dispose() => _api.Dispose();

    public FollowUpsControllerTests() => _client = _api.CreateClient();

    [Fact]
    public async Task The_list_holds_overdue_no_show_and_never_confirmed_appointments()
    {
        // The seeds are a booked appointment one hour late, a no-show from two days ago and a
        // pending one three hours old. There is also a booked one only five minutes late, which is
        // still inside the grace period, and a fulfilled one; those last two are not listed.
        var overdue = _api.SeedAppointment("booked", ApiFactory.Now.AddHours(-1)).Id;
        var noShow = _api.SeedAppointment("noshow", ApiFactory.Now.AddDays(-2)).Id;
        var unconfirmed = _api.SeedAppointment("pending", ApiFactory.Now.AddHours(-3)).Id;
        _api.SeedAppointment("booked", ApiFactory.Now.AddMinutes(-5));
        _api.SeedAppointment("fulfilled", ApiFactory.Now.AddHours(-4));

        // Start order puts noShow (−2 days) before unconfirmed (−3h) before overdue (−1h). Only
        // the overdue booked one can still be marked no-show.
        var items = await _client.GetFromJsonAsync<List<FollowUpItemDto>>("/api/follow-ups");

        // Listed by start time.
        Assert.Equal([(noShow!, false), (unconfirmed!, false), (overdue!, true)], items!.Select(i => (i.AppointmentId, i.CanMarkNoShow)));
    }

    [Fact]
    public async Task The_no_show_run_marks_each_overdue_appointment_and_opens_a_follow_up()
    {
        // Only the appointment one hour late is marked; the one five minutes late is still inside
        // the grace period.
        var overdue = _api.SeedAppointment("booked", ApiFactory.Now.AddHours(-1)).Id!;
        _api.SeedAppointment("booked", ApiFactory.Now.AddMinutes(-5));

        var response = await _client.PostAsync("/api/follow-ups/mark-no-shows", null);
        var result = await response.Content.ReadFromJsonAsync<NoShowRunResult>();

        Assert.Equal([overdue], result!.MarkedAppointmentIds);
        Assert.Equal("noshow", _api.Fhir.Get<Appointment>(overdue)!.Status);
        // The run opens one follow-up item with status Open, due one day after the clock's current
        // time.
        var followUp = _api.Db(db => db.FollowUpItems.Single());
        Assert.Equal((overdue, FollowUpStatus.Open, ApiFactory.Now.AddDays(1)), (followUp.AppointmentFhirId, followUp.Status, followUp.DueAt));
    }

    [Fact]
    public async Task The_summary_counts_appointments_by_status()
    {
        // Six past appointments in different statuses are seeded, plus one booked appointment
        // tomorrow.
        foreach (var status in new[] { "fulfilled", "cancelled", "noshow", "pending", "arrived", "entered-in-error" })
        {
            _api.SeedAppointment(status, ApiFactory.Now.AddDays(-1));
        }
        _api.SeedAppointment("booked", ApiFactory.Now.AddDays(1));

        var report = await _client.GetFromJsonAsync<AppointmentSummaryReport>("/api/follow-ups/summary");

        // Seven are seeded but Total is 6. Each of the six buckets gets one: fulfilled, cancelled,
        // noshow, the future booked one, pending and arrived. The entered-in-error appointment is
        // left out of every count, Total included.
        Assert.Equal((6, 1, 1, 1, 1, 1, 1),
            (report!.Total, report.Completed, report.Cancelled, report.NoShow, report.Upcoming, report.PendingConfirmation, report.InProgress));
    }
}
