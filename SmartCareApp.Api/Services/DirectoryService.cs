/*
 * Reads and searches patients, practitioners and locations directly on the FHIR server and maps
 * the results to summary DTOs. Search inputs are trimmed and checked before any query is built,
 * and ids pass FhirId.Ensure before a read. The Require methods are the checks AppointmentService
 * uses when booking: a missing resource throws NotFoundException, and an inactive one throws
 * BusinessRuleException. The Get methods pass mustBeActive false, so inactive patients and
 * practitioners can still be viewed.
 */
using SmartCareApp.Api.Common;
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Api.Services;

/// <summary>
/// Patient / practitioner / location reads and searches. Live FHIR every time:
/// these resources are the source of truth, so nothing is stored locally.
/// </summary>
public sealed class DirectoryService(IFhirClient fhir, ILogger<DirectoryService> logger)
{
    public async Task<IReadOnlyList<PatientSummary>> SearchPatientsAsync(string? name, string? identifier, CancellationToken ct)
    {
        name = name?.Trim();
        identifier = identifier?.Trim();
        // At least one of name or identifier must be given. Input that is only whitespace trims to
        // empty and counts as missing.
        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(identifier))
        {
            throw RequestValidationException.For("search", "Enter a patient name or identifier.");
        }
        // Only the name has a minimum length: ' Jo ' trims to Jo and passes, while J fails. An
        // identifier of any length is accepted.
        if (!string.IsNullOrEmpty(name) && name.Length < 2)
        {
            throw RequestValidationException.For("name", "Name must have at least 2 characters.");
        }

        var query = new List<string> { "_count=20" };
        // Values are URL-escaped. A search with both gives _count=20&name=…&identifier=…, which
        // asks for 20 patients.
        if (!string.IsNullOrEmpty(name)) query.Add("name=" + Uri.EscapeDataString(name));
        if (!string.IsNullOrEmpty(identifier)) query.Add("identifier=" + Uri.EscapeDataString(identifier));

        var patients = await fhir.SearchAsync<Patient>(string.Join('&', query), ct);
        logger.LogInformation("Patient search returned {Count} result(s)", patients.Count);
        return patients.Select(FhirMapper.ToSummary).ToList();
    }

    public async Task<PatientSummary> GetPatientAsync(string id, CancellationToken ct) =>
        FhirMapper.ToSummary(await RequirePatientAsync(id, ct, mustBeActive: false));

    /// <summary>The candidate check for booking: the patient must exist and,
    /// unless told otherwise, must not be inactive.</summary>
    public async Task<Patient> RequirePatientAsync(string id, CancellationToken ct, bool mustBeActive = true)
    {
        FhirId.Ensure(id, "patientId");
        var patient = await fhir.ReadAsync<Patient>(id, ct)
            ?? throw NotFoundException.For("Patient", id);
        // Only an explicit false blocks the patient. A patient with no Active value counts as
        // schedulable.
        if (mustBeActive && patient.Active == false)
        {
            throw new BusinessRuleException($"Patient/{id} is inactive and cannot be scheduled.");
        }
        return patient;
    }

    public async Task<IReadOnlyList<PractitionerSummary>> SearchPractitionersAsync(string? name, CancellationToken ct)
    {
        name = name?.Trim();
        // Unlike the patient search, a missing or blank name is allowed and lists practitioners
        // with no name filter. Only a name that is one character long after trimming is rejected.
        if (name is not null && name.Length == 1)
        {
            throw RequestValidationException.For("name", "Name must have at least 2 characters.");
        }

        var query = string.IsNullOrEmpty(name)
            ? "_count=20"
            : "_count=20&name=" + Uri.EscapeDataString(name);

        var practitioners = await fhir.SearchAsync<Practitioner>(query, ct);
        logger.LogInformation("Practitioner search returned {Count} result(s)", practitioners.Count);
        return practitioners.Select(FhirMapper.ToSummary).ToList();
    }

    public async Task<PractitionerSummary> GetPractitionerAsync(string id, CancellationToken ct) =>
        FhirMapper.ToSummary(await RequirePractitionerAsync(id, ct, mustBeActive: false));

    public async Task<Practitioner> RequirePractitionerAsync(string id, CancellationToken ct, bool mustBeActive = true)
    {
        FhirId.Ensure(id, "practitionerId");
        var practitioner = await fhir.ReadAsync<Practitioner>(id, ct)
            ?? throw NotFoundException.For("Practitioner", id);
        if (mustBeActive && practitioner.Active == false)
        {
            throw new BusinessRuleException($"Practitioner/{id} is inactive and cannot be scheduled.");
        }
        return practitioner;
    }

    public async Task<IReadOnlyList<LocationSummary>> GetLocationsAsync(CancellationToken ct)
    {
        var locations = await fhir.SearchAsync<Location>("_count=50", ct);
        // The server is asked for 50 locations, and they are sorted by name here, after mapping.
        return locations.Select(FhirMapper.ToSummary).OrderBy(l => l.Name).ToList();
    }

    public async Task<Location> RequireLocationAsync(string id, CancellationToken ct)
    {
        FhirId.Ensure(id, "locationId");
        var location = await fhir.ReadAsync<Location>(id, ct)
            ?? throw NotFoundException.For("Location", id);
        // Only inactive and suspended locations are refused. Any other status, or none, is
        // accepted.
        if (location.Status is "inactive" or "suspended")
        {
            throw new BusinessRuleException($"Location/{id} is {location.Status} and cannot be used.");
        }
        return location;
    }
}
