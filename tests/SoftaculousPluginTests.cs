/*
 * Runs each job end to end through SoftaculousPlugin, whose HttpClient is backed by
 * SoftaculousApiStandIn, so the sender, wire reader and operations all take part. Each test builds
 * its own plugin, and later calls on that plugin see the licences earlier calls created.
 * IssuedAsync returns a plugin already holding one vps licence on First, ready for the rebind and
 * cancel cases.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Logging.Abstractions;
using SoftaculousApi;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Tests;

/// <summary>Each job through the plugin on the reseller API stand-in, joined as the example joins them.</summary>
public sealed class SoftaculousPluginTests
{
    private static readonly LicenceBinding First = new(LicenceBindingKind.IpAddress, "203.0.113.5");

    /// <summary>
    /// The default password matches the one the handler is built with. Any other value is refused
    /// by it.
    /// </summary>
    private static SoftaculousPlugin Plugin(string password = "secret") => new(
        new PanelServerConnection("www.softaculous.com", 443, UseSsl: true, "reseller", password),
        new HttpClient(new SoftaculousApiStandIn("reseller", "secret", TimeProvider.System)),
        TimeProvider.System,
        NullLogger.Instance);

    private static async Task<(SoftaculousPlugin Plugin, string LicenceId)> IssuedAsync()
    {
        SoftaculousPlugin plugin = Plugin();
        var issued = await plugin.IssueAsync(new LicenceIssueContext("vps", "svc-1", First), CancellationToken.None);
        return (plugin, issued.Value!.LicenceId);
    }

    [Fact]
    public async Task Issue_buys_a_licence_and_reuses_it_on_a_retry()
    {
        SoftaculousPlugin plugin = Plugin();
        var context = new LicenceIssueContext("vps", "svc-1", First);

        var bought = await plugin.IssueAsync(context, CancellationToken.None);
        // The retry with the same context finds the licence the first call bought on the same
        // address for svc-1. It returns that licence as AlreadyDone with equal details instead of
        // buying again.
        var retried = await plugin.IssueAsync(context, CancellationToken.None);

        Assert.Equal(PanelOutcome.Done, bought.Outcome);
        Assert.Equal(First, bought.Value!.Binding);
        Assert.Equal(LicenceStatus.Active, bought.Value.Status);
        Assert.Equal(PanelOutcome.AlreadyDone, retried.Outcome);
        Assert.Equal(bought.Value, retried.Value);
    }

    [Fact]
    public async Task Rebind_moves_the_licence_to_the_new_address()
    {
        var (plugin, licenceId) = await IssuedAsync();
        var target = new LicenceBinding(LicenceBindingKind.IpAddress, "203.0.113.9");

        var moved = await plugin.RebindAsync(
            new LicenceRebindContext(new LicenceService(licenceId), "vps", target), CancellationToken.None);

        // Rebind keeps the licence id and changes only the binding.
        Assert.Equal(PanelOutcome.Done, moved.Outcome);
        Assert.Equal(target, moved.Value!.Binding);
        Assert.Equal(licenceId, moved.Value.LicenceId);
    }

    [Fact]
    public async Task Cancel_ends_the_licence()
    {
        var (plugin, licenceId) = await IssuedAsync();

        var cancelled = await plugin.CancelAsync(licenceId, CancellationToken.None);
        // After the cancel, a new issue for another reference on the same address buys a fresh
        // licence with a new id, so the cancelled licence no longer holds the address.
        var reissued = await plugin.IssueAsync(new LicenceIssueContext("vps", "svc-2", First), CancellationToken.None);

        Assert.Equal(PanelOutcome.Done, cancelled.Outcome);
        Assert.Equal(PanelOutcome.Done, reissued.Outcome);
        Assert.NotEqual(licenceId, reissued.Value!.LicenceId);
    }

    [Fact]
    public async Task Each_listed_product_is_issued_as_itself()
    {
        SoftaculousPlugin plugin = Plugin();

        // Zip gives each product its own address, so the two purchases never share one. Each
        // issued licence must report the product that was ordered.
        foreach (var (product, address) in plugin.Products.Zip(["203.0.113.1", "203.0.113.2"]))
        {
            var issued = await plugin.IssueAsync(
                new LicenceIssueContext(product.Id, "svc-1", new(LicenceBindingKind.IpAddress, address)), CancellationToken.None);
            Assert.Equal(product.Id, issued.Value!.ProductId);
        }

        // Products lists dedicated before vps.
        Assert.Equal(["dedicated", "vps"], plugin.Products.Select(product => product.Id));
    }

    [Fact]
    public async Task Test_connection_accepts_the_account_and_refuses_a_wrong_password()
    {
        // The right password gives Done, and a wrong one gives a CredentialsInvalid refusal
        // instead of an exception.
        Assert.Equal(PanelActionResult.Done(), await Plugin().TestConnectionAsync(CancellationToken.None));
        Assert.Equal(
            PanelActionResult.Refused(PanelRefusalReason.CredentialsInvalid),
            await Plugin("wrong").TestConnectionAsync(CancellationToken.None));
    }
}
