using System;
using Hostpanel.Sdk.Plugins.Provisioning;
using System.Collections.Generic;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure.Configuration;

/// <summary>
/// Where a Softaculous account is reached: one fixed https address and one login, taken from the
/// plugin's own server entry the panel keeps for it.
/// <para>
/// The password itself travels only inside the request body; no URL carries it.
/// The type therefore hides it from <c>ToString</c>.
/// </para>
/// </summary>
public sealed class SoftaculousEndpoint
{
    /// <summary>
    /// The address of the one reseller panel there is. It is pinned: nothing is ever derived from
    /// <c>Server.Hostname</c> — a copied entry pointed elsewhere would otherwise send the API
    /// password there.
    /// </summary>
    private static readonly Uri ApiAddress = new UriBuilder(
        Uri.UriSchemeHttps,
        "www.softaculous.com",
        portNumber: 443).Uri;

    /// <summary>
    /// The credentials stay private: only CredentialFields hands them out, and ToString masks them.
    /// </summary>
    private readonly string _user;
    private readonly string _password;

    private SoftaculousEndpoint(string user, string password)
    {
        _user = user;
        _password = password;
    }

    /// <summary>The single dispatch URL every action is an argument of.</summary>
    public Uri BaseAddress => ApiAddress;

    /// <summary>
    /// Builds an endpoint where one is configured, or <c>null</c> where Softaculous has no
    /// credentials — the plugin's normal state before the server entry is filled in, not an error.
    /// </summary>
    public static SoftaculousEndpoint? TryCreate(PanelServerConnection server)
    {
        // A missing entry is a caller error and throws. Only an unfilled or unusable entry yields
        // null.
        ArgumentNullException.ThrowIfNull(server);

        // The credentials travel over https and nowhere else; without it there is nothing to drive.
        if (!server.UseSsl || !IsApiServer(server))
        {
            // An entry naming softaculous.com without www is refused, as is any port other than
            // 443 or one without SSL. An absent port counts as 443.
            return null;
        }

        // The user name is trimmed but the password is kept exactly as typed, so any surrounding
        // spaces in it are sent.
        string? user = server.Username?.Trim();
        string? password = server.Password;

        // A control character would otherwise travel on without a failure, so a damaged entry is
        // refused here rather than reaching the panel.
        if (string.IsNullOrEmpty(user) || user.Any(char.IsControl))
        {
            return null;
        }

        if (string.IsNullOrEmpty(password) || password.Any(char.IsControl))
        {
            return null;
        }

        return new SoftaculousEndpoint(user, password);
    }

    /// <summary>The dispatch URL with a literal <c>ca</c> action, for messages that never carry credentials.</summary>
    public Uri Resolve(string action) => new UriBuilder(
        BaseAddress)
    {
        Path = "/clients",
        Query = Encode([new KeyValuePair<string, string>("ca", action)]),
    }.Uri;

    /// <summary>The credential pairs a signed request adds to its own fields.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> CredentialFields() =>
    [
        new KeyValuePair<string, string>("nocname", _user),
        new KeyValuePair<string, string>("nocpass", _password),
    ];

    /// <summary>
    /// Each key and value is percent-escaped and pairs keep their order, so ("ca", "a b&amp;c")
    /// becomes ca=a%20b%26c. Duplicate keys are all emitted.
    /// </summary>
    public static string Encode(IEnumerable<KeyValuePair<string, string>> arguments) =>
        string.Join(
            "&",
            arguments.Select(static pair =>
                Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));

    /// <summary>
    /// Keeps the password out of any log that formats the endpoint.
    /// </summary>
    public override string ToString() =>
        $"{nameof(SoftaculousEndpoint)} {{ BaseAddress = {BaseAddress}, Credentials = *** }}";

    /// <summary>
    /// Whether an entry addresses the one API host. The host is not configurable: a copied https
    /// entry pointed at a typo or at a look-alike domain must be refused before the account
    /// password leaves on it, not sent where asked.
    /// </summary>
    private static bool IsApiServer(PanelServerConnection server) =>
        string.Equals(server.Hostname?.Trim(), ApiAddress.Host, StringComparison.OrdinalIgnoreCase) &&
        (server.Port ?? ApiAddress.Port) == ApiAddress.Port;
}
