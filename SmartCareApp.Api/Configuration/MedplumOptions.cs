using System;

namespace SmartCareApp.Api.Configuration;

/// <summary>
/// Connection settings for the Medplum (FHIR) server. Bound from the "Medplum" section of
/// configuration. ClientId/Secret are the credentials of the Medplum client application.
/// </summary>
public sealed class MedplumOptions
{
    public const string SectionName = "Medplum";

    public bool UseServerValidation { get; set; }

    public string BaseUrl { get; set; } = "https://api.medplum.com/";

    /// <summary>FHIR endpoint relative to <see cref="BaseUrl"/>.</summary>
    public string FhirPath { get; set; } = "fhir/R4/";

    /// <summary>OAuth token endpoint path.</summary>
    public string TokenPath { get; set; } = "oauth2/token";

    public string ClientId { get; set; } = "";

    public string ClientSecret { get; set; } = "";

    public int TimeoutSeconds { get; set; } = 20;

    public int MaxReadRetries { get; set; } = 2;

    /// <summary>Absolute base of the FHIR endpoint, e.g. https://api.medplum.com/fhir/R4/.</summary>
    public Uri FhirBaseUri => new(new Uri(WithSlash(BaseUrl)), WithSlash(FhirPath));

    /// <summary>Absolute base of the OAuth endpoints (same host as FHIR), e.g. https://api.medplum.com/.</summary>
    public Uri AuthBaseUri => new(WithSlash(BaseUrl));

    private static string WithSlash(string value) => value.EndsWith('/') ? value : value + "/";
}
