/*
 * Test host shared by the API tests. ApiFactory starts the real application but swaps in an
 * in-memory FHIR client, a fixed clock, an in-memory database and a recording handler for the
 * token endpoint; tests then steer these through its properties. InMemoryFhirClient stores each
 * resource as JSON under its type and id, and it answers searches by narrowing the stored set one
 * query parameter at a time. StubHandler records every request with its body and answers through a
 * delegate that tests can replace.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SmartCareApp.Api.Data;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Tests;

/// <summary>
/// The API as Program.cs joins it, with only what lies outside the project replaced: the FHIR
/// server, the database, the clock and the Medplum token endpoint. FHIR starts with the patients
/// pat-1 and the inactive pat-2, the practitioners prac-1 and prac-2, and the location loc-1.
/// </summary>
internal sealed class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Fixed starting time for the clock and for times built in the tests.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 11, 9, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each factory gets its own database name, so tests never see each other's rows.
    /// </summary>
    private readonly string _database = Guid.NewGuid().ToString();

    public InMemoryFhirClient Fhir { get; } = new();
    public FixedClock Clock { get; } = new(Now);

    /// <summary>The token endpoint: a user token for a code, a service token for client credentials.</summary>
    public StubHandler Auth { get; } = new((_, body) => StubHandler.Json(HttpStatusCode.OK, body.Contains("authorization_code")
        ? """{"access_token":"user-token","expires_in":3600,"patient":"pat-1","profile":{"reference":"Practitioner/prac-1"}}"""
        : """{"access_token":"service-token","expires_in":3600}"""));

    /// <summary>
    /// The seed data goes through Put, so each resource gets a version id just as stored resources
    /// do.
    /// </summary>
    public ApiFactory()
    {
        Fhir.Put(new Patient { Id = "pat-1", Active = true, Name = [new HumanName { Family = "Rao", Given = ["Asha"] }], Identifier = [new Identifier { Value = "MRN-1" }] });
        Fhir.Put(new Patient { Id = "pat-2", Active = false, Name = [new HumanName { Family = "Holm", Given = ["Mira"] }] });
        Fhir.Put(new Practitioner { Id = "prac-1", Name = [new HumanName { Family = "Ortiz", Given = ["Lena"] }] });
        Fhir.Put(new Practitioner { Id = "prac-2", Name = [new HumanName { Family = "Patel", Given = ["Sam"] }] });
        Fhir.Put(new Location { Id = "loc-1", Name = "Room 1", Status = "active" });
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.ConfigureTestServices(services =>
    {
        // Registered as singletons, so every request and the test itself share the same FHIR data
        // and the same clock instance.
        services.AddSingleton<IFhirClient>(Fhir);
        services.AddSingleton<TimeProvider>(Clock);
        // Removes the database configuration the application registered, so only the in-memory
        // provider below applies to AppDbContext.
        services.RemoveAll<IDbContextOptionsConfiguration<AppDbContext>>();
        services.AddDbContext<AppDbContext>(o => o.UseInMemoryDatabase(_database));
        // The named client used for token requests sends through Auth instead of the network,
        // which lets tests count and inspect those requests.
        services.AddHttpClient(MedplumTokenProvider.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => Auth);
    });

    /// <summary>Runs a query against the application's database.</summary>
    public T Db<T>(Func<AppDbContext, T> query)
    {
        // The scope, and the context with it, is disposed once the query returns, so the query
        // must materialise its results before returning them.
        using var scope = Services.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>Puts an appointment of pat-1 with prac-1 straight into FHIR, as if booked earlier.</summary>
    public Appointment SeedAppointment(string status, DateTimeOffset start) => Fhir.Put(new Appointment
    {
        Status = status,
        Start = start,
        End = start.AddMinutes(30),
        Participant =
        [
            new AppointmentParticipant { Actor = FhirReference.To("Patient", "pat-1"), Required = "required", Status = "accepted" },
            new AppointmentParticipant { Actor = FhirReference.To("Practitioner", "prac-1"), Required = "required", Status = "accepted" },
        ],
    });

    /// <summary>Books an appointment through the API: pending until the practitioner replies.</summary>
    public static async Task<HttpResponseMessage> BookAsync(HttpClient client, string patientId, string practitionerId, DateTimeOffset start) =>
        await client.PostAsJsonAsync("/api/appointments", new AppointmentCreateRequest
        {
            PatientId = patientId,
            PractitionerId = practitionerId,
            Start = start.ToString("O"),
            End = start.AddMinutes(30).ToString("O"),
            Reason = "Check-up",
        });
}

/// <summary>
/// An in-memory FHIR server for the job tests: keeps resources as JSON and filters the searches
/// the services send.
/// </summary>
internal sealed class InMemoryFhirClient : IFhirClient
{
    /// <summary>
    /// Keys look like "Patient/pat-1", and values are the serialised JSON.
    /// </summary>
    private readonly Dictionary<string, string> _resources = new();
    /// <summary>
    /// One counter is shared by all resource types, so version ids only grow and never repeat.
    /// </summary>
    private int _version;

    public T Put<T>(T resource) where T : Resource
    {
        // An id that is already set is kept, so putting the same id again replaces the stored
        // resource.
        resource.Id ??= Guid.NewGuid().ToString("N");
        resource.Meta = new Meta { VersionId = (++_version).ToString() };
        // The resource is serialised by its runtime type. The key uses ResourceType, while Get
        // looks up by typeof(T).Name, so the two must match for a stored resource to be found.
        _resources[$"{resource.ResourceType}/{resource.Id}"] = JsonSerializer.Serialize(resource, resource.GetType(), FhirJson.Options);
        // Returning a freshly deserialised copy means later changes made by the caller do not
        // alter what is stored.
        return Get<T>(resource.Id)!;
    }

    public T? Get<T>(string id) where T : Resource =>
        _resources.TryGetValue($"{typeof(T).Name}/{id}", out var json) ? JsonSerializer.Deserialize<T>(json, FhirJson.Options) : null;

    public IEnumerable<T> All<T>() where T : Resource =>
        _resources.Where(r => r.Key.StartsWith(typeof(T).Name + "/")).Select(r => JsonSerializer.Deserialize<T>(r.Value, FhirJson.Options)!);

    public Task<T?> ReadAsync<T>(string id, CancellationToken ct) where T : Resource => Task.FromResult(Get<T>(id));

    public Task<T> CreateAsync<T>(T resource, CancellationToken ct) where T : Resource
    {
        // Clearing the id makes Put assign a new one, so a create never overwrites an existing
        // resource.
        resource.Id = null;
        return Task.FromResult(Put(resource));
    }

    public Task<T> UpdateAsync<T>(T resource, CancellationToken ct) where T : Resource => Task.FromResult(Put(resource));

    public Task ValidateOnServerAsync<T>(T resource, CancellationToken ct) where T : Resource => Task.CompletedTask;

    public Task<IReadOnlyList<T>> SearchAsync<T>(string query, CancellationToken ct) where T : Resource
    {
        var found = All<T>();
        // Each parameter value narrows the current result, so filters combine as AND and repeated
        // keys, such as two date bounds, apply in turn.
        foreach (var (key, values) in QueryHelpers.ParseQuery(query))
        {
            foreach (var value in values.Select(v => v!))
            {
                // Casts give null for resources of another type, which makes the test false and
                // drops them. A date value is a two-letter prefix followed by a time: "ge" keeps
                // starts at or after that time, and any other prefix keeps starts before it.
                // _count takes the first n of what has been filtered so far, so its position in
                // the query matters. An unknown parameter throws.
                found = key switch
                {
                    "date" when value.StartsWith("ge") => found.Where(r => (r as Appointment)?.Start >= DateTimeOffset.Parse(value[2..])),
                    "date" => found.Where(r => (r as Appointment)?.Start < DateTimeOffset.Parse(value[2..])),
                    "status" => found.Where(r => (r as Appointment)?.Status == value),
                    "practitioner" or "patient" => found.Where(r => (r as Appointment)?.Participant?.Any(p => p.Actor?.Reference == value) == true),
                    "appointment" => found.Where(r => (r as Encounter)?.Appointment?.Any(a => a.Reference == value) == true),
                    "encounter" => found.Where(r => (r as Observation)?.Encounter?.Reference == value),
                    "name" => found.Where(r => FhirMapper.FormatName((r as Patient)?.Name ?? (r as Practitioner)?.Name).Contains(value, StringComparison.OrdinalIgnoreCase)),
                    "identifier" => found.Where(r => (r as Patient)?.Identifier?.Any(i => i.Value == value) == true),
                    "_count" => found.Take(int.Parse(value)),
                    _ => throw new NotSupportedException($"Search parameter '{key}'"),
                };
            }
        }

        // ToList runs the deferred filters now, so the result reflects the store at call time
        // rather than at some later enumeration.
        return Task.FromResult<IReadOnlyList<T>>(found.ToList());
    }
}

/// <summary>An HTTP handler that records each request with its body and answers from <see cref="Respond"/>.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, string, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Settable, so a test can replace the answer, as the short-lived token test does.
    /// </summary>
    public Func<HttpRequestMessage, string, HttpResponseMessage> Respond { get; set; } = respond;
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before answering so that tests can inspect form fields afterwards; a
        // request without content records an empty string.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Requests.Add((request, body));
        return Respond(request, body);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}
