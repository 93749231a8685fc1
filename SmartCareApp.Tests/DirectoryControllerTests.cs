/*
 * Checks the directory endpoints against ApiFactory's seeded FHIR data. That data holds pat-1
 * (identifier MRN-1), the inactive pat-2, two practitioners including prac-1 "Lena Ortiz", and one
 * location "Room 1".
 */
using System.Net;
using System.Net.Http.Json;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Tests;

public class DirectoryControllerTests : IDisposable
{
    private readonly ApiFactory _api = new();
    private readonly HttpClient _client;

    public void Dispose() => _api.Dispose();

    public DirectoryControllerTests() => _client = _api.CreateClient();

    [Fact]
    public async Task Patients_are_found_by_name_and_by_identifier_and_read_by_id()
    {
        // Lower-case "rao" matches "Asha Rao", and exactly one patient matches it.
        var byName = await _client.GetFromJsonAsync<List<PatientSummary>>("/api/patients?name=rao");
        var byIdentifier = await _client.GetFromJsonAsync<List<PatientSummary>>("/api/patients?identifier=MRN-1");
        var read = await _client.GetFromJsonAsync<PatientSummary>("/api/patients/pat-2");

        Assert.Equal("Asha Rao", Assert.Single(byName!).Name);
        Assert.Equal("pat-1", Assert.Single(byIdentifier!).Id);
        Assert.False(read!.Active);
    }

    [Fact]
    public async Task Patient_search_with_a_one_letter_name_and_an_unknown_patient_are_refused()
    {
        // A one-letter name gives 400. An unknown id gives 404, and its body is the
        // OperationOutcome written by AppExceptionMiddleware.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/patients?name=r")).StatusCode);
        var missing = await _client.GetAsync("/api/patients/nobody");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("OperationOutcome", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Practitioners_are_listed_searched_and_read()
    {
        var all = await _client.GetFromJsonAsync<List<PractitionerSummary>>("/api/practitioners");
        // "patel" picks out prac-2 only.
        var byName = await _client.GetFromJsonAsync<List<PractitionerSummary>>("/api/practitioners?name=patel");
        var read = await _client.GetFromJsonAsync<PractitionerSummary>("/api/practitioners/prac-1");

        Assert.Equal(2, all!.Count);
        Assert.Equal("prac-2", Assert.Single(byName!).Id);
        Assert.Equal("Lena Ortiz", read!.Name);
    }

    [Fact]
    public async Task Locations_are_listed_by_name()
    {
        // "Annex" is added so that it sorts ahead of the seeded "Room 1", which shows the list is
        // ordered by name.
        _api.Fhir.Put(new SmartCareApp.Api.Fhir.Models.Location { Id = "loc-0", Name = "Annex", Status = "active" });
        var locations = await _client.GetFromJsonAsync<List<LocationSummary>>("/api/locations");
        Assert.Equal(["Annex", "Room 1"], locations!.Select(l => l.Name));
    }
}
