using System.Net;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;

/// <summary>
/// A contract rejection or an undocumented response from the Softaculous
/// External API.
///
/// A call the Softaculous service reports as not successful is not an
/// exception: it is a result, and it reaches the caller as an absent service
/// value. This exception is reserved for cases which neither the service nor
/// the operator can fix by trying again, such as a response that is not the
/// documented shape or a call that was accepted and whose effect cannot be
/// found afterwards. The display text is written for a reader of a
/// diagnostic, never for a customer.
/// </summary>
public sealed class SoftaculousApiException : Exception
{
    /// <summary>
    /// Initializes an exception without an HTTP status.
    /// </summary>
    /// <param name="kind">The nature of the rejection.</param>
    /// <param name="operation">The operation name, for example <c>issue licence</c>.</param>
    /// <param name="problem">What was wrong; written for a reader of a log, never a customer.</param>
    public SoftaculousApiException(SoftaculousFailureKind kind, string operation, string problem)
        : base($"Softaculous {operation}: {problem}.")
    {
        // Only Kind is kept as data. The operation and the problem exist only inside Message, so a
        // handler that has to choose what to do branches on Kind, never on the text.
        Kind = kind;
    }

    /// <summary>
    /// Initializes an exception for a response with an error status.
    /// </summary>
    /// <param name="kind">The nature of the rejection.</param>
    /// <param name="operation">The operation name, for example <c>issue licence</c>.</param>
    /// <param name="httpStatus">The rejected HTTP status.</param>
    /// <param name="problem">What was wrong; written for a reader of a log, never a customer.</param>
    public SoftaculousApiException(
        SoftaculousFailureKind kind,
        string operation,
        HttpStatusCode httpStatus,
        string problem)
        : base($"Softaculous {operation} failed with HTTP {(int)httpStatus}: {problem}.")
    {
        // The status is written into the message as its number, so HttpStatusCode.Forbidden reads
        // as "HTTP 403". It is not kept as a property, and Kind is again the only field a handler
        // can test.
        Kind = kind;
    }

    /// <summary>
    /// Gets the nature of the rejection.
    /// </summary>
    /// <value>The kind of failure.</value>
    public SoftaculousFailureKind Kind { get; }
}
