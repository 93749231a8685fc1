/*
 * Exposes encounter reads, encounter status changes and the observations recorded against an
 * encounter, with each action handing straight off to EncounterService or ObservationService. The
 * two write actions get a FluentValidation validator from the request's services and await it
 * before calling the service, so the services only see bodies that have already been through
 * validation. The route id is passed to the services exactly as received.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using SmartCareApp.Api.Models;
using SmartCareApp.Api.Services;
using SmartCareApp.Api.Validation;

namespace SmartCareApp.Api.Controllers;

/// <summary>
/// Encounter read + status transition + the observation sub-resource. Observations are
/// nested under encounters in this API: every vital belongs to a visit.
/// </summary>
[ApiController]
[Route("api/encounters")]
[Produces("application/json")]
public sealed class EncountersController : ControllerBase
{
    private readonly EncounterService _encounters;
    private readonly ObservationService _observations;

    public EncountersController(EncounterService encounters, ObservationService observations)
    {
        _encounters = encounters;
        _observations = observations;
    }

    /// <summary>
    /// The 404 listed here is response metadata only; this action itself just wraps whatever the
    /// service returns in Ok.
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(EncounterDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<EncounterDto>> GetById(string id, CancellationToken ct)
        => Ok(await _encounters.GetAsync(id, ct));

    [HttpPatch("{id}/status")]
    [ProducesResponseType(typeof(EncounterDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<EncounterDto>> UpdateStatus(
        string id,
        [FromBody] EncounterStatusUpdateRequest request,
        [FromServices] IValidator<EncounterStatusUpdateRequest> validator,
        CancellationToken ct)
    {
        // Awaited first, so the status change is only attempted once validation of the body has
        // completed.
        await validator.EnsureValidAsync(request, ct);
        return Ok(await _encounters.UpdateStatusAsync(id, request, ct));
    }

    /// <summary>
    /// Lists observations by the encounter's route id; no validator or request body is involved.
    /// </summary>
    [HttpGet("{id}/observations")]
    [ProducesResponseType(typeof(IReadOnlyList<ObservationDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<ObservationDto>>> GetObservations(string id, CancellationToken ct)
        => Ok(await _observations.ListForEncounterAsync(id, ct));

    [HttpPost("{id}/observations")]
    [ProducesResponseType(typeof(ObservationDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<ObservationDto>> AddObservation(
        string id,
        [FromBody] ObservationCreateRequest request,
        [FromServices] IValidator<ObservationCreateRequest> validator,
        CancellationToken ct)
    {
        await validator.EnsureValidAsync(request, ct);
        var created = await _observations.RecordAsync(id, request, ct);
        // Answers 201 with the created observation as the body; no Location header is set, unlike
        // CreatedAtAction.
        return StatusCode(StatusCodes.Status201Created, created);
    }
}
