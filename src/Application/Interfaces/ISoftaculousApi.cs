using Renrelia.Hostpanel.Plugins.Softaculous.Domain;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Application.Interfaces;

/// <summary>
/// The calls the operations make against the Softaculous reseller API.
/// </summary>
internal interface ISoftaculousApi
{
    /// <summary>The licences bound to <paramref name="ip"/>.</summary>
    Task<SoftaculousResult<IReadOnlyList<SoftaculousLicence>>> FindByIpAsync(string ip, CancellationToken ct);

    /// <summary>The licence with the given identifier, or an empty list where there is none.</summary>
    Task<SoftaculousResult<IReadOnlyList<SoftaculousLicence>>> FindByIdAsync(string licenceId, CancellationToken ct);

    /// <summary>Whether the account's credentials are accepted.</summary>
    Task<SoftaculousResult> ProbeAsync(CancellationToken ct);

    /// <summary>Buys a licence of <paramref name="serverType"/> on <paramref name="ip"/>.</summary>
    Task<SoftaculousResult> BuyAsync(string ip, string serverType, string notes, CancellationToken ct);

    /// <summary>Moves the licence to <paramref name="newIp"/>.</summary>
    Task<SoftaculousResult> EditIpAsync(string licenceId, string newIp, CancellationToken ct);

    /// <summary>Cancels the licence bound to <paramref name="ip"/>.</summary>
    Task<SoftaculousResult> CancelAsync(string ip, CancellationToken ct);
}
