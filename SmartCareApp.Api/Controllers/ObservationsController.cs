using Microsoft.AspNetCore.Mvc;
using SmartCareApp.Api.Models;
using SmartCareApp.Api.Services;

namespace SmartCareApp.Api.Controllers;

/// <summary>
/// Reference data for vital-sign recording. Observations themselves are created under
/// their encounter (<see cref="EncountersController"/>); this controller only exposes the
/// flowsheet catalogue so the client always agrees with how the server maps each code.
/// </summary>
[ApiController]
[Route("api/observations")]
[Produces("application/json")]
public sealed class ObservationsController : ControllerBase
{
    /// <summary>The vital-sign capture flowsheet: display metadata + LOINC/UCUM for each vital.</summary>
    [HttpGet("types")]
    [ProducesResponseType(typeof(IReadOnlyList<VitalSignTypeDto>), StatusCodes.Status200OK)]
    public ActionResult<IReadOnlyList<VitalSignTypeDto>> GetTypes()
        => Ok(ObservationService.GetVitalSignTypes());
}
