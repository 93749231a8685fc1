/*
 * Holds the URIs of LOINC, UCUM and three HL7 terminology code systems, so each system string used
 * in codings is written once.
 */
namespace SmartCareApp.Api.Fhir;

/// <summary>Well-known FHIR terminology code systems.</summary>
public static class FhirSystems
{
    public const string Loinc = "http://loinc.org";
    public const string Ucum = "http://unitsofmeasure.org";
    public const string ActCode = "http://terminology.hl7.org/CodeSystem/v3-ActCode";
    public const string ParticipationType = "http://terminology.hl7.org/CodeSystem/v3-ParticipationType";
    public const string ObservationCategory = "http://terminology.hl7.org/CodeSystem/observation-category";
}
