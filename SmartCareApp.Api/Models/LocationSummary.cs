namespace SmartCareApp.Api.Models;

/// <summary>FHIR Location projection for clinic-room scheduling.</summary>
public sealed record LocationSummary(string Id, string Name, string Status);
