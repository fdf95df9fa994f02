namespace Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;

/// <summary>
/// The nature of a <see cref="Exceptions.SoftaculousApiException"/>.
/// </summary>
public enum SoftaculousFailureKind
{
    /// <summary>An answer that is not the documented shape, or an effect that cannot be found.</summary>
    Unexpected,

    /// <summary>The API did not answer within the deadline.</summary>
    TimedOut,

    /// <summary>The API could not be reached.</summary>
    Unreachable,

    /// <summary>The API refused the call for its rate (HTTP 429).</summary>
    RateLimited,

    /// <summary>The API failed on its side (HTTP 5xx).</summary>
    ServerError,
}
