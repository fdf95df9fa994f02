using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Application;

/// <summary>
/// The translation between a Softaculous license record and the panel
/// licence entity, and the identity rule that decides whether one belongs to
/// a service.
///
/// A Softaculous record is checked before it is returned rather than
/// trusted: a record that is not bound to an IP address, or that names no
/// known product, is refused. The license key is never read
/// into any of this.
/// </summary>
internal static class SoftaculousLicenceMapper
{
    private const string Operation = "read licence";

    /// <summary>
    /// Builds the panel entity from a Softaculous record.
    /// </summary>
    /// <param name="licence">The licence record as returned.</param>
    /// <param name="today">The local date that separates a live licence from a lapsed one.</param>
    /// <param name="fallbackProductId">
    /// The descriptor product identifier, used when the record does not name
    /// its product. A licence without a server type is still returned,
    /// so its product cannot be inferred from one.
    /// </param>
    /// <returns>The entity the panel validates and records.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="licence"/> is <see langword="null"/>.</exception>
    /// <exception cref="SoftaculousApiException">When the record is not bound to an IP address or names no known product.</exception>
    public static LicenceDetails ToDetails(SoftaculousLicence licence, DateOnly today, string fallbackProductId)
    {
        ArgumentNullException.ThrowIfNull(licence);

        if (!LicenceBinding.TryParse(licence.Ip, out LicenceBinding? binding)
            || binding.Kind != LicenceBindingKind.IpAddress)
        {
            // A licence that is not bound to an IP address at all is not one
            // this product issues, and returning it as though it were would
            // hand the panel a binding the descriptor does not support.
            throw new SoftaculousApiException(
                SoftaculousFailureKind.Unexpected,
                Operation,
                "the licence is bound to an address that is not a public IP address");
        }

        // The record's own server type is preferred. The descriptor product is used only when that
        // does not resolve to a known product, so a record with no server type takes the ordered
        // product's id.
        string? productId = SoftaculousProducts.ByServerType(licence.ServerType)?.Id
                            ?? SoftaculousProducts.ById(fallbackProductId)?.Id;

        if (productId is null)
        {
            throw new SoftaculousApiException(
                SoftaculousFailureKind.Unexpected,
                Operation,
                "the licence has no known server type");
        }

        // An expiry day becomes midnight at offset zero on that day. A record with no expiry date
        // leaves ExpiresAt unset.
        return new LicenceDetails(licence.LicenceId, productId, binding, StatusOf(licence, today))
        {
            ExpiresAt = licence.ExpiresOn is { } expires
                ? new DateTimeOffset(expires.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
                : null,
        };
    }

    /// <summary>
    /// Indicates whether a licence is bound to the binding a service uses now.
    /// </summary>
    /// <param name="licence">The licence record.</param>
    /// <param name="binding">The service's current binding.</param>
    /// <returns><see langword="true"/> when the licence is bound to that address.</returns>
    /// <exception cref="ArgumentNullException">When either argument is <see langword="null"/>.</exception>
    public static bool IsBoundTo(SoftaculousLicence licence, LicenceBinding binding)
    {
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(binding);

        // Bindings are compared after parsing, so the match does not depend on how the record
        // spells the address. A record whose address does not parse is never bound.
        return LicenceBinding.TryParse(licence.Ip, out LicenceBinding? actual) && actual == binding;
    }

    /// <summary>
    /// Indicates whether a licence belongs to the service for its product and
    /// its note, which is how a licence is found again without a second id
    /// being stored.
    /// </summary>
    /// <param name="licence">The licence record.</param>
    /// <param name="product">The descriptor product the service orders.</param>
    /// <param name="notes">The note the plugin writes at issue.</param>
    /// <returns><see langword="true"/> when the licence belongs to the service.</returns>
    /// <exception cref="ArgumentNullException">When either object is <see langword="null"/>.</exception>
    public static bool BelongsTo(SoftaculousLicence licence, SoftaculousProduct product, string notes)
    {
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(product);

        // A record without a server type does not rule the product out, since such records are
        // still returned.
        bool sameProduct = licence.ServerType is null
                           || string.Equals(licence.ServerType, product.ServerType, StringComparison.Ordinal);

        // A record with no note never belongs, whatever note is expected.
        bool sameNote = licence.Notes is not null
                        && string.Equals(licence.Notes, notes, StringComparison.Ordinal);

        // Both must hold. The note ties the licence to this service, and the product only narrows
        // the match.
        return sameProduct && sameNote;
    }

    /// <summary>
    /// Reports a rejection the reason of which is not known as
    /// <see cref="PanelRefusalReason.UnexpectedResponse"/>, unless the
    /// Softaculous service named an operator credential being refused, in
    /// which case the operator's license key is what needs to be replaced.
    /// </summary>
    /// <param name="failure">The refusal the result reports, when the call produced one.</param>
    /// <returns>The domain reason.</returns>
    public static PanelRefusalReason ReasonOf(SoftaculousFailure? failure)
    {
        // A null failure also maps to UnexpectedResponse, so a result that carries neither a value
        // nor a failure kind is still refused.
        return failure == SoftaculousFailure.AccessDenied
            ? PanelRefusalReason.CredentialsInvalid
            : PanelRefusalReason.UnexpectedResponse;
    }

    private static LicenceStatus StatusOf(SoftaculousLicence licence, DateOnly today)
    {
        // An expired licence is reported without regard to the cancellation
        // flag: the date alone decides, so a licence left on a stale flag
        // still resolves to the right status.
        if (licence.IsExpired(today))
        {
            return LicenceStatus.Expired;
        }

        // A licence that is neither expired nor active reads as cancelled.
        return licence.Active ? LicenceStatus.Active : LicenceStatus.Cancelled;
    }
}
