namespace Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure;

/// <summary>One outbound call to the Softaculous API, in the shape the wire sender needs.</summary>
/// <param name="Operation">A short human label, used in error reports and log messages.</param>
/// <param name="Action">
/// The <c>ca</c> value: <c>softaculous</c> for the licence listing, <c>softaculous_buy</c>,
/// <c>softaculous_showlicense</c> or <c>softaculous_cancel</c> for the changing calls.
/// </param>
/// <param name="Parameters">The call's parameters, excluding the credentials and protocol fields.</param>
internal sealed record SoftaculousCall(
    string Operation,
    string Action,
    IReadOnlyList<KeyValuePair<string, string>> Parameters);
