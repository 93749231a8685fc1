using System.Threading;
using System.Threading.Tasks;

namespace SmartCareApp.Api.Fhir;

/// <summary>
/// Supplies bearer tokens for Medplum API calls.
/// </summary>
public interface IMedplumTokenProvider
{
    /// <summary>Returns a valid access token, refreshing if needed.</summary>
    Task<string> GetAccessTokenAsync(CancellationToken ct);

    /// <summary>Drops any cached token.</summary>
    void Invalidate();
}
