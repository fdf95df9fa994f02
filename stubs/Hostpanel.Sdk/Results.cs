// A stand-in for the hosting panel's plugin SDK, which no registry serves: only what the plugin calls.
namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>Which outcome a plugin call had.</summary>
public enum PanelOutcome
{
    Done,
    AlreadyDone,
    NotFound,
    Refused,
}

/// <summary>The outcome of a panel call that yields a value, or the reason it was refused.</summary>
public sealed record ValueResult<TValue, TReason>(PanelOutcome Outcome, TValue? Value, TReason? Reason)
    where TReason : struct
{
    public static ValueResult<TValue, TReason> Done(TValue value) => new(PanelOutcome.Done, value, null);

    public static ValueResult<TValue, TReason> AlreadyDone(TValue value) => new(PanelOutcome.AlreadyDone, value, null);

    public static ValueResult<TValue, TReason> NotFound() => new(PanelOutcome.NotFound, default, null);

    public static ValueResult<TValue, TReason> Refused(TReason reason) => new(PanelOutcome.Refused, default, reason);
}
