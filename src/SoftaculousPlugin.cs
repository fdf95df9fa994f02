using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Softaculous.Application;
using Renrelia.Hostpanel.Plugins.Softaculous.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Softaculous;

/// <summary>
/// The class the panel calls: it builds the API client from the plugin's server entry and hands
/// each panel call to the operations. Where the entry gives no endpoint, every call is refused
/// with <see cref="PanelRefusalReason.CredentialsInvalid"/> and nothing is sent.
/// </summary>
public sealed class SoftaculousPlugin
{
    private readonly ISoftaculousApi? _api;
    private readonly TimeProvider _time;
    private readonly SoftaculousIssueOperations _issue;
    private readonly SoftaculousCancelOperations _cancel;

    public SoftaculousPlugin(PanelServerConnection server, HttpClient http, TimeProvider time, ILogger logger)
    {
        _time = time;
        _issue = new SoftaculousIssueOperations(logger);
        _cancel = new SoftaculousCancelOperations(logger);
        _api = SoftaculousEndpoint.TryCreate(server) is { } endpoint
            ? new SoftaculousApiClient(http, endpoint, time, logger, SoftaculousLimits.Default)
            : null;
    }

    /// <summary>The products the plugin sells.</summary>
    public IReadOnlyList<SoftaculousProduct> Products => SoftaculousProducts.All;

    /// <summary>Issues, or reuses, the licence for the service the context describes.</summary>
    public Task<ValueResult<LicenceDetails, PanelRefusalReason>> IssueAsync(LicenceIssueContext context, CancellationToken ct) =>
        _api is null ? Task.FromResult(Unconfigured()) : _issue.IssueAsync(_api, context, Today, ct);

    /// <summary>Moves the service's licence to the context's binding.</summary>
    public Task<ValueResult<LicenceDetails, PanelRefusalReason>> RebindAsync(LicenceRebindContext context, CancellationToken ct) =>
        _api is null ? Task.FromResult(Unconfigured()) : _issue.RebindAsync(_api, context, Today, ct);

    /// <summary>Cancels the licence the panel stored as the service's provisioning reference.</summary>
    public Task<PanelActionResult> CancelAsync(string provisioningRef, CancellationToken ct) =>
        _api is null
            ? Task.FromResult(PanelActionResult.Refused(PanelRefusalReason.CredentialsInvalid))
            : _cancel.CancelAsync(_api, provisioningRef, Today, ct);

    /// <summary>Tests the account's credentials against the API.</summary>
    public async Task<PanelActionResult> TestConnectionAsync(CancellationToken ct)
    {
        if (_api is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.CredentialsInvalid);
        }

        SoftaculousResult probe = await _api.ProbeAsync(ct).ConfigureAwait(false);
        return probe.Succeeded
            ? PanelActionResult.Done()
            : PanelActionResult.Refused(SoftaculousLicenceMapper.ReasonOf(probe.Failure));
    }

    private DateOnly Today => DateOnly.FromDateTime(_time.GetLocalNow().DateTime);

    private static ValueResult<LicenceDetails, PanelRefusalReason> Unconfigured() =>
        ValueResult<LicenceDetails, PanelRefusalReason>.Refused(PanelRefusalReason.CredentialsInvalid);
}
