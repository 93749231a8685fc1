/*
 * Carries the fields for booking an appointment; start and end times stay as raw strings here, and
 * location and description may be null.
 */
namespace SmartCareApp.Api.Models;

public sealed class AppointmentCreateRequest
{
    public string PatientId { get; set; } = "";
    public string PractitionerId { get; set; } = "";
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    public string Reason { get; set; } = "";
    /// Clinic room.
    public string? LocationId { get; set; }
    public string? Description { get; set; }
}
