using System.Text.RegularExpressions;
using SmartCareApp.Api.Exceptions;

namespace SmartCareApp.Api.Common;

/// <summary>
/// FHIR logical-id shape check. FHIR allows any string of letters, digits, '-', '.' of at
/// most 64 chars; validating at the API boundary keeps garbage out of FHIR search queries.
/// </summary>
public static partial class FhirId
{
    /// <summary>
    /// The anchors and {1,64} reject "", 65 characters, or any '/', '?', '&amp;', '=', so a valid
    /// id cannot alter a search query.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9\-\.]{1,64}$")]
    private static partial Regex Pattern();

    /// <summary>Non-throwing variant for places that filter rather than reject.</summary>
    public static bool IsValid(string id) => id is not null && Pattern().IsMatch(id);

    public static void Ensure(string? id, string fieldName = "id")
    {
        // IsValid treats null as invalid, so a null id gets the same validation error as a
        // malformed one.
        if (!IsValid(id!))
        {
            throw RequestValidationException.For(fieldName, "Must be a valid FHIR id (letters, digits, '-' or '.', max 64).");
        }
    }
}
