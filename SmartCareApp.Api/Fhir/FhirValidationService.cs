using Microsoft.Extensions.Options;
using SmartCareApp.Api.Configuration;
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Fhir.Models;

namespace SmartCareApp.Api.Fhir;

/// <summary>
/// Gate every FHIR write through this service: it runs the local validator and,
/// when enabled, asks the FHIR server itself for a $validate verdict.
/// </summary>
public sealed class FhirValidationService
{
    private readonly IFhirClient _fhir;
    private readonly IOptions<MedplumOptions> _options;
    private readonly ILogger<FhirValidationService> _logger;

    public FhirValidationService(
        IFhirClient fhir,
        IOptions<MedplumOptions> options,
        ILogger<FhirValidationService> logger)
    {
        _fhir = fhir;
        _options = options;
        _logger = logger;
    }

    /// <summary>Validates <paramref name="resource"/>; throws <see cref="FhirValidationException"/> if it is invalid.</summary>
    public async Task EnsureValidAsync<T>(T resource, CancellationToken ct) where T : Resource
    {
        // Local rules run first, so the server is only asked about resources that already pass
        // them.
        var issues = FhirResourceValidator.Validate(resource);
        if (issues.Count > 0)
        {
            // Only the resource type and issue count are logged; the issue text travels in the
            // exception.
            _logger.LogWarning("Local FHIR validation failed for {ResourceType}: {IssueCount} issue(s)", resource.ResourceType, issues.Count);
            throw new FhirValidationException(issues, "SmartCare");
        }

        // This flag is read on every call; when it is off, passing local validation is all that is
        // required.
        if (_options.Value.UseServerValidation)
        {
            await _fhir.ValidateOnServerAsync(resource, ct);
        }
    }
}
