namespace SmartCareApp.Api.Models;

/// Compact projection of a FHIR Patient.
public sealed record PatientSummary(string Id, string Name, string? Gender, string? BirthDate, string? Identifier, string? Phone, bool Active);
