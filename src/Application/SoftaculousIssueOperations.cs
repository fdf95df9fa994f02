using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Softaculous.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Application;

/// <summary>
/// Obtaining and materialising a Softaculous licence,
/// and changing the address one is bound to.
///
/// A licence is found before one is bought: <c>softaculous_buy</c> for a
/// product and address this license already carries is refused with
/// <c>ALREADY_OWNED</c>, which is what a retry or a second
/// service on the same address would hit. There is no "not yours" signal
/// from this API, so a refusal is resolved by looking the
/// licence up again rather than by reading a reason out of the response.
/// </summary>
internal sealed class SoftaculousIssueOperations
{
    private const string Operation = "issue licence";

    private readonly ILogger _logger;

    /// <summary>
    /// Initializes the issue operations.
    /// </summary>
    /// <param name="logger">The logger that never receives the License Key.</param>
    public SoftaculousIssueOperations(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Issues, or reuses, the licence for the service the context describes.
    /// </summary>
    /// <param name="api">The API client.</param>
    /// <param name="context">The order context; the address is its <see cref="LicenceBinding"/>.</param>
    /// <param name="today">The local date used to decide whether a licence is live.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The licence, or the named reason none was issued.</returns>
    public async Task<ValueResult<LicenceDetails, PanelRefusalReason>> IssueAsync(
        ISoftaculousApi api,
        LicenceIssueContext context,
        DateOnly today,
        CancellationToken ct)
    {
        if (!TryReadIpv4(context.Binding, out string ip))
        {
            // The descriptor binds Softaculous to an IP address;
            // a binding of any other kind is refused rather than sent anywhere.
            return Refuse(PanelRefusalReason.BindingUnsupported);
        }

        // An unknown product is refused before any API call, so nothing is bought for a product
        // the descriptor does not list.
        SoftaculousProduct? product = SoftaculousProducts.ById(context.ProductId);

        if (product is null)
        {
            return Refuse(PanelRefusalReason.DescriptorUnknown);
        }

        // BelongsTo matches on this note. It has to come out the same on every retry, or a service
        // could not find again the licence it already bought.
        string notes = SoftaculousNotes.For(context.Reference);

        SoftaculousResult<IReadOnlyList<SoftaculousLicence>> found =
            await api.FindByIpAsync(ip, ct).ConfigureAwait(false);

        IReadOnlyList<SoftaculousLicence>? existing = found.Value;

        // A failed lookup refuses the issue instead of buying. Without the list, a live licence
        // already on this address could not be ruled out, and a purchase could duplicate it.
        if (existing is null)
        {
            return Refuse(SoftaculousLicenceMapper.ReasonOf(found.Failure));
        }

        // Cancelled and expired licences are ignored, so an address whose only licences have
        // lapsed gets a fresh purchase.
        List<SoftaculousLicence> live = existing.Where(licence => licence.IsLive(today)).ToList();

        if (live.Count > 0)
        {
            // Any live licence on the address stops the purchase. Resolve either reuses it or
            // refuses; it never buys.
            return Resolve(live, product, notes, today);
        }

        SoftaculousResult bought = await api.BuyAsync(ip, product.ServerType, notes, ct).ConfigureAwait(false);

        // Only a credential refusal is final here. Any other refusal still goes through the
        // read-back, because the purchase may have gone through.
        if (bought.Failure == SoftaculousFailure.AccessDenied)
        {
            return Refuse(PanelRefusalReason.CredentialsInvalid);
        }

        // A call that said success is not proof the licence exists: it is
        // read back before it is stored, and a refused call goes through the
        // same reconciliation in case the purchase went through anyway.
        SoftaculousResult<IReadOnlyList<SoftaculousLicence>> afterwards =
            await api.FindByIpAsync(ip, ct).ConfigureAwait(false);

        // The match needs both liveness and ownership. A live licence of another service on the
        // same address is not taken for this purchase.
        SoftaculousLicence? obtained = afterwards.Value?
            .FirstOrDefault(licence => licence.IsLive(today) && SoftaculousLicenceMapper.BelongsTo(
                licence, product, notes));

        if (obtained is not null)
        {
            return ValueResult<LicenceDetails, PanelRefusalReason>.Done(
                SoftaculousLicenceMapper.ToDetails(obtained, today, product.Id));
        }

        // A call that succeeded and produces nothing is not a state the API
        // leaves room for, so it is reported rather than recorded as done.
        if (bought.Succeeded)
        {
            throw new SoftaculousApiException(
                SoftaculousFailureKind.Unexpected,
                Operation,
                "the purchase was accepted and the licence is not listed yet");
        }

        // This is reached only when the purchase was not accepted and no licence of this service
        // appeared afterwards.
        _logger.LogWarning("The licence purchase was not carried out by Softaculous.");

        // A live licence on the address that does not belong to this service
        // is a conflict rather than an unexpected response.
        return afterwards.Value?.Any(licence => licence.IsLive(today)) == true
            ? Refuse(PanelRefusalReason.LicenceConflict)
            : Refuse(PanelRefusalReason.UnexpectedResponse);
    }

    /// <summary>
    /// Changes the address the licence is bound to, never the other license
    /// properties.
    /// </summary>
    /// <param name="api">The API client.</param>
    /// <param name="context">The current binding and the entity being rebound.</param>
    /// <param name="today">The local date used to decide whether a licence is live.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The licence as bound after the change, or the named reason none was made.</returns>
    public async Task<ValueResult<LicenceDetails, PanelRefusalReason>> RebindAsync(
        ISoftaculousApi api,
        LicenceRebindContext context,
        DateOnly today,
        CancellationToken ct)
    {
        if (!TryReadIpv4(context.Binding, out _))
        {
            return Refuse(PanelRefusalReason.BindingUnsupported);
        }

        // The identifier comes from a successful issue call and is stored as
        // an opaque string; a blank one names no licence.
        string licenceId = context.Service.ProvisioningRef;

        if (string.IsNullOrWhiteSpace(licenceId))
        {
            // This returns NotFound, not a refusal: there is no licence yet whose address could
            // change.
            return ValueResult<LicenceDetails, PanelRefusalReason>.NotFound();
        }

        SoftaculousResult<IReadOnlyList<SoftaculousLicence>> found =
            await api.FindByIdAsync(licenceId, ct).ConfigureAwait(false);

        IReadOnlyList<SoftaculousLicence>? existing = found.Value;

        if (existing is null)
        {
            return Refuse(SoftaculousLicenceMapper.ReasonOf(found.Failure));
        }

        if (existing.Count == 0)
        {
            // NOT_FOUND for a service that never reached an issued state:
            // there is nothing to change yet.
            return ValueResult<LicenceDetails, PanelRefusalReason>.NotFound();
        }

        // Only the first record returned for the identifier is considered.
        SoftaculousLicence licence = existing[0];

        if (SoftaculousLicenceMapper.IsBoundTo(licence, context.Binding))
        {
            // A retry that finds the change already made reports it done
            // instead of asking Softaculous for it a second time.
            return ValueResult<LicenceDetails, PanelRefusalReason>.AlreadyDone(
                SoftaculousLicenceMapper.ToDetails(licence, today, context.ProductId));
        }

        if (!licence.IsLive(today))
        {
            // A licence that is cancelled or expired is not changed back to
            // life by an address change, so the operator has to act first.
            return Refuse(PanelRefusalReason.UnexpectedResponse);
        }

        return await MoveAsync(api, context, licence, today, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the binding as a canonical IPv4 address. It must be of the IP-address kind, parse back
    /// to an equal binding, and be InterNetwork, so an IPv6 address of the right kind is refused.
    /// The out value holds nothing usable whenever false is returned.
    /// </summary>
    internal static bool TryReadIpv4(LicenceBinding binding, out string ip)
    {
        // This is assigned first so that every false return leaves the same out value.
        ip = string.Empty;

        // A value that does not read back as the same canonical IPv4 binding
        // is neither transmitted nor stored as one, so it is
        // refused rather than stripped.
        if (binding.Kind != LicenceBindingKind.IpAddress
            || !LicenceBinding.TryParse(binding.Value, out LicenceBinding? canonical)
            || canonical != binding
            || !System.Net.IPAddress.TryParse(canonical.Value, out System.Net.IPAddress? parsed)
            || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        // The canonical value is returned. It equals the binding's own value, because the two
        // compared equal above.
        ip = canonical.Value;

        return true;
    }

    private static ValueResult<LicenceDetails, PanelRefusalReason> Refuse(PanelRefusalReason reason)
    {
        return ValueResult<LicenceDetails, PanelRefusalReason>.Refused(reason);
    }

    /// <summary>
    /// Only live licences are passed in. The first that belongs to this service is reused, and any
    /// further live ones are not looked at.
    /// </summary>
    private static ValueResult<LicenceDetails, PanelRefusalReason> Resolve(
        IReadOnlyList<SoftaculousLicence> live,
        SoftaculousProduct product,
        string notes,
        DateOnly today)
    {
        // The identity rule of BelongsTo decides which live licence belongs
        // to this service. One that does not belong is never returned; the
        // address is refused as a conflict instead of buying a duplicate.
        SoftaculousLicence? mine = live.FirstOrDefault(
            licence => SoftaculousLicenceMapper.BelongsTo(licence, product, notes));

        if (mine is not null)
        {
            return ValueResult<LicenceDetails, PanelRefusalReason>.AlreadyDone(
                SoftaculousLicenceMapper.ToDetails(mine, today, product.Id));
        }

        return Refuse(PanelRefusalReason.LicenceConflict);
    }

    /// <summary>
    /// This runs only for a live licence that is not yet bound to the target address. The target is
    /// checked, the address is edited, and the licence is read back.
    /// </summary>
    private async Task<ValueResult<LicenceDetails, PanelRefusalReason>> MoveAsync(
        ISoftaculousApi api,
        LicenceRebindContext context,
        SoftaculousLicence licence,
        DateOnly today,
        CancellationToken ct)
    {
        // When the address already has another live licence, editing would
        // name two licences by one address and leave the panel unable to know
        // which one it now provisions. That is a conflict to be resolved by
        // hand, not an edit to be attempted.
        SoftaculousResult<IReadOnlyList<SoftaculousLicence>> atTarget =
            await api.FindByIpAsync(context.Binding.Value, ct).ConfigureAwait(false);

        IReadOnlyList<SoftaculousLicence>? onAddress = atTarget.Value;

        if (onAddress is null)
        {
            // A lookup that could not be read does not decide whether the
            // address already has a live licence, so the edit is not taken.
            return Refuse(SoftaculousLicenceMapper.ReasonOf(atTarget.Failure));
        }

        // The licence being moved is excluded by its identifier. Only another live licence blocks
        // the edit; lapsed ones on the address do not.
        if (onAddress.Any(other => other.IsLive(today) && other.LicenceId != licence.LicenceId))
        {
            return Refuse(PanelRefusalReason.LicenceConflict);
        }

        SoftaculousResult edited = await api.EditIpAsync(
            licence.LicenceId,
            context.Binding.Value,
            ct).ConfigureAwait(false);

        // As with a purchase, only a credential refusal is final. Any other failure is settled by
        // the read-back.
        if (edited.Failure == SoftaculousFailure.AccessDenied)
        {
            return Refuse(PanelRefusalReason.CredentialsInvalid);
        }

        // A failed lookup, or a record that does not show the new binding, leaves this null and
        // falls through to the checks below.
        SoftaculousLicence? moved = (await api.FindByIdAsync(licence.LicenceId, ct).ConfigureAwait(false))
            .Value?
            .FirstOrDefault(current => SoftaculousLicenceMapper.IsBoundTo(current, context.Binding));

        if (moved is not null)
        {
            return ValueResult<LicenceDetails, PanelRefusalReason>.Done(
                SoftaculousLicenceMapper.ToDetails(moved, today, context.ProductId));
        }

        // An edit that was accepted but cannot be seen is thrown, the same way an unseen purchase
        // is, rather than refused.
        if (edited.Succeeded)
        {
            throw new SoftaculousApiException(
                SoftaculousFailureKind.Unexpected,
                Operation,
                "the address change was accepted and does not show yet");
        }

        _logger.LogWarning("The licence address change was not carried out by Softaculous.");

        return Refuse(PanelRefusalReason.UnexpectedResponse);
    }
}
