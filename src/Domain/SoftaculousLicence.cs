using System;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Domain;

/// <summary>
/// One Softaculous licence on the account, as the reseller panel reports it.
/// </summary>
/// <param name="LicenceId">The identifier Softaculous issued.</param>
/// <param name="Ip">
/// The address the licence is bound to.
/// </param>
/// <param name="ServerType">
/// The installation flavour the licence supports, or <c>null</c> when Softaculous withheld it. A
/// <c>1</c> covers a dedicated server, <c>2</c> a VPS.
/// </param>
/// <param name="Active">
/// Softaculous's own activity flag. It may lag the expiry date, so it is read together with
/// <see cref="ExpiresOn"/>.
/// </param>
/// <param name="ExpiresOn">The day the licence stops working; <c>null</c> where Softaculous prints none.</param>
/// <param name="Notes"> A free-text note the operator typed in the Softaculous panel; may be empty.</param>
public sealed record SoftaculousLicence(
    string LicenceId,
    string Ip,
    string? ServerType,
    bool Active,
    DateOnly? ExpiresOn,
    string? Notes)
{
    /// <summary>
    /// Whether Softaculous will activate with this licence today: the licence must be flagged
    /// active and its expiry day must not have come.
    /// </summary>
    public bool IsLive(DateOnly today) => Active && !IsExpired(today);

    /// <summary>Whether the expiry day has come. A licence with no expiry date never lapses.</summary>
    public bool IsExpired(DateOnly today) => ExpiresOn is { } on && on <= today;
}
