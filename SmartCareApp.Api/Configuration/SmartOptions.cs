namespace SmartCareApp.Api.Configuration;

/// <summary>
/// SMART on FHIR launch settings. Medplum issues the tokens; the backend owns launch and
/// launch-context only.
/// </summary>
public sealed class SmartOptions
{
    /// <summary>
    /// RedirectUri is sent in both the authorize redirect and the token exchange; OAuth requires
    /// the two values to match exactly.
    /// </summary>
    public const string SectionName = "Smart";

    /// <summary>Authorize endpoint path, relative to <see cref="MedplumOptions.AuthBaseUri"/> (default <c>oauth2/authorize</c>).</summary>
    public string AuthorizePath { get; set; } = "oauth2/authorize";

    /// <summary>The exact absolute Redirect URI registered on the Medplum ClientApplication.</summary>
    public string RedirectUri { get; set; } = "http://localhost:5080/smart/callback";

    /// <summary>SMART scopes. <c>launch/patient</c> yields a patient-context token from an EHR launch.</summary>
    public string Scope { get; set; } = "openid fhirUser launch launch/patient user/*.cruds";

    /// <summary>Where the browser is sent after a successful launch (the React app).</summary>
    public string FrontendUrl { get; set; } = "/";
}
