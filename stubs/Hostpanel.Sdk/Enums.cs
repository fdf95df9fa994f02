// A stand-in for the hosting panel's plugin SDK, which no registry serves: only what the plugin calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why a plugin refused a panel call.</summary>
public enum PanelRefusalReason
{
    BindingUnsupported,
    DescriptorUnknown,
    CredentialsInvalid,
    UnexpectedResponse,
    LicenceConflict,
}

/// <summary>What a licence is bound to.</summary>
public enum LicenceBindingKind
{
    IpAddress,
    Hostname,
}

/// <summary>The state of a licence as the panel records it.</summary>
public enum LicenceStatus
{
    Active,
    Cancelled,
    Expired,
}

/// <summary>Why a <see cref="Http.PluginHttp"/> exchange failed.</summary>
public enum PluginHttpFault
{
    ResponseTooLarge,
    RedirectedAway,
    Timeout,
    Transport,
}
