using SmartCareApp.Api.Common;
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Api.Services;

/// <summary>
/// Records and lists vital signs (FHIR <see cref="Observation"/>) against an open visit. Simple
/// FHIR-style observations (e.g. vital signs): each carries an LOINC code and a numeric value.
/// </summary>
public sealed class ObservationService
{
    private readonly IFhirClient _fhir;
    private readonly EncounterService _encounters;
    private readonly FhirValidationService _validation;
    private readonly IAuditService _audit;
    private readonly TimeProvider _clock;
    private readonly ILogger<ObservationService> _logger;

    public ObservationService(
        IFhirClient fhir,
        EncounterService encounters,
        FhirValidationService validation,
        IAuditService audit,
        TimeProvider clock,
        ILogger<ObservationService> logger)
    {
        _fhir = fhir;
        _encounters = encounters;
        _validation = validation;
        _audit = audit;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>The vital signs the app supports, with their units and accepted ranges.</summary>
    public static IReadOnlyList<VitalSignTypeDto> GetVitalSignTypes() =>
        VitalSignCatalog.All.Values
            .Select(v => new VitalSignTypeDto(v.Code, v.Display, v.Unit, v.LoincCode, v.Min, v.Max))
            .ToList();

    /// <summary>
    /// Records one vital sign against the encounter, validating both the value range and the produced
    /// resource before it is written.
    /// </summary>
    public async Task<ObservationDto> RecordAsync(string encounterId, ObservationCreateRequest request, CancellationToken ct)
    {
        // The code is resolved first, so an unknown code fails before the encounter is read. The
        // value is read through .Value, so it must be present by this point.
        var vital = VitalSignCatalog.All[request.Code];
        var encounter = await _encounters.RequireEncounterAsync(encounterId, ct);
        // Vitals are accepted only while the visit is in progress. Planned, finished and cancelled
        // visits all refuse.
        if (encounter.Status != "in-progress")
        {
            throw new ConflictException($"Vitals can only be recorded while the visit is in progress (current: '{encounter.Status}').");
        }

        // A missing subject also fails this check, because its type part is then null rather than
        // Patient.
        if (encounter.Subject?.ResourceTypePart != FhirResourceTypes.Patient)
        {
            throw new BusinessRuleException("The visit has no patient, so the observation cannot be linked.");
        }

        var observation = FhirMapper.BuildObservation(encounter, vital, request.Value.Value, request.Note, _clock.GetUtcNow());
        // Validation runs before the create call, so an invalid observation is never written or
        // audited.
        await _validation.EnsureValidAsync(observation, ct);
        var created = await _fhir.CreateAsync(observation, ct);
        _logger.LogInformation("Recorded Observation/{ObservationId} ({Loinc}) for Encounter/{EncounterId}",
            created.Id, vital.LoincCode, encounterId);
        await _audit.WriteAsync("observation.create", nameof(Observation), created.Id, "success", ct);
        return FhirMapper.ToDto(created);
    }

    /// <summary>Lists the vital signs recorded against an encounter, newest first.</summary>
    public async Task<IReadOnlyList<ObservationDto>> ListForEncounterAsync(string encounterId, CancellationToken ct)
    {
        // Called for its not-found check, so an unknown encounter gives an error rather than an
        // empty list.
        await _encounters.RequireEncounterAsync(encounterId, ct);
        // At most 100 observations are fetched. Newest-first ordering is then applied in memory.
        var observations = await _fhir.SearchAsync<Observation>($"encounter=Encounter/{encounterId}&_count=100", ct);
        return observations
            .OrderByDescending(o => o.EffectiveDateTime)
            .Select(o => FhirMapper.ToDto(o))
            .ToList();
    }
}
