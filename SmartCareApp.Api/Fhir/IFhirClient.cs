using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartCareApp.Api.Fhir.Models;

namespace SmartCareApp.Api.Fhir;

/// <summary>
/// Deliberately minimal FHIR REST client surface: read-by-id, search, create, update and
/// server-side validation.
/// </summary>
public interface IFhirClient
{
    /// <summary>
    /// The resource type comes from T, so only the logical id is passed. Null when it does not exist.
    /// </summary>
    Task<T?> ReadAsync<T>(string id, CancellationToken ct) where T : Resource;

    /// <summary>
    /// Searches and returns the matching resources. The query string must already be encoded
    /// and contain no leading '?'; callers must pass only validated identifiers/ids.
    /// </summary>
    Task<IReadOnlyList<T>> SearchAsync<T>(string query, CancellationToken ct) where T : Resource;

    Task<T> CreateAsync<T>(T resource, CancellationToken ct) where T : Resource;

    /// <summary>Updates the given resource.</summary>
    Task<T> UpdateAsync<T>(T resource, CancellationToken ct) where T : Resource;

    /// <summary>Validates a candidate resource on the server.</summary>
    Task ValidateOnServerAsync<T>(T resource, CancellationToken ct) where T : Resource;
}
