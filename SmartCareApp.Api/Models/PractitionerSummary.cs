/*
 * Compact practitioner record: id, name, optional identifier and phone, active flag.
 */
namespace SmartCareApp.Api.Models;

public sealed record PractitionerSummary(string Id, string Name, string? Identifier, string? Phone, bool Active);
