/*
 * Checks SoftaculousWireReader on parsed JSON without HTTP. ReadLicences accepts the licence
 * member either as an object keyed by id or as an array. HasError decides from the error member's
 * JSON kind whether an answer reports a failure. One wraps a single member into an otherwise
 * complete licence, so each field rule is tried on its own.
 */
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Tests;

/// <summary>How SoftaculousWireReader reads the error flag and the licence inventory.</summary>
public sealed class SoftaculousWireReaderTests
{
    private static IReadOnlyList<SoftaculousLicence> Read(string json) =>
        SoftaculousWireReader.ReadLicences("list licences", JsonDocument.Parse(json).RootElement);

    private static SoftaculousLicence One(string member) =>
        Assert.Single(Read($$"""{"licenses":[{"lid":"1","ip":"192.0.2.1",{{member}}}]}"""));

    [Fact]
    public void Licences_are_read_in_the_map_and_the_list_form()
    {
        // Blank entries in an ip array are skipped, so the second licence takes the first
        // non-blank address.
        var mapped = Read("""{"licenses":{"7":{"lid":"7","ip":["192.0.2.7"]},"8":{"ip":[" ","192.0.2.8"]}}}""");
        var listed = Assert.Single(Read("""{"licenses":[{"lid":"9","ip":"192.0.2.9"}]}"""));

        // The map key stands in for the second licence's missing lid.
        Assert.Equal([("7", "192.0.2.7"), ("8", "192.0.2.8")], mapped.Select(licence => (licence.LicenceId, licence.Ip)));
        Assert.Equal(("9", "192.0.2.9"), (listed.LicenceId, listed.Ip));
    }

    [Theory]
    [InlineData("""{"licenses":[{"lid":"1","ip":"192.0.2.1"},{"ip":"192.0.2.2"}]}""")]
    [InlineData("""{"licenses":{"1":{"lid":"1","ip":["192.0.2.1"]},"2":{"lid":"2","ip":[]}}}""")]
    public void An_incomplete_licence_refuses_the_whole_inventory(string json)
    {
        // A list-form licence without lid has no key to fall back on, and a licence with an empty
        // ip array has no address. Either one throws for the whole read instead of dropping that
        // licence.
        Assert.Throws<SoftaculousApiException>(() => Read(json));
    }

    [Theory]
    [InlineData("""{}""", false)]
    [InlineData("""{"error":null}""", false)]
    [InlineData("""{"error":[]}""", false)]
    [InlineData("""{"error":["ALREADY_OWNED"]}""", true)]
    [InlineData("""{"error":{}}""", false)]
    [InlineData("""{"error":{"ALREADY_OWNED":"owned"}}""", true)]
    [InlineData("""{"error":" "}""", false)]
    [InlineData("""{"error":"owned"}""", true)]
    [InlineData("""{"error":true}""", true)]
    [InlineData("""{"error":1}""", false)]
    public void The_error_flag_is_read_by_its_kind(string json, bool expected)
    {
        // A missing member, null, an empty array or object, and a blank string mean no error. A
        // non-empty array, object or string, and true, mean an error. A number does not.
        Assert.Equal(expected, SoftaculousWireReader.HasError(JsonDocument.Parse(json).RootElement));
    }

    [Theory]
    [InlineData(""" "active":1 """, true)]
    [InlineData(""" "active":" 1 " """, true)]
    [InlineData(""" "active":true """, true)]
    [InlineData(""" "active":2 """, false)]
    [InlineData(""" "active":"01" """, false)]
    [InlineData(""" "notes":"" """, false)]
    public void Only_one_reads_as_active(string member, bool expected)
    {
        // Only the number 1, the string 1 after trimming, and true read as active. The number 2,
        // the string 01 and a missing member do not.
        Assert.Equal(expected, One(member).Active);
    }

    [Theory]
    [InlineData(""" "expires":"20270115" """, "2027-01-15")]
    [InlineData(""" "expires":20270115 """, "2027-01-15")]
    [InlineData(""" "expires":"2027-01-15" """, null)]
    public void The_expiry_is_read_as_eight_digits(string member, string? expected)
    {
        // Eight digits are read as year, month and day, whether given as a string or a number. The
        // dashed form yields no expiry instead of throwing.
        Assert.Equal(expected, One(member).ExpiresOn?.ToString("yyyy-MM-dd"));
    }
}
