// Stand-in for the Hostpanel plug-in SDK, which can't be had here: only the members the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The answer to an action that returns a value.</summary>
public sealed record ValueResult<T, TReason>(PanelOutcome Outcome, T? Value, TReason? Reason)
    where TReason : struct
{
    public static ValueResult<T, TReason> Done(T value) => new(PanelOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOutcome.Refused, default, reason);
}

public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome)
{
    public static PanelConnectionTestResult Connected() => new(PanelConnectionOutcome.Connected);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome);
}

/// <summary>One server of a panel, as the host lists it.</summary>
public sealed record PanelAccountEntry(string ProvisioningRef, string Name);

/// <summary>One page of a panel's servers, with the cursor of the next page where there is one.</summary>
public sealed record PanelAccountListResult(
    IReadOnlyList<PanelAccountEntry> Accounts, string? NextCursor, PanelRefusalReason? Reason)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccountEntry> accounts, string? nextCursor) =>
        new(accounts, nextCursor, null);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) => new([], null, reason);
}
