/*
 * Routes the follow-up list, the no-show marking run and the summary report to FollowUpService.
 * All three actions take the same optional from, to and practitionerId query strings and pass them
 * through unparsed, leaving range and id handling to the service; the controller adds no checks of
 * its own.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using SmartCareApp.Api.Models;
using SmartCareApp.Api.Services;

namespace SmartCareApp.Api.Controllers;

/// <summary>
/// Follow-up (no-show) tracking: the follow-up list, the mark-no-shows run, and the
/// summary report.
/// </summary>
[ApiController]
[Route("api/follow-ups")]
[Produces("application/json")]
public sealed class FollowUpsController : ControllerBase
{
    private readonly FollowUpService _followUps;

    public FollowUpsController(FollowUpService followUps)
    {
        _followUps = followUps;
    }

    [HttpGet]
    [ProducesResponseType(typeof(IReadOnlyList<FollowUpItemDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<FollowUpItemDto>>> GetList(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? practitionerId,
        CancellationToken ct)
        => Ok(await _followUps.GetFollowUpListAsync(from, to, practitionerId, ct));

    /// <summary>
    /// Bound to POST rather than GET, unlike the list and summary, though it takes the same query
    /// parameters and no body.
    /// </summary>
    [HttpPost("mark-no-shows")]
    [ProducesResponseType(typeof(NoShowRunResult), StatusCodes.Status200OK)]
    public async Task<ActionResult<NoShowRunResult>> MarkNoShows(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? practitionerId,
        CancellationToken ct)
        => Ok(await _followUps.MarkNoShowsAsync(from, to, practitionerId, ct));

    /// <summary>
    /// Returns the summary report for the same filter values the list accepts.
    /// </summary>
    [HttpGet("summary")]
    [ProducesResponseType(typeof(AppointmentSummaryReport), StatusCodes.Status200OK)]
    public async Task<ActionResult<AppointmentSummaryReport>> GetSummary(
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] string? practitionerId,
        CancellationToken ct)
        => Ok(await _followUps.GetSummaryAsync(from, to, practitionerId, ct));
}
