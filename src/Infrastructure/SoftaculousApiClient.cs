using System.Net.Http;
using Renrelia.Hostpanel.Plugins.Softaculous.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure;

/// <summary>
/// The HTTP adapter for Softaculous's licence reseller API.
///
/// Listing, buying, changing the IP of and cancelling licences are all sent as POST
/// requests with form-encoded bodies. Every request carries a deadline, every response
/// is size-capped before it is read, and no transport or remote error ever escapes in
/// its raw form.
/// </summary>
internal sealed class SoftaculousApiClient : ISoftaculousApi
{
    private readonly SoftaculousSender _sender;
    private readonly SoftaculousLimits _limits;
    private readonly ILogger _logger;

    public SoftaculousApiClient(
        HttpClient http, SoftaculousEndpoint endpoint, TimeProvider time, ILogger logger, SoftaculousLimits limits)
    {
        _sender = new SoftaculousSender(http, endpoint, logger, limits, time);
        _limits = limits;
        _logger = logger;
    }

    /// <summary>"Find the licence that belongs to an IP address" is a one-IP filtered listing.</summary>
    public async Task<SoftaculousResult<IReadOnlyList<SoftaculousLicence>>> FindByIpAsync(string ip, CancellationToken ct)
    {
        var licences = await ListAsync([Pair("ips", ip)], ct).ConfigureAwait(false);
        if (licences.Value is null)
        {
            return licences;
        }

        // Read the candidate locally as the final condition, in case the filter does
        // not bind on this server.
        return SoftaculousResult<IReadOnlyList<SoftaculousLicence>>
            .Accept(licences.Value.Where(licence => string.Equals(licence.Ip, ip, StringComparison.Ordinal)).ToList());
    }

    /// <summary>
    /// The API has no by-id read, so pages through the listing until the wanted licence
    /// appears. Paging stops at a short page or at a page that brings no licence id not
    /// already seen.
    /// </summary>
    public async Task<SoftaculousResult<IReadOnlyList<SoftaculousLicence>>> FindByIdAsync(string licenceId, CancellationToken ct)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 0; page < _limits.MaxPages; page++)
        {
            var listed = await ListAsync([
                Pair("start", (page * _limits.PageSize).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                Pair("len", _limits.PageSize.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ], ct).ConfigureAwait(false);
            if (listed.Value is not { } licences)
            {
                return listed;
            }

            var found = licences.FirstOrDefault(licence => string.Equals(licence.LicenceId, licenceId, StringComparison.Ordinal));
            if (found is not null)
            {
                return SoftaculousResult<IReadOnlyList<SoftaculousLicence>>.Accept([found]);
            }

            // Count runs seen.Add on every licence of the page, so all ids are recorded; fresh is
            // how many of them no earlier page had.
            var fresh = licences.Count(licence => seen.Add(licence.LicenceId));
            // With PageSize 50, a page of 37 is the last one. A full page made only of ids already
            // seen means the server is not honouring start, so paging stops here instead of
            // repeating up to MaxPages.
            if (licences.Count < _limits.PageSize || fresh == 0)
            {
                // The end of the listing, or a page that paginates nothing this plugin
                // can read past: the licence is not there.
                return SoftaculousResult<IReadOnlyList<SoftaculousLicence>>.Accept(Array.Empty<SoftaculousLicence>());
            }
        }

        // Reached only after MaxPages full pages, each bringing new ids, without a match;
        // answering "not found" here could be untrue.
        throw new SoftaculousApiException(
            SoftaculousFailureKind.Unexpected, "list licences", "the licence listing is longer than the plugin reads");
    }

    /// <summary>Authenticates with the credentials and fetches at most one licence.</summary>
    public async Task<SoftaculousResult> ProbeAsync(CancellationToken ct)
    {
        // Only whether the call succeeds matters; len 1 keeps the answer small, and the licence is
        // discarded.
        var listed = await ListAsync([Pair("start", "0"), Pair("len", "1")], ct).ConfigureAwait(false);
        return listed.Failure is { } failure ? SoftaculousResult.Fail(failure) : SoftaculousResult.Accept();
    }

    public Task<SoftaculousResult> BuyAsync(string ip, string serverType, string notes, CancellationToken ct) =>
        ChangeAsync(new SoftaculousCall("buy licence", "softaculous_buy",
        [
            Pair("purchase", "1"),
            Pair("ips", ip),
            Pair("toadd", "1M"),
            Pair("servertype", serverType),
            Pair("autorenew", "1"),
            Pair("notes", notes),
        ]), ct);

    /// <summary>
    /// The IP edit goes through the softaculous_showlicense action with editlicense set, and the
    /// new address uses the array-style name ips[].
    /// </summary>
    public Task<SoftaculousResult> EditIpAsync(string licenceId, string newIp, CancellationToken ct) =>
        ChangeAsync(new SoftaculousCall("change licence ip", "softaculous_showlicense",
        [
            Pair("editlicense", "1"),
            Pair("lid", licenceId),
            Pair("ips[]", newIp),
        ]), ct);

    /// <summary>
    /// Cancellation is addressed by IP, not by licence id.
    /// </summary>
    public Task<SoftaculousResult> CancelAsync(string ip, CancellationToken ct) =>
        ChangeAsync(new SoftaculousCall("cancel licence", "softaculous_cancel",
        [
            Pair("cancel_license", "1"),
            Pair("licip", ip),
            Pair("force", "1"),
        ]), ct);

    /// <summary>One parameter, in the shape the Softaculous API reads.</summary>
    private static KeyValuePair<string, string> Pair(string name, string value) => new(name, value);

    /// <summary>Reads a licence listing and turns the wire licences into domain ones.</summary>
    private async Task<SoftaculousResult<IReadOnlyList<SoftaculousLicence>>> ListAsync(
        IReadOnlyList<KeyValuePair<string, string>> filters, CancellationToken ct)
    {
        var call = new SoftaculousCall("list licences", "softaculous", filters);
        var reply = await _sender.SendAsync(call, ct).ConfigureAwait(false);
        if (reply.Value is not { } answer)
        {
            return SoftaculousResult<IReadOnlyList<SoftaculousLicence>>
                .Fail(reply.Failure ?? SoftaculousFailure.Rejected);
        }

        // A success status can still carry an embedded error; it is checked before any licence is
        // read.
        if (SoftaculousWireReader.HasError(answer.Root))
        {
            _logger.LogWarning("Softaculous {Operation} was not carried out.", call.Operation);
            return SoftaculousResult<IReadOnlyList<SoftaculousLicence>>.Fail(SoftaculousFailure.Rejected);
        }

        return SoftaculousResult<IReadOnlyList<SoftaculousLicence>>
            .Accept(SoftaculousWireReader.ReadLicences(call.Operation, answer.Root));
    }

    /// <summary>
    /// Runs a licence-changing call that answers with no licence data: a buy, an IP edit
    /// or a cancel. An embedded error in a successful answer means the change was not
    /// carried out.
    /// </summary>
    private async Task<SoftaculousResult> ChangeAsync(SoftaculousCall call, CancellationToken ct)
    {
        var reply = await _sender.SendAsync(call, ct).ConfigureAwait(false);
        if (reply.Value is not { } answer)
        {
            return SoftaculousResult.Fail(reply.Failure ?? SoftaculousFailure.Rejected);
        }

        if (SoftaculousWireReader.HasError(answer.Root))
        {
            _logger.LogWarning("Softaculous {Operation} was not carried out.", call.Operation);
            return SoftaculousResult.Fail(SoftaculousFailure.Rejected);
        }

        return SoftaculousResult.Accept();
    }
}
