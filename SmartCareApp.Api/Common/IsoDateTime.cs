using System.Text.RegularExpressions;
using SmartCareApp.Api.Exceptions;

namespace SmartCareApp.Api.Common;

/// <summary>
/// FHIR <c>instant</c> handling and the range-parameter contract shared by appointment queries.
/// Ranges are half-open: [from, to), and every supplied bound must carry an explicit offset.
/// </summary>
public static partial class IsoDateTime
{
    public const string OffsetRequiredMessage = "Use ISO 8601 with an explicit timezone, e.g. 2026-11-10T10:30:00+05:30.";

    /// <summary>
    /// Requires a 'T' time and a Z or ±hh:mm offset; "2026-11-10" and "2026-11-10T10:30" both fail,
    /// while seconds and fractions are optional.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+\-]\d{2}:\d{2})$")]
    private static partial Regex WithOffsetPattern();

    /// <summary>True only for a full timestamp WITH an explicit offset ("Z" or "+05:30").</summary>
    public static bool TryParseWithOffset(string? value, out DateTimeOffset result)
    {
        result = default;
        // The value is trimmed before matching, so surrounding whitespace is tolerated.
        if (string.IsNullOrWhiteSpace(value) || !WithOffsetPattern().IsMatch(value.Trim()))
        {
            return false;
        }

        // The regex checks shape, not ranges: "2026-13-40T10:30Z" matches but fails here.
        return DateTimeOffset.TryParse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result);
    }

    /// <summary>Parses a required offset-bearing timestamp, throwing a 400-style validation error otherwise.</summary>
    public static DateTimeOffset ParseWithOffset(string? value, string fieldName)
    {
        if (!TryParseWithOffset(value, out var parsed))
        {
            throw RequestValidationException.For(fieldName, OffsetRequiredMessage);
        }

        return parsed;
    }

    /// <summary>Renders a UTC FHIR instant: yyyy-MM-ddTHH:mm:ssZ.</summary>
    public static string ToFhirInstant(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Resolves an optional [from, to) range. Absent values fall back to the supplied defaults;
    /// present values must carry an offset.
    /// </summary>
    public static (DateTimeOffset From, DateTimeOffset To) ResolveRange(
        string? from,
        string? to,
        DateTimeOffset defaultFrom,
        DateTimeOffset defaultTo,
        int maxDays = 93)
    {
        var errors = new Dictionary<string, string[]>();
        var resolvedFrom = defaultFrom;
        var resolvedTo = defaultTo;

        // An absent or blank bound keeps its default; only a supplied bound must carry an offset.
        if (!string.IsNullOrWhiteSpace(from) && !TryParseWithOffset(from, out resolvedFrom))
        {
            errors["from"] = new[] { OffsetRequiredMessage };
        }

        if (!string.IsNullOrWhiteSpace(to) && !TryParseWithOffset(to, out resolvedTo))
        {
            errors["to"] = new[] { OffsetRequiredMessage };
        }

        // Order and length are checked only when both bounds parsed; equal bounds are rejected
        // because [from, to) would be empty.
        if (errors.Count == 0 && resolvedTo <= resolvedFrom)
        {
            errors["to"] = new[] { "'to' must be after 'from'." };
        }

        // TotalDays is fractional: with maxDays 93, exactly 93 days passes but 93 days and 1
        // second fails.
        if (errors.Count == 0 && (resolvedTo - resolvedFrom).TotalDays > maxDays)
        {
            errors["to"] = new[] { $"The date range cannot be longer than {maxDays} days." };
        }

        if (errors.Count > 0)
        {
            throw new RequestValidationException(errors);
        }

        return (resolvedFrom, resolvedTo);
    }
}
