/*
 * Runs the SMART on FHIR authorization-code flow against Medplum and keeps the resulting access
 * token on the server. Launch checks the issuer, creates a PKCE verifier, stores a pending launch
 * in SmartSessionStore under a state value that is also set as a cookie, and redirects to
 * Medplum's authorize endpoint. Callback requires the returned state to match that cookie,
 * exchanges the code and verifier for a token, stores a session and sets a cookie holding only the
 * session id. Context and Logout then find that session through the cookie, so Launch must come
 * before Callback within the state cookie's ten minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using SmartCareApp.Api.Configuration;
using SmartCareApp.Api.Fhir;

namespace SmartCareApp.Api.Controllers
{
    /// <summary>
    /// SMART on FHIR launch + callback + launch-context. Endpoints live at the site root
    /// (/smart/...); after a successful launch the browser is sent to <c>SmartOptions.FrontendUrl</c>.
    /// </summary>
    [ApiController]
    [Route("smart")]
    public sealed class SmartController : ControllerBase
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly SmartSessionStore _store;
        private readonly MedplumOptions _medplumOptions;
        private readonly SmartOptions _smartOptions;
        private readonly TimeProvider _clock;
        private readonly ILogger<SmartController> _logger;

        public SmartController(
            IHttpClientFactory httpClientFactory,
            SmartSessionStore store,
            IOptions<MedplumOptions> medplumOptions,
            IOptions<SmartOptions> smartOptions,
            TimeProvider clock,
            ILogger<SmartController> logger)
        {
            _httpClientFactory = httpClientFactory;
            _store = store;
            _medplumOptions = medplumOptions.Value;
            _smartOptions = smartOptions.Value;
            _clock = clock;
            _logger = logger;
        }

        /// <summary>The SMART launch endpoint. EHR mode (iss + launch) or standalone (neither).</summary>
        [HttpGet("launch")]
        public IActionResult Launch([FromQuery] string? iss, [FromQuery] string? launch)
        {
            if (!string.IsNullOrEmpty(iss) && !SameUrl(iss, _medplumOptions.FhirBaseUri.ToString()))
            {
                _logger.LogWarning("SMART launch rejected: unknown iss");
                return BadRequest("Unknown FHIR server (iss). This app only accepts launches from the configured Medplum.");
            }

            // This random id is the PKCE code_verifier; only its S256 challenge goes to Medplum
            // here, and the verifier itself is sent later in Callback's token exchange.
            var codeVerifier = SmartSessionStore.NewRandomId();
            // The state returned by AddPending is both the OAuth state parameter and the cookie
            // value, which ties the callback to this browser.
            var state = _store.AddPending(new PendingLaunch(codeVerifier, launch, _clock.GetUtcNow()));
            // SameSite=Lax survives the cross-site return redirect from Medplum (a Strict cookie would not).
            Response.Cookies.Append(SmartSessionStore.StateCookie, state, BuildCookie(TimeSpan.FromMinutes(10)));

            var parameters = new Dictionary<string, string?>
            {
                ["response_type"] = "code",
                ["client_id"] = _medplumOptions.ClientId,
                ["redirect_uri"] = _smartOptions.RedirectUri,
                ["scope"] = _smartOptions.Scope,
                ["state"] = state,
                ["aud"] = _medplumOptions.FhirBaseUri.ToString(),
                ["code_challenge"] = SmartSessionStore.CodeChallenge(codeVerifier),
                ["code_challenge_method"] = "S256",
            };
            // launch is forwarded only in EHR mode; standalone requests omit it.
            if (!string.IsNullOrEmpty(launch))
            {
                parameters["launch"] = launch;
            }

            var authorizeEndpoint = new Uri(_medplumOptions.AuthBaseUri, _smartOptions.AuthorizePath).ToString();
            _logger.LogInformation("SMART launch started ({Mode})", string.IsNullOrEmpty(launch) ? "standalone" : "EHR");
            return Redirect(QueryHelpers.AddQueryString(authorizeEndpoint, parameters));
        }

        /// <summary>The Redirect URI target: exchange the code for a token, cache the session, go to the UI.</summary>
        [HttpGet("callback")]
        public async Task<IActionResult> Callback(
            [FromQuery] string? code,
            [FromQuery] string? state,
            [FromQuery] string? error,
            [FromQuery(Name = "error_description")] string? errorDescription,
            CancellationToken ct)
        {
            // The error is checked before the state, so an error response returns 400 without
            // touching the pending launch or the state cookie.
            if (!string.IsNullOrEmpty(error))
            {
                _logger.LogWarning("Medplum returned an authorization error: {Error}", error);
                return BadRequest("Medplum login failed: " + error + " " + errorDescription);
            }

            var cookieState = Request.Cookies[SmartSessionStore.StateCookie];
            // Deleted on every path from here on, so a repeated callback in the same browser finds
            // no cookie and fails the state match.
            Response.Cookies.Delete(SmartSessionStore.StateCookie);

            // TakePending is called only when code and state are present and state equals the
            // cookie; a null from it also ends in the 400 below.
            PendingLaunch? pending = !string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(state) && state == cookieState
                ? _store.TakePending(state)
                : null;
            if (pending is null)
            {
                return BadRequest("The login link is invalid or has expired. Launch SmartCare again from Medplum.");
            }

            var form = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string?>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = _smartOptions.RedirectUri,
                ["client_id"] = _medplumOptions.ClientId,
                ["client_secret"] = _medplumOptions.ClientSecret,
                ["code_verifier"] = pending.CodeVerifier,
            });

            var httpClient = _httpClientFactory.CreateClient(MedplumTokenProvider.HttpClientName);
            using var response = await httpClient.PostAsync(_medplumOptions.TokenPath, form, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("SMART token exchange failed with status {StatusCode}", (int)response.StatusCode);
                return StatusCode(StatusCodes.Status502BadGateway, "Medplum did not accept the login code. Check the Redirect URI and client secret of the ClientApplication.");
            }

            // A 2xx body that is not JSON makes Parse throw here rather than producing a 502.
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;

            var accessToken = GetString(root, "access_token");
            if (string.IsNullOrEmpty(accessToken))
            {
                return StatusCode(StatusCodes.Status502BadGateway, "Medplum returned no access token.");
            }

            // expires_in falls back to 3600 seconds when it is absent or not a 32-bit integer.
            var expiresIn = root.TryGetProperty("expires_in", out var expiresProp) && expiresProp.TryGetInt32(out var seconds)
                ? seconds
                : 3600;

            // The session expires 60 seconds before the token but at least 30 seconds out:
            // expires_in 3600 gives 3540 seconds, 60 gives 30. Missing or non-string fields become
            // null.
            var session = new SmartSession(
                AccessToken: accessToken,
                ExpiresAt: _clock.GetUtcNow().AddSeconds(Math.Max(30, expiresIn - 60)),
                PatientId: GetString(root, "patient"),
                EncounterId: GetString(root, "encounter"),
                UserReference: root.TryGetProperty("profile", out var profileProp) ? GetString(profileProp, "reference") : null,
                Scope: GetString(root, "scope"));

            // The cookie MaxAge below uses the raw expires_in, so the cookie can outlast the
            // session's ExpiresAt by up to 60 seconds.
            var sessionId = _store.AddSession(session);
            // The cookie only proves "a SMART launch happened"; the token never leaves the server.
            Response.Cookies.Append(SmartSessionStore.SessionCookie, sessionId, BuildCookie(TimeSpan.FromSeconds(expiresIn)));
            _logger.LogInformation("SMART launch completed (patient context: {HasPatient})", session.PatientId is not null);
            return Redirect(_smartOptions.FrontendUrl);
        }

        /// <summary>Current launch context for the React app (patient/encounter ids from the token response).</summary>
        [HttpGet("context")]
        public IActionResult Context()
        {
            var sessionId = SmartSessionStore.GetSessionId(HttpContext);
            var session = sessionId is null ? null : _store.GetSession(sessionId);
            if (session is null)
            {
                // sessionExpired is true when a session cookie was sent but the store returned
                // nothing for it.
                return Ok(new { launched = false, sessionExpired = sessionId is not null });
            }

            // practitionerId is taken from a Practitioner reference, e.g. Practitioner/abc gives
            // abc; any other reference gives null while user still carries the full value.
            return Ok(new
            {
                launched = true,
                patientId = session.PatientId,
                encounterId = session.EncounterId,
                practitionerId = session.UserReference is not null && session.UserReference.StartsWith("Practitioner/")
                    ? session.UserReference.Substring("Practitioner/".Length)
                    : null,
                user = session.UserReference,
                expiresAt = session.ExpiresAt,
            });
        }

        /// <summary>Ends the session (cache + cookie).</summary>
        [HttpPost("logout")]
        public IActionResult Logout()
        {
            var sessionId = SmartSessionStore.GetSessionId(HttpContext);
            if (sessionId is not null)
            {
                _store.RemoveSession(sessionId);
            }

            // The cookie is deleted and 204 returned whether or not a session id was found.
            Response.Cookies.Delete(SmartSessionStore.SessionCookie);
            return NoContent();
        }

        /// <summary>
        /// Secure follows the request scheme, so both cookies still work over plain http locally;
        /// HttpOnly keeps page scripts from reading them.
        /// </summary>
        private CookieOptions BuildCookie(TimeSpan lifetime) => new()
        {
            HttpOnly = true,
            Secure = Request.IsHttps,
            SameSite = SameSiteMode.Lax,
            MaxAge = lifetime,
            Path = "/",
        };

        /// <summary>
        /// Returns null for a non-object element, a missing property or a non-string value, so
        /// numeric or nested fields never throw here.
        /// </summary>
        private static string? GetString(JsonElement element, string name)
        {
            return element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(name, out var prop)
                && prop.ValueKind == JsonValueKind.String
                ? prop.GetString()
                : null;
        }

        private static bool SameUrl(string a, string b) => string.Equals(
            a.TrimEnd('/'),
            b.TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase);
    }
}
