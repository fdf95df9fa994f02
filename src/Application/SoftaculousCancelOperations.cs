using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Softaculous.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Application;

/// <summary>
/// Cancelling a Softaculous licence through the External API.
///
/// The licence is found through the licence listing and it is
/// cancelled by the address it is bound to rather than by its identifier,
/// because <c>softaculous_cancel</c> names the licence by that address.
/// Only a licence that is still live is cancelled: a licence
/// the customer paid for and no longer holds cancels nothing.
/// </summary>
internal sealed class SoftaculousCancelOperations
{
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes the cancel operations.
    /// </summary>
    /// <param name="logger">The logger that never receives the License Key.</param>
    public SoftaculousCancelOperations(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Cancels the licence whose identifier is <paramref name="licenceId"/>,
    /// when there is one and it is still live.
    /// </summary>
    /// <param name="api">The API client.</param>
    /// <param name="licenceId">
    /// The value the panel opaquely stored as <c>ProvisioningRef</c> from an
    /// earlier successful issue call.
    /// </param>
    /// <param name="today">The local date used to decide whether the licence is live.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns><see cref="PanelActionResult.Done"/> when the licence is no longer live; otherwise a refusal.</returns>
    public async Task<PanelActionResult> CancelAsync(
        ISoftaculousApi api,
        string licenceId,
        DateOnly today,
        CancellationToken ct)
    {
        // A blank reference means no earlier successful issue call stored
        // one, and there is nothing that could be cancelled.
        if (string.IsNullOrWhiteSpace(licenceId))
        {
            // This is reported as already done rather than refused, so a cancel for a service that
            // was never issued finishes instead of blocking the panel.
            return PanelActionResult.AlreadyDone();
        }

        SoftaculousResult<IReadOnlyList<SoftaculousLicence>> before =
            await api.FindByIdAsync(licenceId, ct).ConfigureAwait(false);
        IReadOnlyList<SoftaculousLicence>? found = before.Value;

        if (found is null)
        {
            // An unreadable lookup cannot show that the licence is gone. The cancel is refused
            // here instead of being reported done.
            return PanelActionResult.Refused(SoftaculousLicenceMapper.ReasonOf(before.Failure));
        }

        // Only the first record is considered. An empty list, or a licence that is already
        // cancelled or expired, means the customer holds nothing live, so no cancel call is sent.
        if (found.Count == 0 || !found[0].IsLive(today))
        {
            return PanelActionResult.AlreadyDone();
        }

        // The cancel names the licence by its bound address, not by its identifier.
        SoftaculousResult cancelled = await api.CancelAsync(found[0].Ip, ct).ConfigureAwait(false);

        // Only a credential refusal ends the cancel here. Every other failure goes on to the
        // read-back, which decides whether the cancel took effect anyway.
        if (cancelled.Failure == SoftaculousFailure.AccessDenied)
        {
            return PanelActionResult.Refused(PanelRefusalReason.CredentialsInvalid);
        }

        // A call that came back without an error is not taken as proof of
        // what it did: the licence is looked up again, and only a licence
        // that is gone or no longer live counts as cancelled.
        SoftaculousResult<IReadOnlyList<SoftaculousLicence>> after =
            await api.FindByIdAsync(licenceId, ct).ConfigureAwait(false);

        // A lookup that fails after the cancel counts the same as a licence that is still live, so
        // the licence is never reported cancelled without being seen gone or lapsed.
        if (after.Value is not null && (after.Value.Count == 0 || !after.Value[0].IsLive(today)))
        {
            return PanelActionResult.Done();
        }

        _logger.LogWarning("The licence was not cancelled by Softaculous and is still active.");

        return PanelActionResult.Refused(PanelRefusalReason.UnexpectedResponse);
    }
}
