/*
 * Plain data classes that mirror FHIR resources as JSON for System.Text.Json. Each concrete
 * resource derives from Resource, which places resourceType, id and meta ahead of every other
 * property. Smaller shared types such as references, codings, quantities, names and periods are
 * nested inside the resources. Bundle<T> wraps a list of entries that all hold the same resource
 * type. Every data property is nullable, so an unset value stays null instead of taking a default.
 */
using System.Text.Json.Serialization;

namespace SmartCareApp.Api.Fhir.Models;

/// <summary>Resource versioning and update metadata.</summary>
public sealed class Meta
{
    public string? VersionId { get; set; }
    public DateTimeOffset? LastUpdated { get; set; }
}

/// <summary>A FHIR reference to another resource.</summary>
public sealed class FhirReference
{
    public string? Reference { get; set; }
    public string? Display { get; set; }

    /// <summary>
    /// Joins the type and id with a slash, so To("Patient", "123") yields Reference "Patient/123".
    /// Display stays null unless one is passed.
    /// </summary>
    public static FhirReference To(string resourceType, string id, string? display = null)
        => new() { Reference = $"{resourceType}/{id}", Display = display };

    /// <summary>
    /// JsonIgnore keeps this derived value out of the JSON. It returns the first slash-separated
    /// segment only when there are at least two, so "Patient/123" gives "Patient" and a bare "123"
    /// gives null.
    /// </summary>
    [JsonIgnore]
    public string? ResourceTypePart => SplitReference() is { Length: >= 2 } p ? p[0] : null;

    /// <summary>
    /// Returns the second segment only, so "Patient/1/_history/2" still gives "1". A reference with
    /// no slash gives null.
    /// </summary>
    [JsonIgnore]
    public string? IdPart => SplitReference() is { Length: >= 2 } p ? p[1] : null;

    /// <summary>Creates a deep copy of this reference.</summary>
    public FhirReference Copy()
        => new() { Reference = Reference, Display = Display };

    /// <summary>
    /// Splits on every slash and returns null when Reference is null. That null makes both
    /// ResourceTypePart and IdPart return null.
    /// </summary>
    private string?[]? SplitReference() => Reference?.Split('/');
}

/// <summary>One code in a controlled vocabulary.</summary>
public sealed class Coding
{
    public string? System { get; set; }
    public string? Code { get; set; }
    public string? Display { get; set; }
}

/// <summary>A concept with one or more codings and optional narrative text.</summary>
public sealed class CodeableConcept
{
    public List<Coding>? Coding { get; set; }
    public string? Text { get; set; }
}

public sealed class Identifier
{
    public string? Use { get; set; }
    public string? System { get; set; }
    public string? Value { get; set; }
}

public sealed class HumanName
{
    public string? Use { get; set; }
    public string? Text { get; set; }
    public string? Family { get; set; }
    public List<string>? Given { get; set; }
    public List<string>? Prefix { get; set; }
}

public sealed class ContactPoint
{
    public string? System { get; set; }
    public string? Value { get; set; }
    public string? Use { get; set; }
}

public sealed class Period
{
    public DateTimeOffset? Start { get; set; }
    public DateTimeOffset? End { get; set; }
}

/// <summary>A measured or nominal amount with units (UCUM for measured values).</summary>
public sealed class Quantity
{
    /// <summary>
    /// Stored as decimal, so a reading such as 37.5 keeps its exact digits through serialization.
    /// </summary>
    public decimal? Value { get; set; }
    public string? Unit { get; set; }
    public string? System { get; set; }
    public string? Code { get; set; }
}

/// <summary>A free-text notation about resource content.</summary>
public sealed class Annotation
{
    public string? Text { get; set; }
}

/// <summary>Base resource with FHIR metadata.</summary>
public abstract class Resource
{
    /// <summary>
    /// The FHIR resource type name. Declared first in serialization so clients can switch on
    /// the resource kind before reading any fields that depend on it.
    /// </summary>
    [JsonPropertyOrder(-3)]
    public abstract string ResourceType { get; }

    /// <summary>
    /// Orders -2 and -1 put id and then meta directly after resourceType (-3). All other properties
    /// keep the default order 0.
    /// </summary>
    [JsonPropertyOrder(-2)]
    public string? Id { get; set; }
    [JsonPropertyOrder(-1)]
    public Meta? Meta { get; set; }
}

public sealed class Patient : Resource
{
    /// <summary>
    /// A fixed read-only value. Each subclass therefore writes its own type name without callers
    /// setting it.
    /// </summary>
    public override string ResourceType => "Patient";

    public bool? Active { get; set; }
    public List<Identifier>? Identifier { get; set; }
    public List<HumanName>? Name { get; set; }
    public List<ContactPoint>? Telecom { get; set; }
    public string? Gender { get; set; }
    /// <summary>
    /// Kept as a string rather than a date type, so the value passes through exactly as given and
    /// is not parsed.
    /// </summary>
    public string? BirthDate { get; set; }
}

public sealed class Practitioner : Resource
{
    public override string ResourceType => "Practitioner";

    public bool? Active { get; set; }
    public List<Identifier>? Identifier { get; set; }
    public List<HumanName>? Name { get; set; }
    public List<ContactPoint>? Telecom { get; set; }
    public string? Gender { get; set; }
}

public sealed class Location : Resource
{
    public override string ResourceType => "Location";

    public string? Status { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}

public sealed class Appointment : Resource
{
    public override string ResourceType => "Appointment";

    public string? Status { get; set; }
    public CodeableConcept? CancelationReason { get; set; }
    public List<CodeableConcept>? ReasonCode { get; set; }
    public string? Description { get; set; }
    public DateTimeOffset? Start { get; set; }
    public DateTimeOffset? End { get; set; }
    /// <summary>
    /// Nullable, so a missing duration is not confused with a duration of zero.
    /// </summary>
    public int? MinutesDuration { get; set; }
    /// <summary>
    /// Kept as text, unlike Start and End, which are parsed as DateTimeOffset.
    /// </summary>
    public string? Created { get; set; }
    public string? Comment { get; set; }
    public List<AppointmentParticipant>? Participant { get; set; }
}

public sealed class AppointmentParticipant
{
    public List<CodeableConcept>? Type { get; set; }
    /// <summary>
    /// Points to the participating resource by a "Type/id" reference rather than by embedding it.
    /// </summary>
    public FhirReference? Actor { get; set; }
    public string? Required { get; set; }
    public string? Status { get; set; }
}

public sealed class AppointmentResponse : Resource
{
    public override string ResourceType => "AppointmentResponse";

    /// <summary>
    /// Links this response to the appointment it answers through a reference, not an embedded copy.
    /// </summary>
    public FhirReference? Appointment { get; set; }
    public DateTimeOffset? Start { get; set; }
    public DateTimeOffset? End { get; set; }
    public FhirReference? Actor { get; set; }
    public string? ParticipantStatus { get; set; }
    public string? Comment { get; set; }
}

public sealed class Encounter : Resource
{
    public override string ResourceType => "Encounter";

    public string? Status { get; set; }
    public Coding? Class { get; set; }
    public FhirReference? Subject { get; set; }
    public List<EncounterParticipant>? Participant { get; set; }
    /// <summary>
    /// A list, because one encounter may reference several appointments.
    /// </summary>
    public List<FhirReference>? Appointment { get; set; }
    public Period? Period { get; set; }
    public List<CodeableConcept>? ReasonCode { get; set; }
    public List<EncounterLocation>? Location { get; set; }
}

public sealed class EncounterParticipant
{
    public List<CodeableConcept>? Type { get; set; }
    public FhirReference? Individual { get; set; }
}

public sealed class EncounterLocation
{
    /// <summary>
    /// Wrapped in its own object rather than a bare reference, so each entry in Encounter.Location
    /// is an object holding a location field.
    /// </summary>
    public FhirReference? Location { get; set; }
}

public sealed class Observation : Resource
{
    public override string ResourceType => "Observation";

    public string? Status { get; set; }
    public List<CodeableConcept>? Category { get; set; }
    public CodeableConcept? Code { get; set; }
    public FhirReference? Subject { get; set; }
    public FhirReference? Encounter { get; set; }
    /// <summary>
    /// Held as a string, so the time is neither parsed nor normalised.
    /// </summary>
    public string? EffectiveDateTime { get; set; }
    public List<FhirReference>? Performer { get; set; }
    public Quantity? ValueQuantity { get; set; }
    public List<Annotation>? Note { get; set; }
}

public sealed class OperationOutcome : Resource
{
    public override string ResourceType => "OperationOutcome";

    /// <summary>
    /// A list, so one outcome can report several problems, each with its own severity and code.
    /// </summary>
    public List<OperationOutcomeIssue>? Issue { get; set; }
}

public sealed class OperationOutcomeIssue
{
    public string? Severity { get; set; }
    public string? Code { get; set; }
    public string? Diagnostics { get; set; }
    public CodeableConcept? Details { get; set; }
}

/// <summary>
/// The Resource constraint means every entry carries the resourceType, id and meta properties
/// described above.
/// </summary>
public sealed class Bundle<T> where T : Resource
{
    public string? Type { get; set; }
    /// <summary>
    /// Nullable, so a count can be left unset instead of being reported as zero.
    /// </summary>
    public int? Total { get; set; }
    public List<BundleEntry<T>>? Entry { get; set; }
}

public sealed class BundleEntry<T> where T : Resource
{
    public string? FullUrl { get; set; }
    /// <summary>
    /// With the Resource constraint, T? is a nullable reference, so an entry may have no resource
    /// attached.
    /// </summary>
    public T? Resource { get; set; }
    public BundleSearch? Search { get; set; }
}

public sealed class BundleSearch
{
    public string? Mode { get; set; }
}
