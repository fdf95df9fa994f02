/*
 * Shared fixtures for the tests. AnsweringHandler lets a test answer HTTP requests itself and
 * counts them. ScriptedApi replaces the whole ISoftaculousApi with queued listings and recorded
 * writes. Support builds a SoftaculousApiClient on an accepted endpoint and makes licences dated
 * in days from a fixed Today.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Softaculous.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Tests;

/// <summary>A handler that gives the test's own answer to each request, as a real HttpClient's answer, and counts them.</summary>
internal sealed class AnsweringHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer)
    : HttpMessageHandler
{
    public int Calls { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The counter goes up before the answer is awaited, so a request whose answer throws or
        // never finishes is still counted.
        Calls++;
        HttpResponseMessage response = await answer(request, ct);
        // Setting RequestMessage makes the response look like one HttpClient returned, so code
        // that reads the request back from the response finds the one that was sent.
        response.RequestMessage = request;
        return response;
    }
}

/// <summary>An API whose listings the test queues; a listing it did not queue fails the test.</summary>
internal sealed class ScriptedApi : ISoftaculousApi
{
    /// <summary>
    /// Each find call takes the next listing from its queue. Dequeue throws
    /// InvalidOperationException on an empty queue, which fails any test whose code looks up more
    /// than was scripted.
    /// </summary>
    public Queue<IReadOnlyList<SoftaculousLicence>> ByIp { get; } = new();
    public Queue<IReadOnlyList<SoftaculousLicence>> ById { get; } = new();
    /// <summary>
    /// Every write returns this one result, which is Accept unless a test sets it.
    /// </summary>
    public SoftaculousResult Change { get; set; } = SoftaculousResult.Accept();
    public List<string> Changes { get; } = [];

    public Task<SoftaculousResult<IReadOnlyList<SoftaculousLicence>>> FindByIpAsync(string ip, CancellationToken ct) =>
        Task.FromResult(SoftaculousResult<IReadOnlyList<SoftaculousLicence>>.Accept(ByIp.Dequeue()));

    public Task<SoftaculousResult<IReadOnlyList<SoftaculousLicence>>> FindByIdAsync(string licenceId, CancellationToken ct) =>
        Task.FromResult(SoftaculousResult<IReadOnlyList<SoftaculousLicence>>.Accept(ById.Dequeue()));

    /// <summary>
    /// No operation test scripts a probe, so calling one throws.
    /// </summary>
    public Task<SoftaculousResult> ProbeAsync(CancellationToken ct) => throw new NotSupportedException();

    public Task<SoftaculousResult> BuyAsync(string ip, string serverType, string notes, CancellationToken ct) => Changed("buy");

    public Task<SoftaculousResult> EditIpAsync(string licenceId, string newIp, CancellationToken ct) => Changed("edit");

    public Task<SoftaculousResult> CancelAsync(string ip, CancellationToken ct) => Changed("cancel");

    private Task<SoftaculousResult> Changed(string change)
    {
        // Each write records its name before returning the shared result, so tests can check which
        // writes ran and in what order.
        Changes.Add(change);
        return Task.FromResult(Change);
    }
}

internal static class Support
{
    /// <summary>
    /// A fixed day keeps expiry offsets, and the status the mapper derives from them, independent
    /// of the real clock.
    /// </summary>
    public static readonly DateOnly Today = new(2027, 1, 1);

    /// <summary>
    /// The connection given is one TryCreate accepts, so the null-forgiving operator never meets
    /// null. Limits and time default to SoftaculousLimits.Default and the system clock unless a
    /// test narrows them.
    /// </summary>
    public static SoftaculousApiClient Client(
        HttpMessageHandler handler, SoftaculousLimits? limits = null, TimeProvider? time = null) => new(
        new HttpClient(handler),
        SoftaculousEndpoint.TryCreate(new PanelServerConnection("www.softaculous.com", 443, true, "reseller", "secret"))!,
        time ?? TimeProvider.System,
        NullLogger.Instance,
        limits ?? SoftaculousLimits.Default);

    public static AnsweringHandler Answering(HttpStatusCode status, string body) =>
        new((_, _) => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) }));

    /// <summary>
    /// The defaults give a live licence of server type 2 for svc-1 that expires 30 days after
    /// Today. A negative expiresInDays makes an already lapsed licence.
    /// </summary>
    public static SoftaculousLicence Licence(
        string id, string ip = "203.0.113.5", bool active = true, int expiresInDays = 30, string? notes = "svc-1",
        string? type = "2") => new(id, ip, type, active, Today.AddDays(expiresInDays), notes);
}
