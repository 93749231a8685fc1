/*
 * Observation input: code defaults to empty, while value and note may be null.
 */
namespace SmartCareApp.Api.Models;

public sealed class ObservationCreateRequest
{
    public string Code { get; set; } = "";
    public decimal? Value { get; set; }
    public string? Note { get; set; }
}
