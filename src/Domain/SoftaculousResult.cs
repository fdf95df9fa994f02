using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Domain;

/// <summary>
/// Result of a Softaculous operation.
/// </summary>
/// <param name="Failure">Why the operation failed, or <c>null</c> when it did not.</param>
public sealed record SoftaculousResult(SoftaculousFailure? Failure)
{
    /// <summary>Whether the operation succeeded.</summary>
    public bool Succeeded => Failure is null;

    /// <summary>Creates a successful result.</summary>
    public static SoftaculousResult Accept() => new(Failure: null);

    /// <summary>Creates a failed result with the given failure.</summary>
    public static SoftaculousResult Fail(SoftaculousFailure failure) => new(failure);
}
