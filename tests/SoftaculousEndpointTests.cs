/*
 * Checks which PanelServerConnection entries SoftaculousEndpoint.TryCreate accepts. An entry with
 * the wrong host, a port other than 443, no SSL, a blank user, or a missing password or one with
 * control characters yields null. The second case shows how an accepted entry is normalised.
 */
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Tests;

/// <summary>Which server entries SoftaculousEndpoint.TryCreate turns into an endpoint.</summary>
public sealed class SoftaculousEndpointTests
{
    /// <summary>
    /// Each row breaks one condition: no SSL, the bare domain, another port, a blank user, no
    /// password, a tab in the user, or a newline in the password.
    /// </summary>
    [Theory]
    [InlineData("www.softaculous.com", 443, false, "reseller", "secret")]
    [InlineData("softaculous.com", 443, true, "reseller", "secret")]
    [InlineData("www.softaculous.com", 8443, true, "reseller", "secret")]
    [InlineData("www.softaculous.com", 443, true, " ", "secret")]
    [InlineData("www.softaculous.com", 443, true, "reseller", null)]
    [InlineData("www.softaculous.com", 443, true, "re\tseller", "secret")]
    [InlineData("www.softaculous.com", 443, true, "reseller", "sec\nret")]
    public void An_entry_that_is_not_the_API_s_gives_no_endpoint(
        string host, int port, bool useSsl, string user, string? password)
    {
        Assert.Null(SoftaculousEndpoint.TryCreate(new PanelServerConnection(host, port, useSsl, user, password)));
    }

    [Fact]
    public void The_password_is_kept_as_typed_and_hidden_from_ToString()
    {
        // A null port is accepted, and the host's case and spaces and the user's spaces are
        // ignored. The password keeps its leading and trailing spaces in the nocpass field.
        var endpoint = SoftaculousEndpoint.TryCreate(
            new PanelServerConnection(" WWW.softaculous.com ", null, true, " reseller ", " pass word "));

        Assert.Equal(
            [new("nocname", "reseller"), new("nocpass", " pass word ")],
            endpoint!.CredentialFields());
        // ToString must not show the password, so an endpoint can be logged.
        Assert.DoesNotContain("pass word", endpoint.ToString());
    }
}
