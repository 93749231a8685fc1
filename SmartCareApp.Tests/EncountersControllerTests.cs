/*
 * Tests the visit flow: starting an encounter from an appointment, changing its status, recording
 * vital signs and reading them back. Each test gets a fresh factory holding one booked appointment
 * for pat-1 and prac-1, starting five minutes after the fixed clock. The encounter endpoints are
 * then addressed by the id that start-visit returns.
 */
using System.Net;
using System.Net.Http.Json;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Tests;

public class EncountersControllerTests : IDisposable
{
    private readonly ApiFactory _api = new();
    private readonly HttpClient _client;
    private readonly string _appointmentId;

    public void Dispose() => _api.Dispose();

    public EncountersControllerTests()
    {
        _client = _api.CreateClient();
        // Seeded directly as booked, so every test can start a visit without going through booking
        // and acceptance first.
        _appointmentId = _api.SeedAppointment("booked", ApiFactory.Now.AddMinutes(5)).Id!;
    }

    private async Task<EncounterDto> StartVisitAsync()
    {
        var response = await _client.PostAsync($"/api/appointments/{_appointmentId}/start-visit", null);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<EncounterDto>())!;
    }

    private Task<HttpResponseMessage> SetStatusAsync(string id, string status) =>
        _client.PatchAsJsonAsync($"/api/encounters/{id}/status", new EncounterStatusUpdateRequest { Status = status });

    private Task<HttpResponseMessage> RecordAsync(string id, string code, decimal value) =>
        _client.PostAsJsonAsync($"/api/encounters/{id}/observations", new ObservationCreateRequest { Code = code, Value = value });

    [Fact]
    public async Task Starting_a_visit_creates_an_in_progress_encounter_and_marks_the_patient_arrived()
    {
        var visit = await StartVisitAsync();

        // Starting a visit writes three things. It creates an in-progress Encounter, moves the
        // appointment to arrived, and adds an EncounterLinks row pairing the two FHIR ids.
        Assert.Equal(("in-progress", "pat-1", _appointmentId), (visit.Status, visit.PatientId, visit.AppointmentId));
        Assert.Equal("arrived", _api.Fhir.Get<Appointment>(_appointmentId)!.Status);
        Assert.Equal(visit.Id, _api.Db(db => db.EncounterLinks.Single(l => l.AppointmentFhirId == _appointmentId).EncounterFhirId));
    }

    [Fact]
    public async Task A_second_visit_for_the_same_appointment_is_a_conflict()
    {
        // This Encounter points at the appointment but is put straight into the FHIR store. The
        // application's link table never records it, yet start-visit still answers 409.
        _api.Fhir.Put(new Encounter { Status = "in-progress", Appointment = [FhirReference.To("Appointment", _appointmentId)] });
        var response = await _client.PostAsync($"/api/appointments/{_appointmentId}/start-visit", null);

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Contains("already been started", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_visit_of_an_appointment_and_the_encounter_are_read()
    {
        var visit = await StartVisitAsync();

        var ofAppointment = await _client.GetFromJsonAsync<EncounterDto>($"/api/appointments/{_appointmentId}/encounter");
        var encounter = await _client.GetFromJsonAsync<EncounterDto>($"/api/encounters/{visit.Id}");

        Assert.Equal(visit.Id, ofAppointment!.Id);
        Assert.Equal(("in-progress", "prac-1"), (encounter!.Status, encounter.PractitionerId));
    }

    [Fact]
    public async Task Finishing_the_visit_fulfils_the_appointment()
    {
        var visit = await StartVisitAsync();
        // The clock is moved 40 minutes on before finishing, so EndedAt can be checked against the
        // clock.
        _api.Clock.Now = ApiFactory.Now.AddMinutes(40);

        var finished = await (await SetStatusAsync(visit.Id, "finished")).Content.ReadFromJsonAsync<EncounterDto>();

        // Finishing sets EndedAt, fulfils the appointment and marks the link row finished.
        Assert.Equal(("finished", ApiFactory.Now.AddMinutes(40)), (finished!.Status, finished.EndedAt));
        Assert.Equal("fulfilled", _api.Fhir.Get<Appointment>(_appointmentId)!.Status);
        Assert.Equal("finished", _api.Db(db => db.EncounterLinks.Single().Status));
    }

    [Fact]
    public async Task A_finished_visit_cannot_reopen_or_take_vitals()
    {
        var visit = await StartVisitAsync();
        await SetStatusAsync(visit.Id, "finished");

        // Once finished, a move back to in-progress and a new vital are both 409.
        Assert.Equal(HttpStatusCode.Conflict, (await SetStatusAsync(visit.Id, "in-progress")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await RecordAsync(visit.Id, "heart-rate", 72)).StatusCode);
    }

    [Fact]
    public async Task A_vital_sign_is_recorded_against_the_visit()
    {
        var visit = await StartVisitAsync();
        // body-temperature is stored with LOINC code 8310-5 and unit code "Cel". It references
        // both the patient and the encounter.
        var response = await RecordAsync(visit.Id, "body-temperature", 37.5m);

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var stored = Assert.Single(_api.Fhir.All<Observation>());
        Assert.Equal(("8310-5", 37.5m, "Cel"), (stored.Code!.Coding![0].Code, stored.ValueQuantity!.Value, stored.ValueQuantity.Code));
        Assert.Equal(("Patient/pat-1", $"Encounter/{visit.Id}"), (stored.Subject!.Reference, stored.Encounter!.Reference));
    }

    [Fact]
    public async Task A_vital_sign_out_of_range_is_refused()
    {
        var visit = await StartVisitAsync();
        // A heart rate of 400 is above the catalogue maximum of 250, so it gives 400 and no
        // Observation is stored.
        Assert.Equal(HttpStatusCode.BadRequest, (await RecordAsync(visit.Id, "heart-rate", 400)).StatusCode);
        Assert.Empty(_api.Fhir.All<Observation>());
    }

    [Fact]
    public async Task Vitals_are_listed_newest_first()
    {
        var visit = await StartVisitAsync();
        await RecordAsync(visit.Id, "heart-rate", 70);
        // The second reading is taken 10 minutes after the first, so newest-first order gives 90
        // then 70.
        _api.Clock.Now = ApiFactory.Now.AddMinutes(10);
        await RecordAsync(visit.Id, "heart-rate", 90);

        var vitals = await _client.GetFromJsonAsync<List<ObservationDto>>($"/api/encounters/{visit.Id}/observations");
        Assert.Equal([90m, 70m], vitals!.Select(v => v.Value!.Value));
    }

    [Fact]
    public async Task The_vital_sign_catalogue_lists_the_seven_vitals()
    {
        // Seven entries. The heart-rate entry carries LOINC 8867-4, unit beats/min and an accepted
        // range of 20 to 250.
        var types = await _client.GetFromJsonAsync<List<VitalSignTypeDto>>("/api/observations/types");
        Assert.Equal(7, types!.Count);
        Assert.Contains(types, t => t is { Code: "heart-rate", LoincCode: "8867-4", Unit: "beats/min", Min: 20m, Max: 250m });
    }
}
