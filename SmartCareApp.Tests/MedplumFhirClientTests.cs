/*
 * Unit tests for MedplumFhirClient over a stub HTTP handler. Each test queues canned responses,
 * and the handler dequeues one per request in order while recording every request it receives.
 * With MaxReadRetries set to 1, a failed read is sent once more and a create is not retried.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SmartCareApp.Api.Configuration;
using SmartCareApp.Api.Exceptions;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Fhir.Models;

namespace SmartCareApp.Tests;

public class MedplumFhirClientTests
{
    /// <summary>
    /// Dequeue throws on an empty queue, so a client that sends more requests than a test queued
    /// makes the test fail.
    /// </summary>
    private readonly Queue<HttpResponseMessage> _answers = new();
    private readonly StubHandler _medplum;
    private readonly Tokens _tokens = new();
    private readonly MedplumFhirClient _client;

    public MedplumFhirClientTests()
    {
        _medplum = new StubHandler((_, _) => _answers.Dequeue());
        _client = new MedplumFhirClient(
            new HttpClient(_medplum) { BaseAddress = new Uri("http://medplum.test/fhir/R4/") },
            _tokens,
            Options.Create(new MedplumOptions { MaxReadRetries = 1 }),
            new HttpContextAccessor(),
            NullLogger<MedplumFhirClient>.Instance);
    }

    private void Answer(HttpStatusCode status, string json = """{"resourceType":"Patient","id":"p1"}""") =>
        _answers.Enqueue(StubHandler.Json(status, json));

    [Fact]
    public async Task Reading_a_missing_resource_gives_null()
    {
        Answer(HttpStatusCode.NotFound, "{}");
        Assert.Null(await _client.ReadAsync<Patient>("p1", default));
    }

    [Fact]
    public async Task An_update_from_a_stale_version_is_a_conflict()
    {
        // A 412 becomes ConflictException. The If-Match header carries the resource's version as a
        // weak ETag, so VersionId "3" is sent as W/"3".
        Answer(HttpStatusCode.PreconditionFailed, "{}");
        await Assert.ThrowsAsync<ConflictException>(() => _client.UpdateAsync(new Patient { Id = "p1", Meta = new Meta { VersionId = "3" } }, default));
        Assert.Equal("W/\"3\"", _medplum.Requests.Single().Request.Headers.IfMatch.ToString());
    }

    [Fact]
    public async Task A_rejected_write_carries_the_servers_issues()
    {
        // The diagnostics of the server's OperationOutcome come back as the exception's Issues.
        Answer(HttpStatusCode.BadRequest, """{"resourceType":"OperationOutcome","issue":[{"severity":"error","code":"invalid","diagnostics":"Missing required property"}]}""");
        var ex = await Assert.ThrowsAsync<FhirValidationException>(() => _client.CreateAsync(new Patient(), default));
        Assert.Equal(["Missing required property"], ex.Issues);
    }

    [Fact]
    public async Task A_transient_failure_is_retried_on_a_read_but_not_on_a_create()
    {
        // A read that gets 503 and then 200 succeeds. A create that gets one 503 throws at once.
        // That makes three requests in all: two reads and one create.
        Answer(HttpStatusCode.ServiceUnavailable, "{}");
        Answer(HttpStatusCode.OK);
        Assert.Equal("p1", (await _client.ReadAsync<Patient>("p1", default))!.Id);

        Answer(HttpStatusCode.ServiceUnavailable, "{}");
        await Assert.ThrowsAsync<UpstreamServiceException>(() => _client.CreateAsync(new Patient(), default));
        Assert.Equal(3, _medplum.Requests.Count);
    }

    [Fact]
    public async Task Requests_carry_the_bearer_token_and_a_401_renews_it_once()
    {
        // The first 401 invalidates the token, and the request is sent again with the renewed one.
        // The second 401 gives ForbiddenException with no further attempt, so exactly two requests
        // are recorded.
        Answer(HttpStatusCode.Unauthorized, "{}");
        Answer(HttpStatusCode.Unauthorized, "{}");
        await Assert.ThrowsAsync<ForbiddenException>(() => _client.ReadAsync<Patient>("p1", default));

        Assert.Equal(["Bearer token-0", "Bearer token-1"], _medplum.Requests.Select(r => r.Request.Headers.Authorization!.ToString()));
    }

    /// <summary>Hands out token-0, then token-1 after one invalidation, and so on.</summary>
    private sealed class Tokens : IMedplumTokenProvider
    {
        private int _renewals;

        /// <summary>
        /// The token number follows the renewal count, so each Authorization header shows how many
        /// invalidations came before that request.
        /// </summary>
        public Task<string> GetAccessTokenAsync(CancellationToken ct) => Task.FromResult($"token-{_renewals}");

        public void Invalidate() => _renewals++;
    }
}
