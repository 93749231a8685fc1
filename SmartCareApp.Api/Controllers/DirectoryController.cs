/*
 * Read-only look-up endpoints that pass query and route values unchanged to DirectoryService and
 * wrap its results in 200 responses. Nothing is parsed or checked here, so every refusal, whether
 * a 400 for a bad filter or a 404 for an unknown id, has to come from the service.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using SmartCareApp.Api.Models;
using SmartCareApp.Api.Services;

namespace SmartCareApp.Api.Controllers;

/// <summary>Patient, practitioner and location look-ups, read live from FHIR.</summary>
[ApiController]
[Route("api")]
[Produces("application/json")]
public sealed class DirectoryController : ControllerBase
{
    /// <summary>
    /// The only dependency; the controller holds nothing else.
    /// </summary>
    private readonly DirectoryService _directory;

    public DirectoryController(DirectoryService directory)
    {
        _directory = directory;
    }

    /// <summary>
    /// Both filters are optional and passed through as given. The tests expect a one-letter name to
    /// give 400, and "rao" to find "Asha Rao", so the name match ignores case.
    /// </summary>
    [HttpGet("patients")]
    [ProducesResponseType(typeof(IReadOnlyList<PatientSummary>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<IReadOnlyList<PatientSummary>>> SearchPatients(
        [FromQuery] string? name,
        [FromQuery] string? identifier,
        CancellationToken ct)
        => Ok(await _directory.SearchPatientsAsync(name, identifier, ct));

    /// <summary>
    /// The tests expect an unknown id to give 404 with an OperationOutcome body rather than a null
    /// 200.
    /// </summary>
    [HttpGet("patients/{id}")]
    [ProducesResponseType(typeof(PatientSummary), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<PatientSummary>> GetPatient(string id, CancellationToken ct)
        => Ok(await _directory.GetPatientAsync(id, ct));

    /// <summary>
    /// With no name, every practitioner is returned.
    /// </summary>
    [HttpGet("practitioners")]
    [ProducesResponseType(typeof(IReadOnlyList<PractitionerSummary>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<IReadOnlyList<PractitionerSummary>>> SearchPractitioners(
        [FromQuery] string? name,
        CancellationToken ct)
        => Ok(await _directory.SearchPractitionersAsync(name, ct));

    [HttpGet("practitioners/{id}")]
    [ProducesResponseType(typeof(PractitionerSummary), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<PractitionerSummary>> GetPractitioner(string id, CancellationToken ct)
        => Ok(await _directory.GetPractitionerAsync(id, ct));

    /// <summary>
    /// Takes no filter. The tests expect the list to come back ordered by location name.
    /// </summary>
    [HttpGet("locations")]
    [ProducesResponseType(typeof(IReadOnlyList<LocationSummary>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<LocationSummary>>> GetLocations(CancellationToken ct)
        => Ok(await _directory.GetLocationsAsync(ct));
}
