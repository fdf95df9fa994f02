using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Domain;

/// <summary>
/// Outcome and value of a single call against the Softaculous External API.
///
/// A call either succeeds with a value, or it does not; it never does both,
/// and it never throws across this member for a failure the Softaculous
/// service reports as data (a call that carries <c>success: 0</c>), so a
/// caller decides on the absence of a value rather than on an exception
/// caught at the call site. Transport failures are outside this result
/// entirely: a connection that cannot be opened, a timeout, or a response
/// that is absent, is not a result of a call. <c>success</c> inside a
/// <c>result</c> object is never a success indicator by itself,
/// and null inside a result object is always data and never an error
/// so neither appears here as a value the caller is expected
/// to test.
/// </summary>
/// <typeparam name="TValue">The named payload the call produces.</typeparam>
/// <param name="Value">The created or found payload; present on success.</param>
/// <param name="Failure">The failure kind; present exactly when the call did not succeed.</param>
public sealed record SoftaculousResult<TValue>(TValue? Value, SoftaculousFailure? Failure)
    where TValue : class
{
    /// <summary>
    /// Creates the outcome of a call that produced <paramref name="value"/>.
    /// </summary>
    /// <param name="value">The named payload.</param>
    /// <returns>A result with no failure.</returns>
    public static SoftaculousResult<TValue> Accept(TValue value)
    {
        // The failure is left null, so Value alone carries the outcome; every lookup in this
        // plugin tests Value for null first and reads Failure only when it is absent.
        return new SoftaculousResult<TValue>(value, null);
    }

    /// <summary>
    /// Creates the outcome of a call that did not succeed, with no value.
    /// </summary>
    /// <param name="failure">The kind of failure.</param>
    /// <returns>A result with <see cref="Value"/> absent and <see cref="Failure"/> set.</returns>
    public static SoftaculousResult<TValue> Fail(SoftaculousFailure failure)
    {
        // Value is left null so that a caller testing Value takes this as a call that produced
        // nothing; ReasonOf then turns the failure kind into a panel refusal.
        return new SoftaculousResult<TValue>(null, failure);
    }
}
