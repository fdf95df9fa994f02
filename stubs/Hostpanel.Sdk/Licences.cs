// A stand-in for the hosting panel's plugin SDK, which no registry serves: only what the plugin calls.
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Licences;

/// <summary>What a licence is bound to: an IP address in its canonical text, or a host name.</summary>
public sealed record LicenceBinding(LicenceBindingKind Kind, string Value)
{
    /// <summary>Reads an IP address, v4 or v6, or a host name; anything else is false.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out LicenceBinding? binding)
    {
        string value = text?.Trim() ?? string.Empty;
        binding = IPAddress.TryParse(value, out IPAddress? address)
            ? new LicenceBinding(LicenceBindingKind.IpAddress, address.ToString())
            : Uri.CheckHostName(value) == UriHostNameType.Dns
                ? new LicenceBinding(LicenceBindingKind.Hostname, value)
                : null;
        return binding is not null;
    }
}

/// <summary>A licence as the plugin hands it to the panel.</summary>
public sealed record LicenceDetails(string LicenceId, string ProductId, LicenceBinding Binding, LicenceStatus Status)
{
    public DateTimeOffset? ExpiresAt { get; init; }
}

/// <summary>The service a licence is issued for.</summary>
public sealed record LicenceIssueContext(string ProductId, string Reference, LicenceBinding Binding);

/// <summary>The panel's record of a provisioned service.</summary>
public sealed record LicenceService(string ProvisioningRef);

/// <summary>A service whose licence is to be bound anew.</summary>
public sealed record LicenceRebindContext(LicenceService Service, string ProductId, LicenceBinding Binding);
