/*
 * Immutable vital-sign type with display name, unit, LOINC code and a Min/Max range.
 */
namespace SmartCareApp.Api.Models;

public sealed record VitalSignTypeDto(
    string Code,
    string Display,
    string Unit,
    string LoincCode,
    decimal Min,
    decimal Max
);
