/*
 * Immutable observation view; effective time stays a string and most fields are nullable.
 */
namespace SmartCareApp.Api.Models;

public sealed record ObservationDto(
    string Id,
    string Status,
    string Code,
    string? Display,
    decimal? Value,
    string? Unit,
    string? EffectiveDateTime,
    string? Note
);
