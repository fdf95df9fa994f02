/*
 * Checks how the HTTP layer classifies answers, by sending ProbeAsync and BuyAsync through
 * Support.Client with canned responses. Credential refusals and error members come back as failed
 * results, AccessDenied or Rejected, which the operations can act on. Other bad answers throw
 * SoftaculousApiException with a kind: RateLimited, ServerError, TimedOut or Unexpected.
 */
using System.Net;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Tests;

/// <summary>How SoftaculousSender, through SoftaculousApiClient, reads the API's answers.</summary>
public sealed class SoftaculousSenderTests
{
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized)]
    [InlineData(HttpStatusCode.Forbidden)]
    public async Task A_credential_refusal_is_an_AccessDenied_result(HttpStatusCode status)
    {
        // Both 401 and 403 become an AccessDenied result instead of an exception, even with an
        // empty body.
        var probe = await Support.Client(Support.Answering(status, "")).ProbeAsync(CancellationToken.None);

        Assert.Equal(SoftaculousFailure.AccessDenied, probe.Failure);
    }

    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, SoftaculousFailureKind.RateLimited)]
    [InlineData(HttpStatusCode.BadGateway, SoftaculousFailureKind.ServerError)]
    [InlineData(HttpStatusCode.NotFound, SoftaculousFailureKind.Unexpected)]
    public async Task Another_status_throws_by_its_kind(HttpStatusCode status, SoftaculousFailureKind kind)
    {
        // 429 gives RateLimited and 502 gives ServerError. A status with no kind of its own, such
        // as 404, gives Unexpected.
        var error = await Assert.ThrowsAsync<SoftaculousApiException>(
            () => Support.Client(Support.Answering(status, "{}")).ProbeAsync(CancellationToken.None));

        Assert.Equal(kind, error.Kind);
    }

    [Fact]
    public async Task A_redirect_is_refused_as_one()
    {
        // A 302 answer is not read as success: it throws Unexpected, and the message names the
        // redirect.
        var error = await Assert.ThrowsAsync<SoftaculousApiException>(
            () => Support.Client(Support.Answering(HttpStatusCode.Found, "{}")).ProbeAsync(CancellationToken.None));

        Assert.Equal(SoftaculousFailureKind.Unexpected, error.Kind);
        Assert.Contains("redirect", error.Message);
    }

    [Theory]
    [InlineData("[]")]
    [InlineData("licences")]
    public async Task An_answer_that_is_not_a_JSON_object_is_refused(string body)
    {
        // A JSON array at the root and a body that is not JSON both throw Unexpected.
        var error = await Assert.ThrowsAsync<SoftaculousApiException>(
            () => Support.Client(Support.Answering(HttpStatusCode.OK, body)).ProbeAsync(CancellationToken.None));

        Assert.Equal(SoftaculousFailureKind.Unexpected, error.Kind);
    }

    [Fact]
    public async Task A_body_over_MaxBodyBytes_is_refused()
    {
        // The body is valid JSON but fifteen bytes long, over the limit of 8, so it is refused as
        // Unexpected.
        var client = Support.Client(
            Support.Answering(HttpStatusCode.OK, """{"licenses":{}}"""), SoftaculousLimits.Default with { MaxBodyBytes = 8 });

        var error = await Assert.ThrowsAsync<SoftaculousApiException>(() => client.ProbeAsync(CancellationToken.None));

        Assert.Equal(SoftaculousFailureKind.Unexpected, error.Kind);
    }

    [Fact]
    public async Task A_passing_deadline_throws_TimedOut()
    {
        var time = new FakeTimeProvider();
        // The handler moves the fake clock past the whole Deadline and then waits until cancelled.
        // Only the client's own deadline can end the request, and it must surface as TimedOut
        // instead of a plain cancellation.
        var handler = new AnsweringHandler(async (_, ct) =>
        {
            time.Advance(SoftaculousLimits.Default.Deadline);
            await Task.Delay(Timeout.Infinite, ct);
            return new HttpResponseMessage(HttpStatusCode.OK);
        });

        var error = await Assert.ThrowsAsync<SoftaculousApiException>(
            () => Support.Client(handler, time: time).ProbeAsync(CancellationToken.None));

        Assert.Equal(SoftaculousFailureKind.TimedOut, error.Kind);
    }

    [Fact]
    public async Task An_error_member_in_a_success_answer_is_Rejected()
    {
        // A 200 answer with a non-empty error member is a Rejected result for both a probe and a
        // buy. Success therefore needs both the status and a clean body.
        var client = Support.Client(Support.Answering(HttpStatusCode.OK, """{"error":["ALREADY_OWNED"]}"""));

        Assert.Equal(SoftaculousFailure.Rejected, (await client.ProbeAsync(CancellationToken.None)).Failure);
        Assert.Equal(
            SoftaculousFailure.Rejected,
            (await client.BuyAsync("203.0.113.5", "2", "svc-1", CancellationToken.None)).Failure);
    }
}
