/*
 * Exposes appointment booking, search, replies, status changes and visit start over HTTP. Each
 * action hands its route, query or body values to AppointmentService or EncounterService and
 * returns what the service gives back, as a 200 result or a 201 status result. The actions that
 * take a body run the injected FluentValidation validator through EnsureValidAsync first, and only
 * then call the service. The controller keeps no state of its own apart from the two services. It
 * builds no error responses: any failure has to come out of the validator or the services.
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
/// Appointment booking, search, participant replies and status changes, and the visit that is
/// started from an appointment.
/// </summary>
[ApiController]
[Route("api/appointments")]
[Produces("application/json")]
public sealed class AppointmentsController : ControllerBase
{
    /// <summary>
    /// Visit endpoints (start-visit, encounter) go to _encounters, keyed by the appointment id from
    /// the route. Every other action goes to _appointments.
    /// </summary>
    private readonly AppointmentService _appointments;
    private readonly EncounterService _encounters;

    public AppointmentsController(AppointmentService appointments, EncounterService encounters)
    {
        _appointments = appointments;
        _encounters = encounters;
    }

    /// <summary>
    /// The validator runs before CreateAsync. A request it refuses therefore never reaches the
    /// service; the tests expect 400 for a start time in the past. On success the created DTO is
    /// returned through StatusCode(201) rather than CreatedAtAction.
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(AppointmentDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<AppointmentDto>> Create(
        [FromBody] AppointmentCreateRequest request,
        [FromServices] IValidator<AppointmentCreateRequest> validator,
        CancellationToken ct)
    {
        await validator.EnsureValidAsync(request, ct);
        return StatusCode(StatusCodes.Status201Created, await _appointments.CreateAsync(request, ct));
    }

    /// <summary>
    /// The filters are bound as raw strings and passed on unparsed; the service parses them and
    /// applies the default range.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(IReadOnlyList<AppointmentDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<IReadOnlyList<AppointmentDto>>> Search(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? status,
        [FromQuery] string? practitionerId,
        [FromQuery] string? patientId,
        CancellationToken ct)
        => Ok(await _appointments.SearchAsync(from, to, status, practitionerId, patientId, ct));

    /// <summary>
    /// This action never builds a 404 itself, so the declared 404 can only come from GetAsync
    /// throwing.
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(AppointmentDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<AppointmentDto>> GetById(string id, CancellationToken ct)
        => Ok(await _appointments.GetAsync(id, ct));

    /// <summary>
    /// Validation runs before RespondAsync. The tests expect a practitioner's acceptance to book a
    /// pending appointment and a decline to cancel it with a reason. They also expect a reply from
    /// a non-participant to give 422 with no AppointmentResponse stored.
    /// </summary>
    [HttpPost("{id}/reply")]
    [ProducesResponseType(typeof(AppointmentReplyResult), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<AppointmentReplyResult>> Reply(
        string id,
        [FromBody] AppointmentReplyRequest request,
        [FromServices] IValidator<AppointmentReplyRequest> validator,
        CancellationToken ct)
    {
        await validator.EnsureValidAsync(request, ct);
        return Ok(await _appointments.RespondAsync(id, request, ct));
    }

    /// <summary>
    /// The tests expect 400 for a cancel without a reason. They expect 422 for a no-show inside the
    /// grace period and 409 for a transition the rules forbid.
    /// </summary>
    [HttpPatch("{id}/status")]
    [ProducesResponseType(typeof(AppointmentDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<AppointmentDto>> UpdateStatus(
        string id,
        [FromBody] AppointmentStatusUpdateRequest request,
        [FromServices] IValidator<AppointmentStatusUpdateRequest> validator,
        CancellationToken ct)
    {
        await validator.EnsureValidAsync(request, ct);
        return Ok(await _appointments.UpdateStatusAsync(id, request, ct));
    }

    /// <summary>
    /// The route id is the appointment's, but the 201 body is the new encounter. The tests expect a
    /// second start for the same appointment to give 409.
    /// </summary>
    [HttpPost("{id}/start-visit")]
    [ProducesResponseType(typeof(EncounterDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<EncounterDto>> StartVisit(string id, CancellationToken ct)
        => StatusCode(StatusCodes.Status201Created, await _encounters.StartVisitAsync(id, ct));

    /// <summary>
    /// Looks the encounter up by the appointment id, not by the encounter id.
    /// </summary>
    [HttpGet("{id}/encounter")]
    [ProducesResponseType(typeof(EncounterDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<EncounterDto>> GetEncounter(string id, CancellationToken ct)
        => Ok(await _encounters.GetForAppointmentAsync(id, ct));
}
