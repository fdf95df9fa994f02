/*
 * Drives SoftaculousIssueOperations and SoftaculousCancelOperations directly against ScriptedApi,
 * which returns queued listings in order and records each buy, edit or cancel call. Each test
 * queues exactly the listings its path reads, so the order and number of lookups are pinned: a
 * lookup beyond the queue throws from Dequeue. Changes then shows which writes happened, and
 * Change sets what every write returns.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Softaculous.Application;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;
using static Renrelia.Hostpanel.Plugins.Softaculous.Tests.Support;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Tests;

/// <summary>The branches of issue, rebind and cancel that the job tests do not take.</summary>
public sealed class SoftaculousOperationsTests
{
    private static readonly LicenceBinding Address = new(LicenceBindingKind.IpAddress, "203.0.113.5");
    private static readonly LicenceBinding Target = new(LicenceBindingKind.IpAddress, "203.0.113.9");

    private readonly ScriptedApi _api = new();
    private readonly SoftaculousIssueOperations _issue = new(NullLogger.Instance);

    /// <summary>
    /// The helpers fix the reference svc-1 and Today. Licences from Support.Licence with the
    /// default notes therefore count as belonging to this service.
    /// </summary>
    private Task<ValueResult<LicenceDetails, PanelRefusalReason>> IssueAsync(string product = "vps", LicenceBinding? binding = null) =>
        _issue.IssueAsync(_api, new LicenceIssueContext(product, "svc-1", binding ?? Address), Today, CancellationToken.None);

    private Task<ValueResult<LicenceDetails, PanelRefusalReason>> RebindAsync(string licenceId) =>
        _issue.RebindAsync(_api, new LicenceRebindContext(new LicenceService(licenceId), "vps", Target), Today, CancellationToken.None);

    private Task<PanelActionResult> CancelAsync(string licenceId) =>
        new SoftaculousCancelOperations(NullLogger.Instance).CancelAsync(_api, licenceId, Today, CancellationToken.None);

    [Fact]
    public async Task Issue_ignores_lapsed_licences_on_the_address()
    {
        // The first lookup shows only an inactive licence and one that expired yesterday, so issue
        // reuses neither and buys. The second lookup is the read-back after the purchase, and it
        // finds licence 3.
        _api.ByIp.Enqueue([Licence("1", active: false), Licence("2", expiresInDays: -1)]);
        _api.ByIp.Enqueue([Licence("3")]);

        var issued = await IssueAsync();

        Assert.Equal((PanelOutcome.Done, "3"), (issued.Outcome, issued.Value!.LicenceId));
        Assert.Equal(["buy"], _api.Changes);
    }

    [Fact]
    public async Task An_accepted_purchase_that_the_read_back_does_not_show_throws()
    {
        // The purchase is accepted, but the read-back shows only a licence noted for svc-2, so
        // issue cannot confirm its own licence and throws.
        _api.ByIp.Enqueue([]);
        _api.ByIp.Enqueue([Licence("1", notes: "svc-2")]);

        await Assert.ThrowsAsync<SoftaculousApiException>(() => IssueAsync());
    }

    [Fact]
    public async Task A_refused_purchase_is_an_unexpected_response_or_a_conflict_with_another_live_licence()
    {
        // Every write is refused here. In the first call, nothing is on the address beforehand and
        // only this service's own lapsed licence afterwards, which gives an unexpected response.
        // In the second call, the address is empty beforehand and a live svc-2 licence appears
        // afterwards, which is reported as a conflict.
        _api.Change = SoftaculousResult.Fail(SoftaculousFailure.Rejected);
        _api.ByIp.Enqueue([]);
        _api.ByIp.Enqueue([Licence("1", notes: "svc-1", expiresInDays: -1)]);
        _api.ByIp.Enqueue([]);
        _api.ByIp.Enqueue([Licence("2", notes: "svc-2")]);

        Assert.Equal(PanelRefusalReason.UnexpectedResponse, (await IssueAsync()).Reason);
        Assert.Equal(PanelRefusalReason.LicenceConflict, (await IssueAsync()).Reason);
    }

    [Fact]
    public async Task Issue_refuses_a_binding_other_than_IPv4_and_an_unknown_product_before_any_call()
    {
        // The scripted API has no listing queued, so any call would fail the test.
        Assert.Equal(PanelRefusalReason.BindingUnsupported, (await IssueAsync(binding: new(LicenceBindingKind.IpAddress, "2001:db8::5"))).Reason);
        // A hostname binding is refused the same way as an IPv6 address.
        Assert.Equal(PanelRefusalReason.BindingUnsupported, (await IssueAsync(binding: new(LicenceBindingKind.Hostname, "host.example"))).Reason);
        // "premium" is not a listed product id, so the product check refuses it as well.
        Assert.Equal(PanelRefusalReason.DescriptorUnknown, (await IssueAsync(product: "premium")).Reason);
    }

    [Fact]
    public async Task Rebind_refuses_an_address_another_live_licence_holds()
    {
        // The licence is read by id first, then the target address is listed. Licence 1 being
        // there already is accepted, but the live licence 2 for svc-2 makes rebind refuse before
        // any edit.
        _api.ById.Enqueue([Licence("1")]);
        _api.ByIp.Enqueue([Licence("1", ip: Target.Value), Licence("2", ip: Target.Value, notes: "svc-2")]);

        Assert.Equal(PanelRefusalReason.LicenceConflict, (await RebindAsync("1")).Reason);
        Assert.Empty(_api.Changes);
    }

    [Fact]
    public async Task Rebind_refuses_a_lapsed_licence_and_finds_nothing_for_a_blank_reference()
    {
        // Only one listing is queued for two calls. The inactive licence is refused as an
        // unexpected response, and the blank id gives NotFound without any lookup, or Dequeue
        // would throw.
        _api.ById.Enqueue([Licence("1", active: false)]);

        Assert.Equal(PanelRefusalReason.UnexpectedResponse, (await RebindAsync("1")).Reason);
        Assert.Equal(PanelOutcome.NotFound, (await RebindAsync(" ")).Outcome);
        Assert.Empty(_api.Changes);
    }

    [Fact]
    public async Task Cancel_has_nothing_to_do_for_a_blank_reference_or_a_licence_already_cancelled()
    {
        // The blank reference returns AlreadyDone without a lookup, since one listing serves two
        // calls. The inactive licence returns AlreadyDone without any write.
        _api.ById.Enqueue([Licence("1", active: false)]);

        Assert.Equal(PanelActionResult.AlreadyDone(), await CancelAsync(" "));
        Assert.Equal(PanelActionResult.AlreadyDone(), await CancelAsync("1"));
        Assert.Empty(_api.Changes);
    }

    [Fact]
    public async Task A_cancel_whose_read_back_still_shows_the_licence_live_is_refused()
    {
        // The first listing shows the licence live, so cancel sends the write. The second is the
        // read-back, and a licence still active there turns the accepted cancel into a refusal.
        _api.ById.Enqueue([Licence("1")]);
        _api.ById.Enqueue([Licence("1")]);

        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.UnexpectedResponse), await CancelAsync("1"));
    }
}
