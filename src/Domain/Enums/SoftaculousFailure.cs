namespace Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;

/// <summary>
/// Why a call the Softaculous API answered did not succeed.
/// </summary>
public enum SoftaculousFailure
{
    /// <summary>The account's credentials were refused.</summary>
    AccessDenied,

    /// <summary>The call was answered with an error and not carried out.</summary>
    Rejected,
}
