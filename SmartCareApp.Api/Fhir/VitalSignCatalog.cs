namespace SmartCareApp.Api.Fhir;

/// <summary>A supported vital sign with its LOINC code, UCUM unit and plausible range.</summary>
/// <param name="Code">Short client-facing code, e.g. <c>heart-rate</c>.</param>
/// <param name="LoincCode">The LOINC code identifying the observation.</param>
/// <param name="Display">Human readable display name.</param>
/// <param name="Unit">Display unit.</param>
/// <param name="UcumCode">UCUM code written into <c>valueQuantity.code</c>.</param>
/// <param name="Min">Lower bound of a plausible value (inclusive).</param>
/// <param name="Max">Upper bound of a plausible value (inclusive).</param>
public sealed record VitalSignDefinition(
    string Code,
    string LoincCode,
    string Display,
    string Unit,
    string UcumCode,
    decimal Min,
    decimal Max);

/// <summary>The set of vital signs Smart Care App records and displays.</summary>
public static class VitalSignCatalog
{
    /// <summary>All supported vital signs keyed by their short client-facing code.</summary>
    public static readonly IReadOnlyDictionary<string, VitalSignDefinition> All =
        new Dictionary<string, VitalSignDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["heart-rate"] = new(
                Code: "heart-rate",
                LoincCode: "8867-4",
                Display: "Heart rate",
                Unit: "beats/min",
                UcumCode: "/min",
                Min: 20m,
                Max: 250m),
            ["respiratory-rate"] = new(
                Code: "respiratory-rate",
                LoincCode: "9279-1",
                Display: "Respiratory rate",
                Unit: "breaths/min",
                UcumCode: "/min",
                Min: 4m,
                Max: 60m),
            ["systolic-bp"] = new(
                Code: "systolic-bp",
                LoincCode: "8480-6",
                Display: "Systolic blood pressure",
                Unit: "mmHg",
                UcumCode: "mm[Hg]",
                Min: 50m,
                Max: 260m),
            ["diastolic-bp"] = new(
                Code: "diastolic-bp",
                LoincCode: "8462-4",
                Display: "Diastolic blood pressure",
                Unit: "mmHg",
                UcumCode: "mm[Hg]",
                Min: 30m,
                Max: 160m),
            ["body-temperature"] = new(
                Code: "body-temperature",
                LoincCode: "8310-5",
                Display: "Body temperature",
                Unit: "°C",
                UcumCode: "Cel",
                Min: 30m,
                Max: 45m),
            ["oxygen-saturation"] = new(
                Code: "oxygen-saturation",
                LoincCode: "2708-6",
                Display: "Oxygen saturation",
                Unit: "%",
                UcumCode: "%",
                Min: 50m,
                Max: 100m),
            ["body-weight"] = new(
                Code: "body-weight",
                LoincCode: "29463-7",
                Display: "Body weight",
                Unit: "kg",
                UcumCode: "kg",
                Min: 0.5m,
                Max: 400m),
        };

    /// <summary>Returns the vital definition matching a LOINC code, or <c>null</c>.</summary>
    public static VitalSignDefinition? FindByLoinc(string loincCode)
        => All.Values.FirstOrDefault(v => v.LoincCode == loincCode);
}
