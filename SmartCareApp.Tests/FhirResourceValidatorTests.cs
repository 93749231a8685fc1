/*
 * Calls the static FHIR resource validator on hand-built Appointment, Observation and Encounter
 * resources that each break one rule. Each test asserts that a returned problem string mentions
 * that rule, matching by substring or prefix, so rewording the validator's messages can break
 * these tests.
 */
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;

namespace SmartCareApp.Tests;

public class FhirResourceValidatorTests
{
    [Fact]
    public void Appointment_without_participants_is_invalid()
    {
        var problems = FhirResourceValidator.Validate(new Appointment { Status = "booked" });
        Assert.Contains(problems, p => p.Contains("participant"));
    }

    [Fact]
    public void Appointment_with_unknown_status_is_invalid()
    {
        var problems = FhirResourceValidator.Validate(new Appointment { Status = "done" });
        Assert.Contains(problems, p => p.Contains("not a valid FHIR R4 code"));
    }

    [Fact]
    public void Observation_without_code_is_invalid()
    {
        var problems = FhirResourceValidator.Validate(new Observation
        {
            Status = "final",
            Subject = FhirReference.To("Patient", "p1"),
        });
        Assert.Contains(problems, p => p.StartsWith("Observation.code"));
    }

    [Fact]
    public void Encounter_subject_must_be_a_patient()
    {
        // Status and class are filled in so the rule being tested is the subject reference, which
        // points at a Practitioner instead of a Patient.
        var encounter = new Encounter
        {
            Status = "in-progress",
            Class = new Coding { System = "http://terminology.hl7.org/CodeSystem/v3-ActCode", Code = "AMB" },
            Subject = FhirReference.To("Practitioner", "d1"),
        };
        Assert.Contains(FhirResourceValidator.Validate(encounter),
            p => p.Contains("must reference a Patient"));
    }
}
