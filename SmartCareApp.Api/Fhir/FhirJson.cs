using System.Text.Json;
using System.Text.Json.Serialization;

namespace SmartCareApp.Api.Fhir;

/// <summary>System.Text.Json settings for FHIR JSON: camelCase names, null members left out.</summary>
public static class FhirJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
