/*
 * Checks domain rules that need no HTTP: how SoftaculousNotes turns a service reference into the
 * note kept on a licence, how SoftaculousProducts looks products up, and how
 * SoftaculousLicenceMapper.ToDetails derives status and product for the panel. Support.Today fixes
 * the day, so expiry offsets are whole days from it.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Softaculous.Application;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;
using static Renrelia.Hostpanel.Plugins.Softaculous.Tests.Support;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Tests;

/// <summary>The ownership note, the product lookups and the mapping of a licence for the panel.</summary>
public sealed class SoftaculousDomainRulesTests
{
    [Fact]
    public void A_note_keeps_a_short_plain_reference_and_digests_any_other()
    {
        // A plain reference of exactly MaxLength characters is kept as it is. One character more,
        // a space or a non-ASCII letter switches to a 64-hex-digit digest, and a blank reference
        // throws.
        string longest = new('a', SoftaculousNotes.MaxLength);

        Assert.Equal("svc-42.a_B", SoftaculousNotes.For("svc-42.a_B"));
        Assert.Equal(longest, SoftaculousNotes.For(longest));
        // The full expected digest pins the exact digest algorithm and text encoding, so changing
        // either fails this line.
        Assert.Equal("3af6dc621513868047cab71ad58687b245cc6794baf41a0d87ad13cd16a19b8f", SoftaculousNotes.For("svc 42"));
        Assert.Matches("^[0-9a-f]{64}$", SoftaculousNotes.For(longest + "a"));
        Assert.Matches("^[0-9a-f]{64}$", SoftaculousNotes.For("svcé"));
        Assert.Throws<ArgumentException>(() => SoftaculousNotes.For(" "));
    }

    [Fact]
    public void Products_are_found_by_trimmed_id_in_any_case_and_by_exact_server_type()
    {
        // ById trims and ignores case, while ByServerType compares exactly, so "01" matches no
        // product even though "1" does.
        Assert.Same(SoftaculousProducts.Vps, SoftaculousProducts.ById(" VPS "));
        Assert.Same(SoftaculousProducts.Dedicated, SoftaculousProducts.ByServerType("1"));
        Assert.Null(SoftaculousProducts.ByServerType("01"));
    }

    [Theory]
    [InlineData(true, 1, LicenceStatus.Active)]
    [InlineData(false, 1, LicenceStatus.Cancelled)]
    [InlineData(true, 0, LicenceStatus.Expired)]
    public void The_status_comes_from_the_expiry_date_before_the_active_flag(bool active, int expiresInDays, LicenceStatus status)
    {
        // An expiry zero days away already reads as Expired even with the active flag set.
        // Otherwise the flag alone chooses Active or Cancelled.
        Assert.Equal(status, SoftaculousLicenceMapper.ToDetails(Licence("1", active: active, expiresInDays: expiresInDays), Today, "vps").Status);
    }

    [Fact]
    public void The_product_is_the_record_s_own_and_else_the_ordered_one()
    {
        // The record's server type "1" gives dedicated even though vps was ordered. A null type
        // falls back to the ordered product, and an unknown type "9" throws instead of guessing.
        Assert.Equal("dedicated", SoftaculousLicenceMapper.ToDetails(Licence("1", type: "1"), Today, "vps").ProductId);
        Assert.Equal("vps", SoftaculousLicenceMapper.ToDetails(Licence("1", type: null), Today, "vps").ProductId);
        Assert.Throws<SoftaculousApiException>(() => SoftaculousLicenceMapper.ToDetails(Licence("1", type: "9"), Today, "premium"));
    }
}
