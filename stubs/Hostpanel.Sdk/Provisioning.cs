// A stand-in for the hosting panel's plugin SDK, which no registry serves: only what the plugin calls.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The server entry the panel keeps for a plugin.</summary>
public sealed record PanelServerConnection(string? Hostname, int? Port, bool UseSsl, string? Username, string? Password);

/// <summary>The outcome of a panel action that carries no value.</summary>
public sealed record PanelActionResult(PanelOutcome Outcome, PanelRefusalReason? Reason)
{
    public static PanelActionResult Done() => new(PanelOutcome.Done, null);

    public static PanelActionResult AlreadyDone() => new(PanelOutcome.AlreadyDone, null);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason);
}
